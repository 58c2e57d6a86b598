namespace MidaBex.Models;

/// <summary>
/// A checked update-manifest.json: installer on the app host, production channel, no prerelease.
/// </summary>
public sealed class DesktopUpdateManifest
{
    public string Version { get; init; } = string.Empty;
    public string InstallerUrl { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public string MinimumSupportedVersion { get; init; } = string.Empty;
    public IReadOnlyList<string> ReleaseNotes { get; init; } = Array.Empty<string>();
}

public enum DesktopUpdatePhase
{
    Preparing,
    Downloading,
    Verifying,
    Installing,
}
