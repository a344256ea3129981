/*
 * Runs inside NinjaTrader 8 and follows a command from an external app: it connects the requested
 * connections, opens the listed workspaces one at a time, waits for their charts to load and
 * reports each step back as feedback messages. The constructor starts a background fetch of the
 * command. Once the Control Center is rendered, an abort poller starts and, after a short delay,
 * connections are handled. Connection status events then start the workspace cycle once, when
 * every requested name is connected, and the run ends in FinishOnDone, OnFail or Halt. Window
 * events keep a chart registry that the waits read, and ProcHandler can click message boxes
 * automatically.
 */
#region Using declarations
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.Gui.Tools;
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Design;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Diagnostics;
using Brushes = System.Windows.Media.Brushes;
using DataFormat = System.Windows.DataFormat;
using Button = System.Windows.Controls.Button;
using System.Collections.Concurrent;
using System.Security.Policy;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Drawing.Printing;

#endregion

namespace GalreRo
{
	/// <summary>
	/// Add-on that coordinates the run. Its flags (IsHalted, IsDone, IsControlCenterReady,
	/// IsCycleStarted) are shared between UI callbacks, connection events and several background
	/// tasks.
	/// </summary>
	public class GalreRo : AddOnBase
	{
        
        /************* BEGIN COMMUNICATION VARS AND COMMUNICATOR FUNCTIONS***************/
        public enum Shows 
        {
            /// <summary>
            /// Shows the windows of the named workspace, or every workspace window when the name is
            /// empty; each shown window is also focused and activated.
            /// </summary>
            Show,
            /// <summary>
            /// Hides only the windows whose workspace name equals the given name.
            /// </summary>
            Hide,
            /// <summary>
            /// Shows and activates the named workspace's windows and hides every other workspace
            /// window.
            /// </summary>
            Both
        }

        /// <summary>
        /// Outcome of ChartWaiter, which the workspace cycle turns into a feedback message.
        /// </summary>
        public enum WaitResults
        {
            /// <summary>
            /// Every registered chart of the workspace is loaded, or the registry holds no charts
            /// at all.
            /// </summary>
            Ok,
            /// <summary>
            /// An exception was thrown during the wait, including a cancelled Task.Delay.
            /// </summary>
            Fail,
            /// <summary>
            /// Loaded-chart count made no progress for CommandMessage.WorkspaceWaitSec seconds, or
            /// the loop ended because IsDone was set.
            /// </summary>
            Time,
            /// <summary>
            /// Termination, halt, token cancellation or a stopped app was seen during the wait.
            /// </summary>
            Halted
        }

        /// <summary>
        /// Set to null when no command arrives, after which every SendFeedback overload sends
        /// nothing.
        /// </summary>
        private CommunicatorNt8 Communicator { get; set; }

        /// <summary>
        /// Concurrent because OnWindowCreated and OnWindowDestroyed change it while the background
        /// waits enumerate it.
        /// </summary>
        private ConcurrentDictionary<ChartControl, ChartData> ChartDataRegistry { get; set; }
        /// <summary>
        /// Becomes true only after a command arrives; ChartWaiter returns Halted while it is false.
        /// </summary>
        private bool IsAppRunning { get; set; }

        /************* END COMMUNICATION VARS AND COMMUNICATOR FUNCTIONS***************/

        private ControlCenter ControlCenter { get; set; }

        /// <summary>
        /// Names seen connected for the current run; it is also the lock object that guards
        /// IsCycleStarted.
        /// </summary>
        private List<string> ConnectedConnections { get; set; }

        /// <summary>
        /// Null until Communicator.GetCommandFromApp returns; HandleConnections, OnDone and the
        /// cycle fail when it is still null.
        /// </summary>
        private CommandMessage CommandMessage { get; set; }
        /// <summary>
        /// One source is shared by every background loop, so a single Cancel in OnStateChange or
        /// Halt ends all of them.
        /// </summary>
        private CancellationTokenSource CancelToken { get; set; }
        /// <summary>
        /// Set only by Halt; status events, window switching and the wait loops stop once it is
        /// true.
        /// </summary>
        private bool IsHalted { get; set; }
        /// <summary>
        /// Set by OnDone, OnFail and Halt; it ends the ChartWaiter and ListenToAbort loops.
        /// </summary>
        private bool IsDone { get; set; }
        /// <summary>
        /// Holds the task running ListenToAbort.
        /// </summary>
        private Task AbortWaiter { get; set; }
        
        private ProcHandler ProcHandler {get; set;}
        /// <summary>
        /// Set once in ControlCenter_ContentRendered; until then OnConnected never starts the
        /// workspace cycle.
        /// </summary>
        private bool IsControlCenterReady { get; set; } 
        /// <summary>
        /// Guarded by the ConnectedConnections lock so the cycle starts once per instance.
        /// </summary>
        private bool IsCycleStarted { get; set; }


