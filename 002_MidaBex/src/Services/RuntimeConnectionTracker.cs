/*
 * Tracks the lifecycle of one WebSocket connection and turns each lifecycle event into an
 * immutable snapshot for the UI. The expected order of calls is BeginAttempt, TransportConnected,
 * MarkAuthSent and MarkAuthenticated. One of AuthRejected, ConnectFailed or Closed then ends the
 * cycle, and BeginReconnectWait precedes the next BeginAttempt; UserDisconnected resets
 * everything. Each event method updates the private flags, then calls Publish, which picks
 * user-facing text through RuntimeConnectionDiagnostics and stores the result in Current. The
 * quiet-reconnect flags let the first drop after a successful authentication retry without a
 * warning, while later failures keep the warning visible.
 */
using System;

namespace MidaBex.Services;

/// <summary>
/// Per-process connection identity and phase policy. A new attemptId is minted on each connect cycle
/// so stale closes from an older socket never overwrite UI for the current attempt.
/// </summary>
public sealed class RuntimeConnectionTracker
{
    /// <summary>
    /// Empty until the first BeginAttempt and again after UserDisconnected; Publish copies it into
    /// every snapshot, so consumers can tell which attempt a snapshot belongs to.
    /// </summary>
    private string _attemptId = "";
    /// <summary>
    /// Survives later failures and retries, and only UserDisconnected clears it. While it is set,
    /// even a non-retry BeginAttempt publishes Reconnecting instead of Connecting.
    /// </summary>
    private bool _hadSuccessfulAuth;
    private bool _transportOpened;
    private bool _authSent;
    private bool _authenticated;
    /// <summary>
    /// Incremented by each retry BeginAttempt. It is zeroed by a non-retry BeginAttempt, by a
    /// successful authentication and by UserDisconnected.
    /// </summary>
    private int _reconnectAttempt;
    /// <summary>
    /// Only meaningful while _transportOpened is true; Closed subtracts it from the current time to
    /// report connected_ms.
    /// </summary>
    private DateTimeOffset _transportOpenedUtc;
    /// <summary>
    /// Null means there is no failure to show. MarkAuthenticated and UserDisconnected clear it;
    /// AuthRejected, ConnectFailed, Closed and MissingCredentials set it.
    /// </summary>
    private RuntimeConnectionPhase? _lastFailure;

    /// <summary>One-shot: next retry close/fail may clear warning without showing a red transient.</summary>
    private bool _quietReconnectArmed;

    /// <summary>
    /// Set when BeginReconnectWait takes the quiet path. It is cleared by a successful
    /// authentication, by a connect failure, by an unauthenticated close and by a later non-quiet
    /// wait. While it is set, ShouldKeepWarning returns false, so the retry steps stay neutral.
    /// </summary>
    private bool _quietReconnectInProgress;

    /// <summary>
    /// Starts as the Idle snapshot. Publish reads its TechnicalSummary, CloseCode and CloseReason
    /// to carry them forward when a new event supplies none.
    /// </summary>
    public RuntimeConnectionSnapshot Current { get; private set; } = RuntimeConnectionSnapshot.Idle();

    public string AttemptId => _attemptId;
    public bool TransportOpened => _transportOpened;
    public bool AuthSent => _authSent;
    public bool Authenticated => _authenticated;
    public bool HadSuccessfulAuth => _hadSuccessfulAuth;
    public int ReconnectAttempt => _reconnectAttempt;
    public RuntimeConnectionPhase? LastFailure => _lastFailure;

    public RuntimeConnectionSnapshot BeginAttempt(string wsUrl, bool isRetry)
    {
        // Format "N" gives 32 hex digits with no hyphens.
        _attemptId = Guid.NewGuid().ToString("N");
        _transportOpened = false;
        _authSent = false;
        _authenticated = false;
        if (isRetry)
        {
            _reconnectAttempt++;
        }
        else
        {
            _reconnectAttempt = 0;
        }

        // For example, the very first connect (isRetry false, never authenticated) shows
        // Connecting, while a manual reconnect after an earlier success shows Reconnecting.
        var phase = isRetry || _hadSuccessfulAuth
            ? RuntimeConnectionPhase.Reconnecting
            : RuntimeConnectionPhase.Connecting;
        var keepWarning = isRetry || _hadSuccessfulAuth;
        return Publish(phase, keepWarning, showWarning: ShouldKeepWarning());
    }

    public RuntimeConnectionSnapshot TransportConnected(string wsUrl)
    {
        _transportOpened = true;
        _transportOpenedUtc = DateTimeOffset.UtcNow;
        // isRetrying is true when a warning is kept or the retry counter is above zero. For
        // example, on retry 2 during a quiet reconnect, isRetrying is true and showWarning is
        // false.
        return Publish(RuntimeConnectionPhase.Authenticating, ShouldKeepWarning() || _reconnectAttempt > 0,
            showWarning: ShouldKeepWarning());
    }

    public RuntimeConnectionSnapshot MarkAuthSent()
    {
        _authSent = true;
        return Publish(RuntimeConnectionPhase.Authenticating, ShouldKeepWarning() || _reconnectAttempt > 0,
            showWarning: ShouldKeepWarning());
    }

