using System.IO;

namespace PcChecker
{
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // Without a handler an exception inside an event callback closes the process in
            // under a second with no trace - the classic "window flashed and vanished" report.
            DispatcherUnhandledException += (_, ev) =>
            {
                Report(ev.Exception);
                // Marking it handled stops WPF's default crash path, so the dialog shows once and
                // Shutdown(1) gives a nonzero exit code.
                ev.Handled = true;
                Shutdown(1);
            };
            // Covers exceptions thrown off the UI thread; these cannot be marked handled, so the
            // process still ends after Report returns.
            AppDomain.CurrentDomain.UnhandledException += (_, ev) =>
                Report(ev.ExceptionObject as Exception);
            base.OnStartup(e);
        }

        /// <summary>
        /// ex can be null when the unhandled object is not an Exception; the log then holds only
        /// the timestamp and the message line is empty.
        /// </summary>
        private static void Report(Exception? ex)
        {
            try
            {
                string log = Path.Combine(Path.GetTempPath(), "Verity-error.log");
                // Overwrites the previous log, so only the latest crash is kept.
                File.WriteAllText(log, DateTime.Now + Environment.NewLine + ex);
                System.Windows.MessageBox.Show(
                    "Verity stopped because of an error.\n\n" + ex?.Message +
                    "\n\nDetails were saved to:\n" + log,
                    "Verity error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            catch { }
        }
    }
}
