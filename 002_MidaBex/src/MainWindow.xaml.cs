using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using MidaBex.Interop;
using MidaBex.Models;
using MidaBex.Services;
using MidaBex.Services.Media;
using MidaBex.Services.StreamDeckBridge;
using MidaBex.Windows;

namespace MidaBex;

public partial class MainWindow : Window
{
    private readonly SettingsStore _settingsStore;
    private readonly DiagnosticFileLogger _diag;
    private readonly RuntimeClient _runtimeClient;
    private readonly InputExecutor _inputExecutor;
    private readonly TwitchOAuthService _twitchOAuthService;
    private readonly TwitchIrcClient _twitchIrcClient;
    private readonly EmoteService _emoteService;
    private readonly OverlayWindow _overlayWindow;
    private readonly ChatOverlayWindow _chatWindow;
    private readonly EventAlertWindow _eventAlertWindow;
    private readonly ViewerCountWindow _viewerCountWindow;
    private readonly LiveViewersWindow _liveViewersWindow;
    private readonly ScreenEffectWindow _screenEffectWindow;
    private readonly AssetCache _assetCache;
    private readonly DesktopSettings _settings;
    private readonly DispatcherTimer _topmostTimer;
    private readonly HttpClient _httpClient;
    private int _twitchMaintenanceBusy;
    private readonly DesktopUpdateOrchestrator _updateOrchestrator;
    /// <summary>
    /// Keyed by execution correlation id; each entry holds the latest status ("queued" or
    /// "started"), the queue position (0 once started) and the redemption id, so the runtime can be
    /// given a queue snapshot on request.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Status, int Position, string RedemptionId)> _executionTracker = new();
    private readonly Queue<EventAlertPayload> _eventAlertQueue = new();
    private readonly object _eventAlertQueueLock = new();
    private readonly SemaphoreSlim _eventAlertDrainSem = new(1, 1);
    private readonly Queue<ScreenEffectPayload> _screenEffectQueue = new();
    private readonly object _screenEffectQueueLock = new();
    private readonly SemaphoreSlim _screenEffectDrainSem = new(1, 1);
    private readonly Queue<string> _chaosSpinnerQueue = new();
    private readonly object _chaosSpinnerQueueLock = new();
    private readonly SemaphoreSlim _chaosSpinnerDrainSem = new(1, 1);
    private readonly Queue<OverlayPayload> _overlayReceiveQueue = new();
    private readonly object _overlayReceiveQueueLock = new();
    /// <summary>
    /// Overlay payloads held here wait for an ownership grant before they are drained; ordinal
    /// comparison means ids must match exactly, case included.
    /// </summary>
    private readonly HashSet<string> _overlayAwaitingOwnership = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _overlayReceiveDrainSem = new(1, 1);
    private readonly SemaphoreSlim _ircLifecycleLock = new(1, 1);
    private readonly SemaphoreSlim _twitchRefreshLock = new(1, 1);
    private readonly DispatcherTimer _twitchRefreshTimer;
    private readonly TwitchCredentialStore _twitchCredentialStore;
    private DesktopTwitchSession? _twitchSession;
    private string _updateStatus = "Not checked";
    private string _lastPromptedVersion = string.Empty;
    private bool _twitchScopeWarningActive;
    private bool _serverTwitchTokenProblem;
    private bool _twitchRefreshUnrecoverable;
    private string _twitchAuthUiPhase = "idle";
    private readonly TwitchRefreshRetryState _twitchRefreshRetry = new();
    private readonly ChaosExecutionGate _chaosGate = new();
    private ConnectionWindow? _connectionWindow;
    private TwitchWindow? _twitchWindow;
    private MidaBex.Windows.VolumeWindow? _volumeWindow;
    private MidaBex.Windows.StreamDeckPairingWindow? _streamDeckPairingWindow;
    private StreamDeckBridgeAuthStore? _streamDeckAuth;
    private StreamDeckBridgeRouter? _streamDeckRouter;
    private StreamDeckLoopbackHttpServer? _streamDeckServer;
    private bool _ircChatConnected;
    /// <summary>
    /// Static, so the gate is shared across every MainWindow instance in the process rather than
    /// per window.
    /// </summary>
    private static int _clipShutdownCleanupGate;
    private string _lastIrcStatus = "Disconnected";
    private bool _suppressMediaUiEvents;
    /// <summary>
    /// The queue keeps insertion order with a tick stamp so old keys can be expired in order, and
    /// the set gives constant-time duplicate checks; both must be added to and removed from
    /// together.
    /// </summary>
    private readonly Queue<(long Ticks, string Key)> _chatDedupeQueue = new();
    private readonly HashSet<string> _chatDedupeKeys = new(StringComparer.Ordinal);

