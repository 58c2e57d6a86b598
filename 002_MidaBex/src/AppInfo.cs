using System.Reflection;

namespace MidaBex;

/// <summary>
/// User-visible app version. Increment <see cref="ProductVersion"/> when building installers or cutting a release.
/// </summary>
public static class AppInfo
{
    /// <summary>
    /// Max 4 numeric segments (Windows installer constraint). Informational build metadata lives in
    /// <see cref="AssemblyInformationalVersionAttribute"/>.
    /// </summary>
    public const string ProductVersion = "1.02.05";

    /// <summary>
    /// Returns the hand-set constant, not the assembly version, so it can differ from
    /// AssemblyBuildLabel.
    /// </summary>
    public static string Version => ProductVersion;

    private static string ResolveAssemblyBuildLabel()
    {
        var asm = typeof(AppInfo).Assembly;
        // An informational version that is only whitespace counts as absent and falls through to
        // the assembly version.
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
            return info.Trim();
        return asm.GetName().Version?.ToString() ?? "0.0.0";
    }

    /// <summary>
    /// Build label: the trimmed <see cref="AssemblyInformationalVersionAttribute"/> when present, otherwise the
    /// assembly version, otherwise <c>0.0.0</c>.
    /// </summary>
    public static string AssemblyBuildLabel { get; } = ResolveAssemblyBuildLabel();
}
