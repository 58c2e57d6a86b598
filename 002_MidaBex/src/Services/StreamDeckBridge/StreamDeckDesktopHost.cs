/*
 * Carries out Stream Deck bridge requests against the desktop's state, running each one on the WPF
 * dispatcher thread so settings, the chaos gate and UI callbacks are all touched from that one
 * thread. The host holds no connection or UI logic of its own: its owner passes delegates for
 * runtime connect and disconnect, Twitch reconnect, IRC status and UI refreshes, and this class
 * calls them in order. Setting changes follow one sequence: change the shared DesktopSettings,
 * save it through SettingsStore, then apply or refresh. Pass-through changes are applied later by
 * a background-priority dispatcher item, while volume changes are applied and refreshed before the
 * call returns.
 */
using System.Windows.Threading;
using MidaBex.Models;
using MidaBex.Services.Media;

namespace MidaBex.Services.StreamDeckBridge;

public sealed class StreamDeckDesktopHost : IStreamDeckDesktopHost
{
    private readonly Dispatcher _dispatcher;
    private readonly ChaosExecutionGate _chaosGate;
    private readonly RuntimeClient _runtime;
    private readonly DesktopSettings _settings;
    private readonly SettingsStore _settingsStore;
    private readonly Action _disableChaosEmergencyStop;
    private readonly Action _refreshChaosUi;
    private readonly Func<Task> _connectRuntime;
    private readonly Func<Task> _disconnectRuntime;
    private readonly Action _applyPassThrough;
    private readonly Action _refreshPassThroughUi;
    private readonly Func<bool> _twitchConfigured;
    private readonly Func<Task> _reconnectTwitch;
    private readonly Func<bool> _ircConnected;
    private readonly Func<string> _ircStatus;
    private readonly Action? _volumeUiRefresh;
    /// <summary>
    /// Reentrancy flag for Twitch reconnects: 0 means idle and 1 means busy. It is changed only
    /// through Interlocked, so concurrent callers on any thread see a single winner.
    /// </summary>
    private int _twitchBusy;

    public StreamDeckDesktopHost(
        Dispatcher dispatcher,
        ChaosExecutionGate chaosGate,
        RuntimeClient runtime,
        DesktopSettings settings,
        SettingsStore settingsStore,
        Action disableChaosEmergencyStop,
        Action refreshChaosUi,
        Func<Task> connectRuntime,
        Func<Task> disconnectRuntime,
        Action applyPassThrough,
        Action refreshPassThroughUi,
        Func<bool> twitchConfigured,
        Func<Task> reconnectTwitch,
        Func<bool> ircConnected,
        Func<string> ircStatus,
        Action? volumeUiRefresh)
    {
        _dispatcher = dispatcher;
        _chaosGate = chaosGate;
        _runtime = runtime;
        _settings = settings;
        _settingsStore = settingsStore;
        _disableChaosEmergencyStop = disableChaosEmergencyStop;
        _refreshChaosUi = refreshChaosUi;
        _connectRuntime = connectRuntime;
        _disconnectRuntime = disconnectRuntime;
        _applyPassThrough = applyPassThrough;
        _refreshPassThroughUi = refreshPassThroughUi;
        _twitchConfigured = twitchConfigured;
        _reconnectTwitch = reconnectTwitch;
        _ircConnected = ircConnected;
        _ircStatus = ircStatus;
        _volumeUiRefresh = volumeUiRefresh;
    }

