using System;
using System.IO;
using System.Linq;

namespace MidaBex;

/// <summary>
/// Paths for the per-user install.
/// The app is normally started from <see cref="InstalledMainExe"/> under per-user <c>%LocalAppData%</c>.
/// </summary>
public static class InstallLayout
{
    /// <summary>
    /// AppId for the production installer.
    /// Each environment (Production/Beta) has a distinct AppId for side-by-side installs.
    /// </summary>
    public const string ProductionAppId = "{8C3F9A12-5B4E-4D71-9E2C-0F1A2B3C4D5E}";

    /// <summary>AppId for the Beta installer.</summary>
    public const string BetaAppId = "{2F8E4C91-7A3D-4B56-9E1F-6C0D5E4A7B2C}";

    /// <summary>Publisher folder under <c>%LocalAppData%</c> for production.</summary>
    public const string ProductionPublisherFolder = "ZensaZaControls";

    /// <summary>Product folder under the production publisher.</summary>
    public const string ProductionProductFolder = "MidaBex";

    /// <summary>Main exe file name in the production install root.</summary>
    public const string ProductionMainExeFileName = "MidaBex.exe";

    /// <summary>Publisher folder under <c>%LocalAppData%</c> for Beta (kept distinct from Production so the two never collide).</summary>
    public const string BetaPublisherFolder = "ZensaZaControlsBeta";

    /// <summary>Product folder under the Beta publisher.</summary>
    public const string BetaProductFolder = "Beta ZensaZa Controls Desktop";

    /// <summary>Main exe file name in the Beta install root.</summary>
    public const string BetaMainExeFileName = "MidaBexBeta.exe";

    /// <summary>Legacy folder name without spaces under the production publisher folder.</summary>
    public const string LegacyIncorrectNospaceProductFolder = "MidaBex";

    /// <summary>
    /// Legacy product folder under <c>%ProgramFiles%</c> (<c>%ProgramFiles%\ZensaZa Controls\</c>).
    /// </summary>
    public const string LegacyProgramFilesProductFolder = "ZensaZa Controls";

    /// <summary>
    /// Legacy per-user install folder (<c>…\ZensaZaControls\MidaBex RC-1.02.01\</c>).
    /// </summary>
    public const string ProductionRc10201ProductFolder = "MidaBex RC-1.02.01";

    /// <summary>Environment name of this build.</summary>
    public const string EnvironmentName = "production";

    /// <summary>AppId of this build's environment.</summary>
    public const string AppId = "{8C3F9A12-5B4E-4D71-9E2C-0F1A2B3C4D5E}";

    /// <summary>Main exe file name of this build's environment.</summary>
    public const string MainExeFileName = "MidaBex.exe";

    /// <summary>Display name used for shortcuts of this build's environment.</summary>
    public const string ShortcutDisplayName = "MidaBex";

    /// <summary>
    /// Read on every access and never cached. All per-user paths below are built from it, e.g.
    /// InstalledMainExe is this folder + ZensaZaControls\MidaBex\MidaBex.exe.
    /// </summary>
    public static string LocalAppDataRoot =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// SpecialFolder.ProgramFiles depends on process bitness: a 32-bit process gets the x86 folder.
    /// ProgramFilesInstallRoot and ProgramFilesMainExe therefore follow the bitness the app runs
    /// as.
    /// </summary>
    public static string ProgramFilesRoot =>
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    /// <summary>Production per-user install root (<c>%LocalAppData%\ZensaZaControls\MidaBex</c>).</summary>
    public static string ProductionCanonicalRoot =>
        Path.Combine(LocalAppDataRoot, ProductionPublisherFolder, ProductionProductFolder);

    /// <summary>Production per-user install executable path.</summary>
    public static string ProductionCanonicalExe =>
        Path.Combine(ProductionCanonicalRoot, ProductionMainExeFileName);

    /// <summary>Beta per-user install root (<c>%LocalAppData%\ZensaZaControlsBeta\Beta ZensaZa Controls Desktop</c>).</summary>
    public static string BetaCanonicalRoot =>
        Path.Combine(LocalAppDataRoot, BetaPublisherFolder, BetaProductFolder);

    /// <summary>Beta per-user install executable path.</summary>
    public static string BetaCanonicalExe =>
        Path.Combine(BetaCanonicalRoot, BetaMainExeFileName);

