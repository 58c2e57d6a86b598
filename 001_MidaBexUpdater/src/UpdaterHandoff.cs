using System;
using System.IO;

namespace MidaBexUpdater;

internal static class UpdaterHandoff
{
    internal const string ProductionCanonicalRelative =
        @"ZensaZaControls\MidaBex\MidaBex.exe";
    internal const string BetaCanonicalRelative =
        @"ZensaZaControlsBeta\Beta ZensaZa Controls Desktop\MidaBexBeta.exe";
    internal const string ProductionMutexName = "Local\\ZensaZaControls.Desktop.Production";
    internal const string BetaMutexName = "Local\\ZensaZaControls.Desktop.Beta";
    internal const string LegacyProgramFilesFolder = "ZensaZa Controls";
    internal const string LegacyNospaceFolder = "MidaBex";
    internal const string LegacyRc10201Folder = "MidaBex RC-1.02.01";

    internal const int ExitOk = 0;
    internal const int ExitException = 1;
    internal const int ExitMissingInstallerArg = 2;
    internal const int ExitInstallerMissing = 3;
    internal const int ExitInstallerStartFailed = 4;
    internal const int ExitInstallerTimeout = 5;
    internal const int ExitInstallerFailed = 6;
    internal const int ExitCanonicalMissing = 7;
    internal const int ExitVersionMismatch = 8;
    internal const int ExitOldPidTimeout = 9;
    internal const int ExitForbiddenRelaunch = 10;

    internal static readonly TimeSpan OldPidWait = TimeSpan.FromMinutes(2);
    internal static readonly TimeSpan MutexWait = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan InstallerWait = TimeSpan.FromMinutes(30);

    internal sealed record UpdaterArgs(
        string InstallerPath,
        string RelaunchHint,
        int OldPid,
        string ExpectedVersion,
        string TempDirectory);

    /// <summary>
    /// Returns null when there are no args or no installer path. Any token starting with "--"
    /// switches to named mode, where unknown options are skipped and every known option consumes
    /// the following token. Without one, positions are installer, relaunch hint, pid, version, temp
    /// dir.
    /// </summary>
    internal static UpdaterArgs? TryParseArgs(string[] args)
    {
        if (args == null || args.Length == 0)
            return null;

        string installer = "";
        string relaunch = "";
        int oldPid = 0;
        string expectedVersion = "";
        string tempDir = "";
        bool namedOptions = false;

        for (var i = 0; i < args.Length; i++)
        {
            var token = StripQuotes(args[i]);
            if (!token.StartsWith("--", StringComparison.Ordinal))
                continue;

            namedOptions = true;
            // A known option given as the last token takes an empty value.
            var next = i + 1 < args.Length ? StripQuotes(args[i + 1]) : "";
            switch (token.ToLowerInvariant())
            {
                case "--installer":
                    installer = next;
                    i++;
                    break;
                case "--relaunch-hint":
                    relaunch = next;
                    i++;
                    break;
                case "--canonical-exe":
                    // --canonical-exe only fills the relaunch hint when --relaunch-hint has not
                    // already set it. Its order relative to --relaunch-hint matters, because a
                    // later --relaunch-hint overwrites it.
                    if (string.IsNullOrWhiteSpace(relaunch))
                        relaunch = next;
                    i++;
                    break;
                case "--old-pid":
                    // An unparsable pid leaves 0, which makes Run skip the wait for the old
                    // process.
                    _ = int.TryParse(next, out oldPid);
                    i++;
                    break;
                case "--expected-version":
                    expectedVersion = next;
                    i++;
                    break;
                case "--temp-dir":
                    tempDir = next;
                    i++;
                    break;
            }
        }

        if (!namedOptions)
        {
            installer = StripQuotes(args[0]);
            relaunch = args.Length >= 2 ? StripQuotes(args[1]) : "";
            if (args.Length >= 3)
                _ = int.TryParse(StripQuotes(args[2]), out oldPid);
            expectedVersion = args.Length >= 4 ? StripQuotes(args[3]) : "";
            tempDir = args.Length >= 5 ? StripQuotes(args[4]) : "";
        }

        if (string.IsNullOrWhiteSpace(installer))
            return null;

        return new UpdaterArgs(installer, relaunch, oldPid, expectedVersion, tempDir);
    }

