// Stand-in for the NinjaTrader 8 host: only the types and members that the add-on calls, doing the
// plain work. Workspaces are kept in workspaces\_Workspaces.xml and connections are read from
// Config.xml, both in the user folder, as the app writes and reads them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.NinjaScript
{
    public enum State
    {
        SetDefaults,
        Realtime,
        Terminated
    }

    public abstract class AddOnBase
    {
        public State State { get; private set; }

        protected internal virtual void OnStateChange() { }

        protected internal virtual void OnWindowCreated(Window window) { }

        protected internal virtual void OnWindowDestroyed(Window window) { }

        internal void SetState(State state)
        {
            State = state;
            OnStateChange();
        }
    }

    public class Indicator
    {
        public State State { get; set; }
    }
}

namespace NinjaTrader.Cbi
{
    public enum ConnectionStatus
    {
        Connected
    }

    public class ConnectOptions
    {
        public string Name { get; set; }

        public bool ConnectOnStartup { get; set; }
    }

    public class ConnectionStatusEventArgs : EventArgs
    {
        public Connection Connection { get; internal set; }

        public ConnectionStatus PriceStatus { get; internal set; }
    }

    public class Connection
    {
        public static event EventHandler<ConnectionStatusEventArgs> ConnectionStatusUpdate;

        public static List<Connection> Connections { get; } = new List<Connection>();

        public ConnectOptions Options { get; private set; }

        public ConnectionStatus PriceStatus { get; private set; }

        /// <summary>
        /// Connects at once and reports the price feed as connected.
        /// </summary>
        public static Connection Connect(ConnectOptions options)
        {
            // Unlike NinjaTrader, this stub connects at once and raises a single Connected update
            // inside the call, without going through the connecting states first.
            var connection = new Connection { Options = options, PriceStatus = ConnectionStatus.Connected };
            Connections.Add(connection);
            ConnectionStatusUpdate?.Invoke(connection, new ConnectionStatusEventArgs { Connection = connection, PriceStatus = ConnectionStatus.Connected });
            return connection;
        }
    }
}

namespace NinjaTrader.Core
{
    public static class Globals
    {
        /// <summary>
        /// Documents\NinjaTrader 8\, with its trailing separator.
        /// </summary>
        public static string UserDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NinjaTrader 8") + Path.DirectorySeparatorChar;

        public static List<Window> AllWindows { get; } = new List<Window>();

        public static IEnumerable<ConnectOptions> ConnectOptions
        {
            get
            {
                var config = Path.Combine(UserDataDir, "Config.xml");
                if (!File.Exists(config))
                    return Enumerable.Empty<ConnectOptions>();

                return XDocument.Load(config).Descendants("ConnectOptions")
                    .Select(e => new ConnectOptions { Name = (string)e.Element("Name"), ConnectOnStartup = (bool?)e.Element("ConnectOnStartup") ?? false })
                    .ToList();
            }
        }
    }
}

namespace NinjaTrader.Gui
{
    public interface IWorkspacePersistence
    {
        WorkspaceOptions WorkspaceOptions { get; }
    }

    public class ControlCenter : Window
    {
    }

    public class WorkspaceOptions
    {
        public string WorkspaceName { get; set; }

        private static string IndexPath => Path.Combine(Globals.UserDataDir, "workspaces", "_Workspaces.xml");

        public static string GetActiveWorkspaceFromXml => (string)Index().Root.Element("ActiveWorkspace") ?? string.Empty;

        public static List<string> OpenWorkspacesFromXml => Index().Root.Elements("OpenWorkspaces").Elements("Workspace").Select(e => e.Value).ToList();

        /// <summary>
        /// This stub only adds the name to the open list in _Workspaces.xml and opens no windows,
        /// unlike NinjaTrader, which loads the workspace's windows. Union keeps a name from being
        /// listed twice.
        /// </summary>
        public static void OpenWorkspace(string name, bool activate)
            => Save(OpenWorkspacesFromXml.Union(new[] { name }), activate ? name : GetActiveWorkspaceFromXml);

        /// <summary>
        /// The flags are ignored: the workspace is only taken off the open list.
        /// </summary>
        public static void CloseWorkspace(string name, bool save, bool force, bool prompt)
        {
            var open = OpenWorkspacesFromXml.Where(n => n != name).ToList();
            var active = GetActiveWorkspaceFromXml;
            Save(open, active == name ? open.FirstOrDefault() : active);
        }

        /// <summary>
        /// The name becomes the active entry even when it is not on the open list. No window is
        /// brought forward.
        /// </summary>
        public static void SwitchToWorkspace(string name) => Save(OpenWorkspacesFromXml, name);

        private static XDocument Index() => File.Exists(IndexPath) ? XDocument.Load(IndexPath) : new XDocument(new XElement("NinjaTrader"));

        private static void Save(IEnumerable<string> open, string active)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(IndexPath));
            new XDocument(new XElement("NinjaTrader",
                new XElement("OpenWorkspaces", open.Select(n => new XElement("Workspace", n))),
                new XElement("ActiveWorkspace", active ?? string.Empty)))
                .Save(IndexPath);
        }
    }
}

namespace NinjaTrader.Gui.Chart
{
    public class Chart : Window, IWorkspacePersistence
    {
        public ChartControl ActiveChartControl { get; set; }

        public WorkspaceOptions WorkspaceOptions { get; set; } = new WorkspaceOptions();
    }

    public class ChartControl : Control
    {
        public Chart OwnerChart { get; set; }

        public List<Indicator> Indicators { get; } = new List<Indicator>();

        public ChartBars PrimaryBars { get; } = new ChartBars();
    }

    public class ChartBars
    {
        public int Count { get; set; }

        public string ToChartString() => Count + " bars";
    }
}

namespace NinjaTrader.Gui.Tools
{
    public class NTMessageBox : Window
    {
        public MessageBoxButton ButtonSet { get; set; }
    }

    public class WorkspaceMenuItem : MenuItem
    {
        public bool IsOpen { get; set; }
    }
}