    public MainWindow()
    {
        InitializeComponent();
        ApplyChannelBranding();
        LocalRuntimePaths.EnsureDirectories();
        _settingsStore = new SettingsStore();
        // Settings must be loaded before anything below reads them; the media policy, endpoint
        // coercion and the credential store path all depend on this.
        _settings = _settingsStore.Load();
        DesktopMediaPolicy.UpdateFromSettings(_settings);
        _twitchCredentialStore = new TwitchCredentialStore(_settingsStore.AppDataDir);
        LoadTwitchSessionFromStore();
        // The logger is created after the session load, so nothing logged by
        // LoadTwitchSessionFromStore can reach the diagnostic files.
        _diag = new DiagnosticFileLogger(_settingsStore.AppDataDir);
        _diag.EnsureAllActiveLogFilesExist();
        DesktopMediaPolicy.FileLog = line =>
            _diag.LogOverlay(DiagnosticSeverity.Info, line);
        RuntimeArchitectureProbe.LogStartup(_diag);
        // Runs after the logger exists because a remap is logged as a warning.
        EnsureDefaultConnectionSettings();
        _httpClient = HttpRequestDiagnostics.CreateClient(_diag);

        ClipTempCache.CleanupStaleOnStartup(msg => _diag.LogRaidFollow(DiagnosticSeverity.Info, msg));
        _diag.LogRaidFollow(DiagnosticSeverity.Info, "Clip cleanup: scheduled for shutdown");

        _twitchIrcClient = new TwitchIrcClient();
        _twitchIrcClient.DiagnosticLog = (sev, msg) => _diag.LogChat(sev, msg);
        _twitchIrcClient.RawInboundLog = (sev, msg) => _diag.LogTwitchIrcRaw(sev, msg);
        // BeginInvoke queues the auth-required marking without blocking the IRC client's thread on
        // the UI thread.
        _twitchIrcClient.AuthenticationRejected += () =>
            Dispatcher.BeginInvoke(() => MarkTwitchAuthenticationRequiredAsync("Authentication Required"));
        _assetCache = new AssetCache(_settingsStore.AppDataDir, _diag);
        _runtimeClient = new RuntimeClient();
        _runtimeClient.DiagnosticLog = (sev, msg) => _diag.LogRuntime(sev, msg);
        // The runtime client asks the gate each time instead of caching a value, so toggling chaos
        // takes effect for the next incoming request without reconnecting.
        _runtimeClient.IsChaosExecutionEnabled = () => _chaosGate.IsEnabled;
        _inputExecutor = new InputExecutor();
        _inputExecutor.ExecutionQueued += (payload, position) =>
        {
            TrackExecution(payload.ExecutionCorrelationId, "queued", position, payload.RedemptionId);
            if (!payload.SuppressExecutionAck)
            {
                _runtimeClient.SendExecutionAck(
                    payload.ExecutionCorrelationId,
                    "queued",
                    payload.RedemptionId,
                    position: position);
            }
        };
        _inputExecutor.ExecutionStarted += payload =>
        {
            TrackExecution(payload.ExecutionCorrelationId, "started", 0, payload.RedemptionId);
            if (!payload.SuppressExecutionAck)
            {
                _runtimeClient.SendExecutionAck(
                    payload.ExecutionCorrelationId,
                    "started",
                    payload.RedemptionId);
            }
        };
        _inputExecutor.ExecutionCompleted += (payload, status, reason) =>
        {
            // Maps executor outcomes onto the runtime's ack vocabulary; any status other than
            // executed, rejected or failed, including null, is reported as "canceled".
            var ackStatus = status switch
            {
                "executed" => "completed",
                "rejected" => "rejected",
                "failed" => "failed",
                _ => "canceled",
            };
            // Tracking is cleared before the ack decision, so an execution leaves the snapshot
            // even when no ack is sent.
            CompleteExecution(payload.ExecutionCorrelationId);
            if (!payload.SuppressExecutionAck)
            {
                // When ownership was never granted, no terminal ack is sent for this execution.
                if (string.Equals(reason, "ownership_not_granted", StringComparison.Ordinal))
                {
                    return;
                }

                _runtimeClient.SendExecutionAck(
                    payload.ExecutionCorrelationId,
                    ackStatus,
                    payload.RedemptionId,
                    reason,
                    clientMeta: new { type = "control", actionCount = payload.Actions.Count });
            }
        };
        _runtimeClient.GetExecutionQueueSnapshot = () => SnapshotExecutions();
        _runtimeClient.GetOwnershipLease = id => _inputExecutor.GetLease(id);
        // Runtime events arrive off the UI thread; Dispatcher.Invoke blocks the caller until the
        // handler has run on the UI thread, so ownership, session loss and reopen are applied in
        // arrival order.
        _runtimeClient.ExecutionOwnershipReceived += payload =>
            Dispatcher.Invoke(() => HandleExecutionOwnership(payload));
        _runtimeClient.RuntimeSessionLost += () =>
            Dispatcher.Invoke(() => _inputExecutor.NoteRuntimeDisconnected());
        _runtimeClient.ExecutionReopenReceived += executionId =>
            Dispatcher.Invoke(() =>
            {
                if (_inputExecutor.TryReopenSuppressed(executionId))
                {
                    _diag.LogRuntime(
                        DiagnosticSeverity.Info,
                        "EXECUTION_REOPEN control id=" + executionId);
                }
            });
        _twitchOAuthService = new TwitchOAuthService(_diag);
        _emoteService = new EmoteService(_httpClient);
        _updateOrchestrator = new DesktopUpdateOrchestrator(_httpClient, _diag);
        _twitchRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _twitchRefreshTimer.Tick += (_, _) => TwitchRefreshTimerOnTickAsync();
        _overlayWindow = new OverlayWindow();
        _chatWindow = new ChatOverlayWindow();
        _chatWindow.UiDiagnosticLog = line => _diag.LogChat(DiagnosticSeverity.Info, line);
        _eventAlertWindow = new EventAlertWindow();
        _viewerCountWindow = new ViewerCountWindow();
        _liveViewersWindow = new LiveViewersWindow();
        _screenEffectWindow = new ScreenEffectWindow();
        _eventAlertWindow.SetClipAndLogging(_diag);
        // Explicitly left unset, so the alert window has no handler for requesting raid shoutout
        // clips on the overlay.
        _eventAlertWindow.RequestRaidShoutoutClipOnOverlayAsync = null;
        _topmostTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _topmostTimer.Tick += (_, _) => EnsureTopMost();
        _overlayWindow.BoundsChanged += OverlayWindowOnBoundsChanged;
        _chatWindow.BoundsChanged += ChatWindowOnBoundsChanged;
        _eventAlertWindow.BoundsChanged += EventAlertWindowOnBoundsChanged;
        _viewerCountWindow.BoundsChanged += ViewerCountWindowOnBoundsChanged;
        _liveViewersWindow.BoundsChanged += LiveViewersWindowOnBoundsChanged;
        // Bound before the window loads: the check boxes' Changed handlers do nothing until
        // IsLoaded, so binding cannot read a half-bound UI back into settings.
        BindSettingsToUi();
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
        WireRuntimeEvents();
        WireChatEvents();
        // The gate can raise Changed from any thread; the UI refresh runs inline on the UI thread
        // and is marshalled there otherwise.
        _chaosGate.Changed += () =>
        {
            if (Dispatcher.CheckAccess())
                RefreshChaosStatusUi();
            else
                Dispatcher.Invoke(RefreshChaosStatusUi);
        };
    }

