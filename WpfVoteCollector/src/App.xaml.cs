/*
 * Keeps the application to a single running instance and applies a configured culture. The
 * constructor sets the thread culture from settings, and OnStartup checks for another process with
 * the same name. If one exists, it shows a modal message and brings that instance's window forward
 * through user32 calls instead of starting normally.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace WpfVoteCollector
{
    public partial class App
    {
        public App()
        {
            // A shorter value, including an empty one, leaves the thread's default culture
            // unchanged.
            if (WpfVoteCollector.Properties.Settings.Default.Culture.Length >= 2)
            {
                Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(WpfVoteCollector.Properties.Settings.Default.Culture);
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            var current = Process.GetCurrentProcess();
            // Processes are matched by name only, compared case-sensitively, and this process is
            // excluded by Id.
            var p = Process.GetProcesses()
                           .Where(process => (process.Id != current.Id) && process.ProcessName.Equals(current.ProcessName, StringComparison.Ordinal))
                           .FirstOrDefault();
            if (p != null)
            {
                MainWindow = new MessageWindow(Current.FindResource("AlreadyRunning").ToString());
                MainWindow.ShowDialog();
                // After the message window is closed: restore the other instance of the app if it is minimized, otherwise make it the foreground window
                if (IsIconic(p.MainWindowHandle))
                {
                    ShowWindow(p.MainWindowHandle, SW_SHOWNORMAL);
                }
                else
                {
                    SetForegroundWindow(p.MainWindowHandle);
                }
            }
            else
            {
                // Base startup, which raises the Startup event, runs only when no other instance
                // was found.
                base.OnStartup(e);
            }  
        }

        [DllImport("user32")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        private const int SW_SHOWNORMAL = 1;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