    public RuntimeConnectionSnapshot MarkAuthenticated()
    {
        _authenticated = true;
        _hadSuccessfulAuth = true;
        _lastFailure = null;
        _reconnectAttempt = 0;
        // Arms the one-shot quiet path, so the next drop of this authenticated session can be
        // retried without a red warning.
        _quietReconnectArmed = true;
        _quietReconnectInProgress = false;
        return Publish(RuntimeConnectionPhase.Connected, isRetrying: false, showWarning: false);
    }

    public RuntimeConnectionSnapshot AuthRejected(string? code, string message)
    {
        _authenticated = false;
        _lastFailure = RuntimeConnectionPhase.AuthenticationFailed;
        var closeCode = RuntimeConnectionDiagnostics.CloseCodeForAuthError(code);
        // A code that LooksLikeSecret flags is replaced by "(redacted)" in both the technical
        // summary and the snapshot's CloseReason.
        var safeReason = RuntimeConnectionDiagnostics.LooksLikeSecret(code) ? "(redacted)" : code;
        var technical = RuntimeConnectionDiagnostics.TechnicalSummary(
            RuntimeConnectionPhase.AuthenticationFailed, null, message, closeCode, safeReason);
        var snap = Publish(RuntimeConnectionPhase.AuthenticationFailed, isRetrying: false, showWarning: true,
            technical: technical, closeCode: closeCode, closeReason: safeReason);
        // The flags are cleared only after Publish, so the snapshot still records how far the
        // handshake got (transport opened, auth sent) when it failed.
        ClearLiveSessionFlags();
        return snap;
    }

    public RuntimeConnectionSnapshot ConnectFailed(Exception ex)
    {
        var phase = RuntimeConnectionDiagnostics.ClassifyConnectException(ex);
        _lastFailure = phase;
        // A connect failure ends any quiet reconnect, so ShouldKeepWarning can surface this
        // failure on the next wait.
        _quietReconnectInProgress = false;
        var technical = RuntimeConnectionDiagnostics.TechnicalSummary(
            phase, ex.GetType().Name, ex.Message, null, null);
        var snap = Publish(phase, isRetrying: false, showWarning: true, technical: technical);
        ClearLiveSessionFlags();
        return snap;
    }

    public RuntimeConnectionSnapshot Closed(int? closeCode, string? closeReason)
    {
        // Elapsed milliseconds since TransportConnected, floored at 0. For example, opened at
        // 12:00:00.000 and closed at 12:00:01.250 gives 1250, reported as "connected_ms=1250". It
        // stays 0, and is left out of the summary, when the transport never opened.
        var connectedMs = _transportOpened
            ? Math.Max(0, (int)(DateTimeOffset.UtcNow - _transportOpenedUtc).TotalMilliseconds)
            : 0;
        var phase = RuntimeConnectionDiagnostics.ClassifyClose(closeCode, _authSent, _authenticated);
        // Any drop after authentication is recorded as ConnectionError, which is the only failure
        // BeginReconnectWait can quiet.
        if (_authenticated)
        {
            _lastFailure = RuntimeConnectionPhase.ConnectionError;
            phase = RuntimeConnectionPhase.ConnectionError;
        }
        else
        {
            _lastFailure = phase;
        }

        var safeReason = RuntimeConnectionDiagnostics.LooksLikeSecret(closeReason) ? "(redacted)" : closeReason;
        var technical = RuntimeConnectionDiagnostics.TechnicalSummary(
            phase, null, connectedMs > 0 ? $"connected_ms={connectedMs}" : null, closeCode, safeReason);

        // An authenticated close leaves the quiet flags untouched and publishes no warning. An
        // unauthenticated close ends any quiet reconnect and shows the warning.
        var keepQuietArmed = _authenticated;
        if (!keepQuietArmed)
        {
            _quietReconnectInProgress = false;
        }

        var showWarning = !keepQuietArmed;
        var snap = Publish(phase, isRetrying: false, showWarning: showWarning, technical: technical,
            closeCode: closeCode, closeReason: safeReason);
        ClearLiveSessionFlags();
        return snap;
    }

    public RuntimeConnectionSnapshot BeginReconnectWait()
    {
        // One-shot path: the first drop after a successful authentication consumes the armed flag
        // and shows a neutral Reconnecting. If the retry then fails before authenticating, the
        // flag is already spent and the failure is shown.
        if (_quietReconnectArmed && _lastFailure == RuntimeConnectionPhase.ConnectionError)
        {
            _quietReconnectArmed = false;
            _quietReconnectInProgress = true;
            return Publish(RuntimeConnectionPhase.Reconnecting, isRetrying: true, showWarning: false);
        }

        _quietReconnectInProgress = false;
        // For example, when no failure has been recorded, the wait is neutral.
        if (!ShouldKeepWarning())
        {
            return Publish(RuntimeConnectionPhase.Reconnecting, isRetrying: true, showWarning: false);
        }

        // Otherwise the retry shows the recorded failure, defaulting to ConnectionError.
        var failure = _lastFailure ?? RuntimeConnectionPhase.ConnectionError;
        return Publish(failure, isRetrying: true, showWarning: true);
    }

