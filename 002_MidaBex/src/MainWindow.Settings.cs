/*
 * Keeps the main window's settings object, its checkboxes and the floating frame windows in step,
 * and drives runtime connect and disconnect, the chaos toggle, Twitch sign-out and the local
 * Stream Deck bridge. Checkbox handlers copy every box into _settings, save through
 * _settingsStore, then push modes, styles or visibility onto the frames. Bounds handlers write
 * window geometry straight into _settings and save. ConnectRuntimeAsync saves the key, reapplies
 * the frames, stops any live session, then configures and starts _runtimeClient. Secondary windows
 * are held in fields that their Closed handler clears only while the field still refers to that
 * same dialog.
 */
using System.Windows;
using Microsoft.Web.WebView2.Core;
using MidaBex.Models;
using MidaBex.Services;
using MidaBex.Services.Media;
using MidaBex.Services.StreamDeckBridge;
using MidaBex.Windows;

namespace MidaBex;

public partial class MainWindow
{
    /// <summary>
    /// Only left and top are checked, and only for being finite; the position is not tested against
    /// any screen. Size must be at least 180x140 and at most 1.5 times the primary screen in each
    /// direction.
    /// </summary>
    private static bool HasValidBounds(double left, double top, double width, double height, double primaryWidth, double primaryHeight)
    {
        if (!double.IsFinite(left) || !double.IsFinite(top) || !double.IsFinite(width) || !double.IsFinite(height))
        {
            return false;
        }

        if (width < 180 || height < 140)
        {
            return false;
        }

        // With a 1920x1080 primary screen the limit is 2880x1620, so width 3000 fails while
        // 2800x1600 passes.
        if (width > primaryWidth * 1.5 || height > primaryHeight * 1.5)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Every move or resize event writes all four values and calls Save. ApplyScreenEffectBounds
    /// runs afterwards so the screen-effect window follows the overlay's new geometry.
    /// </summary>
    private void OverlayWindowOnBoundsChanged(Rect bounds)
    {
        _settings.OverlayLeft = bounds.Left;
        _settings.OverlayTop = bounds.Top;
        _settings.OverlayWidth = bounds.Width;
        _settings.OverlayHeight = bounds.Height;
        _settingsStore.Save(_settings);
        ApplyScreenEffectBounds();
    }

    /// <summary>
    /// Follows the overlay handler's pattern without the screen-effect step, as do the event alert,
    /// viewer count and live viewers handlers below.
    /// </summary>
    private void ChatWindowOnBoundsChanged(Rect bounds)
    {
        _settings.ChatLeft = bounds.Left;
        _settings.ChatTop = bounds.Top;
        _settings.ChatWidth = bounds.Width;
        _settings.ChatHeight = bounds.Height;
        _settingsStore.Save(_settings);
    }

    private void EventAlertWindowOnBoundsChanged(Rect bounds)
    {
        _settings.EventAlertLeft = bounds.Left;
        _settings.EventAlertTop = bounds.Top;
        _settings.EventAlertWidth = bounds.Width;
        _settings.EventAlertHeight = bounds.Height;
        _settingsStore.Save(_settings);
    }

    private void ViewerCountWindowOnBoundsChanged(Rect bounds)
    {
        _settings.ViewerCountLeft = bounds.Left;
        _settings.ViewerCountTop = bounds.Top;
        _settings.ViewerCountWidth = bounds.Width;
        _settings.ViewerCountHeight = bounds.Height;
        _settingsStore.Save(_settings);
    }

    private void LiveViewersWindowOnBoundsChanged(Rect bounds)
    {
        _settings.LiveViewersLeft = bounds.Left;
        _settings.LiveViewersTop = bounds.Top;
        _settings.LiveViewersWidth = bounds.Width;
        _settings.LiveViewersHeight = bounds.Height;
        _settingsStore.Save(_settings);
    }

    /// <summary>
    /// Pushes stored settings into the checkboxes. The pass-through boxes use "is not false", so
    /// anything but an explicit false shows checked; if those properties are nullable, an unset
    /// value counts as enabled.
    /// </summary>
    private void BindSettingsToUi()
    {
        EnsureDefaultConnectionSettings();
        ChatEditCheck.IsChecked = _settings.ChatEditMode;
        OverlayEditCheck.IsChecked = _settings.OverlayEditMode;
        ChatTransparentCheck.IsChecked = _settings.ChatTransparent;
        OverlayTransparentCheck.IsChecked = _settings.OverlayTransparent;
        EventAlertEditCheck.IsChecked = _settings.EventAlertEditMode;
        EventAlertTransparentCheck.IsChecked = _settings.EventAlertTransparent;
        ViewerCountEditCheck.IsChecked = _settings.ViewerCountEditMode;
        ViewerCountTransparentCheck.IsChecked = _settings.ViewerCountTransparent;
        LiveViewersEditCheck.IsChecked = _settings.LiveViewersEditMode;
        LiveViewersTransparentCheck.IsChecked = _settings.LiveViewersTransparent;
        PassThroughChatCheck.IsChecked = _settings.PassThroughChatEnabled is not false;
        PassThroughViewerCountCheck.IsChecked = _settings.PassThroughViewerCountEnabled is not false;
        PassThroughLiveViewersCheck.IsChecked = _settings.PassThroughLiveViewersEnabled is not false;
        // The media boxes are written under _suppressMediaUiEvents, so
        // MediaPlaybackSetting_Changed does not treat this load as a user edit and save it back.
        RefreshMediaPlaybackChecksFromSettings();

        VersionMenuItem.Header = $"Version {AppInfo.Version}";
        VersionMenuItem.ToolTip = _updateStatus;
        _eventAlertWindow.SetClipAndLogging(_diag);
        RefreshTwitchStatusLine();
        RefreshStreamConnectionStatus();
    }

    /// <summary>
    /// Returns before the window is loaded and while RefreshMediaPlaybackChecksFromSettings is
    /// writing the boxes. Otherwise each programmatic IsChecked change would trigger a pull and a
    /// save.
    /// </summary>
    private void MediaPlaybackSetting_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _suppressMediaUiEvents)
        {
            return;
        }

