using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;

namespace GalreRo
{
    /// <summary>
    /// Collection of the important data related to a chart
    /// </summary>
    class ChartData
    {
        /// <summary>
        /// Chart Control
        /// </summary>
        internal ChartControl cc { get; set; }

        /// <summary>
        /// How many indicators in ChartControl regardless of their loaded state.
        /// </summary>
        internal int IndicatorCount { get; set; }

        /// <summary>
        /// How many loaded indicators (State = Realtime) including partial loaded.
        /// </summary>
        internal int LoadedIndicatorCount { get; set; }

        /// <summary>
        /// Is chart's data loaded
        /// </summary>
        internal bool IsDataLoaded { get; set; }

        /// <summary>
        /// Did the owner chart's window has been rendered
        /// </summary>
        internal bool IsRendered { get; set; }

        /// <summary>
        /// Is waiting for the event ContentRendered from chart window
        /// </summary>
        internal bool IsWaitingForRender { get; set; }
        
        /// <summary>
        /// Is the chart fully loaded with all indicators and data
        /// </summary>
        internal bool IsLoaded { get; set; }

        /// <summary>
        /// Has the user been notified of timeout
        /// </summary>
        internal bool IsTimeNotified { get; set; }

        private string _wsname = "";
        internal string WorkspaceName
        {
            get
            {
                // The name is cached only once it is non-blank, so reads made before the chart has
                // an owner window return empty and are retried on the next read.
                if (String.IsNullOrWhiteSpace(_wsname))
                {
                    if (cc == null || cc.OwnerChart == null)
                        return string.Empty;
                    _wsname = cc.OwnerChart.WorkspaceOptions.WorkspaceName;
                }

                return _wsname;
            }
        }

        internal ChartData(ChartControl _cc)
        {
            cc = _cc;
            // Waiting starts at construction, so a ContentRendered raised before any WaitForRender
            // call still sets IsRendered.
            StartWaitForRender();
        }

        /// <summary>
        /// Reset the waiting for owner window to render or complete after the window is closed
        /// </summary>
        internal void ResetWaitForRender()
        {
            IsWaitingForRender = false;
            IsRendered = false;
            if (cc != null && cc.OwnerChart != null)
            {
                // Unsubscribing keeps a closed or already-rendered window from calling back into
                // this object.
                cc.OwnerChart.ContentRendered -= OwnerChart_ContentRendered;
            }
        }

        internal void StartWaitForRender()
        {
            // This guard keeps the handler from being attached twice, which would run it twice per
            // render.
            if (IsWaitingForRender) return;
            IsRendered = false;
            if (cc != null && cc.OwnerChart != null)
            {
                // The flag is set only once the handler is attached, so a chart with no owner
                // window yet is attached by a later start.
                IsWaitingForRender = true;
                cc.OwnerChart.ContentRendered += OwnerChart_ContentRendered;
            }
        }

        private void OwnerChart_ContentRendered(object sender, EventArgs e)
        {
            // Order matters here: the reset clears IsRendered, so it must run before IsRendered is
            // set to true.
            ResetWaitForRender();
            IsRendered = true;
        }

        internal async Task<bool> WaitForRender(int maxSeconds)
        {
            int waitInterval = 100;
            int waited = 0;
            // This polls every 100 ms and the bound is inclusive, so maxSeconds 5 gives up to 51
            // checks, about 5.1 s. With 0 it checks once, and a negative value returns false
            // without checking.
            while (waited <= maxSeconds * 1000)
            {
                if (IsRendered) return true;
                await Task.Delay(waitInterval);
                waited += waitInterval;
            }
            return false;
        }

        /// <summary>
        /// Refresh important data related to the chart.
        /// </summary>
        internal void Refresh()
        {
            if (cc == null) return;

            // The counts are updated later on the chart's dispatcher, so right after this call
            // they still hold the previous values.
            cc.Dispatcher.InvokeAsync(() =>
            {
                IndicatorCount = cc.Indicators.Count;
                LoadedIndicatorCount = cc.Indicators.Count(x => x.State == State.Realtime);
            });
        }

        /// <summary>
        /// Get whether data loaded or not.
        /// </summary>
        internal void RefreshDataLoaded()
        {
            if (cc == null)
            {
                IsDataLoaded = false;
                return;
            }

            // IsDataLoaded keeps its old value until the dispatcher runs this.
            cc.Dispatcher.InvokeAsync(() =>
                IsDataLoaded = cc.PrimaryBars.Count>0);
        }

        /// <summary>
        /// Notify the callback once upon timeout with chart's info
        /// </summary>
        /// <param name="callback">It will get a string with exchange,intrunemt,period</param>
        internal void NotifyTimeout(Action<string> callback)
        {
            if (IsTimeNotified || cc == null) return;
            // The flag is set before dispatching, so a second call returns even before the first
            // callback has run.
            IsTimeNotified = true;

            cc.Dispatcher.InvokeAsync(() =>
            {
                string s = String.Empty;
                try
                {
                    s = cc.PrimaryBars.ToChartString();
                }
                catch
                {
                    s = "Unidetifiable";
                }
                finally
                {
                    // Because this is in finally, the callback gets a string on every path,
                    // including the fallback text when the bars can't be described.
                    callback?.Invoke(s);
                }
            });
        }
    }
}
