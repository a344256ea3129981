using System;
using System.Diagnostics;
using System.Linq;
using NinjaManagerApp;

namespace Support
{
    /// <summary>
    /// Starts NinjaTrader and watches it during a run. The same host serves the next run.
    /// </summary>
    internal class NtProcessHost : IDisposable
    {
        private ProcessWatcher Watcher { get; set; }

        /// <summary>
        /// When NinjaTrader already runs, reports its start time and returns true.
        /// </summary>
        internal bool IsRunning(Action<bool, DateTime> onRunning)
        {
            var running = Process.GetProcessesByName("NinjaTrader").FirstOrDefault();
            if (running == null)
                return false;

            onRunning(true, running.StartTime);
            return true;
        }

        /// <summary>
        /// Starts the exe at the priority and calls onExit when it exits while watched. False when
        /// it could not start.
        /// </summary>
        internal bool Start(string exe, Settings.Priorities priority, Action onExit)
        {
            try
            {
                var process = Process.Start(exe);
                process.PriorityClass = (ProcessPriorityClass)Enum.Parse(typeof(ProcessPriorityClass), priority.ToString());
                Watcher = new ProcessWatcher();
                Watcher.Watch(process, (sender, e) => onExit());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            Watcher?.Dispose();
        }
    }
}