    public RuntimeConnectionSnapshot UserDisconnected()
    {
        _hadSuccessfulAuth = false;
        _transportOpened = false;
        _authSent = false;
        _authenticated = false;
        _lastFailure = null;
        _reconnectAttempt = 0;
        // Snapshots published after a user disconnect carry an empty attempt id.
        _attemptId = "";
        _quietReconnectArmed = false;
        _quietReconnectInProgress = false;
        return Publish(RuntimeConnectionPhase.Disconnected, isRetrying: false, showWarning: false);
    }

    public RuntimeConnectionSnapshot MissingCredentials()
    {
        // Unlike the other failure events, this leaves the live-session flags and the retry
        // counter as they are.
        _lastFailure = RuntimeConnectionPhase.ConnectionError;
        return Publish(RuntimeConnectionPhase.ConnectionError, isRetrying: false, showWarning: true,
            technical: "missing_ws_or_auth_key");
    }

    /// <summary>
    /// Resets only the per-socket handshake flags; _hadSuccessfulAuth, _lastFailure and the retry
    /// counter persist across sockets.
    /// </summary>
    private void ClearLiveSessionFlags()
    {
        _authenticated = false;
        _transportOpened = false;
        _authSent = false;
    }

    /// <summary>
    /// The checks run in order. No failure gives false, a quiet reconnect in progress gives false,
    /// and an armed ConnectionError after a success gives false. Every other case falls through to
    /// true; for example, an AuthenticationFailed before any success keeps the warning.
    /// </summary>
    private bool ShouldKeepWarning()
    {
        if (_lastFailure == null)
        {
            return false;
        }

        if (_quietReconnectInProgress)
        {
            return false;
        }

        if (_quietReconnectArmed && _hadSuccessfulAuth && _lastFailure == RuntimeConnectionPhase.ConnectionError)
        {
            return false;
        }

        if (!_hadSuccessfulAuth)
        {
            return true;
        }

        return _lastFailure != null;
    }

    private RuntimeConnectionSnapshot Publish(RuntimeConnectionPhase phase, bool isRetrying, bool showWarning,
        string? technical = null, int? closeCode = null, string? closeReason = null)
    {
        var phaseForLabels = phase;
        if (isRetrying && phase == RuntimeConnectionPhase.Reconnecting)
        {
            phaseForLabels = RuntimeConnectionPhase.Reconnecting;
        }

        var copyPhase = phaseForLabels;
        // While a warning is shown, title and detail come from the last failure instead of the
        // current phase. For example, a Reconnecting wait after AuthenticationFailed shows the
        // authentication-failure copy. Connected and Disconnected always use their own copy.
        if (showWarning && _lastFailure != null && phase != RuntimeConnectionPhase.Connected
            && phase != RuntimeConnectionPhase.Disconnected)
        {
            copyPhase = _lastFailure.Value;
        }

        var (title, detail, badge) = RuntimeConnectionDiagnostics.UserCopy(copyPhase);
        // The message defaults to the badge text. A neutral retry replaces it with
        // "Reconnecting...", and a warning retry uses the compact text of the last failure.
        var message = badge;
        if (isRetrying && phase == RuntimeConnectionPhase.Reconnecting && !showWarning)
        {
            message = "Reconnecting...";
        }
        else if (isRetrying && showWarning && _lastFailure != null)
        {
            message = RuntimeConnectionDiagnostics.UserCopy(_lastFailure.Value).Compact;
        }

        var snapPhase = phaseForLabels == RuntimeConnectionPhase.Reconnecting
            ? RuntimeConnectionPhase.Reconnecting
            : phase;
        // Null technical, closeCode and closeReason values reuse the previous snapshot's values,
        // so an earlier close code persists until replaced. ShowWarning is forced false for
        // Connected and Disconnected, whatever the caller passed.
        Current = new RuntimeConnectionSnapshot(
            Phase: snapPhase,
            DisplayedFailure: _lastFailure,
            UserMessage: message,
            UserTitle: title,
            UserDetail: detail,
            TechnicalSummary: technical ?? Current.TechnicalSummary,
            AttemptId: _attemptId,
            DiagnosticEnv: RuntimeConnectionDiagnostics.DiagnosticEnvironmentName,
            WsHostSafe: RuntimeConnectionDiagnostics.SafeHost(ChannelEndpoints.ProductionWsUrl),
            AtUtc: DateTimeOffset.UtcNow,
            CloseCode: closeCode ?? Current.CloseCode,
            CloseReason: closeReason ?? Current.CloseReason,
            ReconnectAttempt: _reconnectAttempt,
            TransportOpened: _transportOpened,
            AuthSent: _authSent,
            Authenticated: _authenticated,
            IsRetrying: isRetrying,
            ShowWarning: showWarning && phase != RuntimeConnectionPhase.Connected &&
                phase != RuntimeConnectionPhase.Disconnected);
        return Current;
    }
}
