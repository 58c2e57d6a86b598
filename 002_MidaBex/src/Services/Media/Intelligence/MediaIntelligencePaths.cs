using System.IO;

namespace MidaBex.Services.Media.Intelligence;

/// <summary>C# intelligence paths: same AppData root as CanvasProfileStorage, separate from C0 derivative cache.</summary>
public static class MediaIntelligencePaths
{
    /// <summary>
    /// Folder names under AppDataRoot; renaming them orphans existing caches and sidecars.
    /// </summary>
    public const string DerivativesFolderName = "asset-derivatives";
    public const string IntelligenceFolderName = "media-intelligence";
    public const string SidecarsFolderName = "sidecars";

    /// <summary>
    /// Resolved on every access from the current user's roaming AppData.
    /// </summary>
    public static string AppDataRoot => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MidaBexCSharp");

    /// <summary>Read-only download cache (never written as derivative output).</summary>
    public static string AssetCacheDirectory => System.IO.Path.Combine(AppDataRoot, "asset-cache");

    /// <summary>Sandbox derivative output root (isolated from canvas default.webm).</summary>
    public static string DerivativesDirectory => System.IO.Path.Combine(AppDataRoot, DerivativesFolderName);

    public static string IntelligenceDirectory => System.IO.Path.Combine(AppDataRoot, IntelligenceFolderName);

    /// <summary>
    /// Nested under IntelligenceDirectory, so that folder must exist first; CreateDirectory builds
    /// parents anyway.
    /// </summary>
    public static string SidecarsDirectory => System.IO.Path.Combine(IntelligenceDirectory, SidecarsFolderName);

    /// <summary>Default system-fixture source when running tests from repo (temp-only allowlist).</summary>
    public static string DefaultFixturesDirectory => System.IO.Path.Combine(Path.GetTempPath(), "scc-sys-fixtures");

    /// <summary>
    /// Safe to repeat: CreateDirectory does nothing for folders that already exist.
    /// </summary>
    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(AssetCacheDirectory);
        Directory.CreateDirectory(DerivativesDirectory);
        Directory.CreateDirectory(IntelligenceDirectory);
        Directory.CreateDirectory(SidecarsDirectory);
    }
}
