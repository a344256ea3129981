/*
 * Checks the parts of the app that read or write the NinjaTrader user folder: the connection and
 * workspace lists, preparing the empty workspace, the scheduled db cleanup and the process host.
 * Each test except the last starts from Sandbox.FreshNtFolder, so files from one test never reach
 * another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using NinjaManagerApp;
using Support;
using Xunit;

namespace NinjaManager.Tests
{
    public class NinjaTraderFolderTests
    {
        [Fact]
        public void ConnectionsAndWorkspacesComeFromTheNinjaTraderFolder()
        {
            var nt = Sandbox.FreshNtFolder();
            File.WriteAllText(Path.Combine(nt, "Config.xml"),
                "<NinjaTrader><ConnectOptions><Name>Rithmic</Name></ConnectOptions><ConnectOptions><Name>Kinetick</Name></ConnectOptions><ConnectOptions><Name>Simulated</Name></ConnectOptions></NinjaTrader>");
            // The index file and the empty workspace are written next to two real workspaces. The
            // assertion further down shows that only the real ones are offered, sorted by name.
            foreach (var name in new[] { "Stocks", "Futures", "_Workspaces", AppPaths.EmptyWorkspace })
                File.WriteAllText(Path.Combine(AppPaths.WorkspacesDir, name + ".xml"), "<NinjaTrader/>");
            var login = ResourceLoader.GetString(1861);
            var logout = ResourceLoader.GetString(1900);

            var settings = Sandbox.StartCore().ActiveSettings;

            // The names from Config.xml come back sorted, and the two fixed resource entries
            // follow them.
            Assert.Equal(new[] { "Kinetick", "Rithmic", "Simulated", login, logout }, settings.Connections.Select(c => c.Name));
            Assert.Equal(new[] { "Futures", "Stocks" }, settings.Workspaces.Select(w => w.Name));

            // Unticking closes the gap, so the ticked order is kept.
            var byName = settings.Connections.ToDictionary(c => c.Name);
            byName["Simulated"].IsEnabled = true;
            byName["Kinetick"].IsEnabled = true;
            byName["Rithmic"].IsEnabled = true;
            byName["Kinetick"].IsEnabled = false;
            // The orders are given in list order Kinetick, Rithmic, Simulated. They were ticked as
            // Simulated 1, Kinetick 2, Rithmic 3. When Kinetick is unticked it goes to -1 and
            // Rithmic moves from 3 to 2.
            Assert.Equal(new[] { -1, 2, 1, -1, -1 }, settings.Connections.Select(c => c.Order));

            byName[login].IsEnabled = true;
            // After the login entry is ticked and SetConnectionEnabled is called on it, it is the
            // only entry left enabled. Ticking Kinetick the same way next turns the login entry
            // off again.
            settings.SetConnectionEnabled(login);
            Assert.Equal(new[] { login }, settings.Connections.Where(c => c.IsEnabled).Select(c => c.Name));

            byName["Kinetick"].IsEnabled = true;
            settings.SetConnectionEnabled("Kinetick");
            Assert.Equal(new[] { "Kinetick" }, settings.Connections.Where(c => c.IsEnabled).Select(c => c.Name));
        }

        [Fact]
        public void WithoutAConfigFileOnlyTheFixedEntriesAreOffered()
        {
            Sandbox.FreshNtFolder();

            var settings = Sandbox.StartCore().ActiveSettings;

            Assert.Equal(new[] { ResourceLoader.GetString(1861), ResourceLoader.GetString(1900) }, settings.Connections.Select(c => c.Name));
            Assert.Empty(settings.Workspaces);
        }

        [Fact]
        public void TheEmptyWorkspaceIsPreparedOnlyWhenUsedAndWorkspacesAreNotLeft()
        {
            Sandbox.FreshNtFolder();
            var settings = new Settings { UseEmptyWorkspace = true, LeaveWorkspaces = true };

            // This first call has both flags on and the second has both off. Neither combination
            // prepares anything, as the empty folder shows.
            SettingsApplier.PrepareEmptyWorkspace(settings);
            settings.UseEmptyWorkspace = false;
            settings.LeaveWorkspaces = false;
            SettingsApplier.PrepareEmptyWorkspace(settings);

            Assert.False(SettingsApplier.UsesEmptyWorkspace(settings));
            Assert.Empty(Directory.GetFiles(AppPaths.WorkspacesDir));

            settings.UseEmptyWorkspace = true;
            // With UseEmptyWorkspace on and LeaveWorkspaces off, the file is written and the index
            // lists it as open and active. GetAllWorkspaces still leaves it out.
            SettingsApplier.PrepareEmptyWorkspace(settings);

            Assert.True(SettingsApplier.UsesEmptyWorkspace(settings));
            Assert.True(File.Exists(Path.Combine(AppPaths.WorkspacesDir, AppPaths.EmptyWorkspace + ".xml")));
            var index = XDocument.Load(Path.Combine(AppPaths.WorkspacesDir, "_Workspaces.xml")).Root;
            Assert.Equal(new[] { AppPaths.EmptyWorkspace }, index.Element("OpenWorkspaces").Elements().Select(e => e.Value));
            Assert.Equal(AppPaths.EmptyWorkspace, (string)index.Element("ActiveWorkspace"));
            Assert.Empty(AppPaths.GetAllWorkspaces());
        }

        [Fact]
        public void TheCleanupDeletesTheChosenFoldersOnlyWhenDue()
        {
            var nt = Sandbox.FreshNtFolder();
            foreach (var folder in new[] { "cache", "tick", "minute", "day" })
            {
                Directory.CreateDirectory(Path.Combine(nt, "db", folder));
                File.WriteAllText(Path.Combine(nt, "db", folder, "data.ncd"), "");
            }
            File.WriteAllText(Path.Combine(nt, "db", "keep.txt"), "");
            var now = DateTime.Now;
            // DeleteDay is set to tomorrow, wrapping Saturday 6 to Sunday 0. EnableDelete is left
            // at its default, so the first call is refused on that ground.
            var settings = new Settings
            {
                DeleteCache = true,
                DeleteMinute = true,
                DeleteDay = (Settings.DeleteDays)(((int)now.DayOfWeek + 1) % 7),
                DelFromHourString = "00",
                DelFromMinuteString = "00",
                DelToHourString = "23",
                DelToMinuteString = "59",
            };
            var exporter = new SettingsExporter(settings);
            var log = new List<string>();

            Assert.False(exporter.DeleteIfDue(log.Add));
            settings.EnableDelete = true;
            Assert.False(exporter.DeleteIfDue(log.Add));
            settings.DeleteDay = (Settings.DeleteDays)(int)now.DayOfWeek;
            // Moving the start to the next hour puts it after now. At 23:xx the string "24" parses
            // to midnight tomorrow, which is still later than now.
            settings.DelFromHourString = (now.Hour + 1).ToString();
            Assert.False(exporter.DeleteIfDue(log.Add));
            Assert.Empty(log);

            settings.DelFromHourString = "00";
            // The window 00:00 to 23:59 covers the present time.
            Assert.True(exporter.DeleteIfDue(log.Add));

            // There is one log line for each ticked folder, cache and minute. The unticked folders
            // and keep.txt, which sits directly in db, are kept.
            Assert.Equal(2, log.Count);
            Assert.False(Directory.Exists(Path.Combine(nt, "db", "cache")));
            Assert.False(Directory.Exists(Path.Combine(nt, "db", "minute")));
            Assert.True(File.Exists(Path.Combine(nt, "db", "tick", "data.ncd")));
            Assert.True(File.Exists(Path.Combine(nt, "db", "day", "data.ncd")));
            Assert.True(File.Exists(Path.Combine(nt, "db", "keep.txt")));

            // Done once in today's window.
            Assert.False(exporter.DeleteIfDue(log.Add));
        }

        [Fact]
        public void NinjaTraderExitingDuringTheRunIsReportedUntilTheHostStopsWatching()
        {
            // A shell script that exits after 0.3 seconds stands in for the executable. The test
            // therefore needs a Unix file system that accepts UnixFileMode.
            var exe = Path.Combine(Sandbox.Home, "NinjaTrader.sh");
            File.WriteAllText(exe, "#!/bin/sh\nsleep 0.3\n");
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var host = new NtProcessHost();
            var exited = new ManualResetEventSlim();
            var exitedUnwatched = new ManualResetEventSlim();

            // Start returns true, and the callback fires once the process exits.
            Assert.True(host.Start(exe, Settings.Priorities.Normal, exited.Set));
            Assert.True(exited.Wait(5000));

            Assert.True(host.Start(exe, Settings.Priorities.Normal, exitedUnwatched.Set));
            // After Dispose the callback does not run within 1.5 seconds, even though the script
            // has already exited by then.
            host.Dispose();
            Assert.False(exitedUnwatched.Wait(1500));

            // Start returns false for a path that does not exist.
            Assert.False(host.Start(Path.Combine(Sandbox.Home, "missing.exe"), Settings.Priorities.Normal, () => { }));
        }
    }
}
