/*
 * Builds the connection list: it reads every Name under ConnectOptions in NinjaTrader's
 * Config.xml, then appends two fixed entries taken from the resource texts.
 */
using System.Collections.Generic;
using System.IO;
using NinjaManagerApp;

namespace Support
{
    internal static class ConnectionSource
    {
        /// <summary>
        /// The connections configured in NinjaTrader's Config.xml, then the two fixed entries.
        /// </summary>
        internal static List<string> GetConnections(Settings settings)
        {
            using (var config = new XmlConfigFile(Path.Combine(AppPaths.NtUserDir, "Config.xml")))
            {
                var names = config.GetValues("//ConnectOptions/Name");
                // The fixed entries are added after the configured names, so they always end the
                // list.
                names.Add(ResourceLoader.GetString(1861));
                names.Add(ResourceLoader.GetString(1900));
                return names;
            }
        }
    }
}