        /// <summary>
        /// Collections and the token are created before OnConstruct, since the background task it
        /// starts uses CancelToken.Token.
        /// </summary>
        public GalreRo() : base() 
        {
            ChartDataRegistry = new ConcurrentDictionary<ChartControl, ChartData>();
            ConnectedConnections = new List<string>();
            this.Communicator = new CommunicatorNt8();
            this.ProcHandler = new ProcHandler();

            this.CancelToken = new CancellationTokenSource();
            

            // Starts the background command fetch while the add-on is still being constructed.
            OnConstruct();     
        }
    
        /// <summary>
        /// In SetDefaults the handler is removed before it is added, so running SetDefaults again
        /// does not subscribe twice. Termination unsubscribes and cancels every loop tied to
        /// CancelToken.
        /// </summary>
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Connection.ConnectionStatusUpdate -= OnConnectionStatusUpdate;
                Connection.ConnectionStatusUpdate += OnConnectionStatusUpdate;
                return;
            }
            if (State == State.Terminated)
            {
                Connection.ConnectionStatusUpdate -= OnConnectionStatusUpdate;
                
                if (this.CancelToken != null)
                    this.CancelToken.Cancel();
                      
            }
        }
        
        /// <summary>
        /// Routes new windows: the Control Center defers its work until its first render, and each
        /// chart window registers its active ChartControl for the chart waits.
        /// </summary>
        protected override void OnWindowCreated(Window window)
        {
            
            try
            {
                ControlCenter c = window as ControlCenter;
                if (c != null)
                {
                    ControlCenter = c;

                    // The run starts from ContentRendered rather than here, so the Control Center
                    // has rendered before connections and workspaces are handled.
                    ControlCenter.ContentRendered += ControlCenter_ContentRendered;

                    OnControlCenterCreated();
                    return;
                }
             
                Chart chart = window as Chart;
                if (chart != null)
                {
                    // Charts are keyed by their active ChartControl when the window is created.
                    // Removal also drops every control owned by the closed window, so a chart
                    // whose active control changed in between does not stay registered.
                    ChartDataRegistry.TryAdd(chart.ActiveChartControl, new ChartData(chart.ActiveChartControl));
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only traced, so a failing window callback does not reach
                // NinjaTrader.
                Trace.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Removes a closed chart's ChartData so the waits stop counting charts that no longer
        /// exist.
        /// </summary>
        protected override void OnWindowDestroyed(Window window)
        {
            try
            {
                Chart c = window as Chart;
               
                if (c != null)
                {
                    ChartData data;
                    ChartDataRegistry.TryRemove(c.ActiveChartControl, out data);
                    // The matching keys are copied with ToList before removal, so the dictionary
                    // is not enumerated through the same query while it changes.
                    foreach (ChartControl owned in ChartDataRegistry.Keys.Where(x => x.OwnerChart == c).ToList())
                        ChartDataRegistry.TryRemove(owned, out data);
                }

            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }
        
        #region outside APP communicator
        /* *************************  External APP communicator functions ************************************** */

        private void OnConnectionStatusUpdate(object sender, ConnectionStatusEventArgs e)
        {
            // After an abort, connection events no longer add names or start the cycle.
            if (this.IsHalted)
                return;

            // Only the price feed status counts; an event for any other status change is ignored.
            if (e.PriceStatus == ConnectionStatus.Connected)
                OnConnected(e.Connection.Options.Name);
        }   
        
        #endregion
        
        #region Begin Working the logic

        /// <summary>
        /// Fire-and-forget: the command is fetched on the thread pool and the constructor does not
        /// wait for it.
        /// </summary>
        private void OnConstruct()
        {
            Task.Run(async () =>
            {
                await ProcessCommand();
            }, this.CancelToken.Token);
        }

        private void OnControlCenterCreated()
        {
        }

        /// <summary>
        /// The handler unsubscribes first, so later renders do not restart the run, and the flag
        /// check covers any second call already underway.
        /// </summary>
        private void ControlCenter_ContentRendered(object sender, EventArgs e)
        {
            ControlCenter.ContentRendered -= ControlCenter_ContentRendered;

            if (this.IsControlCenterReady || this.IsHalted)
                return;

            this.IsControlCenterReady = true;

            Task.Run(async () =>
            {
                // The abort poll starts here, so aborts sent before the Control Center renders are
                // not polled for.
                this.AbortWaiter = Task.Run(() =>
                {
                    return ListenToAbort();
                }, this.CancelToken.Token);

                // The two-second pause gives chart windows restored with the workspace time to
                // register before the count is checked.
                await Task.Delay(2000);

                // Here failed ends up true only when charts exist and waiting for the active
                // workspace does not return Ok. In that case the run is marked failed before any
                // connection is made.
                bool failed = this.ChartDataRegistry.Count > 0;

                if (failed)
                    failed = await ChartWaiter(WorkspaceOptions.GetActiveWorkspaceFromXml) != WaitResults.Ok;

                if (failed)
                {
                    OnFail();
                    return false;
                }

                // Runs when no charts are registered or the active workspace's charts all loaded.
                SendFeedback("Control Center is up");

                // Not awaited; connection progress is reported through feedback and OnConnected
                // instead.
                HandleConnections();
                return true;
            });

        }

        /// <summary>
        /// Waits for the app's command. With no command, the run state is reset and Communicator
        /// and CancelToken are dropped, so later feedback is not sent. With a command, the run is
        /// marked active and the message box watcher may start.
        /// </summary>
        private async Task<bool> ProcessCommand()
        {
            this.CommandMessage = await Communicator.GetCommandFromApp();

            if (this.CommandMessage == null)
            {
                this.IsAppRunning = false;
                Communicator = null;
                CancelToken = null;
                IsHalted = false;
                return false;
            }

            SendFeedback("NinjaTrader 8 connected, starting auto process");
            this.IsAppRunning = true;

            this.IsDone = false;

            // StartWindowWatcher is not awaited; it keeps running until CancelToken is cancelled
            // or ProcHandler.End is called.
            if (this.CommandMessage.DeactivateMBs)
            {
                this.ProcHandler.StartWindowWatcher(
                this.CancelToken,
                (string title, string text, string button) =>
                {
                    SendFeedback($"MessageBox [{title}] - [{text}] was answered with [{button}]");
                });

                SendFeedback("Messageboxes will be auto-answered!");
            }
                
            return true;
        }
        
        /// <summary>
        /// Connects each requested connection in turn and counts those already up, leaving the
        /// start of the workspace cycle to OnConnected.
        /// </summary>
        private async Task<bool> HandleConnections()
        {
            // Clearing under the lock keeps it from overlapping with OnConnected adding a name
            // from a status event.
            lock (this.ConnectedConnections)
                this.ConnectedConnections.Clear();

            if (this.CommandMessage == null || this.CommandMessage.Connections == null)
                return OnFail();

            // With an empty list no connection will complete the set, so the cycle is started
            // directly.
            if (this.CommandMessage.Connections.Count == 0)
                CycleWorkspacesOnAllConnected();

            await Task.Run(async () =>
            {
                try
                {

                    foreach (string cname in this.CommandMessage.Connections)
                    {
                        // A name with no matching ConnectOptions is neither connected here nor
                        // counted unless a status event with that name arrives.
                        ConnectOptions coption = Globals.ConnectOptions.FirstOrDefault(x => x.Name == cname);

                        // Connect-on-startup and already-listed connections are not connected
                        // again; only the others are connected here.
                        if (coption != null && !coption.ConnectOnStartup && !Connection.Connections.Any(x => x.Options.Name == coption.Name))
                        {
                            SendFeedback("Connecting " + coption.Name);

                            Connection.Connect(coption);

                            // Polls every 500 ms until OnConnected records the name from its
                            // status event, so connections are made one after another.
                            while (!this.ConnectedConnections.Contains(cname) && !this.IsHalted) 
                                await Task.Delay(500);

                            // A halt ends the loop, leaving any later names unconnected.
                            if (this.IsHalted)
                                break;
                        }
                        // One that is already connected, such as a connect on startup, is counted
                        // here, as its status event may have come before the list was cleared.
                        else if (Connection.Connections.Any(x => x.Options.Name == cname && x.PriceStatus == ConnectionStatus.Connected))
                            OnConnected(cname);

                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString());
                }
            });

            return true;
        }

        /// <summary>
        /// Records a connected name and starts the workspace cycle once all requested names are
        /// present.
        /// </summary>
        private void OnConnected(String name)
        {

            try
            {

                SendFeedback("Connected " + name);

                // Status events can come on several threads at once, so the list is used under
                // its lock.
                lock (this.ConnectedConnections)
                {
                    if (!this.ConnectedConnections.Contains(name))
                        this.ConnectedConnections.Add(name);

                    // The cycle starts only when every requested name has been seen connected,
                    // and not before the Control Center is ready: HandleConnections starts it for
                    // an empty list. Extra connections do not matter, and a repeated Connected
                    // event for an already complete set is ignored by the cycle.
                    if (this.IsControlCenterReady &&
                        this.CommandMessage != null && 
                        this.CommandMessage.Connections != null && 
                        this.CommandMessage.Connections.Except(this.ConnectedConnections).Count() == 0)
                    {
                        CycleWorkspacesOnAllConnected();
                    }
                }

            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Waits on the active workspace's charts, then opens each listed workspace in order,
        /// hiding the previous one when windows are not all shown, and reports how each load went.
        /// It returns true at once while the work runs on a background task.
        /// </summary>
        private bool CycleWorkspacesOnAllConnected()
        {
            // The cycle runs once per run, however often all connections are seen connected.
            lock (this.ConnectedConnections)
            {
                if (this.IsCycleStarted)
                    return true;
                this.IsCycleStarted = true;
            }

            // A missing command reaches here only from the empty-list path in HandleConnections
            // before the run is marked done.
            if (this.CommandMessage == null)
                return OnFail();

            // Keeping the current workspaces or having none to open finishes the run without
            // opening anything.
            if (this.CommandMessage.LeaveWorkspaces || this.CommandMessage.Workspaces.Count == 0) 
            { 
                OnDone();
                return true;
            }

            
            // Exceptions inside are only traced, so a failure here ends the cycle without OnFail
            // or OnDone.
            Task.Run(async () =>
            { 
            try {
            // As at start-up, the run fails when the active workspace's charts did not finish.
            bool failed = this.ChartDataRegistry.Count > 0;

            if (failed)
                failed = await ChartWaiter(WorkspaceOptions.GetActiveWorkspaceFromXml) != WaitResults.Ok;

            if (failed)
            {
                OnFail();
                return;
            }

            // Tracks the last workspace handled so its windows can be hidden before the next one
            // opens.
            string currWs = WorkspaceOptions.GetActiveWorkspaceFromXml;

                foreach (string ws in this.CommandMessage.Workspaces)
                {
                    // A workspace that is already active, compared without regard to case, is only
                    // reported and its windows are left untouched.
                    if (string.Compare(WorkspaceOptions.GetActiveWorkspaceFromXml, ws, true, CultureInfo.InvariantCulture) == 0)
                    {
                        SendFeedback("Workspace: " + ws + " is already open");
                        continue;
                    }

                    /* hide current window setter operation does not work (intentionally) */
                    /* this will cause the workspace to appear on the currently visible monitor */
                    if (!this.CommandMessage.ShowAllWindows)
                    {
                        // Workspaces whose name contains "_NinjaManager" are hidden without a
                        // message.
                        if (!currWs.Contains("_NinjaManager"))
                            SendFeedback("Finalizing workspace: " + currWs);

                        // Hiding is dispatched to each window's thread, and the three-second
                        // cancellable delay lets that finish before the next workspace opens.
                        SwitchWorkspaceWindows(currWs, Shows.Hide);
                        await Task.Delay(3000, this.CancelToken.Token);
                    }

                    if (this.IsHalted)
                        return;

                    SendFeedback("Opening workspace: " + ws);

                    // Start time for the load duration reported below; it covers opening, the
                    // one-second pause and the chart wait.
                    DateTime wsStrt = DateTime.Now;

                    // The workspace is opened, its menu item is marked open and its windows are
                    // shown and activated.
                    WorkspaceOptions.OpenWorkspace(ws, true);
                    SetMenuState(ws, false);
                    SwitchWorkspaceWindows(ws, Shows.Show);

                    await Task.Delay(1000, this.CancelToken.Token);
                    if (this.IsHalted)
                        return;

                    // ChartWaiter matches charts by WorkspaceName, so only charts of this
                    // workspace count toward its load.
                    WaitResults res = await ChartWaiter(ws);

                    // Truncated to whole seconds, for example 12.7 seconds is reported as 12.
                    int totalSec = (int)(DateTime.Now - wsStrt).TotalSeconds;

                    // On a timeout an extra three-second pause is taken before reporting. Ok
                    // replaces the existing "Waiting" feedback line, and Halted sends no message.
                    if (res == WaitResults.Time)
                    {
                        await Task.Delay(3000);
                        SendFeedback("Workspace partially loaded: " + ws + " (" + totalSec.ToString() + " seconds)", false);
                    }
                    else if (res == WaitResults.Ok)
                        SendFeedback("Waiting", "Workspace loaded: " + ws + " (" + totalSec.ToString() + " seconds)", false);
                    else if (res == WaitResults.Fail)
                        SendFeedback("An error happened while waiting", false);

                    // Updated only after an open, so a skipped already-active workspace does not
                    // become the one hidden next.
                    currWs = ws;
                }

                if (this.CommandMessage.CycleCharts)
                    await CycleCharts();

                // Not awaited, so exceptions raised inside OnDone's own handler stay there.
                OnDone();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
            });

            return true;
        }
        
        /// <summary>
        /// Stops the message box watcher and marks the run done, which ends the ChartWaiter and
        /// abort loops. Every branch then ends in FinishOnDone, and any exception is swallowed.
        /// </summary>
        private async Task OnDone()
        {
            try
            {
                if (this.CommandMessage == null)
                {
                    OnFail();
                    return;
                }

                if (this.ProcHandler != null)
                {
                    // End only sets a flag; the watcher stops at its next loop check.
                    string m = this.ProcHandler.End();

                    if (this.CommandMessage.DeactivateMBs)
                        SendFeedback(m);
                }

                this.IsDone = true;

                if (String.IsNullOrEmpty(this.CommandMessage.SwitchToWorkspace))
                {
                    await FinishOnDone();
                    return;
                }

                if (!WorkspaceOptions.OpenWorkspacesFromXml.Contains(this.CommandMessage.SwitchToWorkspace))
                {
                    await FinishOnDone();
                    return;
                }

                if (WorkspaceOptions.GetActiveWorkspaceFromXml.Contains(this.CommandMessage.SwitchToWorkspace))
                {
                    await FinishOnDone();
                    return;
                }

                await FinishOnDone();
                return;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// After a three-second pause, arranges the final window layout, closes the helper
        /// workspace and sends the final Done message.
        /// </summary>
        private async Task FinishOnDone()
        {
            await Task.Delay(3000);
            // Sent even when SwitchToWorkspace is empty.
            SendFeedback("Switching to: " + this.CommandMessage.SwitchToWorkspace);
            // With hidden windows, Both shows the target workspace's windows and hides every other
            // workspace window. With no open target, the windows are left as they are, so they are
            // not all hidden.
            if (!this.CommandMessage.ShowAllWindows)
            {
                // With hidden windows and no open target workspace, the windows are left as they
                // are.
                if (WorkspaceOptions.OpenWorkspacesFromXml.Contains(this.CommandMessage.SwitchToWorkspace))
                    SwitchWorkspaceWindows(this.CommandMessage.SwitchToWorkspace, Shows.Both);
            }
            else
            {
                SendFeedback("Showing all windows");
                // An empty name makes SwitchWorkspaceWindows show every workspace window before
                // switching to the target.
                SwitchWorkspaceWindows(string.Empty, Shows.Show);
                if(!String.IsNullOrEmpty(this.CommandMessage.SwitchToWorkspace))
                    WorkspaceOptions.SwitchToWorkspace(this.CommandMessage.SwitchToWorkspace);
            }

            // The helper workspace is closed on every normal finish, as on failure and abort.
            CloseEmptyWorkspace();

            // IsDone true tells the app that the run is over.
            SendFeedback("Done", true);
        }
        
        /// <summary>
        /// Ends the run as failed: the watcher stops, the helper workspace is closed and a final
        /// "Terminated" message is sent. It always returns false so callers can return its value.
        /// </summary>
        private bool OnFail()
        {
            if (this.ProcHandler != null)
            {
                string m = this.ProcHandler.End();

                if (this.CommandMessage != null && this.CommandMessage.DeactivateMBs)
                    SendFeedback(m);
            }

            IsDone = true;
            CloseEmptyWorkspace();
            SendFeedback("Terminated", true);
            return false;
        }

        /// <summary>
        /// Called from ListenToAbort. Flags are set first so loops stop, then the watcher ends, the
        /// token is cancelled and "Aborted" is sent as the final message.
        /// </summary>
        private void Halt()
        {
            this.IsHalted = true;
            this.IsDone = true;

            if (this.ProcHandler != null)
                SendFeedback(this.ProcHandler.End());

            if (this.CancelToken != null)
                this.CancelToken.Cancel();

            CloseEmptyWorkspace();
            SendFeedback("Aborted", true);
        }

        /// <summary>
        /// Polls once a second until every chart of the named workspace is loaded. The timer
        /// restarts whenever the loaded count rises; for example, with WorkspaceWaitSec 30 and five
        /// charts stuck at 3 loaded for over 30 seconds, the unloaded two get a timeout notice and
        /// Time is returned.
        /// </summary>
        private async Task<WaitResults> ChartWaiter(string ws)
        {
            try
            {

                SendFeedback("Waiting for charts...");

                DateTime startTime = DateTime.Now;
                int prevLoadedCnt = 0;
                int loadedCount = 0;
                int allCnt = 0;

                while (!this.IsDone && !this.IsHalted)
                {
                    // A lazy query, so each enumeration below sees the registry as it is at that
                    // moment.
                    IEnumerable<ChartData> WsCharts = ChartDataRegistry.Values.Where(x => x.WorkspaceName == ws);
                    allCnt = WsCharts.Count();

                    // Checked each pass, so termination, cancellation or a stopped app ends the
                    // wait without a timeout.
                    if (this.State == State.Terminated || this.IsHalted || (this.CancelToken != null && this.CancelToken.IsCancellationRequested) || !this.IsAppRunning)
                        return WaitResults.Halted;


                    foreach (ChartData val in WsCharts)
                    {
                        // Each chart's render and data state is refreshed before the pause, and
                        // the flags are read after it.
                        val.Refresh();

                        val.RefreshDataLoaded();
                    }
                    // A cancelled delay throws, which the catch below turns into Fail.
                    await Task.Delay(1000, this.CancelToken.Token);

                    if (this.IsHalted)
                        return WaitResults.Halted;

                    //sometimes there are no charts at all!
                    if (this.ChartDataRegistry.Count == 0)
                        return WaitResults.Ok;

                    // Recounted each pass because IsLoaded stays true once set and charts may come
                    // and go.
                    loadedCount = 0;

                    foreach (ChartData val in WsCharts)
                    {
                        // A chart becomes loaded only when rendered, data-loaded and with no fewer
                        // loaded indicators than it has.
                        if (!val.IsLoaded && val.IsRendered && val.IsDataLoaded && val.IndicatorCount <= val.LoadedIndicatorCount)
                            val.IsLoaded = true;

                        if (val.IsLoaded)
                            loadedCount++;
                    }

                    // Any rise in the loaded count restarts the timeout window.
                    if (loadedCount > prevLoadedCnt)
                        startTime = DateTime.Now;

                    else if (DateTime.Now > startTime.AddSeconds(CommandMessage.WorkspaceWaitSec))
                    {
                        foreach (ChartData val in WsCharts.Where(x => !x.IsLoaded))
                            val.NotifyTimeout((string info) => { SendFeedback(info + " chart timed out"); }); 

                        return WaitResults.Time;
                    }

                    prevLoadedCnt = loadedCount;

                    // With nothing left to load the wait succeeds; a workspace with no registered
                    // charts, while others exist, returns Ok at once, since 0 of 0 is complete.
                    if (allCnt > loadedCount)
                        SendFeedback("Waiting", "Waiting for charts: " + loadedCount.ToString() + "/" + allCnt.ToString() + " loaded", false);
                    else
                        return WaitResults.Ok;
                }
                // Reached only when IsDone or IsHalted ends the loop.
                return WaitResults.Time;

            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                // The exception is traced and reported to the caller as Fail.
                return WaitResults.Fail;
            }

        }

        /// <summary>
        /// Polls the app once a second for an abort; only an explicit true halts the run, while
        /// false or null keep polling.
        /// </summary>
        private async Task ListenToAbort()
        {
            while (!this.IsDone && !this.IsHalted)
            {
                bool? abort = await Communicator.GetAbortFromApp();

                if (abort == true)
                {
                    Halt();
                    break;
                }

                await Task.Delay(1000, this.CancelToken.Token);
            }
        }

        /// <summary>
        /// Dispatches a visibility change to each workspace window's own thread and returns the
        /// list those callbacks add to.
        /// </summary>
        private List<Window> SwitchWorkspaceWindows(string ws, Shows show)
        {
            List<Window> handledList = new List<Window>();

            // The window list is copied first so windows opening or closing during the loop do not
            // disturb enumeration.
            foreach (Window w in Globals.AllWindows.ToList())
            {
                try
                {
                    if (this.IsHalted)
                        return handledList;

                    IWorkspacePersistence iwp = w as IWorkspacePersistence;

                    // Only windows that carry workspace options are changed; the callback is
                    // queued and not awaited.
                    if (iwp != null)
                        w.Dispatcher.InvokeAsync(() =>
                        {
                          
                        if (show == Shows.Hide)
                        {
                            if (iwp.WorkspaceOptions.WorkspaceName == ws)
                            {
                                w.Visibility = Visibility.Hidden;
                                handledList.Add(w);
                            }
                        }

                        else if (show == Shows.Show)
                        {
                            if (string.IsNullOrEmpty(ws) || iwp.WorkspaceOptions.WorkspaceName == ws)
                            {
                                w.Visibility = Visibility.Visible;

                                w.Focus();
                                w.Activate();

                                        handledList.Add(w);
                                }
                        }

                        else if (show == Shows.Both)
                        {
                            if (iwp.WorkspaceOptions.WorkspaceName != ws)
                            {
                                w.Visibility = Visibility.Hidden;
                                handledList.Add(w);
                            }
                            else
                            {
                                w.Visibility = Visibility.Visible;

                                w.Focus();
                                w.Activate();
                                handledList.Add(w);
                            }
                        }

                        
                    });
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString());
                }
            }

            return handledList;

        }

        /// <summary>
        /// Shows, focuses and redraws each registered chart in turn, waiting on each chart's render
        /// before moving to the next.
        /// </summary>
        private async Task<bool> CycleCharts()
        {
            SendFeedback("Cycling charts");
            
            foreach(ChartData item in ChartDataRegistry.Values)
            {
                // The render wait is reset and armed before the redraw is queued, so the redraw it
                // causes is the one awaited.
                item.ResetWaitForRender();

                item.StartWaitForRender();

                // Chart visuals must be changed on the chart's own dispatcher.
                item.cc.Dispatcher.InvokeAsync(() =>
                {
                    item.cc.OwnerChart.Visibility = Visibility.Visible;
                    item.cc.OwnerChart.Focus();
                    item.cc.InvalidateVisual();
                });
 
                await item.WaitForRender(10);
            }

            return true;
        }
        #endregion

        #region NT

        /// <summary>
        /// Closes the helper workspace if it is open, deletes its recovery folder and removes its
        /// entry from the Control Center workspace menu.
        /// </summary>
        private void CloseEmptyWorkspace()
        {
            try
            {
                String wsName = "_NinjaManagerEmptyWs";

                if (!WorkspaceOptions.OpenWorkspacesFromXml.Contains(wsName))
                    return;

                WorkspaceOptions.CloseWorkspace(wsName, false, true, false);
                // The recovery copy is deleted so the helper workspace is not restored on a later
                // start.
                string dummyPath = Globals.UserDataDir + "workspaces\\recovery\\" + wsName;
                
                if(Directory.Exists(dummyPath))
                    Directory.Delete(dummyPath, true);

                if (ControlCenter == null)
                    return;

                // The menu is changed on the Control Center's dispatcher; the menu item is found
                // by element name in its visual tree.
                ControlCenter.Dispatcher.InvokeAsync(() => 
                { 
                    try {
                    WorkspaceMenuItem menu = FindVisualNode<WorkspaceMenuItem>(ControlCenter, "workspacesMenuItem");

                    WorkspaceMenuItem hdl = null;

                    // Only the first menu entry whose header matches is removed.
                    foreach (object item in menu.Items)
                    {
                        WorkspaceMenuItem parsed = item as WorkspaceMenuItem;

                        if ((parsed != null) && parsed.Header.ToString() == wsName)
                        {
                            hdl = parsed;
                            break;
                        }
                    }

                    if (hdl != null)
                        menu.Items.Remove(hdl);
                    
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.ToString());
                    }
                });

            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Marks every workspace menu entry whose header equals the name as open, on the Control
        /// Center's dispatcher.
        /// </summary>
        private void SetMenuState(string name, bool isOpen)
        {
            if (ControlCenter == null)
                return;

            ControlCenter.Dispatcher.InvokeAsync(() => 
            { 
                try {
                WorkspaceMenuItem menu = FindVisualNode<WorkspaceMenuItem>(ControlCenter, "workspacesMenuItem");

                foreach (object item in menu.Items)
                {
                    WorkspaceMenuItem parsed = item as WorkspaceMenuItem;

                    if ((parsed != null) && parsed.Header.ToString() == name)
                    {
                        parsed.IsOpen = true;
                    }
                }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString());
                }
            });
        }

        /// <summary>
        /// Depth-first search of the visual tree for the first T whose Name matches; it returns
        /// null when the container is not a DependencyObject or nothing matches.
        /// </summary>
        private static T FindVisualNode<T>(object container, string name) where T : Control
        {
            var dependencyObject = container as DependencyObject;

            if (dependencyObject == null) return default(T);
            foreach (var child in FindVisualChildren<T>(dependencyObject))
            {
                if (child.Name == name)
                    return child;
            }

            return null;
        }
        /// <summary>
        /// Yields every descendant of type T depth-first, each element before its own children.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    var child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }
        
        #endregion
    
        #region Interface Helpers
        internal void SendFeedback(string message)
        {
            SendFeedback(message, false);
        }

        /// <summary>
        /// Every message is prefixed with "*"; isdone marks the final message of a run.
        /// </summary>
        internal void SendFeedback(string message, bool isdone)
        {
            if (Communicator != null)
                Communicator.AddFeedbackToApp(
                    new FeedbackMessage() { Message = "*" + message, IsDone = isdone }
                    );
        }

        /// <summary>
        /// ModifyExisting names an earlier message to replace, so repeated progress updates such as
        /// "Waiting" use one line.
        /// </summary>
        internal void SendFeedback(string moddedMessage, string newmessage, bool isdone)
        {
            if (Communicator != null)
            Communicator.AddFeedbackToApp(
                new FeedbackMessage() { ModifyExisting = moddedMessage, Message = "*" + newmessage, IsDone = isdone }
                );
        }
        #endregion
    } //class

    /// <summary>
    /// Finds the NinjaTrader process's WPF windows through Win32 thread enumeration and clicks one
    /// button in each message box it sees.
    /// </summary>
    class ProcHandler
    {
        /// <summary>
        /// Win32 call that invokes the delegate for each top-level window of a thread until it
        /// returns false.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool EnumThreadWindows(int dwThreadId, EnumThreadDelegate lpfn, IntPtr lParam);
            
        delegate bool EnumThreadDelegate(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Chosen by SetNtProcess; while null, GetAllWindowHandles finds no windows.
        /// </summary>
        internal Process NtProcess { get; set; }

        /// <summary>
        /// Set by End; the watcher loop exits at its next check.
        /// </summary>
        internal bool IsEnded { get; set; }

        private bool IsWaiterRunning { get; set; }

        internal ProcHandler()
        {
        }

        /// <summary>
        /// Only signals the watcher; the returned text is what callers send as feedback.
        /// </summary>
        internal string End()
        {
            this.IsEnded = true;
            return "MessageBox waiter is finished";
        }

        internal List<Window> GetAllWindows()
        {
           return GetAllVisuals<Window>();
        }

        /// <summary>
        /// Once a second, finds message boxes among the process's windows and clicks a button in
        /// the first one found. It stops on cancellation or after End; the cancelled delay's
        /// exception is swallowed.
        /// </summary>
        internal async Task StartWindowWatcher(CancellationTokenSource cts, Action<string, string, string> OnRaiseCallback)
        {
            this.SetNtProcess(); //sets NtProcess to NT8 process (meaning that the CURRENT NT must run instance under which the watcher runs)

            this.IsWaiterRunning = true;

            try
            {
                while (!cts.IsCancellationRequested && !this.IsEnded)
                {
                    // Only the first message box is handled per pass, so several open boxes are
                    // answered over several seconds.
                    List<NTMessageBox> handles = this.GetAllVisuals<NTMessageBox>(); //complete scan of all child windows, 

                    if (handles.Count > 0)
                    {
                        NTMessageBox mb = handles[0];

                        mb.Dispatcher.InvokeAsync(() =>
                        {
                            string btn;

                            // The button is chosen by set: OK gives "Ok", OKCancel gives "Cancel",
                            // YesNo and YesNoCancel give "Yes"; other sets match nothing unless a
                            // tag contains "Empty".
                            switch (mb.ButtonSet)
                            {
                                case MessageBoxButton.OK:
                                    btn = "Ok";
                                    break;
                                case MessageBoxButton.OKCancel:
                                    btn = "Cancel";
                                    break;
                                case MessageBoxButton.YesNoCancel:
                                    btn = "Yes";
                                    break;
                                case MessageBoxButton.YesNo:
                                    btn = "Yes";
                                    break;
                                default:
                                    btn = "Empty";
                                    break;
                            }

                            IEnumerable<TextBlock> blocks = FindVisualChildren<TextBlock>(mb);
                            string infoText = string.Empty;

                            // The last TextBlock longer than 20 characters becomes the message
                            // text reported to the callback.
                            foreach (TextBlock block in blocks)
                                if (block.Text.Length > 20) // is this the "information" textblock
                                    infoText = block.Text;

                                IEnumerable<Button> buttons = FindVisualChildren<Button>(mb);

                            foreach (Button b in buttons)
                            {
                                // The first button whose Tag contains the chosen word, ignoring
                                // case, is clicked by raising its Click event.
                                if (b.Tag != null && b.Tag.ToString().IndexOf(btn, 0, StringComparison.InvariantCultureIgnoreCase) != -1)
                                {
                                    b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

                                    if (OnRaiseCallback != null)
                                        OnRaiseCallback(mb.Title, infoText, b.Content.ToString().Replace("_", String.Empty));
                                    break;
                                }
                            }
                        });
                    }

                    await Task.Delay(1000, cts.Token);
                }
            }
            catch { }

            this.IsWaiterRunning = false;
        }

        /// <summary>
        /// Takes the first running process whose name contains "NinjaTrader"; if none is found,
        /// NtProcess stays null.
        /// </summary>
        private void SetNtProcess()
        {
            NtProcess = Process.GetProcesses().FirstOrDefault(x => x.ProcessName.Contains("NinjaTrader"));
        }

        /* Method for finding all windows (one of) managed by NT8 process and all of its children */ 
        private List<T> GetAllVisuals<T>() where T : Visual
        {
            // Only windows whose root visual is itself a T are returned; children inside a window
            // are not searched.
            List<T> visualsOut = new List<T>();
            List<IntPtr> handles = GetAllWindowHandles();
            
            foreach (IntPtr hwnd in handles)
            {
                // HwndSource.FromHwnd returns null for handles that are not WPF windows of this
                // process, so those are skipped.
                HwndSource source = HwndSource.FromHwnd(hwnd);

                if (source != null)
                {
                    Visual root = source.RootVisual;

                    if (root != null)
                    {
                        T visual = root as T;

                        if (visual != null)
                            visualsOut.Add(visual);
                    }
                }
            }
            
            return visualsOut;
        }

        /* finds all threads (hwnds) in NT8 process, adds to a list of of hwnds */
        private List<IntPtr> GetAllWindowHandles()
        {
            List<IntPtr> handles = new List<IntPtr>();

            // The first call with no process only looks it up and returns an empty list; windows
            // are found on the next call.
            if (NtProcess == null)
            {
                SetNtProcess();
                return handles;
            }

            // Each thread's top-level windows are added; returning true keeps the enumeration
            // going.
            foreach (ProcessThread thread in NtProcess.Threads)
                EnumThreadWindows(
                    thread.Id, 
                    (hWnd, lParam) => 
                    {
                        handles.Add(hWnd);
                        return true;
                    }, 
                    IntPtr.Zero);

            return handles;
        }

        /// <summary>
        /// Yields every descendant of type T depth-first, each element before its own children.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);

                    if (child != null && child is T ci)
                        yield return ci;

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                        yield return childOfChild;
                }
            }
        }
    } //class 
} //namespace
