using System.Reflection;
using System.Xml;
using Ralmevik.Core;
using Ralmevik.Core.Enums;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Menu;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.Utils;

namespace StyleGuardPro
{
    /// <summary>
    /// What every host's ThisAddIn does when Office asks for the ribbon: Office calls its GetCustomUI straight after,
    /// before Startup, so the ribbon gets the logger, the host application and the saved options here.
    /// </summary>
    internal static class AddInStart
    {
        internal static Ribbon CreateRibbon(object application, string officeAppFolder)
        {
            var ribbon = new Ribbon(ApplicationMode.STYLEGUARD);
            var loggerConfig = new XmlDocument();
            loggerConfig.Load(Assembly.GetExecutingAssembly().GetManifestResourceStream("StyleGuardPro.log4net.config"));
            bool isDev = ApplicationManager.GetInstance().IsStyleGuardDevMode;
            if (isDev) PelrilorSettingsUtils.ConfigureDevLogFile(loggerConfig.DocumentElement, officeAppFolder, "StyleGuardPro.log");
            OfficeLoggingConfiguration.ConfigureLevel(loggerConfig.DocumentElement, isDev);
            ribbon.InitLogger(loggerConfig.DocumentElement);

            ApplicationManager.CurrentApplication = application;
            ApplicationManager.version = Assembly.GetExecutingAssembly().GetName().Version;
            ContextMenuFunctions.BuildVersion = $"{ApplicationManager.version}";
            ribbon.SetAddInApplication(application);
            PelrilorSettingsUtils.ReadUserOptions().GetAwaiter().GetResult();
            _ = PelrilorSettingsUtils.GetDisplayType();
            return RibbonInstanceHolder.RibbonInstance = ribbon;
        }

        /// <summary>
        /// Forgets the findings, ignored words and paragraph count of a document or presentation that closes.
        /// </summary>
        internal static void ClearDocumentState(object document)
        {
            var docKey = HandleMultipleInstances.GenerateUniqueKey(document);
            _ = HandleMultipleInstances.RemoveGlobalApiResponseDictionary(docKey);
            _ = HandleMultipleInstances.ClearGlobalIgnoredWordsDictionary(docKey);
            _ = HandleMultipleInstances.ClearTempParaCountDictionary(docKey);
        }
    }
}
