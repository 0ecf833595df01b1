using System;
using System.Xml;

namespace Ralmevik.Core.Utils
{
    public static class OfficeLoggingConfiguration
    {
        // Dev/QA raises the root log level to DEBUG; Prod stays at WARN.
        // Fails fast when the configuration has no root level element.
        public static void ConfigureLevel(XmlElement configuration, bool isDev)
        {
            // Expects a log4net-style element with root/level beneath the given node.
            var level = configuration.SelectSingleNode("root/level") as XmlElement
                        ?? throw new InvalidOperationException("Office logging configuration has no root level.");

            // WARN retains the user-facing warnings in client logs; DEBUG adds detail.
            level.SetAttribute("value", isDev ? "DEBUG" : "WARN");
        }
    }
}
