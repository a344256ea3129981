using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Support
{
    /// <summary>
    /// Where the app keeps its save file and where NinjaTrader 8 keeps the user's files.
    /// </summary>
    internal static class AppPaths
    {
        /// <summary>
        /// The helper workspace that NinjaTrader opens at start; the add-on closes it at the end.
        /// </summary>
        internal const string EmptyWorkspace = "_NinjaManagerEmptyWs";

        internal static string NtUserDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NinjaTrader 8");

        internal static string WorkspacesDir => Path.Combine(NtUserDir, "workspaces");

        internal static string GetSaveFilePath()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NinjaManagerApp");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "NinjaManagerSettings.xml");
        }

        /// <summary>
        /// The workspace files' names, without the index and the helper workspace.
        /// </summary>
        internal static List<string> GetAllWorkspaces()
        {
            if (!Directory.Exists(WorkspacesDir))
                return new List<string>();

            return Directory.GetFiles(WorkspacesDir, "*.xml")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(name => name != "_Workspaces" && name != EmptyWorkspace)
                .ToList();
        }
    }
}