    internal static bool IsBetaHint(string relaunchHint, string installerPath)
    {
        // Any "Beta" in the hint selects beta, case-insensitively, so the second check never adds
        // a case. Otherwise only "-Beta-" in the installer path counts, e.g. "App-Beta-1.2.exe".
        return relaunchHint.Contains("Beta", StringComparison.OrdinalIgnoreCase) ||
               relaunchHint.Contains("MidaBexBeta", StringComparison.OrdinalIgnoreCase) ||
               installerPath.Contains("-Beta-", StringComparison.OrdinalIgnoreCase);
    }

    internal static string ResolveCanonicalExe(bool isBeta, string localAppData)
    {
        return Path.Combine(localAppData, isBeta ? BetaCanonicalRelative : ProductionCanonicalRelative);
    }

    /// <summary>
    /// Drops build metadata after '+', e.g. " 1.2.3+abc " becomes "1.2.3".
    /// </summary>
    internal static string NormalizeProductVersion(string? raw)
    {
        var normalized = (raw ?? "").Trim();
        var plus = normalized.IndexOf('+');
        if (plus >= 0)
            normalized = normalized[..plus];
        return normalized.Trim();
    }

    /// <summary>
    /// Empty on either side never matches. Otherwise a case-insensitive string match or an equal
    /// numeric major.minor.patch is enough.
    /// </summary>
    internal static bool VersionsMatch(string? installed, string? expected)
    {
        var left = NormalizeProductVersion(installed);
        var right = NormalizeProductVersion(expected);
        if (left.Length == 0 || right.Length == 0)
            return false;
        if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
            return true;
        return NumericReleaseEquals(left, right);
    }

    internal static bool NumericReleaseEquals(string left, string right)
    {
        var a = ParseReleaseNumbers(left);
        var b = ParseReleaseNumbers(right);
        // All-zero releases never match, so two unparsable versions, both read as 0.0.0, are not
        // treated as equal.
        return a[0] == b[0] && a[1] == b[1] && a[2] == b[2] && (a[0] + a[1] + a[2]) > 0;
    }

    /// <summary>
    /// Drops the prerelease part after '-', so "1.2.3-rc1" compares as 1.2.3 and equals "1.2.3".
    /// Missing or non-numeric segments count as 0, so "1.2" equals "1.2.0".
    /// </summary>
    private static int[] ParseReleaseNumbers(string? value)
    {
        var nums = new int[3];
        var normalized = NormalizeProductVersion(value);
        var dash = normalized.IndexOf('-');
        if (dash >= 0)
            normalized = normalized[..dash];
        var segments = normalized.Split('.', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < 3 && i < segments.Length; i++)
            _ = int.TryParse(segments[i], out nums[i]);
        return nums;
    }

