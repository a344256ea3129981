/*
 * Calls Core's private SchedulerValidDate through reflection to check how the next run is chosen
 * from the active weekdays.
 */
using System;
using System.Reflection;
using NinjaManagerApp;
using Xunit;

namespace NinjaManager.Tests
{
    public class SchedulerTests
    {
        [Fact]
        public void NextRunIsTheNearestActiveDayAndSkipsTheMinuteOfTheLastStart()
        {
            Sandbox.FreshNtFolder();
            var core = Sandbox.StartCore();
            var validDate = typeof(Core).GetMethod("SchedulerValidDate", BindingFlags.Instance | BindingFlags.NonPublic);
            Func<bool> schedule = () => (bool)validDate.Invoke(core, null);
            var now = DateTime.Now;
            DayEntry DaysAhead(int days, int hour, int minute)
            {
                // Days is indexed by DayOfWeek, so an offset of 2 from Friday (5) lands on Sunday
                // (0).
                var day = core.ActiveSettings.Days[((int)now.DayOfWeek + days) % 7];
                day.NTCallActive = true;
                day.HourString = hour.ToString("00");
                day.MinuteString = minute.ToString("00");
                return day;
            }

            // With no active day there is nothing to schedule.
            Assert.False(schedule());

            DaysAhead(4, 6, 15);
            DaysAhead(2, 7, 30);
            Assert.True(schedule());
            var nearer = now.Date.AddDays(2).AddHours(7).AddMinutes(30);
            // Two days ahead at 07:30 comes before four days ahead at 06:15.
            Assert.Equal(nearer, core.NextRunTime);

            // Today's entry is set to the minute of the last start. It is pushed a full week
            // ahead, so NextRunTime stays at the run two days ahead.
            core.LastNtCallTime = DateTime.Now;
            var today = DaysAhead(0, core.LastNtCallTime.Hour, core.LastNtCallTime.Minute);
            Assert.True(schedule());
            Assert.Equal(core.LastNtCallTime.Date.AddDays(7).AddHours(today.Hour).AddMinutes(today.Minute), today.RunTime);
            Assert.Equal(nearer, core.NextRunTime);
        }
    }
}
