/*
 * Runs the program as one instance per user session, using a mutex named in the Local namespace to
 * decide whether this process shows the window. Arguments starting with "--verify", or equal to
 * "--session-file", skip the mutex, so those runs can overlap a normal instance. A normal run that
 * cannot take the mutex posts message 0x802A to another "VASIP 2" process and exits.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    internal const string AppId = "Galritro.VASIP2.SCurves";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

    [STAThread]
    private static void Main(string[] args)
    {
        SetCurrentProcessExplicitAppUserModelID(AppId);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var verify = args.Any(
            arg => arg.StartsWith("--verify", StringComparison.Ordinal) ||
                arg == "--session-file");
        using (var instance = new Mutex(false, @"Local\" + AppId))
        {
            var owned = verify;
            if (!verify)
            {
                // WaitOne(0) tests the mutex without blocking. An abandoned mutex is still granted
                // to this thread, so it counts as owned and is released below.
                try { owned = instance.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
            }
            if (!owned)
            {
                var process = Process.GetCurrentProcess();
                // Only the first other process that already has a main window handle gets the
                // message.
                foreach (var existing in Process.GetProcessesByName("VASIP 2"))
                {
                    if (existing.Id != process.Id && existing.MainWindowHandle != IntPtr.Zero)
                    {
                        PostMessage(existing.MainWindowHandle, 0x802A, IntPtr.Zero, IntPtr.Zero);
                        break;
                    }
                }
                return;
            }
            try
            {
                try { Application.Run(new Vasip2Window(args)); }
                catch (Exception ex)
                {
                    VasiDialogs.Show(null, "VASIP 2 could not start.\n\n" + ex.Message, "VASIP 2",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Environment.ExitCode = 1;
                }
            }
            finally
            {
                // Verify runs never waited on the mutex, so they must not release it.
                if (!verify) instance.ReleaseMutex();
            }
        }
    }
}
