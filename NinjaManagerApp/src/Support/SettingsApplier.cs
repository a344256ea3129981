using System;
using System.IO;
using System.Xml.Linq;
using NinjaManagerApp;

namespace Support
{
    /// <summary>
    /// Prepares NinjaTrader's files before it starts.
    /// </summary>
    internal static class SettingsApplier
    {
        /// <summary>
        /// Writes the empty helper workspace and makes it the one workspace NinjaTrader opens at
        /// start, so the add-on can open the chosen ones one by one.
        /// </summary>
        internal static void PrepareEmptyWorkspace(Settings settings)
        {
            if (!UsesEmptyWorkspace(settings))
                return;

            Directory.CreateDirectory(AppPaths.WorkspacesDir);
            new XDocument(new XElement("NinjaTrader")).Save(Path.Combine(AppPaths.WorkspacesDir, AppPaths.EmptyWorkspace + ".xml"));
            new XDocument(new XElement("NinjaTrader",
                new XElement("OpenWorkspaces", new XElement("Workspace", AppPaths.EmptyWorkspace)),
                new XElement("ActiveWorkspace", AppPaths.EmptyWorkspace)))
                .Save(Path.Combine(AppPaths.WorkspacesDir, "_Workspaces.xml"));
        }

        /// <summary>
        /// Whether PrepareEmptyWorkspace prepares the empty workspace.
        /// </summary>
        internal static bool UsesEmptyWorkspace(Settings settings) => settings.UseEmptyWorkspace && !settings.LeaveWorkspaces;

        internal static void SetLastUse(Settings settings)
        {
            settings.LastUse = DateTime.Now;
        }
    }
}
