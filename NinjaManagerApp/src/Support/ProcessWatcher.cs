using System;
using System.Diagnostics;

namespace Support
{
    /// <summary>
    ///     Returns various information about the currently active NTA instance
    /// </summary>
    internal class ProcessWatcher : IDisposable
    {
        #region Properties

        internal Process NtProcess { get; set; }

        internal bool IsRunning { get; set; }

        #endregion

        #region EventHandler

        private EventHandler Handler { get; set; } = null;

        #endregion

        #region Methods
        /// <summary>
        /// Watches the process and attaches the handler to its Exited event.
        /// </summary>
        internal void Watch(Process process, EventHandler handler)
        {
            NtProcess = process;
            Handler = handler;
            NtProcess.EnableRaisingEvents = true;
            NtProcess.Exited += Handler;
        }

        /// <summary>
        /// Detaches the Exited handler before dropping the reference, so the process no longer
        /// calls back into this watcher. The Process object is not disposed here.
        /// </summary>
        public void Dispose()
        {
            if (NtProcess != null)
            {
                if (Handler != null)
                {
                    NtProcess.Exited -= Handler;
                }
            }

            NtProcess = null;
        }
        #endregion

    }
}
