using System;
using System.ComponentModel;

namespace NinjaManagerApp
{
    /// <summary>
    /// One weekday of the schedule. The boxes show and save the strings; the scheduler reads the
    /// numbers from them.
    /// </summary>
    public class DayEntry : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string Day { get; set; }

        /// <summary>
        /// Matches DayOfWeek: Sunday is 0.
        /// </summary>
        public int DayNo { get; set; }

        /// <summary>
        /// Whether this day takes part in the schedule.
        /// </summary>
        public bool NTCallActive { get; set; }

        public string HourString { get; set; } = "00";

        public string MinuteString { get; set; } = "00";

        public int Hour => int.TryParse(HourString, out var hour) ? hour : 0;

        public int Minute => int.TryParse(MinuteString, out var minute) ? minute : 0;

        public DateTime RunTime { get; set; }

        public void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
