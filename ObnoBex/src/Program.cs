/*
 * Starts the launcher as a single instance. Uninstall and handover to another installed copy are
 * decided before the named mutex is taken. A second launch signals the running one through a named
 * auto-reset event and exits, while the owner runs the WPF window with a background thread that
 * brings the window forward on each signal.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using ObnoBex.Core;

namespace ObnoBex
{
    public static class Program
    {
        // The mutex names; "Sandbox" builds get their own so they never collide with the real one.
        private static readonly string InstanceMutex = "Local\\ZenleRa.Launcher" + (LauncherPaths.Sandbox != null ? ".Sandbox" : "");
        /// <summary>
        /// Derived from the mutex name, so a sandbox build also gets its own event, e.g.
        /// "Local\\ZenleRa.Launcher.Sandbox.Activate".
        /// </summary>
        private static readonly string ActivateEvent = InstanceMutex + ".Activate";

        [STAThread]
        public static int Main(string[] args)
        {
            // Uninstall returns before the mutex is touched, so it proceeds even while another
            // launcher is running.
            if (args.Contains("--uninstall")) return Uninstall();

            // A copy running from the Desktop / Downloads hands over to the copy the player
            // actually installed instead of fighting it for the port and overwriting it.
            if (!args.Contains("--updated"))
            {
                string? installed = Installer.OtherInstalledExe(UserPreferences.Load(), Environment.ProcessPath!);
                if (installed != null)
                {
                    try
                    {
                        // On success this process exits with 0 without ever taking the mutex; a
                        // start failure is logged and this copy carries on.
                        Process.Start(new ProcessStartInfo(installed) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(installed) });
                        return 0;
                    }
                    catch (Exception ex) { Log.Write("could not start the installed launcher, running this copy: " + ex.Message); }
                }
            }

            // The using keeps the mutex owned for all of Main, so it is held until app.Run returns
            // after the window closes.
            using var mutex = new Mutex(true, InstanceMutex, out var created);
            // AbandonedMutexException still grants ownership, so it is treated as acquired.
            if (!created && args.Contains("--updated"))
            {
                // The old launcher holds the mutex until it exits; give it a moment instead of
                // refusing to start (which would leave the player with no launcher at all).
                try { created = mutex.WaitOne(TimeSpan.FromSeconds(15)); }
                catch (AbandonedMutexException) { created = true; }
            }
            if (!created)
            {
                // Already running: wake it up and leave.
                try
                {
                    // If the owner has not created the event yet, the signal is dropped and this
                    // copy still exits with 0.
                    using var ev = EventWaitHandle.OpenExisting(ActivateEvent);
                    ev.Set();
                }
                catch (WaitHandleCannotBeOpenedException) { }
                return 0;
            }

            Log.Write($"ZenleRa Launcher {SelfUpdater.CurrentVersion} starting{(args.Contains("--updated") ? " (after update)" : "")}");
            SelfUpdater.CleanupOld();

            // AutoReset makes each Set release one WaitOne, so the listener wakes once per second
            // launch.
            using var activate = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEvent);
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            var window = new MainWindow();

            // BringToFront is marshalled to the UI thread; the background flag stops this loop
            // keeping the process alive after the window closes.
            var listener = new Thread(() =>
            {
                while (activate.WaitOne())
                    window.Dispatcher.BeginInvoke(window.BringToFront);
            }) { IsBackground = true, Name = "activate" };
            listener.Start();

            app.DispatcherUnhandledException += (_, e) =>
            {
                Log.Write("Unhandled: " + e.Exception);
                // Marking exceptions handled keeps the UI running after the log entry.
                e.Handled = true;
            };

            return app.Run(window);
        }

        private static int Uninstall()
        {
            var prefs = UserPreferences.Load();
            // Root only feeds the confirmation text; Installer.Uninstall works from prefs itself.
            string root = string.IsNullOrEmpty(prefs.InstallDir) ? Installer.DefaultRoot : prefs.InstallDir;

            var ask = MessageBox.Show(
                "Видалити ZenleRa з цього комп'ютера?\n\n" +
                $"Буде видалено лаунчер, ярлики і файли гри ZenleRa:\n{root}\n\n" +
                "Сама GTA V не зачіпається.",
                "Видалення ZenleRa", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Exit codes: 1 declined, 0 removed, 2 failed.
            if (ask != MessageBoxResult.Yes) return 1;

            try
            {
                SessionVault.Clear();
                Installer.Uninstall(prefs, Log.Write);
                MessageBox.Show("ZenleRa видалено.", "Видалення ZenleRa", MessageBoxButton.OK, MessageBoxImage.Information);
                return 0;
            }
            catch (Exception ex)
            {
                // The full exception goes to the log while the dialog shows only its message.
                Log.Write("uninstall failed: " + ex);
                MessageBox.Show("Не вдалося видалити все: " + ex.Message, "Видалення ZenleRa",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return 2;
            }
        }
    }
}
