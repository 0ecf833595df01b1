using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;
using Ralmevik.Core.Enums;
using Ralmevik.Core.Login.APIParameterProperties;
using Ralmevik.Core.Manager;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.Utils;
using Ralmevik.Stubs.Office;

namespace Ralmevik.Tests
{
    /// <summary>
    /// Base of the tests on an in-memory document or presentation: Host makes its application the add-in's host, as
    /// the ThisAddIn of that host does; Dispose puts back the add-in's statics that Host and the tests change.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly ApplicationManager appManager = ApplicationManager.GetInstance();
        readonly object application;
        readonly ApplicationMode mode;
        readonly Version version;
        readonly string appData = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly List<string> hosted = new List<string>();

        protected HostTest()
        {
            application = appManager.ThisAddInApplication;
            mode = appManager.ApplicationMode;
            version = ApplicationManager.version;
        }

        /// <summary>The document is named after the calling test, which keeps its findings apart from other tests'.</summary>
        protected void Host(object hostApplication, string name)
        {
            // What the add-in writes under %APPDATA% (XDG_CONFIG_HOME on Mono) goes to a temp folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "Ralmevik.Tests.AppData"));
            hosted.Add(name);
            appManager.ApplicationMode = ApplicationMode.STYLEGUARD;
            appManager.ThisAddInApplication = hostApplication;
            ApplicationManager.version = new Version(1, 0, 0);
        }

        public void Dispose()
        {
            foreach (string name in hosted)
                HandleMultipleInstances.RemoveGlobalApiResponseDictionary(name).GetAwaiter().GetResult();
            ContextMenuFunctions.range = null;
            ContextMenuFunctions.ppRange = null;
            ContextMenuFunctions.responseItem = null;
            ContextMenuFunctions.replacementText = null;
            appManager.ThisAddInApplication = application;
            appManager.ApplicationMode = mode;
            ApplicationManager.version = version;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        }
    }

    public abstract class WordHostTest : HostTest
    {
        protected InMemoryDocument Open(string text, [CallerMemberName] string name = null)
        {
            var document = new InMemoryDocument(text, name);
            Host(document.Application, name);
            return document;
        }

        /// <summary>Holds the finding for its document, as the scan does once it is mapped.</summary>
        protected static void Hold(Document document, ReConstructedApiResponse finding)
        {
            HandleMultipleInstances.AddToGlobalApiResponseDictionary(document.FullName, finding).GetAwaiter().GetResult();
        }

        /// <summary>A finding (t=2) on [start, end) in the paragraph, underlined in red and held, as a scan leaves it.</summary>
        protected static ReConstructedApiResponse Flag(InMemoryDocument document, int start, int end, int paragraph = 1)
        {
            var finding = new ReConstructedApiResponse
            {
                s = document.Text.Substring(start, end - start), t = 2, WordRange = document.Range(start, end),
                occurance = new Occurance { e = paragraph, p = start - document.Paragraphs[paragraph].Range.Start },
            };
            WordUnderlineGuard.Apply(finding.WordRange, WdUnderline.wdUnderlineThick, WordHost.Red);
            Hold(document, finding);
            return finding;
        }
    }

    internal static class WordHost
    {
        /// <summary>The colours BatchUnderlineByParagraph gives a finding (default, t=5, t=2 with o=8, t=6 with b ending 80/85).</summary>
        public static WdColor Red => Rgb(239, 0, 24);
        public static WdColor Amber => Rgb(244, 162, 41);
        public static WdColor Purple => Rgb(128, 0, 128);
        public static WdColor Green => Rgb(0, 128, 0);

        public static WdColor Rgb(int red, int green, int blue) => (WdColor)ApplicationManager.GetInstance().RGB(red, green, blue);

        /// <summary>The spans of the document underlined thick in the colour, as "start-end".</summary>
        public static List<string> Marked(InMemoryDocument document, WdColor color)
        {
            Func<int, bool> marked = i => document.Range(i, i + 1).Font.Underline == WdUnderline.wdUnderlineThick
                && document.Range(i, i + 1).Font.UnderlineColor == color;
            var spans = new List<string>();
            for (int i = 0; i < document.Text.Length; i++)
            {
                if (!marked(i)) continue;
                int start = i;
                while (i + 1 < document.Text.Length && marked(i + 1)) i++;
                spans.Add(start + "-" + (i + 1));
            }
            return spans;
        }

        /// <summary>
        /// The text-service request body TextServiceAPIMapper builds (internal to Core), with the arguments
        /// ProofingRestAPI.RunTextServiceRestAPI gives it; paraNum -1 is the whole text.
        /// </summary>
        public static JObject TextServiceRequest(string texts, string dictionaryId, string userId, string documentName,
            List<AnalyseApiTextInputParams> queuedTextItems = null, int paraNum = -1) =>
            JObject.Parse(Internals.Call<string>(Internals.Type("RestAPIMapper.TextServiceAPIMapper"), "BuildTextServiceJson",
                texts, dictionaryId, "", userId, documentName, paraNum, 0, null, null, queuedTextItems));

        public static List<string> Texts(JObject request) =>
            request["service"]["texts"].Select(t => (int)t["id"] + ":" + (string)t["text"]).ToList();
    }
}
