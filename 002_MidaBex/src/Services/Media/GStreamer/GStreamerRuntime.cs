using System.Diagnostics;

namespace MidaBex.Services.Media.GStreamer;

/// <summary>
/// Finds the GStreamer bin folder (bundled beside the app first, then the installer's environment
/// variables), resolves the native symbols from it and calls gst_init once.
/// </summary>
public static class GStreamerRuntime
{
    private static readonly object Gate = new();
    private static bool _attempted;
    private static bool _available;

    public static bool IsAvailable => EnsureInitialized();

    /// <summary>
    /// The first call decides; a missing runtime is not searched for again on every play.
    /// </summary>
    public static bool EnsureInitialized()
    {
        lock (Gate)
        {
            if (_attempted)
                return _available;
            _attempted = true;
            foreach (var dir in CandidateBinDirectories())
            {
                if (!Directory.Exists(dir))
                    continue;
                // A DLL loaded by full path looks for its own dependencies on the DLL search path,
                // not in its folder, so this bin folder goes first on this process's PATH.
                Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
                if (!GStreamerNative.TryResolveFromDirectory(dir))
                    continue;
                try
                {
                    if (GStreamerNative.GstIsInitialized?.Invoke() != true)
                        GStreamerNative.GstInit!(nint.Zero, nint.Zero);
                    _available = true;
                    Log("initialized from " + dir);
                    return true;
                }
                catch (Exception ex)
                {
                    Log("gst_init failed: " + ex.Message);
                }
            }

            Log("runtime not found");
            return false;
        }
    }

    public static void Log(string message)
    {
        var line = "[gstreamer] " + message;
        Trace.WriteLine(line);
        try
        {
            DesktopMediaPolicy.FileLog?.Invoke(line);
        }
        catch
        {
            // Logging must not break playback.
        }
    }

    private static IEnumerable<string> CandidateBinDirectories()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "gstreamer", "bin");
        foreach (var name in new[] { "GSTREAMER_1_0_ROOT_MSVC_X86_64", "GSTREAMER_1_0_ROOT_X86_64" })
        {
            var root = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrWhiteSpace(root))
                yield return Path.Combine(root, "bin");
        }
    }
}
