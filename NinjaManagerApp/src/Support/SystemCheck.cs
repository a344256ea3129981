using System;
using System.IO;

namespace Support
{
    internal static class SystemCheck
    {
        /// <summary>
        /// The path of the 64-bit or 32-bit NinjaTrader.exe, or empty when that one is not installed.
        /// </summary>
        internal static string GetNtExePath(bool is64)
        {
            var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NinjaTrader 8", is64 ? "bin64" : "bin", "NinjaTrader.exe");
            return File.Exists(exe) ? exe : string.Empty;
        }

        /// <summary>
        /// Whether NinjaTrader's user folder exists.
        /// </summary>
        internal static bool NtUserDirExists() => Directory.Exists(AppPaths.NtUserDir);
    }
}
