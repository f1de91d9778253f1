/*
 * Starts the tray program. It turns off Windows system error boxes, loads configuration, sends
 * unhandled exceptions from the UI thread, the AppDomain and unobserved tasks to the crash log,
 * and then runs TrayContext. A named mutex makes a second launch log a message and return at once.
 * Only UI-thread exceptions also trigger SilentShutdown, which closes every open form and ends the
 * process with exit code 1.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace TalnoVel
{
    internal static class Program
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern uint SetErrorMode(uint uMode);
        private const uint SEM_FAILCRITICALERRORS = 0x0001;
        private const uint SEM_NOGPFAULTERRORBOX = 0x0002;
        private const uint SEM_NOOPENFILEERRORBOX = 0x8000;

        [STAThread]
        private static void Main()
        {
            // These flags stop Windows from showing critical-error, fault and file-open error
            // boxes for this process. If the call itself fails, startup continues.
            try { SetErrorMode(SEM_FAILCRITICALERRORS | SEM_NOGPFAULTERRORBOX | SEM_NOOPENFILEERRORBOX); } catch { }
            Cfg.Load();

            // This has to be set before any window exists. It routes UI-thread exceptions to
            // ThreadException instead of the default error dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) =>
            {
                Log.Crash("UI", e.Exception);
                SilentShutdown();
            };
            // ExceptionObject need not be an Exception, in which case null is passed. The process
            // still terminates after this handler.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Crash("APP", e.ExceptionObject as Exception);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                Log.Crash("TASK", e.Exception);
                // Marking the exception observed stops the runtime from escalating it after it is
                // logged.
                e.SetObserved();
            };

            try
            {
                bool created;
                // The mutex is owned from creation, and created is false when another process
                // already holds this name. The using block keeps it for the whole message loop.
                using (new System.Threading.Mutex(true, "TalnoVel_SingleInstance", out created))
                {
                    if (!created)
                    {
                        Log.W("app", "已有实例在运行，退出");
                        return;
                    }
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new TrayContext());
                }
            }
            catch (Exception ex)
            {
                Log.Crash("MAIN", ex);
            }
        }

        private static void SilentShutdown()
        {
            try { Log.W("exit", "发生异常，静默关闭所有窗口并退出"); } catch { }
            try
            {
                // ToList copies the collection first, because closing a form removes it from
                // OpenForms and would break the enumeration.
                foreach (var f in Application.OpenForms.Cast<Form>().ToList())
                {
                    try { f.Close(); } catch { }
                }
            }
            catch { }
            try { Environment.Exit(1); } catch { }
        }
    }
}
