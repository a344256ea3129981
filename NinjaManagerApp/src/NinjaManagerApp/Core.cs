/*
 * Runs an external process on a weekly schedule or on demand, and reports progress as lines in a
 * shared feedback list. A one-second timer starts with the scheduler and then ticks less often the
 * further off NextRunTime is. Once that time is due, TryStartRun checks the executable and user
 * folder, pauses the scheduler and starts the process through NtProcessHost. It then sends the
 * settings as a command through CommunicatorApp on background tasks. FinishRun closes the pipes,
 * cancels the run's token and disposes the process host, and resumes the scheduler only after a
 * finished run. Feedback is always added to the list through the UI dispatcher.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Support;

namespace NinjaManagerApp
{
    public class Core
    {
		#region PUBLIC PROPERTIES

		/// <summary>
		/// ParentWindow and FeedbackList are static, so each new Core replaces the window and list
		/// that the static ShowMessage and ShowNotice use.
		/// </summary>
		public Core(ClientWindow parent)
        {
            ParentWindow = parent;
            SaveHolder = NinjaManagerApp.SaveHolder.LoadFromXml(this);
            Communicator = new CommunicatorApp(this);
            FeedbackList = new System.Collections.ObjectModel.ObservableCollection<Feedback>();
            NtProc = new NtProcessHost();
        }

        public CommunicatorApp Communicator { get; set; }
        internal NtProcessHost NtProc { get; set; }

        /// <summary>
        /// Newest entries go in at index 0, so the list reads newest first.
        /// </summary>
        public static System.Collections.ObjectModel.ObservableCollection<Feedback> FeedbackList { get; set; }

        internal static ClientWindow ParentWindow { get; set; }
        internal CommandSession ActiveJob { get; set; }
        /// <summary>
        /// Moves from Idle to Running in StartScheduler, from Running to Paused in PauseScheduler,
        /// and back to Running in ResumeScheduler; StopScheduler returns it to Idle from any other
        /// state.
        /// </summary>
        internal SchedulerStatus SchedulerState { get; set; }
        internal DateTime NextRunTime { get; set; }
        /// <summary>
        /// Set at the top of every TryStartRun, even one that fails its checks. SchedulerValidDate
        /// compares its hour and minute with now, so an attempt made in the current minute is not
        /// scheduled again for today.
        /// </summary>
        internal DateTime LastNtCallTime { get; set; }

        private System.Timers.Timer Scheduler { get; set; }
        /// <summary>
        /// Reset to false when a run starts and in FinishRun; it becomes true only once
        /// GetFeedbackAsync has sent the command.
        /// </summary>
        internal bool IsCommandSent { get; set; }
        /// <summary>
        /// Replaced with a new source for each run and cancelled in FinishRun; the feedback loop,
        /// the command send and the abort all use its token.
        /// </summary>
        private System.Threading.CancellationTokenSource CancelToken { get; set; }

        private string ScheduleString { get; set; }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool LockWorkStation();

        #endregion
        #region STARTUP/SHUTDOWN FUNCTIONS

        public SaveHolder SaveHolder { get; set; }

        internal Settings ActiveSettings { get; set; }

        internal bool WasCacheDelete { get; set; }

        /// <summary>
        /// Builds a CommandSession drawing into the window's containerImage and starts it; any
        /// exception goes to the feedback list instead of propagating.
        /// </summary>
        internal void StartSession()
        {
            try
            {
                ActiveJob = new CommandSession(this);
                ActiveJob.SetPictureBox(ParentWindow.containerImage);
                ActiveJob.Start();

                ShowMessage(StringTable.hd(3231), StringTable.hd(2346));
            }
            catch (Exception ex) { ShowMessage(ex.ToString(), StringTable.hd(1762)); }
        }

        /// <summary>
        /// Returns true only once the process has started and the background tasks are queued. A
        /// missing executable or user folder also stops the scheduler completely. Every later
        /// failure returns false with the scheduler left paused.
        /// </summary>
        internal bool TryStartRun(StartReason how)
        {
            LastNtCallTime = DateTime.Now;
            WasCacheDelete = false;

            // check EXE
            string exeName = SystemCheck.GetNtExePath(ActiveSettings.Bit == Settings.Bits.Bit64);
            if (string.IsNullOrWhiteSpace(exeName))
            {
                ShowMessage(StringTable.hd(3260), StringTable.hd(1762));
                StopScheduler(ScheduleStopReason.ErrorStop);
                return false;
            }

            // check root
            if (!SystemCheck.NtUserDirExists())
            {
                ShowMessage(StringTable.hd(3337), StringTable.hd(1762));
                StopScheduler(ScheduleStopReason.ErrorStop);
                return false;
            }

            // Pausing comes before the running check, so timer ticks cannot start a second attempt
            // while this one proceeds.
            PauseScheduler();

            // ignore if too early
            if (NtProc.IsRunning(NtDefaultError))
                return false;

            // The result is kept for GetFeedbackAsync, which passes it to ToCommandMessage.
            WasCacheDelete = DeleteCaches(false);

            SettingsApplier.PrepareEmptyWorkspace(ActiveSettings);

            if (SettingsApplier.UsesEmptyWorkspace(ActiveSettings))
                ShowMessage(StringTable.hd(3448), StringTable.hd(3513));

            ParentWindow.InvokeStateUpdate(1);

            SettingsApplier.SetLastUse(ActiveSettings);

            // RUN!
            try
            {
                IsCommandSent = false;
                CancelToken = new System.Threading.CancellationTokenSource();

                ShowMessage(StringTable.hd(3516), StringTable.hd(3513));

                // ActCantConnect is the callback for a failed connection; it ends the run as
                // Failed, which does not resume the scheduler.
                if(!NtProc.Start(exeName, ActiveSettings.Priority, ActCantConnect) )
                    return false;

                _ = ParentWindow.Dispatcher.InvokeAsync(() => { ParentWindow.ApplyVisibilityState(2); });

                // Both tasks run on the thread pool, and this method returns without waiting for
                // either one.
                _ = Task.Run(() => { Communicator.ProcessFeedbackAsync(CancelToken.Token); });
                _ = Task.Run(() => GetFeedbackAsync()); // not awaited on purpose

                return true;
            }
            catch (Exception ex) 
            {
                ShowMessage(StringTable.hd(3567) + ex, StringTable.hd(1762));
                return false;
            }
        }

        /// <summary>
        /// Sends the abort in the background with the current run's token, then allows the window
        /// to close again.
        /// </summary>
        internal void CompleteStop() { _ = Task.Run(() => Communicator.SendAbortAsync(CancelToken.Token)); ParentWindow.IsCloseDisabled = false; ShowMessage(StringTable.hd(3582), StringTable.hd(3513)); }

        /// <summary>
        /// Cleanup happens for every reason: both pipes closed, token cancelled, process host
        /// disposed. Only Finished restores the window, resumes the scheduler and applies the lock
        /// and exit settings; Cancelled and Failed leave the scheduler paused.
        /// </summary>
        internal void FinishRun(StopReason ExitMode)
        {
            ShowMessage(StringTable.hd(3693), StringTable.hd(2346));
            ParentWindow.IsCloseDisabled = false;
            ParentWindow.InvokeStateUpdate(0);
            Communicator.CloseFeedbackPipe();
            Communicator.CloseMessagePipe();

            if (CancelToken != null)
                CancelToken.Cancel();
            if (NtProc != null)
                NtProc.Dispose();

            IsCommandSent = false;

            if (ExitMode == StopReason.Finished)
            {
                _ = ParentWindow.Dispatcher.InvokeAsync(ParentWindow.RestoreWindow);

                ResumeScheduler();
                if (ActiveSettings.LockWorkstation)
                {
                    _ = LockWorkStation();
                }
                if (ActiveSettings.ExitOnFinish)
                    _ = ParentWindow.Dispatcher.InvokeAsync(ParentWindow.CloseAfterDelay);
            }
        }

        #endregion
        #region SCHEDULER FUNCTIONS

        /// <summary>
        /// Runs only from Idle, and only when SchedulerValidDate finds at least one active day.
        /// </summary>
        internal void StartScheduler(ScheduleStartReason how)
        {
            if (SchedulerState != SchedulerStatus.Idle)
                return;

            if (!SchedulerValidDate())
            {
                ShowMessage(StringTable.hd(3718), StringTable.hd(1762));
                return;
            }

            SchedulerState = SchedulerStatus.Running;
            _ = ParentWindow.Dispatcher.InvokeAsync(() => { ParentWindow.runScheduleButton.Content = StringTable.hd(5500); });

            // Any earlier timer is stopped and disposed, so only one Elapsed handler keeps firing.
            if (Scheduler != null)
            {
                Scheduler.Stop();
                Scheduler.Dispose();
            }
            Scheduler = new System.Timers.Timer();
            Scheduler.Elapsed += OnSchedulerElapsed;
            // A short first interval makes the first tick, which sets the real interval, come
            // soon.
            Scheduler.Interval = 1 * 1000; /* 1 second */
            Scheduler.Start();

            ScheduleString = StringTable.hd(3805);
            ShowMessage(StringTable.hd(3820), StringTable.hd(3513));
        }

        /// <summary>
        /// The argument is not read; every caller gets the same stop.
        /// </summary>
        internal void StopScheduler(ScheduleStopReason _ /* where */)
        {
            if (SchedulerState == SchedulerStatus.Idle)
                return;

            SchedulerState = SchedulerStatus.Idle;

            if (Scheduler != null)
            {
                Scheduler.Stop();
                Scheduler.Dispose();
            }

            ParentWindow.Dispatcher.InvokeAsync(() => { ParentWindow.runScheduleButton.Content = StringTable.hd(5527); });

            ShowNotice(StringTable.hd(3820), StringTable.hd(3853));
        }

        /// <summary>
        /// Runs only from Running; the timer is stopped but kept, so ResumeScheduler can start it
        /// again.
        /// </summary>
        internal void PauseScheduler()
        {
            if (SchedulerState != SchedulerStatus.Running)
                return;

            SchedulerState = SchedulerStatus.Paused;

            if (Scheduler == null)
                return;

            Scheduler.Stop();

            ShowNotice(StringTable.hd(3820), StringTable.hd(3886));
        }

        /// <summary>
        /// Runs only from Paused.
        /// </summary>
        internal void ResumeScheduler()
        {
            if (SchedulerState != SchedulerStatus.Paused)
                return;

            SchedulerState = SchedulerStatus.Running;
            if (Scheduler == null)
            {
                StartScheduler(ScheduleStartReason.Restart);
                return;
            }
            Scheduler.Start();

            ScheduleString = StringTable.hd(3923);
            ShowMessage(StringTable.hd(3942), StringTable.hd(3513));

            // NextRunTime is recomputed from the current time, and the tick handler is called
            // directly with null arguments. This refreshes the countdown at once, or starts a run
            // that is already due.
            _ = SchedulerValidDate();
            OnSchedulerElapsed(null, null);
        }

        /// <summary>
        /// Runs on a timer thread. The interval shrinks as the run nears. For example, 75 minutes
        /// left sets a one-hour tick; at the next tick 15 minutes are left, so ticks become one
        /// minute apart; from 3 minutes left they are one second apart.
        /// </summary>
        private void OnSchedulerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (NextRunTime <= DateTime.Now)
            {
                _ = TryStartRun(StartReason.Scheduled);
                return;
            }

            TimeSpan left = NextRunTime - DateTime.Now;

            if (left.TotalMinutes > 70)
                Scheduler.Interval = 3600 * 1000; /* 1 hour */
            else if (left.TotalMinutes > 3)
                Scheduler.Interval = 60 * 1000; /* 1 min */
            else
                Scheduler.Interval = 1000; /* 1 second */

            // The key stays the same from tick to tick, so ShowNotice updates one countdown line
            // instead of adding new ones.
            ShowNotice(StringTable.hd(3979) + ScheduleString, StringTable.hd(3979) + ScheduleString + StringTable.hd(3998) + ElapsedNextRun());
        }

        /// <summary>
        /// Uses the largest unit that fits. For example, 1.5 hours left gives 1 hour and 90 − 60 =
        /// 30 minutes. 90 seconds is 1.5 minutes, which is not over 2, so it shows as 90 seconds.
        /// </summary>
        private string ElapsedNextRun()
        {
            var left = NextRunTime - DateTime.Now;
            if (left.TotalDays > 1)
                return StringTable.hd(4033) + Math.Floor(left.TotalDays) + StringTable.hd(4054);

            if (left.TotalHours > 1)
                return Math.Floor(left.TotalHours) + StringTable.hd(4065) + Math.Floor(left.TotalMinutes - Math.Floor(left.TotalHours) * 60) + StringTable.hd(4080);

            if (left.TotalMinutes > 2)
                return Math.Floor(left.TotalMinutes) + StringTable.hd(4080);

            return Math.Floor(left.TotalSeconds) + StringTable.hd(4097);
        }

        /// <summary>
        /// Rewrites RunTime for every day, active or not, then takes the earliest active one. With
        /// no active day it returns false and leaves NextRunTime unchanged.
        /// </summary>
        private bool SchedulerValidDate()
        {
            var now = DateTime.Now;

            // update every day's runtime with current date
            int today = (int)now.DayOfWeek;
            foreach (var day in ActiveSettings.Days)
            {
                int days = day.DayNo - today;
                // days is the number of days from today to that weekday, with Sunday as 0. A weekday
                // already past, a time earlier today, or the minute of the last start all move the
                // run a week ahead. For example, on Wednesday (3) a Monday (1) entry gives -2 + 7
                // = 5 days. The last-start rule stops a run that finishes within its own minute
                // from starting again straight away.
                if (days < 0 || (days == 0 && ((day.Hour < now.Hour) || ((day.Hour == now.Hour) && (day.Minute < now.Minute)))) || (days == 0 && (LastNtCallTime.Hour == now.Hour && LastNtCallTime.Minute == now.Minute)))
                    days += 7;

                // Built from today's date plus the offset; a Monday 08:00 entry seen on Wednesday
                // becomes 08:00 five days later.
                day.RunTime = new DateTime(now.Year, now.Month, now.Day, day.Hour, day.Minute, 0).AddDays(days);
            }

            // from all available runtimes, pick the nearest one
            var active = ActiveSettings.Days.Where(d => d.NTCallActive);
            if (active.Count() > 0)
            {
                NextRunTime = active.Min(d => d.RunTime);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adding writes the executing assembly's path plus a suffix under one value name; removing
        /// deletes that value only if it exists. A key that won't open changes nothing but still
        /// returns true. Any exception returns false.
        /// </summary>
        internal static bool SetAutoStart(bool isAdd)
        {
            try
            {
                if (isAdd)
                {
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringTable.hd(4114), true))
                    {
                        if (key != null)
                        {
                            var command = System.Reflection.Assembly.GetExecutingAssembly().Location + StringTable.hd(4213);

                            key.SetValue(StringTable.hd(4236), command);
                        }
                    }
                }
                else
                {
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringTable.hd(4114), true))
                    {
                        if (key != null)
                            if (key.GetValue(StringTable.hd(4236)) != null)
                                key.DeleteValue(StringTable.hd(4236));
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        #endregion
        #region CACHE CLEANUP LOGIC

        /// <summary>
        /// Builds an exporter from ActiveSettings, and each message it reports goes to the feedback
        /// list under one title.
        /// </summary>
        internal bool DeleteCaches(bool now)
        {
            var exporter = new SettingsExporter(ActiveSettings);

            // With true, the call always reports success. With false, the result comes from
            // DeleteIfDue.
            if (now)
            {
                exporter.DeleteNow(m => ShowMessage(m, StringTable.hd(5552)));
                return true;
            }

            return exporter.DeleteIfDue(m => ShowMessage(m, StringTable.hd(5552)));
        }

        /// <summary>
        /// Cancel returns false without setting the flag, so the dialog appears again on the next
        /// call.
        /// </summary>
        internal bool ConfirmWarning()
        {
            // implementing warning only once per session
            if (ActiveSettings.ShowedWarning)
                return true;

            if (MessageBox.Show(StringTable.hd(4261), "", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            {
                ActiveSettings.ShowedWarning = true;
                return true;
            }

            return false;
        }

        #endregion
        #region LOG & FEEDBACK FUNCTIONS

        /// <summary>
        /// The insert is queued on the dispatcher because the list is bound to the UI. Without an
        /// Application nothing is added. The scroll is requested right away and can run before the
        /// insert.
        /// </summary>
        internal static void ShowMessage(string message, string title)
        {
            _ = Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                FeedbackList.Insert(0, new Feedback(message, title));
            });

            ParentWindow?.ScrollLogToEnd();
        }

        /// <summary>
        /// Keeps one line up to date: message is the line's key, title its new text. The line of
        /// that key is updated in place, and added only when there is none.
        /// </summary>
        internal static void ShowNotice(string message, string title)
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var existing = FeedbackList.FirstOrDefault(f => f.Type == message);
                if (existing == null)
                {
                    FeedbackList.Insert(0, new Feedback(title, message));
                    return;
                }
                existing.Message = title;
                existing.OnPropertyChanged(nameof(Feedback.Message));
            });
        }

        /// <summary>
        /// Reports the elapsed time rounded up to whole minutes; a start 4.2 minutes ago shows as
        /// 5.
        /// </summary>
        private void NtDefaultError(bool isStarted, DateTime startTime)
        {
            if (isStarted)
            {
                ShowMessage(StringTable.hd(4549) + Math.Ceiling((DateTime.Now - startTime).TotalMinutes) + StringTable.hd(4626), StringTable.hd(1762));
                ResumeScheduler();
            }
        }

        private void ActCantConnect()
        {
            ShowMessage(StringTable.hd(4639), StringTable.hd(3513));
            FinishRun(StopReason.Failed);
        }

        /// <summary>
        /// Success marks the command as sent, moves the window to state 2, blocks closing and shows
        /// visibility state 3. Failure only adds a message and does not end the run.
        /// </summary>
        private async Task GetFeedbackAsync()
        {
            if (await Communicator.SendCommandAsync(ActiveSettings.ToCommandMessage(WasCacheDelete), CancelToken.Token))
            {
                IsCommandSent = true;
                ParentWindow.InvokeStateUpdate(2);
                ParentWindow.IsCloseDisabled = true;
                _ = ParentWindow.Dispatcher.InvokeAsync(() => { ParentWindow.ApplyVisibilityState(3); });
            }
            else
            {
                ShowMessage(StringTable.hd(5431), StringTable.hd(1762));
            }
        }

        /// <summary>
        /// Only Finished makes FinishRun resume the scheduler and apply the lock and exit settings.
        /// </summary>
        internal enum StopReason
        {
            Finished = 0,
            Cancelled = 1,
            Failed = 2
        };

        internal enum StartReason
        {
            Scheduled = 0,
            Manual = 1,
            Restart = 2,
            AutoRestart = 3
        };

        internal enum ScheduleStartReason
        {
            ManualStart = 0,
            Launch = 1,
            Restart = 2
        };

        internal enum ScheduleStopReason
        {
            ManualStop = 0,
            TimeoutStop = 1,
            ErrorStop = 2
        };

        /// <summary>
        /// Moves between these states as described for SchedulerState.
        /// </summary>
        internal enum SchedulerStatus
        {
            Idle,
            Running,
            Paused
        };

        #endregion
    }
}
