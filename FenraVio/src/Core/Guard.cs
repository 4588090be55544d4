using System.Runtime.InteropServices;
using System.Text;
using Avalonia.Threading;

namespace FenraVio.Core
{
    /// <summary>
    /// What happens when something unhandled reaches the dispatcher - so an
    /// error is always shown to the person who was using the program.
    /// </summary>
    public static class Guard
    {
        /// <summary>Wired at start-up by the window: shows what happened without
        /// closing what the person was doing.</summary>
        public static Action<string>? Told;

        /// <summary>
        /// Serialises appends from the UI thread and the finalizer thread that raises unobserved
        /// task failures.
        /// </summary>
        static readonly object Gate = new();

        static string EventLog => Path.Combine(Paths.Logs, "gui-event-errors.log");

        /// <summary>
        /// Called from Main once, before the dispatcher starts running updates.
        /// Wires what the program would otherwise crash on: UI-thread events
        /// and background task failures nobody observed.
        /// </summary>
        public static void Install()
        {
            // Failure to create the folder is ignored here; writing the log later fails in its own
            // try.
            try { Directory.CreateDirectory(Paths.Logs); } catch { }

            // Event handlers and various callbacks that run on the UI thread.
            // Without this, an exception in one of them ranges up far enough to
            // exit the dispatcher and abandon every component on the screen.
            Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                Caught(e.Exception);
                // Marking it handled keeps the dispatcher running, so the window stays open after
                // the notice.
                e.Handled = true;
            };

            // Background tasks whose failure nobody awaited: written to the log
            // and marked as observed.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                // SetObserved comes first, so the failure is marked observed even when writing the
                // log throws.
                try { e.SetObserved(); Write(e.Exception); }
                catch { }
            };

        }

        /// <summary>
        /// The single place that disposes of an exception: writes it down and
        /// shows whoever is using the program a short notice.
        /// </summary>
        public static void Caught(Exception error)
        {
            // Each step has its own try, so a log that cannot be written still lets the notice be
            // shown.
            try { Write(error); } catch { }
            // Only the message is shown; the full exception with its stack is in the log.
            try { Told?.Invoke(error.Message); } catch { }
        }

        static void Write(Exception error)
        {
            var text = $"[{DateTime.Now:s}]\r\n{error}\r\n";
            // The lock is needed because the two handlers installed above can write from different
            // threads at once.
            lock (Gate) File.AppendAllText(EventLog, text, new UTF8Encoding(false));
        }

        /// <summary>
        /// Reports a failure that kept the program from getting as far as its
        /// window: writes a startup log and shows a message box pointing to it.
        /// </summary>
        public static void StartFailed(Exception error)
        {
            // A new file each time, named by the second, so an earlier startup log is not
            // overwritten.
            var log = Path.Combine(Paths.Logs, $"gui-startup-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            // This log is written with a byte order mark, unlike the event log.
            try { Directory.CreateDirectory(Paths.Logs); File.WriteAllText(log, error.ToString(), new UTF8Encoding(true)); } catch { }
            try
            {
                // The native message box is used because the failure happened before any window
                // existed to show it.
                MessageBoxW(IntPtr.Zero, Lang.T("GUI не запустился.") + "\n" + error.Message + "\n\n" + Lang.F("Лог: {0}", log),
                    "Briterel System Manager", 0x10);  // MB_ICONERROR
            }
            catch { }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);
    }
}
