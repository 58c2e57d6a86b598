/*
 * Builds per-user folder paths for WebView2 profiles, a clip temp cache and updater logs under the
 * roaming and local application data folders, and creates them when asked. It also formats one
 * startup line with process and OS architecture details, which is logged with an "ARCH" prefix.
 */
using System;
using System.IO;

namespace MidaBex.Services;

/// <summary>Chemins locaux du runtime (profils WebView2, cache temporaire des clips, logs de l'updater).</summary>
public static class LocalRuntimePaths
{
    /// <summary>
    /// The path is recomputed on every access. The roaming root and the local root use different
    /// folder names, so each derived path depends on which root it combines.
    /// </summary>
    public static string RoamingAppDataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MidaBexCSharp");

    public static string LocalAppDataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MidaBex");

    public static string OverlayWebView2UserData => Path.Combine(RoamingAppDataRoot, "webview2");
    public static string EventAlertsWebView2UserData => Path.Combine(RoamingAppDataRoot, "event-alerts-webview2");
    public static string ScreenEffectWebView2UserData => Path.Combine(LocalAppDataRoot, "WebView2-ScreenEffect");
    public static string ClipTempCacheRoot => Path.Combine(RoamingAppDataRoot, "temp", "clips");
    public static string UpdaterLogDirectory => Path.Combine(LocalAppDataRoot, "logs");

    /// <summary>
    /// Directory.CreateDirectory does nothing for an existing folder and creates missing parents,
    /// so repeated calls are harmless. An I/O or permission error throws and leaves the later
    /// folders uncreated.
    /// </summary>
    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(RoamingAppDataRoot);
        Directory.CreateDirectory(LocalAppDataRoot);
        Directory.CreateDirectory(OverlayWebView2UserData);
        Directory.CreateDirectory(EventAlertsWebView2UserData);
        Directory.CreateDirectory(ScreenEffectWebView2UserData);
        Directory.CreateDirectory(ClipTempCacheRoot);
        Directory.CreateDirectory(UpdaterLogDirectory);
    }
}

/// <summary>
/// Sonde d'architecture : ligne de démarrage indiquant l'architecture du processus et de l'OS,
/// l'identifiant de runtime et le canal de publication.
/// </summary>
public static class RuntimeArchitectureProbe
{
    /// <summary>
    /// The fields are joined with single spaces. For example: "Is64BitProcess=True Is64BitOS=True
    /// ProcessArchitecture=X64 ...". The channel is always ReleaseChannel.Production and is not
    /// detected at runtime.
    /// </summary>
    public static string FormatStartupLine()
    {
        var rid = System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier;
        return string.Join(" ",
            $"Is64BitProcess={Environment.Is64BitProcess}",
            $"Is64BitOS={Environment.Is64BitOperatingSystem}",
            $"ProcessArchitecture={System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}",
            $"OSArchitecture={System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}",
            $"RuntimeIdentifier={rid}",
            $"ReleaseChannel={ReleaseChannel.Production}");
    }

    public static void LogStartup(DiagnosticFileLogger log) =>
        log.LogRuntime(DiagnosticSeverity.Info, $"ARCH {FormatStartupLine()}");
}
