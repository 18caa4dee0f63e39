/*
 * Entry point for the Windows Forms app. It installs crash handlers for the UI thread and the
 * AppDomain, loads settings to switch debug logging on or off, and rotates the log. It then runs
 * the setup wizard when SettingsManager reports the app is not configured, and finally runs
 * MainForm. Fatal errors are appended to crash.log under the roaming application data folder and
 * reported in a message box.
 */
using GardeVio.Contracts;
using System;
using System.IO;
using System.Windows.Forms;
using GardeVio.UI.Setup;

namespace GardeVio
{
    internal static class Program
    {
        private static readonly string CrashLogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GardeVio", "crash.log");

        [STAThread]
        static void Main()
        {
            // CatchException sends exceptions thrown on the UI thread to the ThreadException
            // handler instead of the AppDomain handler; it has to be set before any form is
            // created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException       += OnThreadException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainException;

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Initialize settings early
                var mgr          = new SettingsManager();
                var settings     = mgr.LoadSettings();
                // Set before RollLogIfNeeded and the wizard so that their log calls follow the
                // user's debug-logging setting.
                Logger.IsEnabled = settings.EnableDebugLogging;

                // Rotate the log if it has grown beyond 5 MB
                Logger.RollLogIfNeeded(5L * 1024 * 1024);

                // Run the setup wizard only on first launch or after reset.
                // Normal launches go straight to MainForm with no wizard interruption.
                if (!mgr.IsConfigured())
                {
                    var setupForm = new SetupWizardForm(settings);
                    // Application.Run blocks until the wizard form closes; only then is its
                    // SetupCompleted flag read.
                    Application.Run(setupForm);

                    // Even if cancelled, persist what we have.
                    if (!setupForm.SetupCompleted)
                    {
                        // Both branches set IsSetupCompleted and save, so a cancelled wizard is
                        // recorded the same way as a finished one.
                        settings.IsSetupCompleted = true;
                        mgr.SaveSettings(settings);
                    }
                    else
                    {
                        settings.IsSetupCompleted = true;
                        mgr.SaveSettings(settings);
                    }
                }

                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                HandleFatalException("Startup", ex);
            }
        }

        private static void OnThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            HandleFatalException("UI Thread", e.Exception);
        }

        private static void OnDomainException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed object and need not be an Exception. A non-Exception object
            // falls back to its ToString, and a null one to "Unknown error".
            string detail = e.ExceptionObject is Exception ex ? ex.ToString() : e.ExceptionObject?.ToString() ?? "Unknown error";
            WriteCrashLog("AppDomain", detail);
            // Logger failures are swallowed so that a broken log cannot throw from inside the
            // crash handler; the crash file is written first for the same reason.
            try { Logger.Log("[FATAL] Unhandled domain exception: " + detail); } catch { }

            // The dialog is shown only when the runtime is terminating the process.
            if (e.IsTerminating)
            {
                MessageBox.Show(
                    "Login AlertX encountered a fatal error and must close.\n\nDetails have been saved to:\n" + CrashLogPath,
                    "Login AlertX — Fatal Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private static void HandleFatalException(string context, Exception ex)
        {
            string detail = ex?.ToString() ?? "Unknown error";
            WriteCrashLog(context, detail);
            try { Logger.Log("[FATAL] " + context + " exception: " + detail); } catch { }

            MessageBox.Show(
                "Login AlertX failed to start.\n\n" + ex?.Message + "\n\nDetails have been saved to:\n" + CrashLogPath,
                "Login AlertX — Startup Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        private static void WriteCrashLog(string context, string detail)
        {
            try
            {
                string dir = Path.GetDirectoryName(CrashLogPath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // Each entry is a local timestamp and context line, then the full exception text,
                // then an 80-dash separator line, each ending in a newline.
                string entry = string.Format(
                    "[{0:yyyy-MM-dd HH:mm:ss}] [{1}]{2}{3}{2}{4}{2}",
                    DateTime.Now, context, Environment.NewLine, detail, new string('-', 80));
                File.AppendAllText(CrashLogPath, entry);
            }
            catch { }
        }
    }
}
