using System;
using System.IO;
using System.Reflection;
using System.Xml;
using log4net;
using log4net.Config;
using Ralmevik.Core.Enums;
using Ralmevik.Core.Utils;
using Xunit;

namespace Ralmevik.Tests
{
    /// <summary>
    /// What of the starts (002_part/src/*/ThisAddIn.cs, issue 9) loads under Mono: the ThisAddIn classes and the ribbon
    /// don't, so these go from the add-in's embedded logger configuration.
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
            AddIn.Start(ApplicationMode.STYLEGUARD_DEV); // AddInStart.CreateRibbon sets the mode before the log folder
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
    }
}
