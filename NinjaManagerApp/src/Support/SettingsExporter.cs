/*
 * Deletes the db subfolders of the NinjaTrader user folder that the settings tick, either on
 * demand or at most once per daily time window on a chosen weekday. DeleteIfDue checks the
 * schedule and then calls DeleteNow. DeleteNow stamps LastDeleteTime on the shared Settings
 * object, and that stamp is what stops a second run inside the same window.
 */
using System;
using System.IO;
using NinjaManagerApp;

namespace Support
{
    /// <summary>
    /// Cleans NinjaTrader's data folders that the settings choose.
    /// </summary>
    internal class SettingsExporter
    {
        private Settings Settings { get; }

        internal SettingsExporter(Settings settings)
        {
            Settings = settings;
        }

        /// <summary>
        /// Deletes the chosen folders now.
        /// </summary>
        internal void DeleteNow(Action<string> log)
        {
            var chosen = new[]
            {
                (Settings.DeleteCache, "cache"),
                (Settings.DeleteTick, "tick"),
                (Settings.DeleteMinute, "minute"),
                (Settings.DeleteDaily, "day"),
            };

            foreach (var (delete, folder) in chosen)
            {
                if (!delete)
                    continue;

                var path = Path.Combine(AppPaths.NtUserDir, "db", folder);
                try
                {
                    // A folder that is already gone still logs "Deleted". A failure is logged and
                    // the loop moves on, so one locked folder does not stop the others.
                    if (Directory.Exists(path))
                        Directory.Delete(path, true);
                    log("Deleted " + path);
                }
                catch (Exception ex)
                {
                    log(ex.Message);
                }
            }

            // The stamp is set even when a delete failed or nothing was ticked.
            Settings.LastDeleteTime = DateTime.Now;
        }

        /// <summary>
        /// Cleans when enabled, on the chosen day, inside today's window and not yet done in it.
        /// </summary>
        internal bool DeleteIfDue(Action<string> log)
        {
            var now = DateTime.Now;
            var from = TodayAt(Settings.DelFromHourString, Settings.DelFromMinuteString);
            var to = TodayAt(Settings.DelToHourString, Settings.DelToMinuteString);

            // The weekday test compares enum values with DayOfWeek, where Sunday is 0.
            // LastDeleteTime at or after today's start time means the cleanup already ran in this
            // window.
            if (!Settings.EnableDelete
                || (Settings.DeleteDay != Settings.DeleteDays.EachDay && (int)Settings.DeleteDay != (int)now.DayOfWeek)
                || now < from || now > to || Settings.LastDeleteTime >= from)
                return false;

            DeleteNow(log);
            return true;
        }

        /// <summary>
        /// A string that does not parse counts as 0, so "ab" and "30" give today at 00:30. AddHours
        /// does not wrap, so "24" and "00" give tomorrow at 00:00.
        /// </summary>
        private static DateTime TodayAt(string hour, string minute)
            => DateTime.Today.AddHours(int.TryParse(hour, out var h) ? h : 0).AddMinutes(int.TryParse(minute, out var m) ? m : 0);
    }
}
