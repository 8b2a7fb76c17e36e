/*
 * Allows only one launcher at a time: startup claims a named mutex, and if another process already
 * owns it, the other same-named processes that have a main window are restored and brought to the
 * front, then this one shuts down.
 */
using System.Windows;

namespace Knautschzone.Launcher;

public partial class App : Application
{
    /// <summary>
    /// Held in a field so the mutex stays referenced for the whole app lifetime.
    /// </summary>
    private Mutex? _single;

    protected override void OnStartup(StartupEventArgs e)
    {
        _single = new Mutex(true, "Knautschzone.Launcher.Single", out var created);
        if (!created)
        {
            // Already running: activate that window instead.
            var current = System.Diagnostics.Process.GetCurrentProcess();
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(current.ProcessName))
            {
                if (p.Id != current.Id && p.MainWindowHandle != IntPtr.Zero)
                {
                    Native.ShowWindow(p.MainWindowHandle, Native.SW_RESTORE);
                    Native.SetForegroundWindow(p.MainWindowHandle);
                }
            }
            Shutdown();
            return;
        }
        base.OnStartup(e);
    }
}