    public StreamDeckStatusDto ReadStatus()
    {
        // Runs on the dispatcher thread so the chaos snapshot, the pass-through flags and the
        // volume values are read together, with no UI-thread writes in between.
        return Invoke(() =>
        {
            var chaos = _chaosGate.Snapshot();
            // Seven pass-through ids, keyed with ordinal comparison, each read from settings
            // through StreamDeckPassThroughIds.
            var passthrough = new Dictionary<string, bool>(StringComparer.Ordinal)
            {
                ["chat"] = StreamDeckPassThroughIds.Read(_settings, "chat"),
                ["viewer_count"] = StreamDeckPassThroughIds.Read(_settings, "viewer_count"),
                ["live_viewers"] = StreamDeckPassThroughIds.Read(_settings, "live_viewers"),
                ["overlay_visuals"] = StreamDeckPassThroughIds.Read(_settings, "overlay_visuals"),
                ["overlay_audio"] = StreamDeckPassThroughIds.Read(_settings, "overlay_audio"),
                ["alert_visuals"] = StreamDeckPassThroughIds.Read(_settings, "alert_visuals"),
                ["alert_audio"] = StreamDeckPassThroughIds.Read(_settings, "alert_audio")
            };

            return new StreamDeckStatusDto
            {
                DesktopVersion = AppInfo.Version,
                DeploymentChannel = StreamDeckBridgeContract.ChannelName,
                Websocket = new StreamDeckWebsocketStatusDto
                {
                    Connected = _runtime.IsRuntimeSessionReady,
                    IntentionalDisconnect = _runtime.IsManualDisconnectActive
                },
                TwitchChat = new StreamDeckTwitchChatStatusDto
                {
                    Connected = _ircConnected(),
                    Status = _ircStatus()
                },
                Chaos = new StreamDeckChaosStatusDto
                {
                    Enabled = chaos.IsEnabled,
                    RejectedSinceDisable = chaos.RejectedSinceDisable
                },
                Passthrough = passthrough,
                Volume = ReadVolume(),
                Capabilities = new StreamDeckBridgeCapabilitiesDto
                {
                    DesktopPairingTokenV1 = true
                }
            };
        });
    }

    public void SetChaosEnabled(bool enabled)
    {
        Invoke(() =>
        {
            // Enabling calls Enable every time. Disabling touches the gate and fires the emergency
            // stop only when the gate is currently enabled, so a repeated disable does not fire
            // the stop again. The chaos UI refresh runs in every case.
            if (enabled)
            {
                _chaosGate.Enable();
            }
            else if (_chaosGate.IsEnabled)
            {
                _chaosGate.Disable();
                _disableChaosEmergencyStop();
            }

            _refreshChaosUi();
        });
    }

    public Task SetWebsocketConnectedAsync(bool connected)
    {
        // The lambda runs on the dispatcher thread, and ConfigureAwait(true) keeps the
        // continuation after connect or disconnect there too. The returned task completes when the
        // delegate's task does.
        return InvokeAsync(async () =>
        {
            if (connected)
            {
                await _connectRuntime().ConfigureAwait(true);
            }
            else
            {
                await _disconnectRuntime().ConfigureAwait(true);
            }
        });
    }

    public void SetPassThrough(string id, bool enabled)
    {
        Invoke(() =>
        {
            // Order matters: write the flag into settings, save, then queue the apply. The apply
            // and the UI refresh run later at background priority, so this returns before they run
            // and their failures never reach the caller.
            ApplyPassThroughFlag(id, enabled);
            _settingsStore.Save(_settings);
            QueuePassThroughApply();
        });
    }

    public bool TogglePassThrough(string id)
    {
        return Invoke(() =>
        {
            // Reads the current flag and writes its inverse; the new state is returned, so a flag
            // that was false becomes true and true is returned.
            var next = !IsPassThroughEnabled(id);
            ApplyPassThroughFlag(id, next);
            _settingsStore.Save(_settings);
            QueuePassThroughApply();
            return next;
        });
    }