    /// <summary>
    /// Per-user install root for THIS build's environment (Production or Beta).
    /// </summary>
    public static string InstalledRoot => ProductionCanonicalRoot;

    /// <summary>Per-user install entrypoint for this build's environment.</summary>
    public static string InstalledMainExe =>
        Path.Combine(InstalledRoot, ProductionMainExeFileName);

    /// <summary>Per-user updater for this build's environment.</summary>
    public static string InstalledUpdaterExe =>
        Path.Combine(InstalledRoot, "MidaBexUpdater.exe");

    /// <summary>
    /// The per-user install root for the OPPOSITE environment (Beta from a Production build, and vice versa).
    /// </summary>
    public static string OtherEnvironmentRoot => BetaCanonicalRoot;

    /// <summary>The per-user install executable for the OPPOSITE environment.</summary>
    public static string OtherEnvironmentExe => BetaCanonicalExe;

    /// <summary>
    /// Legacy machine-wide install root: <c>%ProgramFiles%\ZensaZa Controls</c>.
    /// </summary>
    public static string ProgramFilesInstallRoot =>
        Path.Combine(ProgramFilesRoot, LegacyProgramFilesProductFolder);

    /// <summary>Legacy machine-wide <c>MidaBex.exe</c> path (migrate off).</summary>
    public static string ProgramFilesMainExe =>
        Path.Combine(ProgramFilesInstallRoot, ProductionMainExeFileName);

    /// <summary>Mistaken manual install folder name (migrate off).</summary>
    public static string LegacyIncorrectNospaceRoot =>
        Path.Combine(LocalAppDataRoot, ProductionPublisherFolder, LegacyIncorrectNospaceProductFolder);

    /// <summary>Main exe path inside the legacy incorrect nospace folder.</summary>
    public static string LegacyIncorrectNospaceMainExe =>
        Path.Combine(LegacyIncorrectNospaceRoot, ProductionMainExeFileName);

    /// <summary>
    /// Legacy per-user Production folder (<c>…\ZensaZaControls\MidaBex RC-1.02.01\</c>).
    /// </summary>
    public static string ProductionRc10201Root =>
        Path.Combine(LocalAppDataRoot, ProductionPublisherFolder, ProductionRc10201ProductFolder);

    /// <summary>Main exe path inside the legacy <see cref="ProductionRc10201Root"/> folder.</summary>
    public static string ProductionRc10201MainExe =>
        Path.Combine(ProductionRc10201Root, ProductionMainExeFileName);

    /// <summary>
    /// Legacy roots for the Production environment.
    /// </summary>
    public static string[] ProductionLegacyRoots => new[]
    {
        LegacyIncorrectNospaceRoot,
        ProgramFilesInstallRoot,
        ProductionRc10201Root,
    };

    /// <summary>
    /// Legacy roots for the Beta environment. There are none.
    /// </summary>
    public static string[] BetaLegacyRoots => Array.Empty<string>();

    /// <summary>Legacy roots that pertain to this build's environment.</summary>
    public static string[] ThisEnvironmentLegacyRoots => ProductionLegacyRoots;

    /// <summary>
    /// Canonical production per-user location (<c>%LocalAppData%\ZensaZaControls\MidaBex</c>),
    /// the nospace folder, the old ProgramFiles folder, and the <c>…RC-1.02.01</c> legacy folder.
    /// </summary>
    public static string[] KnownProductionInstallRoots => new[]
    {
        ProductionCanonicalRoot,
        LegacyIncorrectNospaceRoot,
        ProgramFilesInstallRoot,
        ProductionRc10201Root,
    };

    /// <summary>
    /// True when this process is running as <see cref="InstalledMainExe"/> (per-user install).
    /// </summary>
    public static bool IsRunningFromInstalledLayout()
    {
        // ProcessPath can be null. Null and blank are both reported as not running from the
        // installed layout.
        var proc = (Environment.ProcessPath ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(proc))
            return false;

        // Plain ordinal, case-insensitive match on the full path string with no normalization. A
        // run from a legacy root, the Beta root, a short 8.3 path or a path with other separators
        // yields false.
        return proc.Equals(InstalledMainExe, StringComparison.OrdinalIgnoreCase);
    }
}
