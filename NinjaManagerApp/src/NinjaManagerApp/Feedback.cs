/*
 * Builds a timestamped feedback entry, prefixing the message when its type is "Error", and offers
 * a public method to raise property-change notifications.
 */
using System;
using System.ComponentModel;

namespace NinjaManagerApp
{
 public class Feedback : INotifyPropertyChanged
 {
        /// <summary>
        /// Passes an empty type, so no error prefix is added.
        /// </summary>
        public Feedback(string message) : this(message, "")
        {
        }

        public Feedback(string message, string type)
        {
            if (type == "Error")
            {
                message = "Error: " + message;
            } 

            Message = message;
            Time = DateTime.Now;
            // Uses a 12-hour clock with an AM/PM designator, so 14:05:09 becomes "02:05:09 PM".
            TimeString = Time.ToString("hh:mm:ss tt");
            Type = type;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string TimeString { get; set; }
        public string Message { get; set; }
        public string Type { get; set; }

        #region Data
        #region Properties
        internal DateTime Time { get; set; }
        #endregion
        #endregion

        public void OnPropertyChanged(string propertyName)
        {
            // With no subscribed handler, nothing is raised.
            if(PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