    public async Task<StreamDeckTwitchReconnectResult> ReconnectTwitchChatAsync()
    {
        // Only one reconnect runs at a time. The first caller swaps 0 to 1, and any caller
        // arriving while it is busy gets AlreadyReconnecting at once instead of waiting.
        if (Interlocked.CompareExchange(ref _twitchBusy, 1, 0) != 0)
        {
            return StreamDeckTwitchReconnectResult.AlreadyReconnecting;
        }

        // Captured before the reconnect so the catch blocks can tell missing credentials from
        // rejected ones.
        var hadCredentials = false;
        try
        {
            hadCredentials = Invoke(_twitchConfigured);
            await InvokeAsync(_reconnectTwitch).ConfigureAwait(false);
            // A reconnect that finishes without throwing still reports NotConfigured when no
            // credentials were present.
            return hadCredentials
                ? StreamDeckTwitchReconnectResult.Success
                : StreamDeckTwitchReconnectResult.NotConfigured;
        }
        catch (InvalidOperationException)
        {
            // InvalidOperationException maps to Unauthorized when credentials existed and to
            // NotConfigured otherwise. If _twitchConfigured itself throws it, hadCredentials is
            // still false, so the result is NotConfigured. Any other exception becomes
            // ConnectionFailure.
            return hadCredentials
                ? StreamDeckTwitchReconnectResult.Unauthorized
                : StreamDeckTwitchReconnectResult.NotConfigured;
        }
        catch
        {
            return StreamDeckTwitchReconnectResult.ConnectionFailure;
        }
        finally
        {
            // Cleared on every exit path, failures included, so a failed attempt does not block
            // later ones.
            Interlocked.Exchange(ref _twitchBusy, 0);
        }
    }

    public StreamDeckVolumeStatusDto SetVolume(string category, int? percent, int? delta, bool? toggleMute = null, bool? muted = null)
    {
        return Invoke(() =>
        {
            // An unknown category throws ArgumentOutOfRangeException here, before any setting
            // changes, and Dispatcher.Invoke carries it back to the caller.
            var before = GetVolume(category);
            var beforeMuted = GetMuted(category);
            if (percent.HasValue || delta.HasValue)
            {
                // An absolute percent wins over delta, and both are clamped to 0–100. For example,
                // a level of 95 with delta 10 gives 100, and a level of 30 with delta -50 gives 0.
                var next = percent.HasValue
                    ? Math.Clamp(percent.Value, 0, 100)
                    : Math.Clamp(before + (delta ?? 0), 0, 100);
                SetVolumeField(category, next);
                // Changing the level unmutes the category, unless toggleMute or muted below
                // overrides it.
                beforeMuted = false;
            }

            if (toggleMute == true)
            {
                // Toggles the stored mute flag, not the local value, so a volume change combined
                // with toggleMute flips the state held before the call. toggleMute takes
                // precedence over muted.
                beforeMuted = !GetMuted(category);
            }
            else if (muted.HasValue)
            {
                beforeMuted = muted.Value;
            }

            SetMuted(category, beforeMuted);
            // Sanitizing and updating the media policy happen before the save, so both the saved
            // and the live values are the sanitized ones. The returned status is read after all of
            // this.
            DesktopSettings.SanitizeMediaSettings(_settings);
            DesktopMediaPolicy.UpdateFromSettings(_settings);
            _settingsStore.Save(_settings);
            _volumeUiRefresh?.Invoke();
            return ReadVolume();
        });
    }

    private StreamDeckVolumeStatusDto ReadVolume()
    {
        return new StreamDeckVolumeStatusDto
        {
            Master = _settings.MasterVolumePercent,
            Overlay = _settings.OverlayVolumePercent,
            AudioOnlyOverlay = _settings.OverlayAudioOnlyVolumePercent,
            Alert = _settings.AlertVolumePercent,
            Clip = _settings.ClipVolumePercent,
            ChaosWheel = _settings.ChaosWheelVolumePercent,
            MasterMuted = _settings.MasterVolumeMuted,
            OverlayMuted = _settings.OverlayVolumeMuted,
            AudioOnlyOverlayMuted = _settings.OverlayAudioOnlyVolumeMuted,
            AlertMuted = _settings.AlertVolumeMuted,
            ClipMuted = _settings.ClipVolumeMuted,
            ChaosWheelMuted = _settings.ChaosWheelVolumeMuted
        };
    }