    /// <summary>
    /// Returns true, meaning do not launch, for blank or unresolvable paths, any path other than
    /// the canonical exe, and legacy locations or the wrong file name. The later checks only matter
    /// if a canonical path could itself fall under a legacy folder.
    /// </summary>
    internal static bool IsForbiddenRelaunchPath(string? path, bool isBeta, string localAppData, string programFiles)
    {
        if (string.IsNullOrWhiteSpace(path))
            return true;

        string full;
        try
        {
            full = Path.GetFullPath(path.Trim().Trim('"'));
        }
        catch
        {
            return true;
        }

        var canonical = ResolveCanonicalExe(isBeta, localAppData);
        if (!PathsEqual(full, canonical))
            return true;

        var legacyInstall = Path.Combine(programFiles, LegacyProgramFilesFolder);
        if (IsUnder(full, legacyInstall))
            return true;

        // The legacy no-space install sat directly under Program Files or LocalAppData; the
        // production canonical folder ZensaZaControls\MidaBex must not match it.
        if (IsUnder(full, Path.Combine(programFiles, LegacyNospaceFolder))
            || IsUnder(full, Path.Combine(localAppData, LegacyNospaceFolder)))
            return true;

        if (full.Contains(LegacyRc10201Folder, StringComparison.OrdinalIgnoreCase))
            return true;

        var fileName = Path.GetFileName(full);
        var expectedExe = isBeta ? "MidaBexBeta.exe" : "MidaBex.exe";
        return !string.Equals(fileName, expectedExe, StringComparison.OrdinalIgnoreCase);
    }

    internal static string BuildSilentInstallerArgs(string installDir)
    {
        // The install dir is wrapped in quotes so a folder with spaces stays one argument. A path
        // containing a quote would break this.
        return $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /FORCECLOSEAPPLICATIONS /DIR=\"{installDir}\"";
    }

