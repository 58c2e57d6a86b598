using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using MidaBex.Models;
using MidaBex.Services.Media;

namespace MidaBex.Services;

/// <summary>
/// The WebSocket session with the back end: connects to the configured WsUrl, authenticates with the
/// Desktop Auth Key and instance id, raises one event per inbound item and reports what became of
/// each item. Reconnects with <see cref="RuntimeReconnectPolicy"/> until the user disconnects or the
/// server rejects the credentials.
/// <para>
/// Wire format: one JSON object per text frame, with a snake_case <c>type</c>; an item's payload
/// fields sit beside <c>type</c> in snake_case (the payload records' property names).
/// Client to server: <c>auth</c>, <c>delivery_ack</c>, <c>execution_ack</c> and
/// <c>execution_queue_status</c>, all as built by <see cref="RuntimeDeliveryProtocol"/>.
/// Server to client:
/// <list type="bullet">
/// <item><c>auth_ok</c>: credentials accepted (session ready).</item>
/// <item><c>error</c> with <c>code</c>, <c>message</c>: an auth code
/// (<see cref="RuntimeConnectionDiagnostics.IsAuthenticationErrorCode"/>) ends the session without retry;
/// a close code 4001/4003/4008 before auth does the same.</item>
/// <item><c>control</c>, <c>overlay</c>, <c>event_alert</c> (tracked, with <c>event_id</c>): fields of
/// ControlPayload (actions: kind, key, mouse_button, duration_ms, chord_with_previous), OverlayPayload
/// (plus optional <c>image_url</c>/<c>sound_url</c> fallback hints) and EventAlertPayload; each gets a
/// delivery_ack: queued (a redelivered event_id too, but it is not raised again), or failed with
/// chaos_disabled while chaos is off (unsupported when unreadable).</item>
/// <item><c>screen_effect</c> (ScreenEffectPayload), <c>chaos_spinner</c> (<c>asset_url</c>),
/// <c>chat_message</c> (ChatMessagePayload relayed from EventSub; <c>at</c> defaults to receipt time),
/// <c>viewer_count</c> (<c>count</c>),
/// <c>live_viewers</c> (<c>viewers</c>: array of names).</item>
/// <item><c>execution_ownership</c> (ExecutionOwnershipPayload), <c>execution_reopen</c>
/// (<c>execution_id</c>), <c>execution_queue_status_request</c> (answered with execution_queue_status).</item>
/// </list>
/// Any other frame only counts as inbound traffic for the stale-socket watchdog.
/// </para>
/// </summary>
public sealed class RuntimeClient
{
    private static readonly JsonSerializerOptions InboundJson = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly RuntimeConnectionTracker _tracker = new();
    private readonly object _trackerLock = new();
    private readonly RuntimeEventDedupCache _dedup = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);
    private readonly ConcurrentDictionary<string, (string? ImageUrl, string? SoundUrl)> _overlayHints =
        new(StringComparer.Ordinal);
    private string _wsUrl = "";
    private string _authKey = "";
    private string _desktopInstanceId = "";
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private long _lastInboundUtcTicks;
    private volatile bool _sessionReady;
    private volatile bool _manualDisconnect;
    private bool _authRejected;

    public event Action<ControlPayload>? ControlReceived;
    public event Action<OverlayPayload>? OverlayReceived;
    public event Action<EventAlertPayload>? EventAlertReceived;
    public event Action<ScreenEffectPayload>? ScreenEffectReceived;
    public event Action<string>? ChaosSpinnerReceived;
    public event Action<ChatMessagePayload>? ChatMessageReceived;
    public event Action<int>? ViewerCountReceived;
    public event Action<IReadOnlyList<string>>? LiveViewersReceived;
    public event Action<RuntimeConnectionSnapshot>? StatusChanged;
    public event Action<ExecutionOwnershipPayload>? ExecutionOwnershipReceived;
    /// <summary>Raised when an authenticated session ends, whether dropped or stopped.</summary>
    public event Action? RuntimeSessionLost;
    public event Action<string>? ExecutionReopenReceived;

    public Action<DiagnosticSeverity, string>? DiagnosticLog { get; set; }
    /// <summary>Asked for each tracked item; false refuses it with chaos_disabled.</summary>
    public Func<bool>? IsChaosExecutionEnabled { get; set; }
    public Func<IReadOnlyList<object>>? GetExecutionQueueSnapshot { get; set; }
    public Func<string, ExecutionOwnershipLease?>? GetOwnershipLease { get; set; }

    public RuntimeConnectionSnapshot LastSnapshot => _tracker.Current;
    public bool IsRuntimeSessionReady => _sessionReady;
    public bool IsManualDisconnectActive => _manualDisconnect;

    public void Configure(string wsUrl, string authKey, string desktopInstanceId)
    {
        _wsUrl = (wsUrl ?? string.Empty).Trim();
        _authKey = (authKey ?? string.Empty).Trim();
        _desktopInstanceId = DesktopInstanceIdentity.Normalize(desktopInstanceId);
    }

    /// <summary>Replaces any running loop; returns once the connect loop has been started.</summary>
    public async Task StartAsync()
    {
        await _lifecycleLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopLoopAsync().ConfigureAwait(false);
            _manualDisconnect = false;
            if (string.IsNullOrWhiteSpace(_wsUrl) || string.IsNullOrWhiteSpace(_authKey))
            {
                Log(DiagnosticSeverity.Warn, "RUNTIME_MISSING_CREDENTIALS ws_url_or_auth_key_blank");
                Publish(t => t.MissingCredentials());
                return;
            }

            var cts = new CancellationTokenSource();
            _cts = cts;
            _loop = Task.Run(() => RunAsync(cts.Token));
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// A manual disconnect keeps the client down (no auto-reconnect) until the next StartAsync;
    /// otherwise the stop is part of a restart.
    /// </summary>
    public async Task StopAsync(bool manualDisconnect)
    {
        await _lifecycleLock.WaitAsync().ConfigureAwait(false);
        try
        {
            _manualDisconnect = manualDisconnect;
            await StopLoopAsync().ConfigureAwait(false);
            if (manualDisconnect)
            {
                Log(DiagnosticSeverity.Info, "RUNTIME_USER_DISCONNECT auto_reconnect=off");
                Publish(t => t.UserDisconnected());
            }
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    public void SendExecutionAck(string? correlationId, string status, string? redemptionId, string? reason = null,
        int? position = null, object? clientMeta = null, object? fx = null)
    {
        if (string.IsNullOrWhiteSpace(correlationId))
        {
            return;
        }

        var lease = GetOwnershipLease?.Invoke(correlationId);
        // fx (playback outcome) and clientMeta (what ran) are never both given; either goes out as result.
        var ack = RuntimeDeliveryProtocol.ExecutionAck(correlationId, status, redemptionId, reason, _desktopInstanceId,
            position, result: fx ?? clientMeta, claimGeneration: lease?.ClaimGeneration,
            dispatchAttemptId: lease?.DispatchAttemptId);
        Log(DiagnosticSeverity.Info,
            $"EXECUTION_ACK id={correlationId} stage={status} reason={reason} position={position} claim_generation={lease?.ClaimGeneration}");
        _ = SendOrLogAsync(ack, "EXECUTION_ACK");
    }

    public bool TryGetOverlayHints(string overlayId, out string? imageUrl, out string? soundUrl)
    {
        if (!string.IsNullOrWhiteSpace(overlayId) && _overlayHints.TryGetValue(overlayId, out var hints))
        {
            (imageUrl, soundUrl) = hints;
            return true;
        }

        imageUrl = null;
        soundUrl = null;
        return false;
    }

    private async Task StopLoopAsync()
    {
        var cts = _cts;
        var loop = _loop;
        if (cts is null)
        {
            return;
        }

        // The close frame goes out before cancelling, so the server sees a clean close rather than
        // an aborted socket.
        var ws = _ws;
        if (ws is { State: WebSocketState.Open or WebSocketState.CloseReceived })
        {
            try
            {
                await CloseOutputAsync(ws, WebSocketCloseStatus.NormalClosure, "client_stop", CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch
            {
                // The socket is going away anyway.
            }
        }

        cts.Cancel();
        if (loop is not null)
        {
            try
            {
                await loop.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        cts.Dispose();
        _cts = null;
        _loop = null;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var isRetry = false;
        while (!RuntimeReconnectPolicy.ShouldExitConnectLoop(ct.IsCancellationRequested, _manualDisconnect))
        {
            var authFailed = await RunLapAsync(isRetry, ct).ConfigureAwait(false);
            // A rejected key would be rejected again; only a new StartAsync tries once more.
            if (authFailed || !RuntimeReconnectPolicy.ShouldAutoReconnect(_manualDisconnect, ct.IsCancellationRequested))
            {
                return;
            }

            var delayMs = RuntimeReconnectPolicy.DelayMs(_tracker.ReconnectAttempt);
            var snap = Publish(t => t.BeginReconnectWait());
            Log(DiagnosticSeverity.Info,
                $"RUNTIME_RECONNECT_WAIT attempt={snap.ReconnectAttempt} delay_ms={delayMs} phase={snap.Phase}");
            try
            {
                await Task.Delay(delayMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            isRetry = true;
        }
    }

    /// <summary>One connect, auth and receive cycle. True when it ended in AuthenticationFailed.</summary>
    private async Task<bool> RunLapAsync(bool isRetry, CancellationToken ct)
    {
        using var ws = new ClientWebSocket();
        _authRejected = false;
        var begin = Publish(t => t.BeginAttempt(_wsUrl, isRetry));
        Log(DiagnosticSeverity.Info,
            $"RUNTIME_CONNECTING attempt_id={begin.AttemptId} endpoint={RuntimeConnectionDiagnostics.SafeEndpoint(_wsUrl)} retry={isRetry}");
        // Bounds connect plus auth; disarmed once the server accepts the credentials.
        using var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        handshakeCts.CancelAfter(RuntimeReconnectPolicy.ConnectTimeoutMs);
        try
        {
            await ws.ConnectAsync(new Uri(_wsUrl), handshakeCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            if (ct.IsCancellationRequested)
            {
                return false;
            }

            var failed = Publish(t => t.ConnectFailed(ex));
            Log(DiagnosticSeverity.Warn, $"RUNTIME_CONNECT_FAILED {failed.TechnicalSummary}");
            return false;
        }

        Volatile.Write(ref _lastInboundUtcTicks, DateTimeOffset.UtcNow.UtcTicks);
        _ws = ws;
        Publish(t => t.TransportConnected(_wsUrl));
        using var watchdogCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            await SendAsync(RuntimeDeliveryProtocol.AuthMessage(_authKey, _desktopInstanceId, AppInfo.Version), ct)
                .ConfigureAwait(false);
            Publish(t => t.MarkAuthSent());
            Log(DiagnosticSeverity.Info,
                $"RUNTIME_AUTH_SENT key_fp={RuntimeConnectionDiagnostics.AuthKeyFingerprint(_authKey)} instance={_desktopInstanceId}");
            _ = WatchdogAsync(ws, watchdogCts.Token);
            await ReceiveLoopAsync(ws, handshakeCts, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Log(DiagnosticSeverity.Warn,
                $"RUNTIME_RECEIVE_ERROR {RuntimeConnectionDiagnostics.SanitizeExceptionMessage(ex.Message)}");
        }
        catch
        {
            // Stopping: the cancelled receive is the expected way out.
        }
        finally
        {
            watchdogCts.Cancel();
            _ws = null;
            if (_sessionReady)
            {
                _sessionReady = false;
                RuntimeSessionLost?.Invoke();
            }
        }

        if (ct.IsCancellationRequested || _authRejected)
        {
            return _authRejected;
        }

        var closed = Publish(t => t.Closed((int?)ws.CloseStatus, ws.CloseStatusDescription));
        Log(DiagnosticSeverity.Warn, $"RUNTIME_CLOSED {closed.TechnicalSummary}");
        return closed.Phase == RuntimeConnectionPhase.AuthenticationFailed;
    }

    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationTokenSource handshakeCts, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        while (ws.State == WebSocketState.Open && !_authRejected)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(buffer, handshakeCts.Token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // Answers the server's close so the handshake completes; the status is read after.
                    if (ws.State == WebSocketState.CloseReceived)
                    {
                        await CloseOutputAsync(ws, WebSocketCloseStatus.NormalClosure, "", ct).ConfigureAwait(false);
                    }

                    return;
                }

                ms.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            Volatile.Write(ref _lastInboundUtcTicks, DateTimeOffset.UtcNow.UtcTicks);
            if (result.MessageType != WebSocketMessageType.Text)
            {
                continue;
            }

            try
            {
                using var doc = JsonDocument.Parse(ms.ToArray());
                await HandleMessageAsync(ws, doc.RootElement, handshakeCts, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not WebSocketException)
            {
                // One bad frame or handler must not end the session.
                Log(DiagnosticSeverity.Warn,
                    $"RUNTIME_RX_ERROR {ex.GetType().Name} {RuntimeConnectionDiagnostics.SanitizeExceptionMessage(ex.Message)}");
            }
        }
    }

    private async Task HandleMessageAsync(ClientWebSocket ws, JsonElement root, CancellationTokenSource handshakeCts,
        CancellationToken ct)
    {
        var type = Str(root, "type");
        switch (type)
        {
            case "auth_ok":
                handshakeCts.CancelAfter(Timeout.Infinite);
                _sessionReady = true;
                var ok = Publish(t => t.MarkAuthenticated());
                Log(DiagnosticSeverity.Info, $"RUNTIME_CONNECTED attempt_id={ok.AttemptId}");
                return;
            case "error":
                var code = Str(root, "code");
                var message = Str(root, "message") ?? "";
                if (!RuntimeConnectionDiagnostics.IsAuthenticationErrorCode(code))
                {
                    Log(DiagnosticSeverity.Warn,
                        $"RUNTIME_SERVER_ERROR code={code} message={RuntimeConnectionDiagnostics.SanitizeExceptionMessage(message)}");
                    return;
                }

                _authRejected = true;
                var rejected = Publish(t => t.AuthRejected(code, message));
                Log(DiagnosticSeverity.Error, $"RUNTIME_AUTH_REJECTED {rejected.TechnicalSummary}");
                await CloseOutputAsync(ws, WebSocketCloseStatus.PolicyViolation, "auth_rejected", ct).ConfigureAwait(false);
                return;
            case "control":
            case "overlay":
            case "event_alert":
                await HandleTrackedAsync(type, root, ct).ConfigureAwait(false);
                return;
            case "screen_effect":
                ScreenEffectReceived?.Invoke(root.Deserialize<ScreenEffectPayload>(InboundJson));
                return;
            case "chaos_spinner":
                ChaosSpinnerReceived?.Invoke(Str(root, "asset_url") ?? "");
                return;
            case "chat_message":
                var chat = root.Deserialize<ChatMessagePayload>(InboundJson)!;
                ChatMessageReceived?.Invoke(chat with
                {
                    Source = "eventsub",
                    At = chat.At == default ? DateTimeOffset.Now : chat.At,
                });
                return;
            case "viewer_count":
                ViewerCountReceived?.Invoke(root.GetProperty("count").GetInt32());
                return;
            case "live_viewers":
                LiveViewersReceived?.Invoke(root.GetProperty("viewers").Deserialize<string[]>(InboundJson) ?? []);
                return;
            case "execution_ownership":
                var ownership = root.Deserialize<ExecutionOwnershipPayload>(InboundJson)!;
                Log(DiagnosticSeverity.Info,
                    $"EXECUTION_OWNERSHIP id={ownership.ExecutionId} accepted={ownership.Accepted} code={ownership.Code} claim_generation={ownership.ClaimGeneration}");
                ExecutionOwnershipReceived?.Invoke(ownership);
                return;
            case "execution_reopen":
                var executionId = Str(root, "execution_id");
                if (!string.IsNullOrWhiteSpace(executionId))
                {
                    ExecutionReopenReceived?.Invoke(executionId);
                }

                return;
            case "execution_queue_status_request":
                var executions = GetExecutionQueueSnapshot?.Invoke() ?? Array.Empty<object>();
                Log(DiagnosticSeverity.Info, $"EXECUTION_QUEUE_STATUS count={executions.Count}");
                await SendAsync(RuntimeDeliveryProtocol.ExecutionQueueStatus(_desktopInstanceId, executions), ct)
                    .ConfigureAwait(false);
                return;
            default:
                Log(DiagnosticSeverity.Info, $"RUNTIME_RX type={type}");
                return;
        }
    }

    /// <summary>
    /// Acks the delivery of a control, overlay or event alert before handing it on; a refused or
    /// redelivered item is acked but not raised.
    /// </summary>
    private async Task HandleTrackedAsync(string type, JsonElement root, CancellationToken ct)
    {
        var eventId = Str(root, "event_id") ?? "";
        object? payload;
        try
        {
            payload = type switch
            {
                "control" => root.Deserialize<ControlPayload>(InboundJson),
                "overlay" => ReadWithoutItemVolume<OverlayPayload>(root) is { } item
                    ? item with { VolumePercent = DesktopMediaPolicy.ReadItemVolumePercent(root) }
                    : null,
                _ => ReadEventAlert(root),
            };
        }
        catch (JsonException)
        {
            payload = null;
        }

        // Chaos is asked first, so an item refused while disabled is not remembered as seen.
        var decision = payload is null
            ? DeliveryAckDecision.Failed("unsupported")
            : !(IsChaosExecutionEnabled?.Invoke() ?? true)
                ? DeliveryAckDecision.Failed("chaos_disabled")
                : _dedup.IsDuplicate(eventId, DateTimeOffset.UtcNow)
                    ? DeliveryAckDecision.Duplicate()
                    : DeliveryAckDecision.Queued();
        Log(decision.Status == "failed" ? DiagnosticSeverity.Warn : DiagnosticSeverity.Info,
            $"DELIVERY_ACK type={type} event_id={eventId} status={decision.Status} reason={decision.Reason} execute={decision.Execute}");
        if (eventId.Length > 0)
        {
            await SendAsync(RuntimeDeliveryProtocol.AckFromDecision(eventId, decision), ct).ConfigureAwait(false);
        }

        if (!decision.Execute)
        {
            return;
        }

        switch (payload)
        {
            case ControlPayload control:
                ControlReceived?.Invoke(control);
                break;
            case OverlayPayload overlay:
                var imageHint = Str(root, "image_url");
                var soundHint = Str(root, "sound_url");
                if (imageHint is not null || soundHint is not null)
                {
                    _overlayHints[overlay.OverlayId] = (imageHint, soundHint);
                }

                OverlayReceived?.Invoke(overlay);
                break;
            case EventAlertPayload alert:
                EventAlertReceived?.Invoke(alert);
                break;
        }
    }

    /// <summary>
    /// The clip URL may come under any of EventAlertClipUrl's keys; the first one present becomes
    /// ClipSccMp4Url.
    /// </summary>
    private EventAlertPayload? ReadEventAlert(JsonElement root)
    {
        var alert = ReadWithoutItemVolume<EventAlertPayload>(root);
        var clipUrl = EventAlertClipUrl.ReadNormalizedClipUrl(root, out _);
        Log(DiagnosticSeverity.Info, EventAlertClipUrl.BuildParseLogLines(root, clipUrl));
        return alert is null
            ? null
            : alert with { ClipSccMp4Url = clipUrl, VolumePercent = DesktopMediaPolicy.ReadItemVolumePercent(root) };
    }

    /// <summary>
    /// Reads an item without its volume_percent, which may come on the legacy 0–2 scale, as a
    /// numeric string or as null; DesktopMediaPolicy.ReadItemVolumePercent reads that value instead.
    /// </summary>
    private static T? ReadWithoutItemVolume<T>(JsonElement root)
    {
        var item = JsonNode.Parse(root.GetRawText())!.AsObject();
        item.Remove("volume_percent");
        return item.Deserialize<T>(InboundJson);
    }

    /// <summary>
    /// Aborts a socket that has gone quiet while authenticated (half-open TCP, resume from sleep),
    /// so the receive fails and the loop reconnects.
    /// </summary>
    private async Task WatchdogAsync(ClientWebSocket ws, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                await Task.Delay(RuntimeReconnectPolicy.WatchdogPollMs, ct).ConfigureAwait(false);
                var lastInbound = new DateTimeOffset(Volatile.Read(ref _lastInboundUtcTicks), TimeSpan.Zero);
                if (_sessionReady && RuntimeReconnectPolicy.IsInboundStale(lastInbound, DateTimeOffset.UtcNow))
                {
                    Log(DiagnosticSeverity.Warn, $"RUNTIME_INBOUND_STALE last_inbound={lastInbound:o}");
                    ws.Abort();
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task SendAsync(object message, CancellationToken ct)
    {
        var ws = _ws;
        if (ws is not { State: WebSocketState.Open })
        {
            throw new InvalidOperationException("not connected");
        }

        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await ws.SendAsync(bytes, WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>A close frame is a send too, so it takes the send lock.</summary>
    private async Task CloseOutputAsync(ClientWebSocket ws, WebSocketCloseStatus status, string description, CancellationToken ct)
    {
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await ws.CloseOutputAsync(status, description, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task SendOrLogAsync(object message, string what)
    {
        try
        {
            await SendAsync(message, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log(DiagnosticSeverity.Warn, $"{what}_DROPPED {RuntimeConnectionDiagnostics.SanitizeExceptionMessage(ex.Message)}");
        }
    }

    private RuntimeConnectionSnapshot Publish(Func<RuntimeConnectionTracker, RuntimeConnectionSnapshot> step)
    {
        RuntimeConnectionSnapshot snap;
        lock (_trackerLock)
        {
            snap = step(_tracker);
        }

        StatusChanged?.Invoke(snap);
        return snap;
    }

    private void Log(DiagnosticSeverity severity, string message) => DiagnosticLog?.Invoke(severity, message);

    private static string? Str(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
