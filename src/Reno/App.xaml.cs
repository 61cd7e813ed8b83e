/*
 * Starts RENO with the account check turned off, allows one running instance per session, and
 * wires a license watcher that disables the window and shows the account dialog when access is
 * denied.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ObdeRex;

namespace Reno {
    public partial class App : Application {
        Mutex instance;
        IDisposable licenseWatcher;

        protected override void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);
            // With the account requirement off, Ensure returns true without showing a dialog and
            // Watch returns a watcher that never calls back.
            DesktopLicense.Configure("reno", false);
            if (!DesktopLicense.Ensure()) { Shutdown(); return; }
            bool created;
            // Local\ limits the single-instance mutex to the current login session.
            instance = new Mutex(true, "Local\\RENO.Desktop", out created);
            if (!created) {
                MessageBox.Show("RENO ya está abierto. Usá la ventana existente.", "RENO");
                Shutdown();
                return;
            }
            var window = new MainWindow();
            MainWindow = window;
            window.Show();
            // The denial callback arrives off the UI thread, so it is marshalled to the window's
            // dispatcher.
            licenseWatcher = DesktopLicense.Watch(_ => window.Dispatcher.BeginInvoke(new Action(() => {
                window.IsEnabled = false;
                if (DesktopLicense.Ensure()) window.IsEnabled = true;
                else Shutdown();
            })));
            // Needs the flag plus a following argument, for example "--preview-demo X".
            if (e.Args.Length > 1 && e.Args[0] == "--preview-demo") window.ShowDemo(e.Args[1]);
        }

        protected override void OnExit(ExitEventArgs e) {
            licenseWatcher?.Dispose();
            instance?.Dispose();
            base.OnExit(e);
        }
    }
}