    internal static int Run(UpdaterArgs args, IOperations ops)
    {
        var installerPath = args.InstallerPath;
        var isBeta = IsBetaHint(args.RelaunchHint, installerPath);
        // Edition is re-derived from the args here, not passed in from Main, so Run depends only
        // on UpdaterArgs and ops.
        var canonicalExe = ops.GetCanonicalExe(isBeta);
        var canonicalDir = Path.GetDirectoryName(canonicalExe) ?? "";
        var mutexName = isBeta ? BetaMutexName : ProductionMutexName;

        try
        {
            if (!string.IsNullOrWhiteSpace(args.TempDirectory))
            {
                ops.Log("TEMP_UPDATER_CREATED path=" + args.TempDirectory);
                ops.Log("TEMP_UPDATER_PATH " + args.TempDirectory);
            }

            if (!ops.FileExists(installerPath))
            {
                ops.Log("ERROR installer not found: " + installerPath);
                return ExitInstallerMissing;
            }

            ops.Log("START installer=" + installerPath);
            ops.Log("ENVIRONMENT=" + (isBeta ? "beta" : "production"));
            ops.Log("RELAUNCH_HINT=" + args.RelaunchHint);
            ops.Log("CANONICAL_DIR=" + canonicalDir);
            ops.Log("CANONICAL_EXE=" + canonicalExe);
            ops.Log("EXPECTED_VERSION=" + args.ExpectedVersion);
            ops.Log("OLD_PID=" + args.OldPid);

            if (args.OldPid > 0)
            {
                ops.Log("WAIT_OLD_PID pid=" + args.OldPid);
                // A timeout does not stop the update. The installer is started anyway, relying on
                // /FORCECLOSEAPPLICATIONS to replace files in use.
                if (!ops.TryWaitForPid(args.OldPid, OldPidWait, out var alreadyExited))
                    ops.Log("OLD_PID_TIMEOUT pid=" + args.OldPid + " continuing with forced installer replace");
                else
                    ops.Log(alreadyExited
                        ? "OLD_PID_EXITED pid=" + args.OldPid + " already_exited=true"
                        : "OLD_PID_EXITED pid=" + args.OldPid);
            }
            else
            {
                ops.Log("WAIT_OLD_PID skipped pid=0");
            }

            // Also not fatal: after the pid wait, a held mutex only produces a warning.
            if (!ops.TryWaitForMutexReleased(mutexName, MutexWait))
                ops.Log("WARN single-instance mutex still held name=" + mutexName + " continuing after PID wait");
            else
                ops.Log("SINGLE_INSTANCE_READY name=" + mutexName);

            var installerArgs = BuildSilentInstallerArgs(canonicalDir);
            ops.Log("ARGS_SILENT " + installerArgs);
            ops.Log("INSTALLER_START");
            var exitCode = ops.RunInstaller(installerPath, installerArgs,
                Path.GetDirectoryName(installerPath) ?? Environment.CurrentDirectory);
            ops.Log("INSTALLER_EXIT " + exitCode);
            // Any non-zero code stops the run, including the updater's own start-failed (4) and
            // timeout (5) codes returned by RunInstaller. The installer's own codes pass through
            // as the process exit code.
            if (exitCode != 0)
                return ExitInstallerFailed;

            // Resolved again after the installer ran, and that path is what gets checked and
            // launched.
            canonicalExe = ops.GetCanonicalExe(isBeta);
            if (!ops.FileExists(canonicalExe))
            {
                ops.Log("CANONICAL_EXE_MISSING path=" + canonicalExe);
                return ExitCanonicalMissing;
            }

            ops.Log("CANONICAL_EXE_FOUND path=" + canonicalExe);

            // Runs after the install, so a rejected path still leaves the new version installed
            // but not started.
            if (IsForbiddenRelaunchPath(canonicalExe, isBeta, ops.GetLocalAppData(), ops.GetProgramFiles()))
            {
                ops.Log("ERROR forbidden relaunch path=" + canonicalExe);
                return ExitForbiddenRelaunch;
            }

            var installedVersion = ops.ReadProductVersion(canonicalExe) ?? "";
            ops.Log("INSTALLED_VERSION " + NormalizeProductVersion(installedVersion));
            // An empty expected version always fails here, so an update without --expected-version
            // never relaunches.
            if (!VersionsMatch(installedVersion, args.ExpectedVersion))
            {
                ops.Log("VERSION_VERIFY_FAILED expected=" + NormalizeProductVersion(args.ExpectedVersion) +
                        " actual=" + NormalizeProductVersion(installedVersion));
                return ExitVersionMismatch;
            }

            ops.Log("VERSION_VERIFY_OK");

            ops.Log("RELAUNCH_START path=" + canonicalExe);
            if (!ops.Relaunch(canonicalExe))
            {
                ops.Log("RELAUNCH_FAILED");
                return ExitException;
            }

            ops.Log("RELAUNCH_OK");
            return ExitOk;
        }
        finally
        {
            if (!string.IsNullOrWhiteSpace(args.TempDirectory))
            {
                try
                {
                    ops.DeleteDirectoryBestEffort(args.TempDirectory);
                    ops.Log("TEMP_CLEANUP path=" + args.TempDirectory);
                    // Both lines are logged because the deletion is only scheduled and finishes
                    // after this process exits.
                    ops.Log("TEMP_CLEANUP_DEFERRED path=" + args.TempDirectory);
                }
                catch (Exception ex)
                {
                    ops.Log("TEMP_CLEANUP_DEFERRED path=" + args.TempDirectory + " " + ex.Message);
                }
            }
        }
    }

    private static string StripQuotes(string? value)
    {
        // Trims whitespace, then quotes, so a quoted value with spaces inside the quotes keeps
        // them.
        return (value ?? "").Trim().Trim('"');
    }

    private static bool PathsEqual(string a, string b)
    {
        try
        {
            a = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            b = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsUnder(string path, string root)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            // The trailing separator keeps "C:\A" from counting as a prefix of "C:\AB".
            var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                           Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar),
                       StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    internal interface IOperations
    {
        bool FileExists(string path);
        string? ReadProductVersion(string path);
        bool TryWaitForPid(int pid, TimeSpan timeout, out bool alreadyExited);
        bool TryWaitForMutexReleased(string mutexName, TimeSpan timeout);
        int RunInstaller(string installerPath, string arguments, string workingDirectory);
        bool Relaunch(string exePath);
        void DeleteDirectoryBestEffort(string path);
        string GetCanonicalExe(bool isBeta);
        string GetLocalAppData();
        string GetProgramFiles();
        void Log(string line);
    }
}
