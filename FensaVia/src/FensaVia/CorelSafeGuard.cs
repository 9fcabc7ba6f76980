/*
 * Collects crashes in one place. Install hooks the calling thread's dispatcher, the WPF
 * Application dispatcher when one exists, the AppDomain and the task scheduler, and routes each
 * unhandled or unobserved exception to Log. The two dispatcher hooks and the task hook mark the
 * exception as handled or observed, so execution continues instead of ending, while the AppDomain
 * hook can only record it. Log appends a timestamped block to crash.log under the user's Documents
 * folder and swallows its own failures, so it never throws.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace FensaVia
{
    internal static class CorelSafeGuard
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Guarded by SyncRoot and set before any subscription, so a failed subscription is never
        /// retried and no handler is attached twice.
        /// </summary>
        private static bool _installed;

        public static void Install()
        {
            lock (SyncRoot)
            {
                if (_installed) return;
                _installed = true;

                try
                {
                    // CurrentDispatcher belongs to the calling thread, so this hook covers
                    // whichever thread first calls Install.
                    Dispatcher.CurrentDispatcher.UnhandledException += delegate(object sender, DispatcherUnhandledExceptionEventArgs e)
                    {
                        Log("DispatcherUnhandledException", e.Exception);
                        e.Handled = true;
                    };
                }
                catch { }

                try
                {
                    // When no WPF Application object exists, this hook is skipped and only the
                    // thread dispatcher hook catches UI exceptions.
                    if (Application.Current != null)
                    {
                        Application.Current.DispatcherUnhandledException += delegate(object sender, DispatcherUnhandledExceptionEventArgs e)
                        {
                            Log("Application.DispatcherUnhandledException", e.Exception);
                            e.Handled = true;
                        };
                    }
                }
                catch { }

                try
                {
                    AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e)
                    {
                        // ExceptionObject need not be an Exception; the cast then yields null and
                        // Log writes its placeholder text instead.
                        Log("UnhandledException", e.ExceptionObject as Exception);
                    };
                }
                catch { }

                try
                {
                    System.Threading.Tasks.TaskScheduler.UnobservedTaskException += delegate(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
                    {
                        Log("UnobservedTaskException", e.Exception);
                        e.SetObserved();
                    };
                }
                catch { }
            }
        }

        public static void Log(string title, Exception ex)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "FensaVia", "Logs");
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, "crash.log");
                // Each entry is a header line with the local time and the title, then the
                // exception's ToString or a fixed placeholder for null, then a blank line.
                string text = "==== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + title + " ====\r\n" +
                              (ex == null ? "Không có Exception object." : ex.ToString()) +
                              "\r\n\r\n";
                File.AppendAllText(file, text);
            }
            catch { }
        }
    }
}