    private void ApplyChannelBranding()
    {
        Title = ChannelEndpoints.WindowTitle;
        if (ProductTitleText is not null)
        {
            ProductTitleText.Text = "ZensaZa Controls";
        }

        if (EnvironmentLabelText is not null)
        {
            EnvironmentLabelText.Text = string.Empty;
            EnvironmentLabelText.Visibility = Visibility.Collapsed;
        }

        if (VersionMenuItem is not null)
        {
            VersionMenuItem.Header = $"Version {AppInfo.Version}";
        }
    }

    /// <summary>
    /// Desktop settings are not an endpoint UI; coerce persisted backend URLs to channel production.
    /// </summary>
    private void EnsureDefaultConnectionSettings()
    {
        // Only saves when the compiled endpoints actually changed something, so an unchanged
        // settings file is not rewritten at every start.
        if (ChannelEndpoints.ApplyCompiledEndpoints(_settings, out var remapReason))
        {
            try
            {
                _settingsStore.Save(_settings);
            }
            catch
            {
                // Non-fatal; in-memory settings are still corrected for this session.
            }

            if (!string.IsNullOrWhiteSpace(remapReason))
            {
                _diag.LogRuntime(DiagnosticSeverity.Warn, $"ENDPOINT_REMAP legacy backend remapped to production ({remapReason.Trim()})");
            }
        }
    }