        PullSettingsFromUi();
        // The media policy is refreshed from the pulled values before saving, so playback rules
        // change at once rather than on the next load.
        DesktopMediaPolicy.UpdateFromSettings(_settings);
        _settingsStore.Save(_settings);
    }

    /// <summary>
    /// Copies every checkbox, not just the one that changed, into _settings. "== true" maps an
    /// unchecked or indeterminate (null) box to false, so after a pull each pass-through flag holds
    /// a concrete true or false. SanitizeMediaSettings then gets the last word on the four media
    /// flags.
    /// </summary>
    private void PullSettingsFromUi()
    {
        EnsureDefaultConnectionSettings();
        _settings.ChatEditMode = ChatEditCheck.IsChecked == true;
        _settings.OverlayEditMode = OverlayEditCheck.IsChecked == true;
        _settings.ChatTransparent = ChatTransparentCheck.IsChecked == true;
        _settings.OverlayTransparent = OverlayTransparentCheck.IsChecked == true;
        _settings.EventAlertEditMode = EventAlertEditCheck.IsChecked == true;
        _settings.EventAlertTransparent = EventAlertTransparentCheck.IsChecked == true;
        _settings.ViewerCountEditMode = ViewerCountEditCheck.IsChecked == true;
        _settings.ViewerCountTransparent = ViewerCountTransparentCheck.IsChecked == true;
        _settings.LiveViewersEditMode = LiveViewersEditCheck.IsChecked == true;
        _settings.LiveViewersTransparent = LiveViewersTransparentCheck.IsChecked == true;
        _settings.PassThroughChatEnabled = PassThroughChatCheck.IsChecked == true;
        _settings.PassThroughViewerCountEnabled = PassThroughViewerCountCheck.IsChecked == true;
        _settings.PassThroughLiveViewersEnabled = PassThroughLiveViewersCheck.IsChecked == true;
        _settings.OverlayVisualsEnabled = OverlayVisualsCheck.IsChecked == true;
        _settings.OverlayAudioEnabled = OverlayAudioCheck.IsChecked == true;
        _settings.AlertVisualsEnabled = AlertVisualsCheck.IsChecked == true;
        _settings.AlertAudioEnabled = AlertAudioCheck.IsChecked == true;
        DesktopSettings.SanitizeMediaSettings(_settings);
    }

    /// <summary>
    /// Each window is shown or hidden in its own try block, so an exception from one module does
    /// not stop the other two from being updated.
    /// </summary>
    private void ApplyPassThroughModules()
    {
        try
        {
            if (_settings.PassThroughChatEnabled is not false)
            {
                _chatWindow.Show();
            }
            else
            {
                _chatWindow.Hide();
            }
        }
        catch
        {
            // Ignore module visibility failures.
        }

        try
        {
            if (_settings.PassThroughViewerCountEnabled is not false)
            {
                _viewerCountWindow.Show();
            }
            else
            {
                _viewerCountWindow.Hide();
            }
        }
        catch
        {
            // Ignore module visibility failures.
        }

        try
        {
            if (_settings.PassThroughLiveViewersEnabled is not false)
            {
                _liveViewersWindow.Show();
            }
            else
            {
                _liveViewersWindow.Hide();
            }
        }
        catch
        {
            // Ignore module visibility failures.
        }
    }

    /// <summary>
    /// Order matters: settings are pulled and saved before ApplyPassThroughModules reads them.
    /// EnsureTopMost then reapplies screen-effect bounds and topmost state to every frame once
    /// visibility has changed.
    /// </summary>
    private void PassThroughModuleCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        PullSettingsFromUi();
        _settingsStore.Save(_settings);
        ApplyPassThroughModules();
        EnsureTopMost();
    }

    /// <summary>
    /// Falls back for empty input, adds a missing "#", expands three-digit shorthand and accepts
    /// only "#RRGGBB". For example " abc" becomes "#abc", then "#aabbcc", and returns "#AABBCC".
    /// "#12345" or an eight-digit "#AARRGGBB" fails the length test, and "#GGHHII" fails parsing;
    /// both return the fallback unchanged.
    /// </summary>
    private static string NormalizeHexColor(string raw, string fallback)
    {
        var trimmed = string.IsNullOrWhiteSpace(raw) ? fallback : raw.Trim();
        if (!trimmed.StartsWith("#", StringComparison.Ordinal))
        {
            trimmed = "#" + trimmed;
        }

        if (trimmed.Length == 4)
        {
            trimmed = "#" + trimmed[1] + trimmed[1] + trimmed[2] + trimmed[2] + trimmed[3] + trimmed[3];
        }

        if (trimmed.Length != 7)
        {
            return fallback;
        }

        try
        {
            // The converted colour is thrown away; the call only checks that WPF can parse the
            // string, and a parse failure lands in the catch.
            _ = System.Windows.Media.ColorConverter.ConvertFromString(trimmed);
            return trimmed.ToUpperInvariant();
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Sizes and colours are sanitised in place on _settings before ApplyFromSettings and SetMode
    /// read them. The corrected values therefore also reach disk on the next Save.
    /// </summary>
    private void ApplyModesToFrames()
    {
        _chatWindow.SetMode(_settings.ChatEditMode, _settings.ChatTransparent);
        _overlayWindow.SetMode(_settings.OverlayEditMode, _settings.OverlayTransparent);
        _eventAlertWindow.SetMode(_settings.EventAlertEditMode, _settings.EventAlertTransparent);
        // For example, a stored viewer count size of 120 becomes 96, and a live viewers size of 4
        // becomes 8.
        _settings.ViewerCountFontSize = Math.Clamp(_settings.ViewerCountFontSize, 8, 96);
        _settings.LiveViewersFontSize = Math.Clamp(_settings.LiveViewersFontSize, 8, 72);
        _settings.ViewerCountFontColor = NormalizeHexColor(_settings.ViewerCountFontColor, "#EAF2FF");
        _settings.ViewerCountBackgroundColor = NormalizeHexColor(_settings.ViewerCountBackgroundColor, "#0A1324");
        _settings.LiveViewersFontColor = NormalizeHexColor(_settings.LiveViewersFontColor, "#E7EFFF");
        _settings.LiveViewersBackgroundColor = NormalizeHexColor(_settings.LiveViewersBackgroundColor, "#0A1324");
        _viewerCountWindow.ApplyFromSettings(_settings);
        _liveViewersWindow.ApplyFromSettings(_settings);
        _viewerCountWindow.SetMode(_settings.ViewerCountEditMode, _settings.ViewerCountTransparent, _settings);
        _liveViewersWindow.SetMode(_settings.LiveViewersEditMode, _settings.LiveViewersTransparent, _settings);
    }

    /// <summary>Applies chat font + color to the chat overlay (runtime only; saved via Settings → Chat Style).</summary>
    private void ApplyChatStyle()
    {
        // Corrects the stored values in place before SetChatStyle: the colour falls back to
        // "#E7EFFF", the size is clamped to 12–72 (10 becomes 12), and a blank font family becomes
        // "Segoe UI".
        _settings.ChatFontColor = NormalizeHexColor(_settings.ChatFontColor, "#E7EFFF");
        _settings.ChatFontSize = Math.Clamp(_settings.ChatFontSize, 12, 72);
        if (string.IsNullOrWhiteSpace(_settings.ChatFontFamily))
        {
            _settings.ChatFontFamily = "Segoe UI";
        }

        _chatWindow.SetChatStyle(_settings.ChatFontFamily, _settings.ChatFontColor, _settings.ChatFontSize);
    }

    /// <summary>
    /// Screen-effect bounds are refreshed first. The topmost state is then reasserted on each
    /// frame, with the event alert window last.
    /// </summary>
    private void EnsureTopMost()
    {
        ApplyScreenEffectBounds();
        _screenEffectWindow.EnsureTopmost();
        _overlayWindow.EnsureTopmost();
        _chatWindow.EnsureTopmost();
        _viewerCountWindow.EnsureTopmost();
        _liveViewersWindow.EnsureTopmost();
        _eventAlertWindow.EnsureTopmost();
    }

    /// <summary>
    /// Does its work synchronously and returns a completed Task so it fits the asynchronous save
    /// callback ConnectionWindow takes. A null key is stored as an empty string, and nothing is
    /// connected.
    /// </summary>
    private Task SaveConnectionSettingsAsync(string authKey)
    {
        EnsureDefaultConnectionSettings();
        _settings.AuthKey = (authKey ?? string.Empty).Trim();
        _settingsStore.Save(_settings);
        _diag.LogRuntime(DiagnosticSeverity.Info,
            "Settings saved (connection endpoints are fixed defaults unless overridden in config on disk).");
        NotifyRuntimeStateChangedForUi();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Saves the trimmed key and reapplies frame modes, chat style and module visibility before
    /// touching the runtime client.
    /// </summary>
    private async Task ConnectRuntimeAsync(string authKey)
    {
        EnsureDefaultConnectionSettings();
        _settings.AuthKey = (authKey ?? string.Empty).Trim();
        _settingsStore.Save(_settings);
        ApplyModesToFrames();
        ApplyChatStyle();
        ApplyPassThroughModules();
        _eventAlertWindow.SetClipAndLogging(_diag);

        // A ready session, or a manual disconnect still in effect, is stopped with
        // manualDisconnect false, so a reconnect replaces it before Configure and StartAsync run.
        if (_runtimeClient.IsRuntimeSessionReady || _runtimeClient.IsManualDisconnectActive)
        {
            await _runtimeClient.StopAsync(manualDisconnect: false).ConfigureAwait(true);
        }

        _runtimeClient.Configure(_settings.WsUrl, _settings.AuthKey, _settings.DesktopInstanceId);
        _diag.LogRuntime(DiagnosticSeverity.Info,
            $"RUNTIME user_connect appHost={_settings.AppHost} wsUrl={_settings.WsUrl}");
        // ConfigureAwait(true) keeps the continuation on the UI thread, which
        // NotifyRuntimeStateChangedForUi and the window fields need.
        await _runtimeClient.StartAsync().ConfigureAwait(true);
        NotifyRuntimeStateChangedForUi();
    }

    /// <summary>
    /// Marks the stop as manual, then clears local queues and media. The chaos gate is left as it
    /// was.
    /// </summary>
    private async Task DisconnectRuntimeAsync()
    {
        await _runtimeClient.StopAsync(manualDisconnect: true).ConfigureAwait(true);
        ClearLocalExecutionState();
        _diag.LogRuntime(DiagnosticSeverity.Info, "RUNTIME user_disconnect cleanup queues/media (chaos gate unchanged)");
        NotifyRuntimeStateChangedForUi();
    }

    /// <summary>
    /// Releases inputs, stops media and clears the overlay, alert, screen-effect and spinner
    /// queues; shared by the disconnect and the local emergency stop.
    /// </summary>
    private void ClearLocalExecutionState()
    {
        // Inputs are released before any media is stopped.
        _inputExecutor.EmergencyStopOperations();
        _overlayWindow.ClearQueueAndStopPlayback();

        // Each queue is cleared while holding its own paired lock object.
        lock (_chaosSpinnerQueueLock)
        {
            _chaosSpinnerQueue.Clear();
        }

        // The alert queue is emptied before ForceStopAllPlayback, so nothing queued is left to
        // start once the current item stops.
        lock (_eventAlertQueueLock)
        {
            _eventAlertQueue.Clear();
        }

        try
        {
            _eventAlertWindow.ForceStopAllPlayback();
        }
        catch
        {
            // Ignore playback stop failures.
        }

        lock (_screenEffectQueueLock)
        {
            _screenEffectQueue.Clear();
        }

        try
        {
            _screenEffectWindow.ForceStopAllPlayback();
        }
        catch
        {
            // Ignore playback stop failures.
        }
    }

        /// <summary>
        /// Acts as a toggle: a ready session is disconnected. Otherwise it connects with the saved
        /// key, or shows a message box and returns when no key is saved.
        /// </summary>
        private async void DisconnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (_runtimeClient.IsRuntimeSessionReady)
        {
            await DisconnectRuntimeAsync().ConfigureAwait(true);
            return;
        }

        EnsureDefaultConnectionSettings();
        if (string.IsNullOrWhiteSpace(_settings.AuthKey))
        {
            MessageBox.Show(
                this,
                "No Desktop Auth Key is saved. Open Settings → Connection… to paste a key, then Connect.",
                "ZensaZa Controls",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        await ConnectRuntimeAsync(_settings.AuthKey).ConfigureAwait(true);
    }

    /// <summary>
    /// Disabling chaos also runs the local emergency stop. Enabling only reopens the gate and logs,
    /// without reconnecting or replaying anything. Either way the status UI is refreshed.
    /// </summary>
    private void ChaosToggleButton_Click(object sender, RoutedEventArgs e)
    {
        if (_chaosGate.IsEnabled)
        {
            _chaosGate.Disable();
            PerformLocalEmergencyStop(
                "CHAOS_STOP Disable Chaos — inputs released; overlay/alert/screen-effect/spinner queues cleared; active media stopped");
        }
        else
        {
            _chaosGate.Enable();
            _diag.LogRuntime(
                DiagnosticSeverity.Info,
                "CHAOS_ENABLE local chaos execution/presentation resumed (no reconnect, no replay)");
        }

        RefreshChaosStatusUi();
    }

    /// <summary>
    /// Chat style is reapplied along with the frame modes, so its clamped and normalised values are
    /// enforced on every mode change.
    /// </summary>
    private void ModeCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        PullSettingsFromUi();
        _settingsStore.Save(_settings);
        ApplyModesToFrames();
        ApplyChatStyle();
    }

    /// <summary>
    /// Only one connection window exists at a time; if one is open it is activated instead of
    /// creating another.
    /// </summary>
    private void OpenConnectionMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_connectionWindow is not null)
        {
            _connectionWindow.Activate();
            return;
        }

        EnsureDefaultConnectionSettings();
        // Status is refreshed first, so the text handed to the dialog is current. If
        // RuntimeStatusText or its Text is null, "Disconnected" is used.
        RefreshStreamConnectionStatus();
        var status = RuntimeStatusText?.Text ?? "Disconnected";
        // The dialog receives the save, connect and disconnect methods as callbacks and calls back
        // into this window through them.
        var dialog = new ConnectionWindow(
            _settings.AuthKey ?? string.Empty,
            status,
            "Production",
            FormatServerDisplay(_settings.AppHost),
            SaveConnectionSettingsAsync,
            ConnectRuntimeAsync,
            DisconnectRuntimeAsync,
            FormatRuntimeConnectionDetails(_runtimeClient.LastSnapshot)) { Owner = this };
        _connectionWindow = dialog;
        // The field is cleared only when it still points to this dialog, so a newer instance
        // stored there is not lost.
        dialog.Closed += (_, _) =>
        {
            if (ReferenceEquals(_connectionWindow, dialog))
            {
                _connectionWindow = null;
            }
        };
        dialog.ShowDialog();
    }

        /// <summary>
        /// Reconnects even when already connected, because ConnectRuntimeAsync stops the existing
        /// session first. A null saved key is passed as an empty string.
        /// </summary>
        private async void RuntimeReconnect_Click(object sender, RoutedEventArgs e)
    {
        EnsureDefaultConnectionSettings();
        await ConnectRuntimeAsync(_settings.AuthKey ?? string.Empty).ConfigureAwait(true);
    }

    private void RuntimeDetails_Click(object sender, RoutedEventArgs e)
    {
        OpenConnectionMenuItem_Click(sender, e);
    }

    /// <summary>
    /// Same single-instance pattern as the connection window. NotifyRuntimeStateChangedForUi runs
    /// after _twitchWindow is assigned and before the modal ShowDialog blocks.
    /// </summary>
    private void OpenTwitchMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_twitchWindow is not null)
        {
            _twitchWindow.Activate();
            return;
        }

        var dialog = new TwitchWindow(RunTwitchSignInAndChatAsync, ReconnectTwitchChatAsync, SignOutTwitchAsync) { Owner = this };
        _twitchWindow = dialog;
        dialog.Closed += (_, _) =>
        {
            if (ReferenceEquals(_twitchWindow, dialog))
            {
                _twitchWindow = null;
            }
        };
        NotifyRuntimeStateChangedForUi();
        dialog.ShowDialog();
    }

    /// <summary>
    /// Twitch buttons stay disabled for the whole sign-out and are re-enabled in the finally block
    /// even if a later step throws.
    /// </summary>
    private async Task SignOutTwitchAsync()
    {
        SetTwitchButtonsEnabled(false);
        try
        {
            try
            {
                // Errors from disposing the IRC client are swallowed, so the local sign-out state
                // below is still reset.
                await _twitchIrcClient.DisposeAsync().ConfigureAwait(true);
            }
            catch
            {
                // Ignore dispose races.
            }

            // Connection flags, session data, saved identity, stored tokens and the three problem
            // flags are all reset before one Save writes the signed-out state.
            _ircChatConnected = false;
            _lastIrcStatus = "Disconnected";
            ClearTwitchSessionData();
            _settings.TwitchLogin = string.Empty;
            _settings.TwitchDisplayName = string.Empty;
            _settings.TwitchGrantedScopes = string.Empty;
            TwitchCredentialStore.StripTokensFromSettings(_settings);
            _twitchScopeWarningActive = false;
            _serverTwitchTokenProblem = false;
            _twitchRefreshUnrecoverable = false;
            _settingsStore.Save(_settings);
            _chatWindow.SetStatus("Twitch: signed out");
            NotifyRuntimeStateChangedForUi();
        }
        finally
        {
            SetTwitchButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Builds the bridge in order: auth store, desktop host with callbacks into this window,
    /// router, then the loopback HTTP server. Any exception is logged as a warning instead of
    /// propagating.
    /// </summary>
    private async Task StartStreamDeckBridgeAsync()
    {
        try
        {
            _streamDeckAuth = new StreamDeckBridgeAuthStore(_settingsStore.AppDataDir);

            var host = new StreamDeckDesktopHost(
                Dispatcher,
                _chaosGate,
                _runtimeClient,
                _settings,
                _settingsStore,
                disableChaosEmergencyStop: () => PerformLocalEmergencyStop(
                    "CHAOS_STOP Stream Deck Disable Chaos — inputs released; overlay/alert/screen-effect/spinner queues cleared; active media stopped"),
                refreshChaosUi: RefreshChaosStatusUi,
                connectRuntime: () => ConnectRuntimeAsync(_settings.AuthKey),
                disconnectRuntime: DisconnectRuntimeAsync,
                applyPassThrough: () =>
                {
                    // Runs after the bridge changes pass-through or media settings: it updates
                    // module visibility and the media policy, then reasserts topmost.
                    ApplyPassThroughModules();
                    DesktopMediaPolicy.UpdateFromSettings(_settings);
                    EnsureTopMost();
                },
                refreshPassThroughUi: () =>
                {
                    // Copies bridge-made changes back into the checkboxes; only the media refresh
                    // is done under the suppress flag.
                    RefreshPassThroughChecksFromSettings();
                    RefreshMediaPlaybackChecksFromSettings();
                },
                twitchConfigured: HasUsableTwitchCredentials,
                reconnectTwitch: ReconnectTwitchChatFromBridgeAsync,
                ircConnected: () => _ircChatConnected,
                ircStatus: () => _lastIrcStatus,
                volumeUiRefresh: () => _volumeWindow?.ReloadFromSettings());

            _streamDeckRouter = new StreamDeckBridgeRouter(
                _streamDeckAuth,
                host,
                () => AppInfo.Version,
                msg => _diag.LogRuntime(DiagnosticSeverity.Info, msg));

            _streamDeckRouter.PairingCodeIssued += (code, expires) =>
            {
                // Router events are posted to the dispatcher, so the pairing window opens on the
                // UI thread whatever thread raises them.
                _ = Dispatcher.BeginInvoke(new Action(() => OpenStreamDeckPairingWindow(code, expires)));
            };

            _streamDeckRouter.PairingCompleted += () =>
            {
                // Activate returns a bool, so the null-conditional call yields bool? and is
                // wrapped in Func<bool?>.
                _ = Dispatcher.BeginInvoke(new Func<bool?>(() => _streamDeckPairingWindow?.Activate()));
            };

            _streamDeckServer = new StreamDeckLoopbackHttpServer(
                _streamDeckRouter,
                _settingsStore.AppDataDir,
                msg => _diag.LogRuntime(DiagnosticSeverity.Info, msg));

            // Starts on the contract's default port. The log line reports the server's Port
            // property.
            await _streamDeckServer.StartAsync(StreamDeckBridgeContract.DefaultPort).ConfigureAwait(true);
            _diag.LogRuntime(DiagnosticSeverity.Info,
                $"STREAMDECK_BRIDGE listening 127.0.0.1:{_streamDeckServer.Port} channel={StreamDeckBridgeContract.ChannelName}");
        }
        catch (Exception ex)
        {
            _diag.LogRuntime(DiagnosticSeverity.Warn, "STREAMDECK_BRIDGE_START_FAILED " + ex.Message);
        }
    }

    /// <summary>
    /// Disposes the server if one exists, then clears all three bridge fields. When no server was
    /// created, only the fields are cleared.
    /// </summary>
    private async Task StopStreamDeckBridgeAsync()
    {
        if (_streamDeckServer is not null)
        {
            await _streamDeckServer.DisposeAsync().ConfigureAwait(true);
            _streamDeckServer = null;
        }

        _streamDeckRouter = null;
        _streamDeckAuth = null;
    }

    /// <summary>
    /// Sets the boxes without suppression, so once the window is loaded,
    /// PassThroughModuleCheck_Changed runs for each box whose state actually changes.
    /// </summary>
    private void RefreshPassThroughChecksFromSettings()
    {
        PassThroughChatCheck.IsChecked = _settings.PassThroughChatEnabled is not false;
        PassThroughViewerCountCheck.IsChecked = _settings.PassThroughViewerCountEnabled is not false;
        PassThroughLiveViewersCheck.IsChecked = _settings.PassThroughLiveViewersEnabled is not false;
    }

    private void RefreshMediaPlaybackChecksFromSettings()
    {
        // The flag is reset in finally, so an exception from a setter cannot leave media events
        // permanently ignored.
        _suppressMediaUiEvents = true;
        try
        {
            OverlayVisualsCheck.IsChecked = _settings.OverlayVisualsEnabled;
            OverlayAudioCheck.IsChecked = _settings.OverlayAudioEnabled;
            AlertVisualsCheck.IsChecked = _settings.AlertVisualsEnabled;
            AlertAudioCheck.IsChecked = _settings.AlertAudioEnabled;
        }
        finally
        {
            _suppressMediaUiEvents = false;
        }
    }

    private async Task ReconnectTwitchChatFromBridgeAsync()
    {
        await ReconnectTwitchChatAsync().ConfigureAwait(true);
    }

    private void OpenStreamDeckPairingMenuItem_Click(object sender, RoutedEventArgs e)
    {
        OpenStreamDeckPairingWindow();
    }

    /// <summary>
    /// Needs both the auth store and the router; without them it only shows a message. The pairing
    /// window is modeless, so a code issued later by the router can reach the already-open window.
    /// </summary>
    private void OpenStreamDeckPairingWindow(string? pairingCode = null, DateTimeOffset? expiresUtc = null)
    {
        if (_streamDeckAuth is null || _streamDeckRouter is null)
        {
            MessageBox.Show(this, "The local Stream Deck bridge is not running.", "ZensaZa Controls",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (_streamDeckPairingWindow is null)
        {
            var dialog = new StreamDeckPairingWindow(_streamDeckAuth, _streamDeckRouter,
                msg => _diag.LogRuntime(DiagnosticSeverity.Info, msg)) { Owner = this };
            _streamDeckPairingWindow = dialog;
            dialog.Closed += (_, _) =>
            {
                if (ReferenceEquals(_streamDeckPairingWindow, dialog))
                {
                    _streamDeckPairingWindow = null;
                }
            };
            dialog.Show();
        }

        // From the router event, the code and expiry are shown as an active challenge; the menu
        // path passes neither and just brings the window forward.
        if (!string.IsNullOrEmpty(pairingCode) && expiresUtc is not null)
        {
            _streamDeckPairingWindow.ShowActiveChallenge(pairingCode, expiresUtc.Value);
        }

        _streamDeckPairingWindow.BringToForeground();
    }

    /// <summary>
    /// The volume window is single-instance and modal. While it is open, the bridge's
    /// volumeUiRefresh callback reloads it from settings.
    /// </summary>
    private void OpenVolumeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_volumeWindow is not null)
        {
            _volumeWindow.Activate();
            return;
        }

        var dialog = new VolumeWindow(_settings, _settingsStore) { Owner = this };
        _volumeWindow = dialog;
        dialog.Closed += (_, _) =>
        {
            if (ReferenceEquals(_volumeWindow, dialog))
            {
                _volumeWindow = null;
            }
        };
        dialog.ShowDialog();
    }

    /// <summary>Opens the Chat Style window (Settings).</summary>
    private void OpenChatStyleMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ChatStyleWindow(_settings.ChatFontFamily, _settings.ChatFontColor, _settings.ChatFontSize) { Owner = this };
        // Settings change only when the dialog returns true; closing or cancelling leaves them
        // untouched.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The dialog's values are normalised before saving; a size of 80, for instance, is stored
        // as 72. ApplyChatStyle's second normalisation then leaves them unchanged.
        _settings.ChatFontFamily = string.IsNullOrWhiteSpace(dialog.SelectedFontFamily)
            ? "Segoe UI"
            : dialog.SelectedFontFamily;
        _settings.ChatFontColor = NormalizeHexColor(dialog.SelectedFontColor, "#E7EFFF");
        _settings.ChatFontSize = Math.Clamp(dialog.SelectedFontSize, 12, 72);
        _settingsStore.Save(_settings);
        ApplyChatStyle();
    }
}
