// Stand-in for the NinjaTrader 8 host: the example that does the host's part for the add-on
// beside it. It creates the add-on, shows a Control Center and ends the add-on when it closes.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;

namespace NinjaTrader
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var app = new Application();
            var addOns = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GalreRo.dll")).GetTypes()
                .Where(t => typeof(AddOnBase).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (AddOnBase)Activator.CreateInstance(t))
                .ToList();
            addOns.ForEach(a => a.SetState(State.SetDefaults));

            var controlCenter = new ControlCenter { Title = "Control Center" };
            Globals.AllWindows.Add(controlCenter);
            controlCenter.Closed += (sender, e) => addOns.ForEach(a => a.SetState(State.Terminated));
            controlCenter.Show();
            addOns.ForEach(a => a.OnWindowCreated(controlCenter));

            app.Run(controlCenter);
        }
    }
}