    private void LoadTwitchSessionFromStore()
    {
        // A stored session missing any secret is treated as no session at all, leaving
        // _twitchSession null rather than partly filled.
        if (_twitchCredentialStore.TryRead(out var session) && session.HasAllSecrets)
        {
            _twitchSession = session;
        }
        else
        {
            _twitchSession = null;
        }
    }

    private string? GetTwitchAccessToken() => _twitchSession?.AccessToken;

    /// <summary>
    /// The store is written first; if Write throws, the in-memory session keeps its previous value.
    /// </summary>
    private void PersistTwitchSession(DesktopTwitchSession session, bool fullOAuth)
    {
        _twitchCredentialStore.Write(session, fullOAuth);
        _twitchSession = session;
    }

    /// <summary>
    /// Clears the persisted credentials before the in-memory copy, matching the order used when
    /// persisting.
    /// </summary>
    private void ClearTwitchSessionData()
    {
        _twitchCredentialStore.Clear();
        _twitchSession = null;
    }

    private void RefreshStreamConnectionStatus()
    {
        var snap = _runtimeClient.LastSnapshot;
        var rtReady = _runtimeClient.IsRuntimeSessionReady;
        // When ready, a scope warning or a server-side token problem downgrades the label only;
        // when not ready, the snapshot's compact status is shown if present, otherwise
        // "Disconnected".
        var runtimeLabel = rtReady
            ? (_twitchScopeWarningActive || _serverTwitchTokenProblem
                ? "Connected (permissions incomplete)"
                : "Connected")
            : (!string.IsNullOrWhiteSpace(snap.CompactStatus) ? snap.CompactStatus : "Disconnected");

        // New brushes are built on every refresh; they are not frozen or shared.
        var green = new SolidColorBrush(Color.FromRgb(34, 197, 94));
        var gray = new SolidColorBrush(Color.FromRgb(107, 114, 128));
        var warningText = new SolidColorBrush(Color.FromRgb(159, 178, 208));
        var primaryText = new SolidColorBrush(Color.FromRgb(229, 231, 235));
        var orangeWarn = new SolidColorBrush(Color.FromRgb(251, 191, 36));

        if (RuntimeStatusText is not null)
        {
            RuntimeStatusText.Text = runtimeLabel;
            RuntimeStatusText.Foreground = rtReady ? primaryText : (snap.ShowWarning ? orangeWarn : warningText);
        }

        if (RuntimeStatusDotText is not null)
        {
            RuntimeStatusDotText.Foreground = rtReady ? green : (snap.ShowWarning ? orangeWarn : gray);
        }

        RefreshRuntimeWarningBanner(snap);

        var serverDisplay = FormatServerDisplay(_settings.AppHost);
        if (EnvironmentValueText is not null)
        {
            EnvironmentValueText.Text = "Production";
        }

        if (ServerValueText is not null)
        {
            ServerValueText.Text = string.IsNullOrWhiteSpace(serverDisplay) ? "—" : serverDisplay;
        }

        RefreshTwitchConnectionColumns(green, gray);
        RefreshChaosStatusUi();
        RefreshConnectionActionUi(rtReady);

        _connectionWindow?.UpdateStatus(
            runtimeLabel,
            "Production",
            serverDisplay,
            FormatRuntimeConnectionDetails(snap));
    }

