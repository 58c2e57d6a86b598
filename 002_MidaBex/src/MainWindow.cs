/*
 * Handles main-window menu actions and background Twitch maintenance, all working on the shared
 * `_settings` object, which `_settingsStore.Save` persists after each change. The style dialogs
 * write sanitized font and color choices back to settings and then call `ApplyModesToFrames`.
 * Diagnostics export stages a JSON status report, a readme and copies of every log in a temporary
 * folder, then zips it. The update path fetches a manifest, compares versions, offers the update,
 * and on acceptance downloads, verifies, launches the installer and exits the process. Twitch code
 * refreshes tokens under a busy flag, checks granted OAuth scopes against the host's required
 * list, and runs the interactive sign-in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using MidaBex.Models;
using MidaBex.Services;
using MidaBex.Windows;

namespace MidaBex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Seeds the style dialog with the current viewer-count values and blocks until it closes. Only
    /// an OK result changes anything. Each returned value is sanitized before it is saved and
    /// reapplied.
    /// </summary>
    private void OpenViewerCountStyleMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new TextOverlayStyleWindow(
            _settings.ViewerCountFontFamily,
            _settings.ViewerCountFontColor,
            _settings.ViewerCountFontSize,
            _settings.ViewerCountBackgroundColor,
            "Viewer Count Style")
        {
            Owner = this
        };

        var ok = dialog.ShowDialog() == true;
        if (!ok)
        {
            return;
        }

        // A blank font family falls back to "Segoe UI". The size is clamped to 8..96, so 120
        // becomes 96 and 4 becomes 8. Each color goes through `NormalizeHexColor` with its own
        // fallback value.
        _settings.ViewerCountFontFamily = string.IsNullOrWhiteSpace(dialog.SelectedFontFamily) ? "Segoe UI" : dialog.SelectedFontFamily;
        _settings.ViewerCountFontColor = NormalizeHexColor(dialog.SelectedFontColor, "#EAF2FF");
        _settings.ViewerCountFontSize = Math.Clamp(dialog.SelectedFontSize, 8, 96);
        _settings.ViewerCountBackgroundColor = NormalizeHexColor(dialog.SelectedBackgroundColor, "#0A1324");
        // Settings are persisted first, then `ApplyModesToFrames` pushes them to the open frames.
        // A cancelled dialog returns earlier and touches neither.
        _settingsStore.Save(_settings);
        ApplyModesToFrames();
    }

    /// <summary>
    /// Works the same way as the viewer-count style handler, with a different default font color.
    /// The size ceiling here is 72 instead of 96, so a chosen size of 90 is stored as 72.
    /// </summary>
    private void OpenLiveViewersStyleMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new TextOverlayStyleWindow(
            _settings.LiveViewersFontFamily,
            _settings.LiveViewersFontColor,
            _settings.LiveViewersFontSize,
            _settings.LiveViewersBackgroundColor,
            "Live Viewers Style")
        {
            Owner = this
        };

        var ok = dialog.ShowDialog() == true;
        if (!ok)
        {
            return;
        }

        _settings.LiveViewersFontFamily = string.IsNullOrWhiteSpace(dialog.SelectedFontFamily) ? "Segoe UI" : dialog.SelectedFontFamily;
        _settings.LiveViewersFontColor = NormalizeHexColor(dialog.SelectedFontColor, "#E7EFFF");
        _settings.LiveViewersFontSize = Math.Clamp(dialog.SelectedFontSize, 8, 72);
        _settings.LiveViewersBackgroundColor = NormalizeHexColor(dialog.SelectedBackgroundColor, "#0A1324");
        _settingsStore.Save(_settings);
        ApplyModesToFrames();
    }

    /// <summary>
    /// The handler is async void because it is an event handler. Passing `manual: true` makes every
    /// outcome of the check, including "up to date", show a message box.
    /// </summary>
    private async void CheckForUpdatesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync(manual: true);
    }

    private void OpenDiscordMenuItem_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUri("https://community.example/invite");
    }

    private void OpenSupportMenuItem_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUri("https://app.example/support");
    }

    /// <summary>
    /// The folder is created first, so the shell can open it even before any log has been written.
    /// `UseShellExecute` hands the folder path to the default file browser, and any failure is
    /// reported in an error box.
    /// </summary>
    private void OpenLogFolderMenuItem_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = _settingsStore.AppDataDir;
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Unable to open log folder: {ex.Message}", "Open Log Folder", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Flushes settings, asks for a destination, and stages every file in a unique temporary
    /// folder. It then zips that folder to the chosen path and deletes the staging folder in
    /// `finally`. Any failure, including a missing app data folder, lands in the outer catch and is
    /// shown as an error box.
    /// </summary>
    private void ExportDiagnosticsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Pulling UI values first means the redacted settings snapshot below reflects what is
            // on screen, including edits not yet saved.
            PullSettingsFromUi();
            _settingsStore.Save(_settings);

            var dialog = new SaveFileDialog
            {
                Title = "Export Diagnostics Report",
                Filter = "Zip Archive (*.zip)|*.zip",
                FileName = $"zensaza-diagnostics-{DateTime.Now:yyyyMMdd_HHmmss}.zip",
                AddExtension = true,
                DefaultExt = ".zip"
            };

            // Cancelling here returns before any temporary folder exists, so nothing needs
            // cleaning up.
            var save = dialog.ShowDialog(this) == true;
            if (!save)
            {
                return;
            }

            // A GUID in "N" format (32 hex digits, no dashes) gives each export its own staging
            // folder. Repeated or leftover exports therefore never share files.
            var tempRoot = Path.Combine(Path.GetTempPath(), "MidaBexDiagnostics", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);
            try
            {
                var appDataDir = _settingsStore.AppDataDir;
                var archiveDir = Path.Combine(appDataDir, "logs", "archive");
                // The pairs of name and byte length are sorted case-insensitively by file name for
                // a stable report order. A missing archive folder yields an empty array rather
                // than an exception.
                var archiveZips = Directory.Exists(archiveDir)
                    ? Directory.GetFiles(archiveDir, "*.zip", SearchOption.TopDirectoryOnly)
                        .Select(f => (name: Path.GetFileName(f) ?? f, len: new FileInfo(f).Length))
                        .OrderBy(x => x.name, StringComparer.OrdinalIgnoreCase)
                        .ToArray()
                    : [];

                // Builds the human-readable report, indented for reading. It holds the version, a
                // UTC timestamp, the current runtime and update status texts, redacted settings,
                // and sizes for active, extra and archived logs.
                var diagnosticsJson = JsonSerializer.Serialize(new
                {
                    AppVersion = AppInfo.Version,
                    CapturedUtc = DateTimeOffset.UtcNow,
                    RuntimeStatus = RuntimeStatusText.Text,
                    UpdateStatus = _updateStatus,
                    Settings = BuildRedactedSettingsSnapshot(),
                    ActiveLogFiles = BuildLogFilesSnapshot(appDataDir),
                    ArchiveBundles = archiveZips.Select(t => new { t.name, bytes = t.len }).ToArray()
                }, new JsonSerializerOptions { WriteIndented = true });

                File.WriteAllText(Path.Combine(tempRoot, "diagnostics.json"), diagnosticsJson);
                WriteLogReadme(Path.Combine(tempRoot, "LOG_README.txt"));

                // Every expected log name gets an entry in the archive. Missing files are replaced
                // by a one-line placeholder, so the bundle's layout does not depend on which
                // channels have logged so far.
                foreach (var name in DiagnosticFileLogger.ActiveLogFileNames)
                {
                    var src = Path.Combine(appDataDir, name);
                    var dst = Path.Combine(tempRoot, name);
                    if (File.Exists(src))
                    {
                        File.Copy(src, dst, overwrite: true);
                    }
                    else
                    {
                        File.WriteAllText(dst, "# No data yet for " + name + " — file is created when this channel first logs, or you may be on an older build without this file." + Environment.NewLine);
                    }
                }

                // Picks up any other top-level .log files. Names in the active list are skipped
                // with a case-insensitive match, so a file already copied above is not copied
                // again under different letter case.
                foreach (var extra in Directory.GetFiles(appDataDir, "*.log", SearchOption.TopDirectoryOnly))
                {
                    var fname = Path.GetFileName(extra);
                    if (fname == null ||
                        DiagnosticFileLogger.ActiveLogFileNames.Contains(fname, StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    File.Copy(extra, Path.Combine(tempRoot, fname), overwrite: true);
                }

                // Archived zips are copied under logs/archive inside the staging folder, so the
                // export mirrors the app data layout.
                if (Directory.Exists(archiveDir))
                {
                    var outArchive = Path.Combine(tempRoot, "logs", "archive");
                    Directory.CreateDirectory(outArchive);
                    foreach (var zipPath in Directory.GetFiles(archiveDir, "*.zip", SearchOption.TopDirectoryOnly))
                    {
                        var dest = Path.Combine(outArchive, Path.GetFileName(zipPath) ?? zipPath);
                        File.Copy(zipPath, dest, overwrite: true);
                    }
                }

                // `ZipFile.CreateFromDirectory` throws if the destination file already exists, so
                // a file the user chose to overwrite is removed first.
                if (File.Exists(dialog.FileName))
                {
                    File.Delete(dialog.FileName);
                }

                // With `includeBaseDirectory` false, the staged files sit at the archive root
                // rather than under the GUID folder name.
                ZipFile.CreateFromDirectory(tempRoot, dialog.FileName, CompressionLevel.Optimal, includeBaseDirectory: false);
                MessageBox.Show($"Diagnostics exported to:\n{dialog.FileName}", "Diagnostics Exported", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the success message or the
                // exception being reported.
                try
                {
                    Directory.Delete(tempRoot, recursive: true);
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Diagnostics export failed: {ex.Message}", "Diagnostics Export Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Reports whether one log file exists and its size in bytes. A missing file yields exists
    /// false and 0 bytes rather than an exception.
    /// </summary>
    private static object LogFileSnapshot(string appDataDir, string fileName)
    {
        var path = Path.Combine(appDataDir, fileName);
        if (!File.Exists(path))
        {
            return new { exists = false, bytes = 0L };
        }

        var info = new FileInfo(path);
        return new { exists = true, bytes = info.Length };
    }

    /// <summary>
    /// Keys active logs by file name without extension, so "chat.log" becomes "chat". Extra logs
    /// get the full name prefixed with "extra:", which keeps them apart from the active keys. The
    /// directory must exist, otherwise `GetFiles` throws.
    /// </summary>
    private static Dictionary<string, object> BuildLogFilesSnapshot(string appDataDir)
    {
        var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in DiagnosticFileLogger.ActiveLogFileNames)
        {
            result[Path.GetFileNameWithoutExtension(name)] = LogFileSnapshot(appDataDir, name);
        }

        foreach (var extra in Directory.GetFiles(appDataDir, "*.log", SearchOption.TopDirectoryOnly))
        {
            var f = Path.GetFileName(extra);
            if (f == null || DiagnosticFileLogger.ActiveLogFileNames.Contains(f, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            result["extra:" + f] = LogFileSnapshot(appDataDir, f);
        }

        return result;
    }

    /// <summary>
    /// Writes a fixed plain-text guide to the log channels, with CRLF line endings. The app version
    /// is the only value filled in at run time.
    /// </summary>
    private void WriteLogReadme(string path)
    {
        var text =
            $"#{"ZensaZa Controls"} {AppInfo.Version} — diagnostic logs\r\n" +
            "========================================\r\n\r\n" +
            "Read issues.log first — it lists only WARN and ERROR lines from every channel.\r\n\r\n" +
            "update.log     — Desktop auto-update (manifest / download / verify).\r\n" +
            "http.log       — Outbound REST: METHOD URL status elapsed ms.\r\n" +
            "runtime.log     — App WebSocket (status, auth, control, audit from server).\r\n" +
            "chat.log        — Chat: IRC / IRC notices / EventSub (RX source=irc | irc-notice | eventsub); IRC connect/errors.\r\n" +
            "chatPayload.log — Parsed ChatMessagePayload JSON per line (after IRC/EventSub handling).\r\n" +
            "twitchIrcRaw.log — Raw inbound IRC lines from Twitch (tags, PRIVMSG, PING, etc.); not our oauth.\r\n" +
            "overlay.log     — Overlay playback (PLAY_OK / PLAY_ERR).\r\n" +
            "asset.log       — Asset download/cache resolution.\r\n" +
            "rf.log          — Raid / follower alert banners (SHOW / errors).\r\n" +
            "screenevent.log — Full-screen effects (effect_id, duration).\r\n\r\n" +
            "When a log exceeds ~2 MB, it is zipped to logs\\archive\\\r\n" +
            "and the active file is reset. This export includes logs\\archive\\*.zip when present, plus any extra *.log files in the app folder.\r\n";
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Copies only non-secret settings: host, windows, fonts, bounds and Twitch identity. The auth
    /// key passes through `RedactSecret`, and the Twitch token appears only as a descriptive
    /// string, never as its value.
    /// </summary>
    private object BuildRedactedSettingsSnapshot()
    {
        return new
        {
            _settings.AppHost,
            _settings.WsUrl,
            _settings.ChatEditMode,
            _settings.OverlayEditMode,
            _settings.ChatTransparent,
            _settings.OverlayTransparent,
            _settings.ChatFontFamily,
            _settings.ChatFontColor,
            _settings.ChatFontSize,
            ChatBounds = new
            {
                _settings.ChatLeft,
                _settings.ChatTop,
                _settings.ChatWidth,
                _settings.ChatHeight
            },
            OverlayBounds = new
            {
                _settings.OverlayLeft,
                _settings.OverlayTop,
                _settings.OverlayWidth,
                _settings.OverlayHeight
            },
            ViewerCount = new
            {
                ViewerCountFontFamily = _settings.ViewerCountFontFamily,
                ViewerCountFontSize = _settings.ViewerCountFontSize,
                ViewerCountFontColor = _settings.ViewerCountFontColor,
                ViewerCountBackgroundColor = _settings.ViewerCountBackgroundColor,
                ViewerCountTransparent = _settings.ViewerCountTransparent
            },
            LiveViewers = new
            {
                LiveViewersFontFamily = _settings.LiveViewersFontFamily,
                LiveViewersFontSize = _settings.LiveViewersFontSize,
                LiveViewersFontColor = _settings.LiveViewersFontColor,
                LiveViewersBackgroundColor = _settings.LiveViewersBackgroundColor,
                LiveViewersTransparent = _settings.LiveViewersTransparent
            },
            TwitchLogin = _settings.TwitchLogin,
            TwitchDisplayName = _settings.TwitchDisplayName,
            AuthKey = RedactSecret(_settings.AuthKey),
            TwitchAccessTokenProtected = "token material stored in DPAPI file twitch_oauth.protected (not in settings.json)"
        };
    }

    /// <summary>
    /// Shows whether a secret is configured without revealing it. An empty or whitespace value
    /// gives an empty string, and anything else gives "[REDACTED]".
    /// </summary>
    private static string RedactSecret(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : "[REDACTED]";
    }

    /// <summary>
    /// Lets the shell open the URI with its default handler. Any failure is ignored silently, so a
    /// broken link produces no message.
    /// </summary>
    private static void OpenExternalUri(string value)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = value,
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    private void BringToFront_Click(object sender, RoutedEventArgs e)
    {
        EnsureTopMost();
    }

    /// <summary>
    /// Serves both manual and automatic checks. Each step writes `_updateStatus` and mirrors it
    /// into the version menu tooltip, which also feeds the diagnostics report. Message boxes appear
    /// only when `manual` is true.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool manual)
    {
        // An empty normalized host stops the check before any network call.
        if (string.IsNullOrWhiteSpace(NormalizeHost(_settings.AppHost)))
        {
            _updateStatus = "Missing app host";
            VersionMenuItem.ToolTip = _updateStatus;
            if (manual)
            {
                MessageBox.Show("App host is required before checking for updates.", "Update Check", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return;
        }

        try
        {
            _updateStatus = "Checking manifest...";
            VersionMenuItem.ToolTip = _updateStatus;
            _diag.LogUpdate(DiagnosticSeverity.Info, "UPDATE_CHECK start");

            // The 30-second timeout covers only the manifest fetch. A timeout surfaces as an
            // exception in the catch below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // `ConfigureAwait(true)` resumes on the UI thread, which is required because the code
            // after it touches `VersionMenuItem` and shows dialogs.
            var manifest = await _updateOrchestrator.TryFetchManifestAsync(_settings.AppHost, cts.Token, _settings.AuthKey).ConfigureAwait(true);
            if (manifest == null)
            {
                _updateStatus = "Update manifest unavailable";
                VersionMenuItem.ToolTip = _updateStatus;
                if (manual)
                {
                    MessageBox.Show(
                        "Could not load the desktop update manifest from your app host. Check your connection and app host URL.",
                        "Update Check",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                return;
            }

            var currentVersion = AppInfo.Version;
            // The prompt fires when the manifest version is newer, or when the current version is
            // below the manifest's minimum, by `DesktopVersionComparer`. With current 1.0,
            // manifest 1.0 and minimum 1.1, `newer` is false but `belowMin` is true. That still
            // prompts, and marks the update as required.
            var newer = DesktopVersionComparer.Compare(manifest.Version, currentVersion) > 0;
            var belowMin = !string.IsNullOrWhiteSpace(manifest.MinimumSupportedVersion) &&
                           DesktopVersionComparer.Compare(currentVersion, manifest.MinimumSupportedVersion) < 0;

            if (!newer && !belowMin)
            {
                _updateStatus = "Up to date (" + currentVersion + ")";
                VersionMenuItem.ToolTip = _updateStatus;
                if (manual)
                {
                    MessageBox.Show("You are up to date on " + currentVersion + ".", "No Update Available", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                return;
            }

            _updateStatus = "Update available (" + manifest.Version + ")";
            VersionMenuItem.ToolTip = _updateStatus;

            // Automatic checks prompt once per manifest version, compared case-insensitively. A
            // manual check always prompts, and either path records the version so later timer
            // checks stay quiet.
            if (manual || !string.Equals(_lastPromptedVersion, manifest.Version, StringComparison.OrdinalIgnoreCase))
            {
                _lastPromptedVersion = manifest.Version;
                await PromptUpdateFromManifestAsync(manifest, belowMin).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            // Timeouts and fetch errors end here. The message goes to the tooltip and the update
            // log, and to a dialog only for manual checks.
            _updateStatus = $"Update check failed ({ex.Message})";
            VersionMenuItem.ToolTip = _updateStatus;
            _diag.LogUpdate(DiagnosticSeverity.Error, "UPDATE_CHECK_FAIL " + ex.Message);
            if (manual)
            {
                MessageBox.Show(_updateStatus, "Update Check Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// `win` is declared as `null!` first so the install callback can capture the variable and use
    /// the window built in the same statement. The callback runs only after construction, when
    /// `win` is set. `ShowDialog` blocks until the offer window closes.
    /// </summary>
    private async Task PromptUpdateFromManifestAsync(DesktopUpdateManifest manifest, bool updateRequired)
    {
        var inDevLayout = !InstallLayout.IsRunningFromInstalledLayout();
        UpdateOfferWindow win = null!;
        win = new UpdateOfferWindow(
            manifest,
            AppInfo.Version,
            updateRequired,
            inDevLayout,
            _diag,
            async () => { await RunInProcessUpdateFlowAsync(win, manifest).ConfigureAwait(true); }) {Owner = this};
        win.ShowDialog();
    }

    /// <summary>
    /// Runs download, checksum, installer launch and process exit in that order. Every failure
    /// throws to whoever invoked the window's callback, and the app keeps running.
    /// </summary>
    private async Task RunInProcessUpdateFlowAsync(UpdateOfferWindow win, DesktopUpdateManifest manifest)
    {
        win.SetPhase(DesktopUpdatePhase.Downloading, "Downloading installer…");
        // The 45-minute limit bounds only the installer download.
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(45));
        // Each progress report is forwarded through `Dispatcher.Invoke`, so `SetDownloadProgress`
        // runs on the window's UI thread.
        var progress = new Progress<double>(p =>
        {
            Dispatcher.Invoke(() => win.SetDownloadProgress(p));
        });
        var installerPath = await _updateOrchestrator
            .DownloadInstallerToTempAsync(manifest.InstallerUrl, progress, cts.Token, _settings.AuthKey)
            .ConfigureAwait(true);

        if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
        {
            throw new InvalidOperationException("Download did not produce an installer file.");
        }

        // Progress is forced to 1.0 on entering verification, so the bar shows the download as
        // complete.
        win.SetPhase(DesktopUpdatePhase.Verifying, "Verifying SHA-256…");
        win.SetDownloadProgress(1.0);
        // On a mismatch the downloaded file is deleted best-effort before throwing, so an
        // installer that failed the check is never launched.
        if (!_updateOrchestrator.VerifySha256(installerPath, manifest.Sha256))
        {
            try
            {
                File.Delete(installerPath);
            }
            catch
            {
            }

            throw new InvalidOperationException("Installer checksum did not match the manifest.");
        }

        win.SetPhase(DesktopUpdatePhase.Installing, "Launching installer and closing the app…");
        _diag.LogUpdate(DiagnosticSeverity.Info, "UPDATE_SHUTDOWN for silent install");
        // If the silent installer cannot start, a separate updater is tried, given the installer
        // path, this process id and the target version. The flow throws only when both fail, using
        // the updater's error text when it has one.
        if (!_updateOrchestrator.TryLaunchSilentInstaller(installerPath))
        {
            var updaterBesideApp = DesktopUpdateOrchestrator.ResolveUpdaterPath();
            var tempResult = _updateOrchestrator.TryStartTempUpdater(installerPath, updaterBesideApp, Environment.ProcessId, manifest.Version);
            if (!tempResult.Started)
            {
                throw new InvalidOperationException(tempResult.Error ?? "Could not start the installer or updater. The app will stay open.");
            }
        }

        // A short 400 ms pause precedes `Environment.Exit(0)`, which ends the process directly
        // instead of closing windows normally.
        await Task.Delay(400).ConfigureAwait(true);
        _diag.LogUpdate(DiagnosticSeverity.Info, "UPDATE_EXIT after installer launch");
        Environment.Exit(0);
    }

    /// <summary>
    /// Runs once per timer tick. `Interlocked.CompareExchange` lets only one maintenance pass run
    /// at a time, so a tick arriving mid-pass returns at once, and `finally` always releases the
    /// flag. Missing credentials or a refresh marked unrecoverable skip the pass.
    /// </summary>
    private async Task TwitchRefreshTimerOnTickAsync()
    {
        if (Interlocked.CompareExchange(ref _twitchMaintenanceBusy, 1, 0) != 0)
        {
            return;
        }

        try
        {
            if (!HasUsableTwitchCredentials())
            {
                return;
            }

            if (_twitchRefreshUnrecoverable)
            {
                return;
            }

            // IRC is started only when the token is confirmed valid. The status line is then set
            // to connected and the scope check runs on both paths.
            var alive = await EnsureValidTwitchAccessTokenAsync().ConfigureAwait(true);
            if (alive)
            {
                await EnsureIrcStartedAsync(false).ConfigureAwait(true);
            }

            ApplyTwitchAuthUiPhase("connected", null);
            await TryAlignTwitchScopesBestEffortAsync().ConfigureAwait(true);
        }
        catch (TwitchReauthRequiredException)
        {
            // A reauthorization signal switches the UI to authentication required. Any other error
            // is logged at Info with secrets redacted, so background failures never interrupt the
            // user.
            await MarkTwitchAuthenticationRequiredAsync("Authentication Required").ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _diag.LogChat(
                DiagnosticSeverity.Info,
                "TWITCH_AUTH background_refresh_skipped " + TwitchOAuthLogSanitizer.RedactSecrets(ex.Message));
        }
        finally
        {
            Interlocked.Exchange(ref _twitchMaintenanceBusy, 0);
        }
    }

    /// <summary>
    /// Stores the phase and redraws the status line. The reconnect_required and expired phases also
    /// log their detail as a warning, and refreshing logs a refresh_start event.
    /// </summary>
    private void ApplyTwitchAuthUiPhase(string phase, string? detail)
    {
        _twitchAuthUiPhase = phase;
        if ((phase == "reconnect_required" || phase == "expired") && !string.IsNullOrWhiteSpace(detail))
        {
            _diag.LogChat(DiagnosticSeverity.Warn, "TWITCH_AUTH " + detail);
        }

        if (phase == "refreshing")
        {
            _diag.LogChat(DiagnosticSeverity.Info, "TWITCH_AUTH refresh_start");
            RefreshTwitchStatusLine();
            return;
        }

        RefreshTwitchStatusLine();
    }

    /// <summary>
    /// Fetches the host's required scopes from its public info endpoint, then compares them with
    /// the scopes the token validates as and the cached granted list. Any step that cannot proceed
    /// returns quietly, and exceptions are logged at Info.
    /// </summary>
    private async Task TryAlignTwitchScopesBestEffortAsync()
    {
        try
        {
            var host = NormalizeHost(_settings.AppHost);
            if (string.IsNullOrWhiteSpace(host) || !HasUsableTwitchCredentials())
            {
                return;
            }

            using var resp = await _httpClient.GetAsync($"{host}/api/public/info").ConfigureAwait(true);
            if (!resp.IsSuccessStatusCode)
            {
                return;
            }

            using var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(true);
            using var doc = await JsonDocument.ParseAsync(stream).ConfigureAwait(true);
            if (!doc.RootElement.TryGetProperty("twitch_oauth_scopes", out var arr) || arr.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            // The required set is case-insensitive. Non-string and blank entries are skipped, and
            // an empty set means there is nothing to enforce.
            var required = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var el in arr.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var s = el.GetString();
                if (!string.IsNullOrWhiteSpace(s))
                {
                    required.Add(s);
                }
            }

            if (required.Count == 0)
            {
                return;
            }

            var access = GetTwitchAccessToken();
            if (string.IsNullOrWhiteSpace(access))
            {
                return;
            }

            var tokenScopes = await _twitchOAuthService.ValidateAccessTokenAsync(access, CancellationToken.None).ConfigureAwait(true);
            // Cached scopes are stored space-separated and become null when unset. Splitting with
            // `None` keeps empty pieces from doubled spaces, and those are passed on to
            // `Normalize`.
            var cached = TwitchScopeCatalog.Normalize(
                string.IsNullOrWhiteSpace(_settings.TwitchGrantedScopes)
                    ? null
                    : _settings.TwitchGrantedScopes.Split(' ', StringSplitOptions.None));
            var evaluation = TwitchScopeEvaluator.Evaluate(required.ToArray(), tokenScopes, cached);

            if (evaluation.Verdict == TwitchScopeVerdict.Unknown)
            {
                _diag.LogChat(DiagnosticSeverity.Info, evaluation.LogEvent);
                return;
            }

            // On a mismatch the missing scopes are logged by name only. If chat IRC scopes are
            // among them, IRC is stopped and the UI asks for a reconnect.
            if (evaluation.Verdict == TwitchScopeVerdict.Mismatch)
            {
                _twitchScopeWarningActive = true;
                _diag.LogChat(
                    DiagnosticSeverity.Warn,
                    evaluation.LogEvent + " detail=missing " + string.Join(", ", evaluation.Missing) + " (use Reconnect Chat to grant; token values not logged).");
                if (evaluation.MissingChatIrcScopes)
                {
                    await _twitchIrcClient.StopAsync().ConfigureAwait(true);
                    ApplyTwitchAuthUiPhase("reconnect_required", "Reauthorization Required");
                }
            }
            else
            {
                // When scopes match, the warning clears and the cached list is replaced by the
                // effective granted set, which is saved only if that set is non-empty.
                _twitchScopeWarningActive = false;
                if (evaluation.EffectiveGranted.Count > 0)
                {
                    _settings.TwitchGrantedScopes = string.Join(' ', evaluation.EffectiveGranted);
                    _settingsStore.Save(_settings);
                }

                _diag.LogChat(DiagnosticSeverity.Info, evaluation.LogEvent);
            }

            NotifyRuntimeStateChangedForUi();
            RefreshTwitchStatusLine();
        }
        catch (Exception ex)
        {
            _diag.LogChat(DiagnosticSeverity.Info, "TWITCH_AUTH scope_check_skipped " + ex.Message);
        }
    }

    private static string NormalizeHost(string? host)
    {
        var normalized = (host ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        if (!normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            normalized = "https://" + normalized;
        }

        return normalized;
    }

    /// <summary>
    /// Compares numeric parts left to right, treating missing parts as 0. So "1.2" equals "1.2.0",
    /// and "1.10" is greater than "1.9" because 10 &gt; 9.
    /// </summary>
    private static int CompareVersions(string left, string right)
    {
        var a = ParseVersion(left);
        var b = ParseVersion(right);
        var len = Math.Max(a.Length, b.Length);
        for (var i = 0; i < len; i++)
        {
            var av = i < a.Length ? a[i] : 0;
            var bv = i < b.Length ? b[i] : 0;
            if (av > bv)
            {
                return 1;
            }

            if (av < bv)
            {
                return -1;
            }
        }

        return 0;
    }

    /// <summary>
    /// Empty segments are dropped, so "1..2" gives [1, 2]. Non-numeric segments become 0, so
    /// "2-beta" counts as 0. Null or empty input gives an empty array, which compares equal to "0".
    /// </summary>
    private static int[] ParseVersion(string value)
    {
        return (value ?? string.Empty)
            .Split('.', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => int.TryParse(part, out var parsed) ? parsed : 0)
            .ToArray();
    }

    /// <summary>
    /// Interactive sign-in. Buttons stay disabled for the whole flow, settings are saved before
    /// OAuth starts, and any failure shows as a transient status line, with `finally` re-enabling
    /// the buttons.
    /// </summary>
    private async Task RunTwitchSignInAndChatAsync()
    {
        SetTwitchButtonsEnabled(false);
        try
        {
            PullSettingsFromUi();
            _settingsStore.Save(_settings);
            SetTwitchTransientStatus("Chat: Starting desktop OAuth...");

            var (access, refresh, expiresAt, login, displayName, clientId, grantedScopes) =
                await _twitchOAuthService.StartDesktopOAuthAsync(_settings.AppHost).ConfigureAwait(true);
            // `expiresAt` is read as Unix milliseconds and converted to local ticks, which become
            // the session's access expiry. The first-full-auth stamp is the current local time.
            var nowTicks = DateTimeOffset.FromUnixTimeMilliseconds(expiresAt).LocalDateTime.Ticks;

            var session = new DesktopTwitchSession
            {
                AccessToken = access,
                RefreshToken = refresh,
                ClientId = clientId,
                AccessValidUntilLocalTicks = nowTicks,
                FirstFullAuthLocalTicks = DateTime.Now.Ticks
            };

            PersistTwitchSession(session, fullOAuth: true);
            _settings.TwitchLogin = login;
            _settings.TwitchDisplayName = displayName;
            // Cached scopes are overwritten only when OAuth reports some, so an empty result keeps
            // the previous list.
            if (grantedScopes.Length > 0)
            {
                _settings.TwitchGrantedScopes = string.Join(' ', grantedScopes);
            }

            _settingsStore.Save(_settings);
            // Clearing these flags re-enables the background refresh pass, which returns early
            // while `_twitchRefreshUnrecoverable` is set.
            _twitchScopeWarningActive = false;
            _serverTwitchTokenProblem = false;
            _twitchRefreshUnrecoverable = false;
            ApplyTwitchAuthUiPhase("connected", null);

            await EnsureValidTwitchAccessTokenAsync().ConfigureAwait(true);

            // Emotes load with the session's client id and access token, which must be set by this
            // point. They are handed to the chat window before IRC starts.
            await _emoteService.RefreshAsync(_settings.TwitchLogin, _twitchSession!.ClientId, _twitchSession.AccessToken, CancellationToken.None).ConfigureAwait(true);
            _chatWindow.SetEmotes(_emoteService.Current);
            _diag.LogChat(DiagnosticSeverity.Info, $"EMOTES loaded={_emoteService.Current.Count} login={_settings.TwitchLogin}");

            await EnsureIrcStartedAsync(false).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            SetTwitchTransientStatus($"Chat OAuth failed: {ex.Message}");
        }
        finally
        {
            SetTwitchButtonsEnabled(true);
        }
    }
}
