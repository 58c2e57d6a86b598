#nullable enable

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using MidaBex.Services;

namespace MidaBex.Services.StreamDeckBridge;

/// <summary>
/// Per-user session mutex so a second launch can forward a wake request and exit.
/// </summary>
public static class StreamDeckSingleInstance
{
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string? lpClassName, string lpWindowName);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    /// <summary>Try to acquire the session mutex. Returns false when another process already holds it.</summary>
    public static bool TryAcquire(out System.Threading.Mutex? mutex)
    {
        // Requests initial ownership; only the process that created the named mutex actually owns
        // it.
        mutex = new System.Threading.Mutex(
            initiallyOwned: true,
            name: StreamDeckBridgeContract.MutexName,
            createdNew: out var createdNew);
        // The caller must keep the returned mutex alive, since the instance holds the name only
        // while this handle exists.
        if (createdNew)
            return true;
        // A handle to an existing mutex is not owned, so it is released at once and the caller
        // sees null.
        try { mutex.Dispose(); } catch { /* ignore */ }
        mutex = null;
        return false;
    }

    /// <summary>Best-effort bring the existing MidaBex window forward.</summary>
    public static void ActivateExistingMainWindow()
    {
        var title = ChannelEndpoints.WindowTitle;
        // Looks up by exact window title first; the process scan below is used only when no title
        // matches.
        nint h = FindWindow(null, title);
        if (h == IntPtr.Zero)
        {
            // Every Process object is disposed in finally, including the one whose handle is kept,
            // because only the raw handle is used afterwards.
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (p.MainWindowHandle == IntPtr.Zero)
                        continue;
                    // Process names come without the extension, hence the comparison against the
                    // trimmed exe name.
                    if (string.Equals(p.ProcessName, PathExeName(), StringComparison.OrdinalIgnoreCase))
                    {
                        h = p.MainWindowHandle;
                        break;
                    }
                }
                finally
                {
                    p.Dispose();
                }
            }
        }

        if (h == IntPtr.Zero)
            return;
        // SW_RESTORE un-minimizes the window before it is brought to the foreground.
        const int swRestore = 9;
        ShowWindow(h, swRestore);
        SetForegroundWindow(h);
    }

    private static string PathExeName()
    {
        // Yields "MidaBex" by dropping the four-character ".exe" suffix.
        var n = "MidaBex.exe";
        if (!n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return n;
        return n.Substring(0, n.Length - 4);
    }
}
