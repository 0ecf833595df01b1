/*
 * Gives PowerPoint tests an in-memory presentation named after the calling test. Status-reply
 * findings are mapped through the PowerPoint mapper, and a finding is flagged by underlining its
 * range and holding it under the presentation's FullName. PowerPointHost supplies the proofing
 * colours, applies an underline, and reads back the runs of a shape's text that carry a given
 * style and colour. Tests compare these runs with what the add-in's clear, ignore and replace
 * paths leave behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Office.Core;
using Newtonsoft.Json;
using Ralmevik.Core.Login.APIResponseProperties;
using Ralmevik.Core.Manager;
using Ralmevik.Core.RestAPIMapper;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.Utils;
using Ralmevik.Stubs.Office;

namespace Ralmevik.Tests
{
    public abstract class PowerPointHostTest : HostTest
    {
        protected readonly ApplicationManagerPpt pptManager = ApplicationManagerPpt.GetInstance();

        /// <summary>An empty presentation.</summary>
        protected InMemoryPresentation Open([CallerMemberName] string name = null)
        {
            // CallerMemberName makes the calling test's name the presentation's name, so each test
            // holds its findings under its own key.
            var presentation = new InMemoryPresentation(name);
            Host(presentation.Application, name);
            return presentation;
        }

        /// <summary>The findings of a status reply, each occurrence mapped as ProofingRestAPI.AddItemToInMemoryResponseList does.</summary>
        protected List<ReConstructedApiResponse> Map(string findings)
        {
            // Each occurrence of each finding becomes one entry, in order. An occurrence whose
            // text no longer maps can yield a null entry, as PowerPointTests asserts.
            return JsonConvert.DeserializeObject<StatusHttpResponse.F[]>(findings)
                .SelectMany(f => f.occurrences.Select(o => ReConstructedApiMapper.MappingReConstructedAPI_PPT(appManager, pptManager, f, o)))
                .ToList();
        }

        /// <summary>A mapped finding underlined as ApplicationManagerPpt.BatchUnderlineByParagraph does, and held for the presentation.</summary>
        protected ReConstructedApiResponse Flag(InMemoryPresentation presentation, string finding, int color)
        {
            // The single finding is wrapped in brackets to reuse Map. Single throws unless it has
            // exactly one occurrence.
            var flagged = Map("[" + finding + "]").Single();
            PowerPointHost.Underline(flagged.PPRange, color);
            // Blocks on the async add so that Flag stays synchronous for the tests that call it.
            HandleMultipleInstances.AddToGlobalApiResponseDictionary(presentation.FullName, flagged).GetAwaiter().GetResult();
            return flagged;
        }
    }

    internal static class PowerPointHost
    {
        /// <summary>The colours BatchUnderlineByParagraph gives a finding (default, t=5, t=2 with o=8, t=6 with b ending 80/85).</summary>
        public static int Red => Rgb(239, 0, 24);
        public static int Amber => Rgb(244, 162, 41);
        public static int Purple => Rgb(128, 0, 128);
        public static int Green => Rgb(0, 128, 0);

        /// <summary>
        /// Colour values come from the add-in's own RGB helper, so they compare equal to the values
        /// its code sets.
        /// </summary>
        public static int Rgb(int red, int green, int blue) => ApplicationManager.GetInstance().RGB(red, green, blue);

        /// <summary>
        /// The default is the heavy line. Both style and colour are set, because Marked and the
        /// clear match on both.
        /// </summary>
        public static void Underline(TextRange2 range, int color, MsoTextUnderlineType style = MsoTextUnderlineType.msoUnderlineHeavyLine)
        {
            range.Font.UnderlineStyle = style;
            range.Font.UnderlineColor.RGB = color;
        }

        /// <summary>The runs of the shape's text underlined in the style and colour.</summary>
        public static List<string> Marked(InMemoryShape shape, int color, MsoTextUnderlineType style = MsoTextUnderlineType.msoUnderlineHeavyLine)
        {
            TextRange2 text = shape.TextFrame2.TextRange;
            var runs = new List<string>();
            string run = "";
            // Runs one past the end so the last run is flushed. For text "ab" with only "b"
            // matching: i=2 gives run "b", and i=3 fails the length test and adds "b".
            for (int i = 1; i <= text.Length + 1; i++)
            {
                // Characters are 1-based.
                var character = text.get_Characters(i, 1);
                // Both style and colour must match, so a single red line is not counted as a heavy
                // red one.
                if (i <= text.Length && character.Font.UnderlineStyle == style && character.Font.UnderlineColor.RGB == color)
                {
                    run += character.Text;
                    continue;
                }
                // Only non-empty runs are added, so two matching words split by an unmarked space
                // give two entries.
                if (run.Length > 0) runs.Add(run);
                run = "";
            }
            return runs;
        }
    }
}
