using System;
using System.IO;
using System.Runtime.CompilerServices;
using NinjaManagerApp;
using Support;
using Xunit;

// The tests share the process's HOME and the pipes' fixed names.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NinjaManager.Tests
{
    /// <summary>
    /// Points NinjaTrader's user folder and the app's save file at a temporary HOME.
    /// </summary>
    internal static class Sandbox
    {
        internal static string Home { get; private set; }

        [ModuleInitializer]
        internal static void UseTemporaryHome()
        {
            Home = Path.Combine(Path.GetTempPath(), "NinjaManagerTests-" + Guid.NewGuid().ToString("N"));
            // .NET gives the special folders only when they exist.
            Directory.CreateDirectory(Path.Combine(Home, "Documents"));
            Directory.CreateDirectory(Path.Combine(Home, ".config"));
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        }

        /// <summary>
        /// Starts from an empty NinjaTrader user folder with a workspaces folder and no save file.
        /// </summary>
        internal static string FreshNtFolder()
        {
            if (Directory.Exists(AppPaths.NtUserDir))
                Directory.Delete(AppPaths.NtUserDir, true);
            File.Delete(AppPaths.GetSaveFilePath());
            Directory.CreateDirectory(AppPaths.WorkspacesDir);
            return AppPaths.NtUserDir;
        }

        /// <summary>
        /// A Core loaded from the save file as its constructor does; the window is not made here.
        /// </summary>
        internal static Core StartCore()
        {
            var core = (Core)RuntimeHelpers.GetUninitializedObject(typeof(Core));
            core.SaveHolder = SaveHolder.LoadFromXml(core);
            return core;
        }
    }
}
