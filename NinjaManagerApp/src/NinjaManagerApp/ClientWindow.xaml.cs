/*
 * Main WPF window: it builds a Core around itself, binds the settings panels to
 * Core.ActiveSettings and shows run progress through the run button and three status borders. Core
 * drives the window through InvokeStateUpdate, ApplyVisibilityState, RestoreWindow,
 * CloseAfterDelay and ScrollLogToEnd. Template load, save and delete go through Core.SaveHolder,
 * with callbacks that show feedback and rebind lists. Closing can hide the window to a WinForms
 * tray icon instead of ending the program. At Loaded, startup runs begin and a window-message hook
 * lets a second launch bring this window forward.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Support;

namespace NinjaManagerApp
{
    public partial class ClientWindow : Window
    {
        internal Core Core;
        private System.Windows.Forms.NotifyIcon NotifyIcon;

        private bool TrayBalooned = false;
        internal bool ForceClose = false;
        internal string[] StartupArgs;
        private bool IsShownFromTray = false;

        /// <summary>
        /// True only when some startup argument contains "loginapp.exe"; null arguments give false.
        /// </summary>
        internal bool IsAutoStarted => StartupArgs != null ? StartupArgs.Any(o => o.Contains("loginapp.exe")) : false;

        /// <summary>
        /// Created on the first feedback message and reused after that; its Elapsed handler clears
        /// the feedback text.
        /// </summary>
        private System.Timers.Timer TemplateFeedbackTimer;

        /// <summary>
        /// While true, OnClosing cancels every close without saving; the stop button and the
        /// finished-close button set it back to false.
        /// </summary>
        internal bool IsCloseDisabled = false;

        #region Inits
        public ClientWindow()
        {

            // Ninjatrader Premium Theme won't load properly without original Window style. That's why we set it explicitly.
            Style = (Style)FindResource(typeof(Window));
            // Core receives the window before anything is bound, because the DataContext and item
            // sources below read from Core.ActiveSettings and Core.SaveHolder.
            Core = new Core(this);
            DataContext = Core.ActiveSettings;
            AddTrayInfrastructure();
            InitializeComponent();

            // Force Bindings to return specific output controls
            feedbackList.ItemsSource = Core.FeedbackList;

            // Force Comboboxes so autofill
            bitsCombo.ItemsSource = Enum.GetValues(typeof(Settings.Bits));
            prioritiesCombo.ItemsSource = Enum.GetValues(typeof(Settings.Priorities));
            templateCombo.ItemsSource = Core.SaveHolder.SettingsListVisual;

            // Force Update Bindings otherwise wont work
            InitClientWindowSettings(Core.ActiveSettings);

            // Assemble everything
            Topmost = Core.ActiveSettings.Topmost;
            // Started last, once every list and combo is bound, so the session starts on a fully
            // wired window.
            Core.StartSession();
            
        }
        /// <summary>
        /// Also passed to LoadTemplate as a callback, so a loaded template rebinds the day,
        /// connection and workspace lists to the new settings object.
        /// </summary>
        public void InitClientWindowSettings(Settings fromSettings)
        {
            daysList.ItemsSource = fromSettings.Days;
            connectionsList.ItemsSource = fromSettings.Connections;
            workspacesList.ItemsSource = fromSettings.Workspaces;
            workspacesList.Items.Refresh();
            workspaceCombo.ItemsSource = fromSettings.WorkspacesString;
        }

        /// <summary>
        /// Attached to ActiveJob.ReadyCheck in ApplyStartupActions; it always answers true.
        /// </summary>
        internal bool ConfirmReady()
        {
            return true;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyStartupActions();
        }
        /// <summary>
        /// A scheduled start takes precedence. Otherwise an autostart run needs both the setting
        /// and a matching startup argument, and StartWithClient is the fallback. Runs from
        /// Window_Loaded, when the window handle the hook needs already exists.
        /// </summary>
        internal void ApplyStartupActions()
        {
            if (Core.ActiveSettings.StartScheduled) Core.StartScheduler(Core.ScheduleStartReason.Launch);
            else
            {
                if (Core.ActiveSettings.StartWithAutostart && IsAutoStarted)
                {
                    Core.TryStartRun(Core.StartReason.AutoRestart);
                }
                else if (Core.ActiveSettings.StartWithClient)
                {
                    Core.TryStartRun(Core.StartReason.Restart);
                }
            }

            Core.ActiveJob.ReadyCheck += ConfirmReady;

            HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source.AddHook(Win_Callback); 
        }
        /// <summary>
        /// Only App.WM_SHOWME is acted on, and handled is never set, so every message still goes on
        /// to WPF. Toggling Topmost to true and back brings the window to the front and leaves the
        /// user's Topmost setting unchanged.
        /// </summary>
        private IntPtr Win_Callback(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == App.WM_SHOWME)
            {
                if (NotifyIcon.Visible)
                {
                    OpenFromTray();
                }
                else
                {
                    WindowState = WindowState.Normal;
                }
                bool topMostState = Topmost;
                Topmost = true;
                Topmost = topMostState;

            }
            return IntPtr.Zero;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = IsCloseDisabled;
            if (!IsCloseDisabled)
            {
                // The save is waited for, so the process cannot end in the middle of it, and it
                // runs on every close attempt, including ones that only hide to the tray.
                SaveSettings().Wait();
                // While the scheduler is not idle the window only hides, even after the tray
                // menu's Close sets ForceClose; ForceClose only overrides StartInTray.
                if (Core.SchedulerState != Core.SchedulerStatus.Idle || (Core.ActiveSettings.StartInTray && !ForceClose))
                {
                    MinimizeToTray(true);
                    e.Cancel = true;
                }
            }
            // The tray icon goes only with a close that goes through, however it was asked for.
            if (!e.Cancel)
            {
                NotifyIcon.Visible = false;
                NotifyIcon.Dispose();
            }
        }
        #endregion

        #region Functions

        #region UI
        internal void InvokeStateUpdate(int state)
        {
            // Each call first resets the button to its defaults, so each state only sets what
            // differs. The state is kept as the button's Tag for btnRunNow_Click. 0 enables
            // scheduling, 1 shows Start, and 2 locks scheduling while work runs and leaves the
            // button as the stop. Other values keep the defaults.
            runNowButton.Dispatcher.InvokeAsync(() => {
                runNowButton.Content = "_Process";
                runNowButton.Background = ((VisualBrush)(FindResource("brush_main")));
                runNowButton.Tag = state;
                runNowButton.IsEnabled = true;
                switch (state)
                {
                    case 0:
                        {
                            runScheduleButton.IsEnabled = true;
                            break;
                        }
                    case 1:
                        {
                            runNowButton.Content = "_Start";
                            runNowButton.Background = ((VisualBrush)(FindResource("brush_Start")));
                            runScheduleButton.IsEnabled = false;
                            break;
                        }
                    case 2:
                        {
                            runNowButton.Content = "_Working";
                            runScheduleButton.IsEnabled = false;
                            break;
                        }
                }
            }
            );
        }
        /// <summary>
        /// Sets the borders directly with no dispatcher, so it must be called on the UI thread. 2
        /// shows the active border, 3 adds the status label to it, 4 shows the completed border,
        /// and any other value shows the idle border. Exactly one border is visible in each case.
        /// </summary>
        internal void ApplyVisibilityState(int state)
        {
            switch (state)
            {
                case 2:
                    {
                        idleBorder.Visibility = Visibility.Hidden;
                        activeBorder.Visibility = Visibility.Visible;
                        completedBorder.Visibility = Visibility.Hidden;
                        statusLabel.Visibility = Visibility.Hidden;
                        break;
                    }
                case 3:
                    {
                        idleBorder.Visibility = Visibility.Hidden;
                        activeBorder.Visibility = Visibility.Visible;
                        completedBorder.Visibility = Visibility.Hidden;
                        statusLabel.Visibility = Visibility.Visible;
                        break;
                    }
                case 4:
                    {
                        idleBorder.Visibility = Visibility.Hidden;
                        activeBorder.Visibility = Visibility.Hidden;
                        completedBorder.Visibility = Visibility.Visible;
                        statusLabel.Visibility = Visibility.Hidden;
                        break;
                    }
                default:
                    {
                        idleBorder.Visibility = Visibility.Visible;
                        activeBorder.Visibility = Visibility.Hidden;
                        completedBorder.Visibility = Visibility.Hidden;
                        statusLabel.Visibility = Visibility.Hidden;
                        break;
                    }
            }
        }
        internal void RestoreWindow()
        {
            // The completed panel is shown first, then the window is restored in the same way
            // Win_Callback does it.
            ApplyVisibilityState(4);
            if (NotifyIcon.Visible)
            {
                OpenFromTray();
            }
            else
            {
                WindowState = WindowState.Normal;
            }
            bool topMostState = Topmost;
            Topmost = true;
            Topmost = topMostState;
        }

        private void btnRunNow_Click(object sender, RoutedEventArgs e)
        {
            // Jumps back to the first tab, where the run output is shown.
            mainTabs.Dispatcher.InvokeAsync(() => { mainTabs.SelectedIndex = 0; });
            // A null Tag or 0 starts a run, and 2 stops it. Any other Tag value, such as 1 while
            // NinjaTrader starts, does nothing.
            if (runNowButton.Tag == null || (int)runNowButton.Tag == 0)
            {
                Core.TryStartRun(Core.StartReason.Manual);
            }
            else if ((int)runNowButton.Tag == 2)
            {
                Core.CompleteStop();
                // With the work stopped, the window may close again.
                IsCloseDisabled = false;
            }
        }

        private void btnRunSchedule_Click(object sender, RoutedEventArgs e)
        {
            mainTabs.Dispatcher.InvokeAsync(() => { mainTabs.SelectedIndex = 0; });

            // One button toggles the scheduler: it starts when idle and stops in every other
            // state.
            if (Core.SchedulerState == Core.SchedulerStatus.Idle) { Core.StartScheduler(Core.ScheduleStartReason.ManualStart); }
            else Core.StopScheduler(Core.ScheduleStopReason.ManualStop);

        }

        private void clear_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Core.FeedbackList.Clear();
        }
        private void SetPicture(ThumbnailInfo thumbnail, BitmapImage image, TimeSpan duration)
        {
            // Only the image is used; it is set through the dispatcher so the call can come from a
            // worker thread.
            containerImage.Dispatcher.InvokeAsync(() =>
            {
                containerImage.Source = image;
            });
        }

        private void bFinishedClose_Click(object sender, RoutedEventArgs e)
        {
            IsCloseDisabled = false;
            Close();
        }

        /// <summary>
        /// The Tag selects the range: with H the value wraps at 999, with M but no H at 23, and
        /// otherwise at 59. Wheel up adds 1, wheel down subtracts 1, and the value wraps at both
        /// ends. Example: "59" with no H or M, wheel up, gives 60, which wraps to 0 and shows "00".
        /// Text must parse as an integer. A "T_" tag also refreshes the settings' day strings.
        /// </summary>
        private void tbTime_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
            var tb = sender as TextBox;
            var combinedtag = tb.Tag.ToString();
            var istrigger = combinedtag.Contains("T_");
            var tagContainsHour = combinedtag.Contains("H");
            var tagContainsMinute = combinedtag.Contains("M");
            var tagContainsSecond = combinedtag.Contains("S");
            int textAsNumeric = Int32.Parse(tb.Text);
            var divider = 999;
            if (!tagContainsHour) divider = (!tagContainsMinute) ? 59 : 23;
            textAsNumeric += (e.Delta <= 0 ? -1 : 1);
            if (textAsNumeric < 0) textAsNumeric = divider;
            else if (textAsNumeric > divider) textAsNumeric = 0;
            tb.Text = !tagContainsHour ? textAsNumeric.ToString("00") : textAsNumeric.ToString();
            if (istrigger) Core.ActiveSettings.SetAllDayStrings(tagContainsMinute);
        }

        /// <summary>
        /// The typed character is never inserted by the TextBox; instead the last existing digit
        /// and the new digit form a two-digit value. Example: "05" plus "7" gives 57, shown as "57"
        /// under the limit of 59. Under an M tag the limit is 23, so 57 becomes "00". With empty
        /// text the new digit alone is used.
        /// </summary>
        private void tbTime_KeyDown(object sender, TextCompositionEventArgs e)
        {
            e.Handled = true;
            // Any non-digit input is swallowed, because Handled is already true.
            if (Regex.IsMatch(e.Text, "[^0-9]+")) return;
            var tb = sender as TextBox;
            var combinedtag = tb.Tag.ToString();
            var istrigger = combinedtag.Contains("T_");
            var tagContainsHour = combinedtag.Contains("H");
            var tagContainsMinute = combinedtag.Contains("M");
            var tbText = tb.Text;
            var textOldAsIs = string.Empty;
            if (tbText.Length == 1) textOldAsIs = tbText;
            if (tbText.Length >= 2) textOldAsIs = tbText.Substring(tbText.Length - 1, 1);
            textOldAsIs += e.Text;
            int textOldAsNumeric = Int32.Parse(textOldAsIs);
            textOldAsNumeric = Math.Max(0, textOldAsNumeric);
            // With H the limit is 99, the most two digits can hold.
            int divider = 99;
            if (!tagContainsHour) divider = (!tagContainsMinute) ? 59 : 23;
            if (textOldAsNumeric > divider) textOldAsNumeric = 0;
            tb.Text = !tagContainsHour ? textOldAsNumeric.ToString("00") : textOldAsNumeric.ToString("00");
            if (istrigger) Core.ActiveSettings.SetAllDayStrings(tagContainsMinute);
        }

        private void cbConnection_checked(object sender, RoutedEventArgs e)
        {
            var cb = sender as CheckBox;
            if (cb == null) return;
            // The checkbox Tag carries the connection name passed to the settings.
            var cbText = cb.Tag.ToString();
            Core.ActiveSettings.SetConnectionEnabled(cbText);
        }

        private void cbWorkspace_Click(object sender, RoutedEventArgs e)
        {
            // Names are rebuilt first, so the combo gets the current list and can select the
            // newest workspace.
            Core.ActiveSettings.RebuildWorkspaceNames();            
            workspaceCombo.ItemsSource = Core.ActiveSettings.WorkspacesString;
            workspaceCombo.SelectedItem = Core.ActiveSettings.GetLatestWorkspaceName();
        }

        private void cbTopmost_Click(object sender, RoutedEventArgs e)
        {
            var cb = sender as CheckBox;
            Topmost = cb.IsChecked.Value;
            return;
        }

        private void imgContainer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Core.ActiveJob.OpenPicture();
            return;
        }

        #endregion

        /// <summary>
        /// Makes tagged items act like a radio group. Every other item in checkableMenu whose Tag
        /// text differs from the clicked one's is unchecked, while items sharing its Tag and
        /// untagged items are left alone. The clicked item's own check state is not changed here.
        /// </summary>
        private void TaggedMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem.Tag == null) return;
            foreach (var item in checkableMenu.Items)
            {
                var menuItemLoop = item as MenuItem;
                if (menuItemLoop != null)
                {
                    if ((menuItemLoop.Header != menuItem.Header) && menuItemLoop.Tag != null)
                    {
                        if (menuItemLoop.Tag.ToString() != menuItem.Tag.ToString()) menuItemLoop.IsChecked = false;
                    }
                }
            }
        }
        private void cbLeaveWorkspaces_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void cbTemplateLoad_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the first newly selected entry is loaded.
            if (e.AddedItems.Count == 0) return;
            var item = e.AddedItems[0].ToString();
            // Feedback goes to ShowTemplateFeedback, and InitClientWindowSettings rebinds the
            // lists to the loaded settings.
            Core.SaveHolder.LoadTemplate(item, ShowTemplateFeedback, InitClientWindowSettings);
            templateCombo.SelectedItem = 0;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            var nameTemplate = templateNameBox.Text;
            // The name box is cleared after the save call, whatever the outcome.
            Core.SaveHolder.SaveTemplate(nameTemplate, ShowTemplateFeedback, SetTemplateCombobox);
            templateNameBox.Text = string.Empty;
        }
        internal void ShowTemplateFeedback(string message, bool warning)
        {
            templateFeedbackText.Text = message;
            // Green for success, maroon for a warning.
            templateFeedbackText.Foreground = !warning ? Brushes.DarkGreen : Brushes.Maroon;

            // The timer keeps its default AutoReset, so it fires every 3000 ms. Restarting it on
            // each new message lets the newest message stay a full 3 seconds before it is cleared.
            if (TemplateFeedbackTimer == null)
            {
                TemplateFeedbackTimer = new System.Timers.Timer()
                {
                    Interval = 3000
                };
                TemplateFeedbackTimer.Elapsed += (o, i) =>
                {
                    // Elapsed is raised off the UI thread, so the text is cleared through the
                    // dispatcher.
                    templateFeedbackText.Dispatcher.InvokeAsync(()=> { return templateFeedbackText.Text = ""; });
                };
                TemplateFeedbackTimer.Start();
            }
            else
            {
                TemplateFeedbackTimer.Stop();
                TemplateFeedbackTimer.Start();
            }


        }

        /// <summary>
        /// Callback for save and delete, which hand back the updated template list.
        /// </summary>
        private void SetTemplateCombobox(List<string> templates)
        {
            templateCombo.ItemsSource = templates;
            templateCombo.Items.Refresh();
        }

        private void cbTemplateLoadDeleteClicked_Click(object sender, RoutedEventArgs e)
        {
            // The delete button's Tag holds the name of the template to delete.
            Core.SaveHolder.DeleteTemplate((sender as Button).Tag.ToString(), ShowTemplateFeedback, SetTemplateCombobox);
        }

        #region Tray
        private void NotifyIcon_DblClick(object sender, EventArgs e)
        {
            OpenFromTray();
        }
        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Hiding to the tray on minimize happens only when TrayOnMinimize is set.
            if (Core.ActiveSettings.TrayOnMinimize && WindowState == WindowState.Minimized)
            {
                MinimizeToTray(false);
            }
        }
        /// <summary>
        /// There is no await, so SaveToXml completes before the Task is returned, and the Wait in
        /// OnClosing does not block on other work.
        /// </summary>
        private async Task SaveSettings()
        {
            Core.SaveHolder.SaveToXml();
        }
        internal async void CloseAfterDelay()
        {
            // A visible window waits 2 seconds before closing. A window hidden in the tray shows a
            // balloon and closes at once. Either way Close still goes through OnClosing, which can
            // turn it into a hide.
            if (Visibility == Visibility.Visible)
            {
                
                await Task.Delay(2000);
                Close();
            } else
            {
                if (NotifyIcon != null) {
                    NotifyIcon.BalloonTipText = (string)FindResource("DIALOGSCHEDULERCLOSED_TEXT");
                    NotifyIcon.ShowBalloonTip(2000);
                }
                Close();
            }
        }

        // UI Additions
        private void AddTrayInfrastructure()
        {

            // The icon stays hidden until MinimizeToTray shows it; OpenFromTray hides it again.
            NotifyIcon = new System.Windows.Forms.NotifyIcon();
            NotifyIcon.Visible = false;
            NotifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location);
            NotifyIcon.Text = Title;
            NotifyIcon.ContextMenu = OpenTrayMenu();
            NotifyIcon.DoubleClick += NotifyIcon_DblClick;
        }
        // UI Additions
        private System.Windows.Forms.ContextMenu OpenTrayMenu()
        {
            // Menu texts come from resources, so they must exist when the tray is built in the
            // constructor.
            System.Windows.Forms.ContextMenu context = new System.Windows.Forms.ContextMenu();
            System.Windows.Forms.MenuItem Mi_open = new System.Windows.Forms.MenuItem((string)FindResource("DIALOGMENUOPEN_TEXT"), Mi_ClickOpen);
            System.Windows.Forms.MenuItem Mi_close = new System.Windows.Forms.MenuItem((string)FindResource("DIALOGMENUCLOSE_TEXT"), Mi_ClickClose);
            context.MenuItems.Add(Mi_open);
            context.MenuItems.Add(Mi_close);
            return context;
        }
        // Menu Click
        private void Mi_ClickOpen(object sender, EventArgs e)
        {
            OpenFromTray();
        }
        // Menu Click
        private void Mi_ClickClose(object sender, EventArgs e)
        {
            // Lets OnClosing skip the StartInTray hide for this close.
            ForceClose = true;
            this.Close();
        }

        // UI Additions
        private void MinimizeToTray(bool IsSchedulerClose)
        {
            // The non-short-circuit | means a minimize shows the balloon only once, since nothing
            // here resets TrayBalooned, while a scheduler close shows it every time.
            Hide();
            if (NotifyIcon != null) NotifyIcon.Visible = true;

            if (TrayBalooned == false | IsSchedulerClose)
            {
                TrayBalooned = true;
                if (NotifyIcon != null)
                {
                    if (IsSchedulerClose) NotifyIcon.BalloonTipText = (string)FindResource("DIALOGSCHEDULERCLOSED_TEXT");
                    else NotifyIcon.BalloonTipText = (string)FindResource("DIALOGMINIMIZED_TEXT");
                    NotifyIcon.ShowBalloonTip(2000);
                }

            }
        }
        // UI Additions
        private void OpenFromTray()
        {
            // Shown before the state is set to Normal, so a window that was minimized before
            // hiding comes back restored.
            IsShownFromTray = true;
            Show();
            WindowState = WindowState.Normal;
            if (NotifyIcon != null) NotifyIcon.Visible = false;
        }
        #endregion

        internal void ScrollLogToEnd()
        {
            // Dispatched so Core can call it from any thread after appending to the log.
            Dispatcher.InvokeAsync(() => logScroller.ScrollToEnd());
        }

        private void bDeleteCachesNow_Click(object sender, RoutedEventArgs e)
        {
            // Switches to the first tab so the deletion's output is visible.
            mainTabs.SelectedIndex = 0;
            Core.DeleteCaches(true);
        }

        private void cbEnableDelete_Checked(object sender, RoutedEventArgs e)
        {
            // Turning deletion on needs confirmation; if it is refused, the box is unchecked
            // again.
            if (!Core.ConfirmWarning()) enableDeleteCheckBox.IsChecked = false;
        }
        #endregion
    }
}
