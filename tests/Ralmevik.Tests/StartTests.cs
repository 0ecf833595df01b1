using System;
using System.IO;
using System.Reflection;
using System.Xml;
using log4net;
using log4net.Config;
using Microsoft.Office.Core;
using Ralmevik.Core.Enums;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Utils;
using Ralmevik.Stubs.Office;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace Ralmevik.Tests
{
    /// <summary>
    /// What of the starts (002_part/src/*/ThisAddIn.cs, issue 9) loads under Mono: the ThisAddIn classes and the ribbon
    /// don't, so these go from the add-in's embedded logger configuration and the application object it hands on.
    /// </summary>
    public class StartTests
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(StartTests));

        [Fact]
        public void TheStartsLoggerWritesWarningsButNoDebugLinesToTheLogUnderAppData()
        {
            string folder = TempFolder();
            string appData = Path.Combine(folder, "AppData");
            string previous = Environment.GetEnvironmentVariable("APPDATA");
            Environment.SetEnvironmentVariable("APPDATA", appData);
            try
            {
                XmlElement config = AddInsLoggerConfig();
                OfficeLoggingConfiguration.ConfigureLevel(config, isDev: false);
                XmlConfigurator.Configure(config); // Ribbon.InitLogger (Ribbon.cs:685); Ribbon can't load here
                logger.Debug("debug at start");
                logger.Warn("warning at start");
                LogManager.ResetConfiguration();

                // The configuration's Windows path; on Mono its backslashes are part of a file name in the temp folder.
                string log = File.ReadAllText(appData + @"\StyleGuard Pro\Logs\StyleGuardPro.log");
                Assert.Contains("WARN  Ralmevik.Tests.StartTests - warning at start", log);
                Assert.DoesNotContain("debug at start", log);
            }
            finally
            {
                LogManager.ResetConfiguration();
                Environment.SetEnvironmentVariable("APPDATA", previous);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void InDevModeDebugLinesGoToTheHostsLogFolder()
        {
            string folder = TempFolder();
            string previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder); // %APPDATA% on Mono
            try
            {
                XmlElement config = AddInsLoggerConfig();
                PelrilorSettingsUtils.ConfigureDevLogFile(config, "Word", "StyleGuardPro.log");
                OfficeLoggingConfiguration.ConfigureLevel(config, isDev: true);
                XmlConfigurator.Configure(config);
                logger.Debug("debug in dev");
                LogManager.ResetConfiguration();

                string log = File.ReadAllText(Path.Combine(folder, "StyleGuard Dev", "Word", "Logs", "StyleGuardPro.log"));
                Assert.Contains("DEBUG Ralmevik.Tests.StartTests - debug in dev", log);
            }
            finally
            {
                LogManager.ResetConfiguration();
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TheHostIsToldFromTheApplicationObjectTheStartHandsOn()
        {
            var appManager = ApplicationManager.GetInstance();
            object previous = appManager.ThisAddInApplication;
            try
            {
                var hosts = new (object application, bool word, bool outlook, bool powerPoint)[]
                {
                    (new InMemoryWordApplication(null), true, false, false),
                    (new TestOutlookApplication(), false, true, false),
                    (new TestPowerPointApplication(), false, false, true),
                };
                foreach (var host in hosts)
                {
                    // Ribbon.SetAddInApplication (Ribbon.cs:690), called by each start before GetCustomUI.
                    appManager.ThisAddInApplication = host.application;

                    Assert.Equal((host.word, host.outlook, host.powerPoint),
                        (appManager.IsWordApplication, appManager.IsOutlookApplication, appManager.IsPowerPointApplication));
                    // GetCustomUI adds the context menus above version 12.
                    Assert.Equal(16, appManager.GetApplicationMajorVersion());
                }
            }
            finally
            {
                appManager.ThisAddInApplication = previous;
            }
        }

        [Fact]
        public void TheVersionNoticeAsksForTheHostAndTheAddInVersionTheStartSets()
        {
            var appManager = ApplicationManager.GetInstance();
            object previousApplication = appManager.ThisAddInApplication;
            Version previousVersion = ApplicationManager.version;
            try
            {
                appManager.ThisAddInApplication = new TestOutlookApplication();
                // As the Word and PowerPoint starts and ExplorerWrapper.InitializeHeavy set it, from the add-in's assembly.
                ApplicationManager.version = new Version(2, 5, 7, 11);

                // What NotificationAPI.CheckForUpdatedVersionAsync puts in its query (NotificationAPI.cs:46-48).
                Assert.Equal(appManager.GetOutlookParentAppId(), appManager.GetParentAppId());
                Assert.Equal("2.5.7", appManager.GetStyleGuardProVersion());
            }
            finally
            {
                appManager.ThisAddInApplication = previousApplication;
                ApplicationManager.version = previousVersion;
            }
        }

        /// <summary>The configuration each start loads from its own assembly (ThisAddIn.cs, CreateRibbonExtensibilityObject).</summary>
        private static XmlElement AddInsLoggerConfig()
        {
            var config = new XmlDocument();
            config.Load(Assembly.Load("StyleGuardPro").GetManifestResourceStream("StyleGuardPro.log4net.config"));
            return config.DocumentElement;
        }

        private static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "StartTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // Public: the ribbon reads Version late-bound, and the binder sees only public types.
        public sealed class TestOutlookApplication : Outlook.Application
        {
            public string Version => "16.0";
            public Outlook.Explorer ActiveExplorer() => throw new NotImplementedException();
            public Outlook.Inspector ActiveInspector() => throw new NotImplementedException();
            public dynamic ActiveWindow() => throw new NotImplementedException();
            public Outlook.Inspectors Inspectors => throw new NotImplementedException();
            public LanguageSettings LanguageSettings => throw new NotImplementedException();
            public string Name => throw new NotImplementedException();
            public void Quit() => throw new NotImplementedException();
            event Outlook.ApplicationEvents_11_QuitEventHandler Outlook.ApplicationEvents_11_Event.Quit { add { } remove { } }
        }

        public sealed class TestPowerPointApplication : PowerPoint.Application
        {
            public string Version => "16.0";
            public PowerPoint.Presentation ActivePresentation => throw new NotImplementedException();
            public PowerPoint.DocumentWindow ActiveWindow => throw new NotImplementedException();
            public int HWND => throw new NotImplementedException();
            public LanguageSettings LanguageSettings => throw new NotImplementedException();
            public string Name => throw new NotImplementedException();
#pragma warning disable CS0067 // never raised: only the host's type is read
            public event PowerPoint.EApplication_WindowSelectionChangeEventHandler WindowSelectionChange;
            public event PowerPoint.EApplication_WindowBeforeRightClickEventHandler WindowBeforeRightClick;
            public event PowerPoint.EApplication_WindowActivateEventHandler WindowActivate;
            public event PowerPoint.EApplication_PresentationCloseEventHandler PresentationClose;
            public event PowerPoint.EApplication_PresentationOpenEventHandler PresentationOpen;
            public event PowerPoint.EApplication_AfterNewPresentationEventHandler AfterNewPresentation;
            public event PowerPoint.EApplication_AfterPresentationOpenEventHandler AfterPresentationOpen;
#pragma warning restore CS0067
        }
    }
}