    /// <summary>
    /// The six category strings accepted here must match those in SetVolumeField, GetMuted and
    /// SetMuted. A new category needs all four switches plus ReadVolume.
    /// </summary>
    private int GetVolume(string category) => category switch
    {
        "master" => _settings.MasterVolumePercent,
        "overlay" => _settings.OverlayVolumePercent,
        "audio_only_overlay" => _settings.OverlayAudioOnlyVolumePercent,
        "alert" => _settings.AlertVolumePercent,
        "clip" => _settings.ClipVolumePercent,
        "chaos_wheel" => _settings.ChaosWheelVolumePercent,
        _ => throw new ArgumentOutOfRangeException(nameof(category))
    };

    private void SetVolumeField(string category, int value)
    {
        switch (category)
        {
            case "master":
                _settings.MasterVolumePercent = value;
                break;
            case "overlay":
                _settings.OverlayVolumePercent = value;
                break;
            case "audio_only_overlay":
                _settings.OverlayAudioOnlyVolumePercent = value;
                break;
            case "alert":
                _settings.AlertVolumePercent = value;
                break;
            case "clip":
                _settings.ClipVolumePercent = value;
                break;
            case "chaos_wheel":
                _settings.ChaosWheelVolumePercent = value;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(category));
        }
    }

    private bool GetMuted(string category) => category switch
    {
        "master" => _settings.MasterVolumeMuted,
        "overlay" => _settings.OverlayVolumeMuted,
        "audio_only_overlay" => _settings.OverlayAudioOnlyVolumeMuted,
        "alert" => _settings.AlertVolumeMuted,
        "clip" => _settings.ClipVolumeMuted,
        "chaos_wheel" => _settings.ChaosWheelVolumeMuted,
        _ => throw new ArgumentOutOfRangeException(nameof(category))
    };

    private void SetMuted(string category, bool muted)
    {
        switch (category)
        {
            case "master":
                _settings.MasterVolumeMuted = muted;
                break;
            case "overlay":
                _settings.OverlayVolumeMuted = muted;
                break;
            case "audio_only_overlay":
                _settings.OverlayAudioOnlyVolumeMuted = muted;
                break;
            case "alert":
                _settings.AlertVolumeMuted = muted;
                break;
            case "clip":
                _settings.ClipVolumeMuted = muted;
                break;
            case "chaos_wheel":
                _settings.ChaosWheelVolumeMuted = muted;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(category));
        }
    }

    private void QueuePassThroughApply()
    {
        // Queued at Background priority so it runs after pending dispatcher work. Each step has
        // its own try, so the UI refresh still runs when applying throws; exceptions from either
        // step are discarded.
        _dispatcher.BeginInvoke(() =>
        {
            try
            {
                _applyPassThrough();
            }
            catch
            {
            }

            try
            {
                _refreshPassThroughUi();
            }
            catch
            {
            }
        }, DispatcherPriority.Background);
    }

    private bool IsPassThroughEnabled(string id) => StreamDeckPassThroughIds.Read(_settings, id);

    private void ApplyPassThroughFlag(string id, bool enabled)
    {
        StreamDeckPassThroughIds.Write(_settings, id, enabled);
    }

    private T Invoke<T>(Func<T> fn)
    {
        // Runs fn inline when already on the dispatcher thread. Otherwise it blocks the caller
        // until the UI thread has run fn, and fn's exceptions surface here.
        if (_dispatcher.CheckAccess())
        {
            return fn();
        }

        return _dispatcher.Invoke(fn);
    }

    private void Invoke(Action fn)
    {
        if (_dispatcher.CheckAccess())
        {
            fn();
            return;
        }

        _dispatcher.Invoke(fn);
    }

    private Task InvokeAsync(Func<Task> fn)
    {
        if (_dispatcher.CheckAccess())
        {
            return fn();
        }

        // Dispatcher.InvokeAsync yields a task of the delegate's task. Unwrap turns this into one
        // task that completes, or faults, when the inner task does.
        return _dispatcher.InvokeAsync(fn).Task.Unwrap();
    }
}
