/*
 * Runs the desktop self-update: it fetches and validates an update manifest from the app host,
 * downloads the installer to a fixed temp file, checks its SHA-256, then copies the updater bundle
 * into a fresh temp folder and launches that copy with the installer path, install target, old
 * process id and expected version. The expected order is TryFetchManifestAsync, then
 * DownloadInstallerToTempAsync with the manifest's installer URL, then VerifySha256 with the
 * manifest's Sha256, then TryStartTempUpdater. TryLaunchSilentInstaller is an alternative that
 * runs the installer directly. The instance methods share only the injected HttpClient and logger.
 * The static helpers share the temp-root name and folder prefix, and
 * CleanupStaleUpdaterTempDirectories uses them to remove folders left by earlier runs.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using MidaBex.Models;

namespace MidaBex.Services;

/// <summary>
/// Fetches authenticated <c>update-manifest.json</c>, downloads the installer, verifies SHA256,
/// and hands off to <c>MidaBexUpdater.exe</c> (no UAC — per-user install).
/// </summary>
public sealed class DesktopUpdateOrchestrator
{
    /// <summary>
    /// Used for both the manifest and installer GETs; authentication travels only as an auth_key
    /// query parameter added by this class, never as a header.
    /// </summary>
    private readonly HttpClient _http;
    private readonly DiagnosticFileLogger _log;
    /// <summary>
    /// StageUpdaterInTemp creates one GUID-named subfolder per run under this folder in user temp,
    /// and IsTempUpdaterPath also matches this name as a substring.
    /// </summary>
    public const string TempUpdaterRootName = "ZensaZaControlsUpdater";
    /// <summary>
    /// Folders directly in user temp whose names start with this prefix also count as owned and are
    /// cleaned up, though StageUpdaterInTemp never creates them.
    /// </summary>
    public const string TempUpdaterFolderPrefix = "scc-updater-";

    public DesktopUpdateOrchestrator(HttpClient http, DiagnosticFileLogger log)
    {
        _http = http;
        _log = log;
    }

    public static bool IsInstallerUrlAllowed(string installerUrl, Uri appHostUri)
    {
        if (!Uri.TryCreate(installerUrl, UriKind.Absolute, out var inst))
            return false;
        if (!string.Equals(inst.Scheme, "https", StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.Equals(inst.Host, appHostUri.Host, StringComparison.OrdinalIgnoreCase))
            return false;
        return string.Equals(inst.AbsolutePath.TrimEnd('/'), "/api/public/desktop/installer", StringComparison.OrdinalIgnoreCase);
    }

    public static string AppendAuthKeyIfMissing(string installerUrl, string? authKey)
    {
        var url = (installerUrl ?? "").Trim();
        var key = (authKey ?? "").Trim();
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(key))
            return url;
        if (url.IndexOf("auth_key=", StringComparison.OrdinalIgnoreCase) >= 0)
            return url;
        return url + (url.Contains('?', StringComparison.Ordinal) ? "&" : "?") + "auth_key=" + Uri.EscapeDataString(key);
    }

    /// <summary>Strips query string before logging (avoids leaking auth_key).</summary>
    public static string RedactUrlForLog(string url)
    {
        var u = (url ?? "").Trim();
        if (string.IsNullOrWhiteSpace(u))
            return u;
        if (!Uri.TryCreate(u, UriKind.Absolute, out var parsed))
            return "(invalid)";
        // GetLeftPart(Path) keeps scheme, host, port and path and drops both query and fragment; a
        // relative or unparsable URL is logged as "(invalid)" rather than echoed.
        return parsed.GetLeftPart(UriPartial.Path);
    }

    /// <summary>
    /// Returns null for a non-success status or a manifest that is incomplete or rejected. Network
    /// failures, cancellation and malformed JSON propagate as exceptions, as does a field of a
    /// non-string JSON kind, because JsonElement.GetString throws for those.
    /// </summary>
    public async Task<DesktopUpdateManifest?> TryFetchManifestAsync(string appHost, CancellationToken ct, string? authKey = null)
    {
        var url = NormalizeHost(appHost) + "/api/public/desktop/update-manifest";
        if (!string.IsNullOrWhiteSpace(authKey))
            url += "?auth_key=" + Uri.EscapeDataString(authKey.Trim());
        _log.LogUpdate(DiagnosticSeverity.Info, "MANIFEST_GET " + RedactUrlForLog(url));
        // ResponseHeadersRead lets the status be checked before the body is read; the body is then
        // streamed straight into JsonDocument.
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            _log.LogUpdate(DiagnosticSeverity.Warn, $"MANIFEST_HTTP {(int)resp.StatusCode}");
            return null;
        }

        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        var root = doc.RootElement;
        var version = root.TryGetProperty("version", out var v) ? (v.GetString() ?? "").Trim() : "";
        // installer_url wins whenever the property exists, even if it is null or empty;
        // download_url is used only when installer_url is absent altogether.
        var installer = root.TryGetProperty("installer_url", out var iu)
            ? (iu.GetString() ?? "").Trim()
            : root.TryGetProperty("download_url", out var du)
                ? (du.GetString() ?? "").Trim()
                : "";
        var sha = root.TryGetProperty("sha256", out var sh) ? (sh.GetString() ?? "").Trim() : "";
        var minVer = root.TryGetProperty("minimum_supported_version", out var mn) ? (mn.GetString() ?? "").Trim() : "";
        var apiChannel = root.TryGetProperty("channel", out var chEl) ? (chEl.GetString() ?? "").Trim() : "";
        var notes = new List<string>();
        // Only string entries of a release_notes array are kept, and blank strings are dropped;
        // any other shape gives an empty list.
        if (root.TryGetProperty("release_notes", out var rn) && rn.ValueKind == JsonValueKind.Array)
        {
            foreach (var line in rn.EnumerateArray())
            {
                if (line.ValueKind == JsonValueKind.String)
                {
                    var s = line.GetString();
                    if (!string.IsNullOrWhiteSpace(s))
                        notes.Add(s);
                }
            }
        }

        // version, installer URL and sha256 are mandatory; minimum_supported_version and channel
        // may be missing.
        if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(installer) || string.IsNullOrWhiteSpace(sha))
        {
            _log.LogUpdate(DiagnosticSeverity.Warn, "MANIFEST_INVALID missing version/installer_url/sha256");
            return null;
        }

        // The channel is checked only when the manifest states one, so a manifest without a
        // channel skips this test.
        if (!string.IsNullOrWhiteSpace(apiChannel) &&
            !ChannelEndpoints.IsManifestChannelAllowed(apiChannel))
        {
            _log.LogUpdate(DiagnosticSeverity.Warn,
                "MANIFEST_REJECT_CHANNEL expected=production got=" + apiChannel);
            return null;
        }

        if (!ChannelEndpoints.IsVersionAllowedForChannel(version))
        {
            _log.LogUpdate(DiagnosticSeverity.Warn,
                "MANIFEST_REJECT_VERSION prerelease_not_allowed version=" + version);
            return null;
        }

        // The installer must come from the same host the manifest was requested from, so the
        // manifest cannot redirect the download elsewhere.
        if (!IsInstallerUrlAllowed(installer, new Uri(NormalizeHost(appHost))))
        {
            _log.LogUpdate(DiagnosticSeverity.Warn, "MANIFEST_REJECT_URL host_check failed url=" + RedactUrlForLog(installer));
            return null;
        }

        // The hash is stored lowercased to match the expectedHexLower form VerifySha256 takes. The
        // channel is not kept in the result.
        return new DesktopUpdateManifest
        {
            Version = version,
            InstallerUrl = installer,
            Sha256 = sha.Trim().ToLowerInvariant(),
            ReleaseNotes = notes,
            MinimumSupportedVersion = minVer
        };
    }

    /// <summary>
    /// Writes to one fixed file name in user temp and returns its path once the whole body is
    /// written. A non-success status throws HttpRequestException through EnsureSuccessStatusCode
    /// rather than returning null.
    /// </summary>
    public async Task<string?> DownloadInstallerToTempAsync(string installerUrl, IProgress<double>? progress, CancellationToken ct, string? authKey = null)
    {
        var temp = Path.GetTempPath();
        var dest = Path.Combine(temp, "ZensaZaControls-Setup.exe");
        try
        {
            // A failed delete is swallowed here, but FileMode.CreateNew below then throws
            // IOException, so a locked leftover aborts the download instead of being overwritten.
            // A cancelled or failed download leaves a partial file, which the next call deletes.
            if (File.Exists(dest))
                File.Delete(dest);
        }
        catch { }

        var urlWithKey = AppendAuthKeyIfMissing(installerUrl, authKey);
        _log.LogUpdate(DiagnosticSeverity.Info, "DOWNLOAD_START path=" + dest + " url=" + RedactUrlForLog(urlWithKey));
        using var resp = await _http.GetAsync(urlWithKey, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        // Without a Content-Length header the total is -1 and no progress is reported. Otherwise
        // progress is the fraction done: for example, 40960 of 81920 bytes reports 0.5.
        var total = resp.Content.Headers.ContentLength ?? -1L;
        await using var input = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous);
        var buffer = new byte[81920];
        long read = 0;
        int n;
        while ((n = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            read += n;
            if (total > 0 && progress != null)
                progress.Report(read / (double)total);
        }

        _log.LogUpdate(DiagnosticSeverity.Info, $"DOWNLOAD_DONE bytes={read}");
        return dest;
    }

    /// <summary>
    /// Hashes the whole file and compares it ordinally after lowercasing both sides;
    /// Convert.ToHexString yields uppercase, so both need lowercasing. A missing file throws from
    /// File.OpenRead, and a blank expected value always mismatches.
    /// </summary>
    public bool VerifySha256(string filePath, string expectedHexLower)
    {
        _log.LogUpdate(DiagnosticSeverity.Info, "VERIFY_SHA256 start");
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(filePath);
        var hash = sha.ComputeHash(fs);
        var actual = Convert.ToHexString(hash).ToLowerInvariant();
        var ok = string.Equals(actual, expectedHexLower.Trim().ToLowerInvariant(), StringComparison.Ordinal);
        _log.LogUpdate(ok ? DiagnosticSeverity.Info : DiagnosticSeverity.Error, ok ? "VERIFY_SHA256 ok" : "VERIFY_SHA256 mismatch actual=" + actual);
        return ok;
    }

    /// <summary>User temp: copy updater + runtime files here before launching.</summary>
    public static string TempUpdaterRoot => Path.Combine(Path.GetTempPath(), TempUpdaterRootName);

    /// <summary>
    /// Copies the top-level files beside the source updater that pass ShouldCopyUpdaterBundleFile
    /// into a new folder named with a 32-hex-digit GUID, then returns the staged MidaBexUpdater.exe
    /// path. Subdirectories are not copied.
    /// </summary>
    public static string StageUpdaterInTemp(string sourceUpdaterExe, Action<string>? log = null)
    {
        var src = (sourceUpdaterExe ?? "").Trim();
        if (string.IsNullOrWhiteSpace(src) || !File.Exists(src))
            throw new FileNotFoundException("MidaBexUpdater.exe was not found next to the app.", src);

        var sourceDir = Path.GetDirectoryName(src) ?? "";
        var tempDirectory = Path.Combine(TempUpdaterRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDirectory);

        var copied = 0;
        foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.TopDirectoryOnly))
        {
            if (!ShouldCopyUpdaterBundleFile(file))
                continue;
            var dest = Path.Combine(tempDirectory, Path.GetFileName(file));
            File.Copy(file, dest, overwrite: true);
            copied++;
        }

        // The staged exe is looked up by its fixed name. If the source file was named differently,
        // it is copied under its own name, this check fails and the new folder is removed before
        // throwing.
        var stagedExe = Path.Combine(tempDirectory, "MidaBexUpdater.exe");
        if (!File.Exists(stagedExe))
        {
            try { Directory.Delete(tempDirectory, recursive: true); } catch { }
            throw new FileNotFoundException("Updater staging did not produce MidaBexUpdater.exe.", stagedExe);
        }

        log?.Invoke($"TEMP_UPDATER_CREATED path={tempDirectory} files={copied}");
        log?.Invoke($"TEMP_UPDATER_PATH {tempDirectory}");
        return stagedExe;
    }

    /// <summary>
    /// True for any path strictly below the temp updater root; the root itself fails because a
    /// separator must follow it. Also true for a folder in user temp whose last segment has the
    /// prefix. Example: %TEMP%\ZensaZaControlsUpdater\abc is owned, %TEMP%\ZensaZaControlsUpdater
    /// is not. Path errors give false.
    /// </summary>
    public static bool IsOwnedUpdaterTempDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        try
        {
            var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var root = Path.GetFullPath(TempUpdaterRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return true;
            var name = Path.GetFileName(full);
            return name.StartsWith(TempUpdaterFolderPrefix, StringComparison.OrdinalIgnoreCase)
                && full.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Gathers GUID folders under the root and prefixed folders in temp, removes duplicates
    /// ignoring case, and deletes each owned one. A folder that cannot be deleted, for instance
    /// while an updater still runs from it, is logged as deferred and left for a later call.
    /// Returns the number of folders actually deleted.
    /// </summary>
    public static int CleanupStaleUpdaterTempDirectories(Action<string>? log = null)
    {
        var removed = 0;
        var candidates = new List<string>();
        try
        {
            if (Directory.Exists(TempUpdaterRoot))
                candidates.AddRange(Directory.GetDirectories(TempUpdaterRoot));
        }
        catch { }

        try
        {
            candidates.AddRange(Directory.GetDirectories(Path.GetTempPath(), $"{TempUpdaterFolderPrefix}*"));
        }
        catch { }

        foreach (var dir in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!IsOwnedUpdaterTempDirectory(dir))
                continue;
            try
            {
                Directory.Delete(dir, recursive: true);
                removed++;
                log?.Invoke("TEMP_CLEANUP path=" + dir);
            }
            catch
            {
                log?.Invoke("TEMP_CLEANUP_DEFERRED path=" + dir);
            }
        }

        return removed;
    }

    /// <summary>Stage updater bundle under <c>%TEMP%\ZensaZaControlsUpdater\&lt;guid&gt;</c> and start it with <c>--temp-dir</c>.</summary>
    public TempUpdaterLaunchResult TryStartTempUpdater(string installerPath, string sourceUpdaterExe, int oldPid, string expectedVersion)
    {
        // Staging exceptions become Started false with a null staged path. A launch failure after
        // staging returns the staged path and leaves the folder in place for later cleanup.
        try
        {
            var staged = StageUpdaterInTemp(sourceUpdaterExe, message =>
            {
                _log.LogUpdate(DiagnosticSeverity.Info, message);
            });
            if (!TryLaunchUpdater(installerPath, staged, oldPid, expectedVersion))
            {
                return new TempUpdaterLaunchResult(
                    Started: false,
                    StagedUpdaterExe: staged,
                    Error: "Could not start the temporary MidaBexUpdater.exe copy.");
            }

            return new TempUpdaterLaunchResult(Started: true, StagedUpdaterExe: staged, Error: null);
        }
        catch (Exception ex)
        {
            _log.LogUpdate(DiagnosticSeverity.Error, "TEMP_UPDATER_COPY_FAIL " + ex.Message);
            return new TempUpdaterLaunchResult(
                Started: false,
                StagedUpdaterExe: null,
                Error: "Could not copy the updater to a temporary folder. The app will stay open.");
        }
    }

    /// <summary>
    /// Error is null exactly when Started is true.
    /// </summary>
    public sealed record TempUpdaterLaunchResult(bool Started, string? StagedUpdaterExe, string? Error);

    /// <summary>Copy updater helper + runtime; never copy the host executable.</summary>
    public static bool ShouldCopyUpdaterBundleFile(string filePath)
    {
        // Checks run in order: the host app's own exe and dll files are refused first, then any
        // name starting with MidaBexUpdater is accepted whatever its extension, and otherwise only
        // .dll, .exe and .json files pass. Examples: MidaBex.dll false, MidaBexUpdater.pdb true,
        // notes.txt false, other.exe true.
        var name = Path.GetFileName(filePath);
        if (string.IsNullOrWhiteSpace(name))
            return false;
        if (name.Equals("MidaBex.exe", StringComparison.OrdinalIgnoreCase)
            || name.Equals("MidaBex.dll", StringComparison.OrdinalIgnoreCase)
            || name.Equals("MidaBexBeta.exe", StringComparison.OrdinalIgnoreCase)
            || name.Equals("MidaBexBeta.dll", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (name.StartsWith("MidaBexUpdater", StringComparison.OrdinalIgnoreCase))
            return true;

        var ext = Path.GetExtension(name);
        return ext.Equals(".dll", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".exe", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looser than IsOwnedUpdaterTempDirectory: any path under user temp that contains the root
    /// name or the prefix anywhere qualifies. Path errors give false.
    /// </summary>
    public static bool IsTempUpdaterPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        try
        {
            var full = Path.GetFullPath(path);
            var tempRoot = Path.GetFullPath(Path.GetTempPath());
            return full.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase)
                   && (full.IndexOf(TempUpdaterRootName, StringComparison.OrdinalIgnoreCase) >= 0
                       || full.IndexOf(TempUpdaterFolderPrefix, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the same flags as TryLaunchUpdater as one string. relaunchHint fills both
    /// --relaunch-hint and --canonical-exe, and the pid goes unquoted.
    /// </summary>
    public static string BuildUpdaterArgumentLine(string installerPath, string relaunchHint, int oldPid, string expectedVersion, string tempDirectory)
    {
        return string.Join(" ",
            "--installer", QuoteArg(installerPath),
            "--relaunch-hint", QuoteArg(relaunchHint),
            "--canonical-exe", QuoteArg(relaunchHint),
            "--old-pid", oldPid.ToString(),
            "--expected-version", QuoteArg(expectedVersion),
            "--temp-dir", QuoteArg(tempDirectory));
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes embedded quotes; null becomes an
    /// empty quoted pair. Example: a"b becomes "a\"b".
    /// </summary>
    public static string QuoteArg(string value)
    {
        var v = value ?? "";
        return "\"" + v.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>Hidden Inno Setup install arguments.</summary>
    public static string BuildSilentInstallerArgs(string installDir) =>
        "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /FORCECLOSEAPPLICATIONS /DIR=\"" + installDir + "\"";

    /// <summary>Run the Inno installer directly.</summary>
    public bool TryLaunchSilentInstaller(string installerPath)
    {
        // Starts the installer with silent Inno Setup flags targeting InstallLayout.InstalledRoot
        // and returns without waiting. True means only that a process object came back; disposing
        // that handle does not stop the installer.
        if (!File.Exists(installerPath))
        {
            _log.LogUpdate(DiagnosticSeverity.Error, "INSTALLER_SKIP missing_installer");
            return false;
        }

        var installDir = InstallLayout.InstalledRoot;
        var args = BuildSilentInstallerArgs(installDir);
        _log.LogUpdate(DiagnosticSeverity.Info, "INSTALLER_DIRECT_LAUNCH path=" + installerPath + " dir=" + installDir);
        try
        {
            // UseShellExecute false starts the file without a shell verb, so no elevation prompt
            // is requested.
            var psi = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = args,
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(installerPath) ?? Environment.CurrentDirectory
            };
            using var p = Process.Start(psi);
            if (p == null)
            {
                _log.LogUpdate(DiagnosticSeverity.Error, "INSTALLER_DIRECT_LAUNCH_FAIL process_null");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            _log.LogUpdate(DiagnosticSeverity.Error, "INSTALLER_DIRECT_LAUNCH_FAIL " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Each of the three preconditions logs its own skip reason. Only a copy under user temp is
    /// launched, and its folder is passed as --temp-dir.
    /// </summary>
    public bool TryLaunchUpdater(string installerPath, string updaterExePath, int oldPid, string expectedVersion)
    {
        if (!File.Exists(installerPath))
        {
            _log.LogUpdate(DiagnosticSeverity.Error, "UPDATER_SKIP missing_installer");
            return false;
        }
        if (!File.Exists(updaterExePath))
        {
            _log.LogUpdate(DiagnosticSeverity.Error, "UPDATER_SKIP missing_updater exe=" + updaterExePath);
            return false;
        }
        if (!IsTempUpdaterPath(updaterExePath))
        {
            _log.LogUpdate(DiagnosticSeverity.Error, "UPDATER_SKIP not_temp_copy exe=" + updaterExePath);
            return false;
        }

        var tempDir = Path.GetDirectoryName(updaterExePath) ?? "";
        var installer = installerPath;
        // The installed main exe serves both as the relaunch hint and as the canonical exe.
        var canonicalHint = InstallLayout.InstalledMainExe;
        _log.LogUpdate(
            DiagnosticSeverity.Info,
            $"UPDATER_LAUNCH exe={updaterExePath} old_pid={oldPid} expected_version={expectedVersion}");
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = updaterExePath,
                UseShellExecute = false,
                WorkingDirectory = tempDir
            };
            // ArgumentList quotes each entry itself, so paths with spaces need no QuoteArg here.
            psi.ArgumentList.Add("--installer");
            psi.ArgumentList.Add(installer);
            psi.ArgumentList.Add("--relaunch-hint");
            psi.ArgumentList.Add(canonicalHint);
            psi.ArgumentList.Add("--canonical-exe");
            psi.ArgumentList.Add(canonicalHint);
            psi.ArgumentList.Add("--old-pid");
            psi.ArgumentList.Add(oldPid.ToString());
            psi.ArgumentList.Add("--expected-version");
            psi.ArgumentList.Add(expectedVersion ?? "");
            psi.ArgumentList.Add("--temp-dir");
            psi.ArgumentList.Add(tempDir);
            // Returns true once Process.Start returns, without waiting for the updater.
            using var updater = Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogUpdate(DiagnosticSeverity.Error, "UPDATER_LAUNCH_FAIL " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Prefers the updater beside the running app, then the installed copy. If neither exists it
    /// still returns the beside path, so StageUpdaterInTemp later throws FileNotFoundException
    /// naming it.
    /// </summary>
    public static string ResolveUpdaterPath()
    {
        var beside = Path.Combine(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), "MidaBexUpdater.exe");
        if (File.Exists(beside))
            return beside;
        if (File.Exists(InstallLayout.InstalledUpdaterExe))
            return InstallLayout.InstalledUpdaterExe;
        return beside;
    }

    private static string NormalizeHost(string host)
    {
        var h = (host ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(h))
            return string.Empty;
        if (!h.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !h.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            h = "https://" + h;
        }
        return h;
    }
}
