/*
 * Allows one running instance. A second launch finds another process with the same name, shuts
 * itself down and broadcasts a registered message for other windows to act on. A first launch
 * builds a ClientWindow with the command-line arguments and either shows it or only runs its
 * startup actions.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace NinjaManagerApp
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        [DllImport("user32")]
        public static extern int RegisterWindowMessage(string message);
        
        public const int HWND_BROADCAST = 0xffff;
        
        /// <summary>
        /// Windows returns the same id for the same string in every process, so sender and receiver
        /// agree on this message.
        /// </summary>
        public static readonly int WM_SHOWME = 
            RegisterWindowMessage("WM_SHOWME");


        private void Application_Startup(object sender, StartupEventArgs e)
        {

            Process CurrentProcess = Process.GetCurrentProcess();
            // Matches by process name alone, skipping this process's own Id.
            if (Process.GetProcesses().FirstOrDefault(p => p.ProcessName == CurrentProcess.ProcessName && p.Id != CurrentProcess.Id) != null)
            {
                // Shutdown does not end this method, so the broadcast below still gets posted.
                Current.Shutdown();

                PostMessage((IntPtr)HWND_BROADCAST, WM_SHOWME, IntPtr.Zero, IntPtr.Zero);

            }
            else
            {
                    var window = new ClientWindow
                {

                    StartupArgs = e.Args
                };
                // When ConfirmReady returns false, the window is never shown.
                if (window.ConfirmReady())
                {
                    window.Show();
                }
                else
                {
                    window.ApplyStartupActions();
                }
            }
            
        }
    }
}