    private void RefreshRuntimeWarningBanner(RuntimeConnectionSnapshot snap)
    {
        if (RuntimeWarningBanner is null)
        {
            return;
        }

        // The banner is only shown while the runtime session is not ready, even if the snapshot
        // still carries a warning.
        var show = snap.ShowWarning && !_runtimeClient.IsRuntimeSessionReady;
        RuntimeWarningBanner.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show)
        {
            return;
        }

        if (RuntimeWarningTitleText is not null)
        {
            RuntimeWarningTitleText.Text = snap.Title;
        }

        if (RuntimeWarningBodyText is not null)
        {
            var retry = snap.IsRetrying ? " Retrying automatically." : "";
            RuntimeWarningBodyText.Text = snap.UserMessage + retry;
        }
    }

    private static string FormatRuntimeConnectionDetails(RuntimeConnectionSnapshot snap)
    {
        return RuntimeConnectionDiagnostics.FormatDetails(snap);
    }

    private void RefreshConnectionActionUi(bool connected)
    {
        if (DisconnectButton is not null)
        {
            DisconnectButton.Content = ConnectionActionState.MainWindowButtonLabel(connected);
            if (connected)
            {
                DisconnectButton.Style = (Style)FindResource("DangerButtonStyle");
                DisconnectButton.ToolTip = "Disconnect from the runtime session (stays disconnected until Connect)";
            }
            else
            {
                DisconnectButton.Style = (Style)FindResource("SuccessButtonStyle");
                DisconnectButton.ToolTip = "Connect using the saved Desktop Auth Key (same path as Settings → Connection)";
            }
        }

        _connectionWindow?.SetConnectionActionsEnabled(connected);
    }

    private void RefreshTwitchConnectionColumns(SolidColorBrush green, SolidColorBrush gray)
    {
        // Account state is based on stored credentials, while chat state comes from the resolved
        // UI state, so the account can read Connected while chat reads otherwise.
        var hasTokens = HasUsableTwitchCredentials();
        var uiState = ResolveTwitchChatUiState();

        var accountLabel = uiState switch
        {
            TwitchChatConnectionState.ReauthorizationRequired => "Reauthorization Required",
            TwitchChatConnectionState.AuthenticationRequired => "Authentication Required",
            _ when !hasTokens => "Disconnected",
            _ => "Connected"
        };

        bool chatReady = TwitchChatConnectionStateMap.IsConnected(uiState);
        var chatStatus = TwitchChatConnectionStateMap.DisplayLabel(uiState);
        var signedAs = !HasUsableTwitchCredentials()
            ? "Not signed in"
            : $"{_settings.TwitchDisplayName} ({_settings.TwitchLogin})";

        if (TwitchAccountDotText is not null)
        {
            TwitchAccountDotText.Foreground = hasTokens ? green : gray;
        }

        if (TwitchAccountStatusText is not null)
        {
            TwitchAccountStatusText.Text = accountLabel;
        }

        if (TwitchChatDotText is not null)
        {
            TwitchChatDotText.Foreground = chatReady ? green : gray;
        }

        if (TwitchChatStatusText is not null)
        {
            TwitchChatStatusText.Text = chatStatus;
        }

        if (TwitchSignedInAsText is not null)
        {
            TwitchSignedInAsText.Text = signedAs;
        }

        _twitchWindow?.UpdateStatus(hasTokens, chatReady, accountLabel, chatStatus, signedAs);
    }

    /// <summary>
    /// Precedence: an unrecoverable refresh beats a scope warning, and both override the last IRC
    /// status; an unrecognised IRC status maps to Disconnected.
    /// </summary>
    private TwitchChatConnectionState ResolveTwitchChatUiState()
    {
        if (_twitchRefreshUnrecoverable)
        {
            return TwitchChatConnectionState.AuthenticationRequired;
        }

        if (_twitchScopeWarningActive)
        {
            return TwitchChatConnectionState.ReauthorizationRequired;
        }

        return TwitchChatConnectionStateMap.FromIrcStatus(
            _lastIrcStatus,
            TwitchChatConnectionState.Disconnected);
    }

    private void RefreshChaosStatusUi()
    {
        // Reads a single snapshot so the enabled flag and the rejected count shown come from the
        // same moment.
        var snap = _chaosGate.Snapshot();
        var enabled = snap.IsEnabled;
        if (ChaosToggleButton is not null)
        {
            if (enabled)
            {
                ChaosToggleButton.Content = "Disable Chaos";
                ChaosToggleButton.Style = (Style)FindResource("WarningOutlineButtonStyle");
                ChaosToggleButton.ToolTip = "Emergency stop: release inputs, stop active media, clear queues, and reject new chaos execution/presentation";
            }
            else
            {
                ChaosToggleButton.Content = "▶  Enable Chaos";
                ChaosToggleButton.Style = (Style)FindResource("SuccessButtonStyle");
                ChaosToggleButton.ToolTip = "Resume chaos execution/presentation without reconnecting (no replay of rejected items)";
            }
        }

        if (ChaosToggleHintText is not null)
        {
            ChaosToggleHintText.Text = enabled ? string.Empty : "Chaos is currently disabled.";
            ChaosToggleHintText.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
        }

        if (ChaosStatusPanel is not null)
        {
            if (enabled)
            {
                ChaosStatusPanel.BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85));
                ChaosStatusPanel.Background = new SolidColorBrush(Color.FromRgb(15, 23, 42));
            }
            else
            {
                ChaosStatusPanel.BorderBrush = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                ChaosStatusPanel.Background = new SolidColorBrush(Color.FromRgb(26, 18, 8));
            }
        }

        if (ChaosStatusTitleText is not null)
        {
            ChaosStatusTitleText.Text = enabled ? "Chaos Status: ENABLED" : "Chaos Status: DISABLED";
            ChaosStatusTitleText.Foreground = enabled
                ? new SolidColorBrush(Color.FromRgb(134, 239, 172))
                : new SolidColorBrush(Color.FromRgb(251, 146, 60));
        }

        if (ChaosStatusDetailText is not null)
        {
            ChaosStatusDetailText.Text = enabled
                ? "Chaos requests are being accepted."
                : "Chaos execution and presentation requests are rejected (desktop stays connected).";
        }

        if (ChaosRejectedPanel is not null)
        {
            ChaosRejectedPanel.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
        }

        if (ChaosRejectedCountText is not null)
        {
            // Shows how many items were rejected since chaos was last disabled; the panel is
            // hidden while enabled, so this count only matters when disabled.
            ChaosRejectedCountText.Text = snap.RejectedSinceDisable.ToString();
        }
    }

    private static string FormatServerDisplay(string appHost)
    {
        if (string.IsNullOrWhiteSpace(appHost))
        {
            return string.Empty;
        }

        return Uri.TryCreate(appHost.Trim(), UriKind.Absolute, out var u) ? u.Host : appHost.Trim();
    }

    /// <summary>
    /// Both entry points currently do a full refresh of runtime, Twitch, chaos and connection UI,
    /// so callers can use either without missing any panel.
    /// </summary>
    private void NotifyRuntimeStateChangedForUi()
    {
        RefreshStreamConnectionStatus();
    }

    private void RefreshTwitchStatusLine()
    {
        RefreshStreamConnectionStatus();
    }
}
