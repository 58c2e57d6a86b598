/*
 * Serves a local HTTP bridge that lets a Stream Deck client read and change desktop state.
 * HandleAsync screens each request by body size, Origin and Host, normalizes the method and path,
 * and hands off to DispatchAsync, which matches exact method and path pairs. Health and the two
 * pairing endpoints need no credential; every later route needs a bearer token that the auth store
 * accepts. Pairing state (the six-digit code, its expiry, failure count and recent begin times) is
 * shared by BeginPair, CompletePair, the pending-pairing queries and the test hooks under one
 * lock. The chaos, websocket, pass-through and volume routes forward changes to the desktop host
 * and reply with a fresh status snapshot.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using MidaBex.Models;

namespace MidaBex.Services.StreamDeckBridge;

/// <summary>
/// Holds a level and a mute flag per volume category. The wire names match the
/// StreamDeckVolumeCategories strings, and JsonPropertyName overrides the camel-case policy.
/// </summary>
public sealed class StreamDeckVolumeStatusDto
{
    [JsonPropertyName("master")]
    public int Master { get; set; }
    [JsonPropertyName("overlay")]
    public int Overlay { get; set; }
    [JsonPropertyName("audio_only_overlay")]
    public int AudioOnlyOverlay { get; set; }
    [JsonPropertyName("alert")]
    public int Alert { get; set; }
    [JsonPropertyName("clip")]
    public int Clip { get; set; }
    [JsonPropertyName("chaos_wheel")]
    public int ChaosWheel { get; set; }
    [JsonPropertyName("master_muted")]
    public bool MasterMuted { get; set; }
    [JsonPropertyName("overlay_muted")]
    public bool OverlayMuted { get; set; }
    [JsonPropertyName("audio_only_overlay_muted")]
    public bool AudioOnlyOverlayMuted { get; set; }
    [JsonPropertyName("alert_muted")]
    public bool AlertMuted { get; set; }
    [JsonPropertyName("clip_muted")]
    public bool ClipMuted { get; set; }
    [JsonPropertyName("chaos_wheel_muted")]
    public bool ChaosWheelMuted { get; set; }
}

/// <summary>
/// Body of /v1/pair/complete. A missing or null code is read as an empty string, which then fails
/// the match.
/// </summary>
public sealed class StreamDeckPairCompleteRequest
{
    [JsonPropertyName("code")]
    public string? Code { get; set; }
}

/// <summary>
/// Ok defaults to true, so the success path only has to fill in Token.
/// </summary>
public sealed class StreamDeckPairCompleteResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; } = true;
    [JsonPropertyName("token")]
    public string Token { get; set; } = "";
}

/// <summary>
/// Enabled is nullable so that an omitted field can be told apart from false; DispatchAsync answers
/// 400 when it is null.
/// </summary>
public sealed class StreamDeckChaosPutRequest
{
    [JsonPropertyName("enabled")]
    public bool? Enabled { get; set; }
}

/// <summary>
/// Nullable for the same reason as the chaos request: an absent connected field yields 400 instead
/// of being treated as false.
/// </summary>
public sealed class StreamDeckWebsocketPutRequest
{
    [JsonPropertyName("connected")]
    public bool? Connected { get; set; }
}

/// <summary>
/// When Toggle is true, DispatchAsync toggles the module and ignores Enabled; Enabled is used only
/// when Toggle is absent or false.
/// </summary>
public sealed class StreamDeckPassthroughPutRequest
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }
    [JsonPropertyName("enabled")]
    public bool? Enabled { get; set; }
    [JsonPropertyName("toggle")]
    public bool? Toggle { get; set; }
}

/// <summary>
/// At least one of percent, delta, muted or a true toggle_mute must be present. All four go to the
/// host unchanged, so the host decides how combinations are applied.
/// </summary>
public sealed class StreamDeckVolumePutRequest
{
    [JsonPropertyName("category")]
    public string? Category { get; set; }
    [JsonPropertyName("percent")]
    public int? Percent { get; set; }
    [JsonPropertyName("delta")]
    public int? Delta { get; set; }
    [JsonPropertyName("toggle_mute")]
    public bool? ToggleMute { get; set; }
    [JsonPropertyName("muted")]
    public bool? Muted { get; set; }
}

/// <summary>
/// Ok is true for success, already_reconnecting and oauth_started, and false for every other result
/// string.
/// </summary>
public sealed class StreamDeckTwitchReconnectResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }
    [JsonPropertyName("result")]
    public string Result { get; set; } = "";
}

public static class StreamDeckPassThroughIds
{
    public const string Chat = "chat";
    public const string ViewerCount = "viewer_count";
    public const string LiveViewers = "live_viewers";
    public const string OverlayVisuals = "overlay_visuals";
    public const string OverlayAudio = "overlay_audio";
    public const string AlertVisuals = "alert_visuals";
    public const string AlertAudio = "alert_audio";

    /// <summary>
    /// Lists the same seven ids that IsKnown, Read and Write accept.
    /// </summary>
    public static readonly string[] All = { Chat, ViewerCount, LiveViewers, OverlayVisuals, OverlayAudio, AlertVisuals, AlertAudio };

    /// <summary>
    /// The comparison is exact and case-sensitive, so the router lowercases and trims the id before
    /// calling this.
    /// </summary>
    public static bool IsKnown(string id) =>
        id is Chat or ViewerCount or LiveViewers or OverlayVisuals or OverlayAudio or AlertVisuals or AlertAudio;

    /// <summary>
    /// The first three settings are compared with != false, so if they are nullable an unset value
    /// reads as enabled. An unknown id throws ArgumentOutOfRangeException, which HandleAsync maps
    /// to 400 INVALID_ARGUMENT if it is raised during a request.
    /// </summary>
    public static bool Read(DesktopSettings settings, string id) => id switch
    {
        Chat => settings.PassThroughChatEnabled != false,
        ViewerCount => settings.PassThroughViewerCountEnabled != false,
        LiveViewers => settings.PassThroughLiveViewersEnabled != false,
        OverlayVisuals => settings.OverlayVisualsEnabled,
        OverlayAudio => settings.OverlayAudioEnabled,
        AlertVisuals => settings.AlertVisualsEnabled,
        AlertAudio => settings.AlertAudioEnabled,
        _ => throw new ArgumentOutOfRangeException(nameof(id))
    };

    /// <summary>
    /// Mirrors Read's id-to-setting mapping and throws the same exception for an unknown id.
    /// </summary>
    public static void Write(DesktopSettings settings, string id, bool enabled)
    {
        switch (id)
        {
            case Chat: settings.PassThroughChatEnabled = enabled; break;
            case ViewerCount: settings.PassThroughViewerCountEnabled = enabled; break;
            case LiveViewers: settings.PassThroughLiveViewersEnabled = enabled; break;
            case OverlayVisuals: settings.OverlayVisualsEnabled = enabled; break;
            case OverlayAudio: settings.OverlayAudioEnabled = enabled; break;
            case AlertVisuals: settings.AlertVisualsEnabled = enabled; break;
            case AlertAudio: settings.AlertAudioEnabled = enabled; break;
            default: throw new ArgumentOutOfRangeException(nameof(id));
        }
    }
}

public static class StreamDeckVolumeCategories
{
    public const string Master = "master";
    public const string Overlay = "overlay";
    public const string AudioOnlyOverlay = "audio_only_overlay";
    public const string Alert = "alert";
    public const string Clip = "clip";
    public const string ChaosWheel = "chaos_wheel";

    public static readonly string[] All = { Master, Overlay, AudioOnlyOverlay, Alert, Clip, ChaosWheel };

    /// <summary>
    /// Case-sensitive, like the pass-through check; the volume route lowercases the category first.
    /// </summary>
    public static bool IsKnown(string id) =>
        id == Master || id == Overlay || id == AudioOnlyOverlay || id == Alert || id == Clip || id == ChaosWheel;
}

/// <summary>
/// Transport-neutral view of an incoming request. Header fields are null or empty when the header
/// was absent, and HandleAsync relies on that for its Origin and Host checks.
/// </summary>
public sealed class StreamDeckBridgeHttpRequest
{
    public string Method { get; init; } = "GET";
    public string Path { get; init; } = "/";
    public string? Authorization { get; init; }
    public string? Origin { get; init; }
    public string? Host { get; init; }
    public string Body { get; init; } = "";
    /// <summary>
    /// The size limit is applied to this count, not to Body.Length, so the caller must supply the
    /// raw byte length.
    /// </summary>
    public int BodyByteCount { get; init; }
}

public sealed class StreamDeckBridgeHttpResponse
{
    public int Status { get; init; }
    public string Json { get; init; } = "{}";

    /// <summary>
    /// Wraps any payload as a 200 response, serialized with the shared bridge options.
    /// </summary>
    public static StreamDeckBridgeHttpResponse Ok(object payload) => new()
    {
        Status = 200,
        Json = Serialize(payload)
    };

    /// <summary>
    /// Every error has the JSON shape {"error":{"code":...,"message":...}}, with the HTTP status
    /// carried separately.
    /// </summary>
    public static StreamDeckBridgeHttpResponse Error(int status, string code, string message) => new()
    {
        Status = status,
        Json = Serialize(new { error = new { code, message } })
    };

    static string Serialize(object payload) => JsonSerializer.Serialize(payload, StreamDeckBridgeJson.Options);
}

public static class StreamDeckBridgeJson
{
    /// <summary>
    /// Camel case applies only to properties without JsonPropertyName, such as the anonymous ok and
    /// ttlSeconds fields. Case-insensitive matching lets request bodies use any casing of the
    /// snake_case names.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };
}

/// <summary>Maps Stream Deck bridge operations onto desktop state.</summary>
public sealed class StreamDeckBridgeRouter
{
    readonly StreamDeckBridgeAuthStore _auth;
    readonly IStreamDeckDesktopHost _host;
    readonly Func<string> _desktopVersion;
    readonly Action<string>? _diagnostic;
    /// <summary>
    /// Guards _pairBegins, _pairingCode, _pairingExpiresUtc and _pairingFailures, because pairing
    /// calls can run on several threads.
    /// </summary>
    readonly object _pairGate = new();
    /// <summary>
    /// Start times of recent pair/begin calls, kept oldest first for the one-minute sliding rate
    /// limit.
    /// </summary>
    readonly Queue<DateTimeOffset> _pairBegins = [];
    string? _pairingCode;
    DateTimeOffset _pairingExpiresUtc;
    /// <summary>
    /// Wrong guesses against the current code. It resets to zero whenever a new code is issued.
    /// </summary>
    int _pairingFailures;

    /// <summary>
    /// PairingCodeIssued is raised on a thread-pool thread. The other three events are raised on
    /// the calling thread after the lock is released.
    /// </summary>
    public event Action<string, DateTimeOffset>? PairingCodeIssued;
    public event Action? PairingCompleted;
    public event Action? PairingRevoked;
    public event Action? PairingCancelled;

    public StreamDeckBridgeRouter(
        StreamDeckBridgeAuthStore auth,
        IStreamDeckDesktopHost host,
        Func<string>? desktopVersion = null,
        Action<string>? diagnostic = null)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        // Without a supplied delegate, the health endpoint reports AppInfo.Version.
        _desktopVersion = desktopVersion ?? (() => AppInfo.Version);
        _diagnostic = diagnostic;
    }

    public async Task<StreamDeckBridgeHttpResponse> HandleAsync(StreamDeckBridgeHttpRequest req)
    {
        ArgumentNullException.ThrowIfNull(req);

        // Oversized requests are turned away before any JSON is parsed; 16,384 bytes passes and
        // 16,385 is rejected.
        if (req.BodyByteCount > 16_384)
            return StreamDeckBridgeHttpResponse.Error(413, "PAYLOAD_TOO_LARGE", "Request is too large.");

        // Any non-empty Origin header is refused outright, whatever its value.
        if (!string.IsNullOrEmpty(req.Origin))
            return StreamDeckBridgeHttpResponse.Error(403, "ORIGIN_REJECTED", "Browser origins are not allowed.");

        // An absent Host passes; only a present Host that the contract does not consider loopback
        // is rejected.
        if (!string.IsNullOrEmpty(req.Host) && !StreamDeckBridgeContract.HostIsLoopback(req.Host))
            return StreamDeckBridgeHttpResponse.Error(403, "HOST_REJECTED", "Loopback host required.");

        // A null method defaults to GET, and uppercasing lets "put " match "PUT".
        var method = (req.Method ?? "GET").Trim().ToUpperInvariant();
        var path = NormalizePath(req.Path);

        // Only JSON, argument and invalid-operation exceptions become 400 or 409 responses; any
        // other exception propagates to the caller.
        try
        {
            return await DispatchAsync(method, path, req).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return StreamDeckBridgeHttpResponse.Error(400, "MALFORMED_REQUEST", "Request JSON is invalid.");
        }
        catch (ArgumentOutOfRangeException ex)
        {
            return StreamDeckBridgeHttpResponse.Error(400, "INVALID_ARGUMENT", ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return StreamDeckBridgeHttpResponse.Error(409, "CONFLICT", ex.Message);
        }
    }

    /// <summary>
    /// Routes match only after HandleAsync's normalization, and a request that fits no pair falls
    /// through to 404.
    /// </summary>
    async Task<StreamDeckBridgeHttpResponse> DispatchAsync(string method, string path, StreamDeckBridgeHttpRequest req)
    {
        // PairingRequired and Paired are always opposites, both derived from whether the auth
        // store holds a token.
        if (method == "GET" && path == "/v1/health")
        {
            return StreamDeckBridgeHttpResponse.Ok(new StreamDeckHealthDto
            {
                Channel = StreamDeckBridgeContract.ChannelName,
                DesktopVersion = _desktopVersion(),
                PairingRequired = !_auth.HasToken,
                Paired = _auth.HasToken,
                Capabilities = new StreamDeckBridgeCapabilitiesDto { DesktopPairingTokenV1 = true }
            });
        }

        // The pairing endpoints sit above the authorization gate, because a client has no token
        // until pairing completes.
        if (method == "POST" && path == "/v1/pair/begin")
            return BeginPair();

        if (method == "POST" && path == "/v1/pair/complete")
            return CompletePair(req.Body);

        // Every route below this point requires a valid bearer token.
        if (!IsAuthorized(req.Authorization))
        {
            _diagnostic?.Invoke("STREAMDECK_PAIR validation_failed");
            return StreamDeckBridgeHttpResponse.Error(401, "UNAUTHORIZED", "Valid local Stream Deck credential required.");
        }

        // Clears any pending code first (raising PairingCancelled only if one existed), then drops
        // the stored token and raises PairingRevoked.
        if (method == "POST" && path == "/v1/pair/revoke")
        {
            CancelPendingPairing();
            _auth.Revoke();
            PairingRevoked?.Invoke();
            return StreamDeckBridgeHttpResponse.Ok(new { ok = true });
        }

        if (method == "GET" && path == "/v1/status")
            return StreamDeckBridgeHttpResponse.Ok(_host.ReadStatus());

        if (method == "PUT" && path == "/v1/chaos")
        {
            // BodyOrEmpty turns a blank body into {}, so an empty request gets a 400 for the
            // missing field instead of a parse error. A literal null body yields a null put, which
            // the pattern check also catches.
            var put = JsonSerializer.Deserialize<StreamDeckChaosPutRequest>(BodyOrEmpty(req), StreamDeckBridgeJson.Options);
            if (put?.Enabled is not { } enabled)
                return StreamDeckBridgeHttpResponse.Error(400, "INVALID_ARGUMENT", "enabled is required.");
            _host.SetChaosEnabled(enabled);
            return StreamDeckBridgeHttpResponse.Ok(_host.ReadStatus());
        }

        if (method == "PUT" && path == "/v1/websocket")
        {
            var put = JsonSerializer.Deserialize<StreamDeckWebsocketPutRequest>(BodyOrEmpty(req), StreamDeckBridgeJson.Options);
            if (put?.Connected is not { } connected)
                return StreamDeckBridgeHttpResponse.Error(400, "INVALID_ARGUMENT", "connected is required.");
            await _host.SetWebsocketConnectedAsync(connected).ConfigureAwait(false);
            return StreamDeckBridgeHttpResponse.Ok(_host.ReadStatus());
        }

        if (method == "PUT" && path == "/v1/passthrough")
        {
            var put = JsonSerializer.Deserialize<StreamDeckPassthroughPutRequest>(BodyOrEmpty(req), StreamDeckBridgeJson.Options);
            // The id is trimmed and lowercased, so " Chat " matches the chat module.
            var id = (put?.Id ?? "").Trim().ToLowerInvariant();
            if (!StreamDeckPassThroughIds.IsKnown(id))
                return StreamDeckBridgeHttpResponse.Error(400, "UNKNOWN_MODULE", "Unknown pass-through module.");

            if (put?.Toggle == true)
            {
                _host.TogglePassThrough(id);
            }
            else if (put?.Enabled is { } en)
            {
                _host.SetPassThrough(id, en);
            }
            else
            {
                return StreamDeckBridgeHttpResponse.Error(400, "INVALID_ARGUMENT", "enabled or toggle is required.");
            }

            return StreamDeckBridgeHttpResponse.Ok(_host.ReadStatus());
        }

        if (method == "POST" && path == "/v1/twitch/reconnect")
        {
            var outcome = await _host.ReconnectTwitchChatAsync().ConfigureAwait(false);
            // Any outcome not listed, including future enum values, maps to connection_failure.
            var result = outcome switch
            {
                StreamDeckTwitchReconnectResult.Success => "success",
                StreamDeckTwitchReconnectResult.AlreadyReconnecting => "already_reconnecting",
                StreamDeckTwitchReconnectResult.OAuthStarted => "oauth_started",
                StreamDeckTwitchReconnectResult.NotConfigured => "not_configured",
                StreamDeckTwitchReconnectResult.AuthenticationFailure => "authentication_failure",
                _ => "connection_failure"
            };
            return StreamDeckBridgeHttpResponse.Ok(new StreamDeckTwitchReconnectResponse
            {
                Ok = outcome is StreamDeckTwitchReconnectResult.Success
                    or StreamDeckTwitchReconnectResult.AlreadyReconnecting
                    or StreamDeckTwitchReconnectResult.OAuthStarted,
                Result = result
            });
        }

        if (method == "PUT" && path == "/v1/volume")
        {
            var put = JsonSerializer.Deserialize<StreamDeckVolumePutRequest>(BodyOrEmpty(req), StreamDeckBridgeJson.Options);
            var category = (put?.Category ?? "").Trim().ToLowerInvariant();
            if (!StreamDeckVolumeCategories.IsKnown(category))
                return StreamDeckBridgeHttpResponse.Error(400, "UNKNOWN_CATEGORY", "Unknown volume category.");

            // toggle_mute counts only when true. For example,
            // {"category":"master","toggle_mute":false} is rejected here.
            if (put?.Percent is null && put?.Delta is null && put?.ToggleMute is not true && put?.Muted is null)
                return StreamDeckBridgeHttpResponse.Error(400, "INVALID_ARGUMENT", "percent, delta, toggle_mute, or muted is required.");

            // put cannot be null here, because the check above requires at least one of its fields
            // to be set.
            _host.SetVolume(category, put!.Percent, put.Delta, put.ToggleMute, put.Muted);
            return StreamDeckBridgeHttpResponse.Ok(_host.ReadStatus());
        }

        return StreamDeckBridgeHttpResponse.Error(404, "UNKNOWN_OPERATION", "Unknown bridge operation.");
    }

    /// <summary>
    /// Issues a fresh code and replaces any pending one, with at most five begins per rolling
    /// minute.
    /// </summary>
    StreamDeckBridgeHttpResponse BeginPair()
    {
        string code;
        DateTimeOffset expires;
        lock (_pairGate)
        {
            var now = DateTimeOffset.UtcNow;
            // Drops begin times strictly older than one minute. With begins at 0, 10, 20, 30 and
            // 40 s, a call at 50 s gets 429. At 61 s the 0 s entry is dropped and the call
            // succeeds.
            while (_pairBegins.Count > 0 && now - _pairBegins.Peek() > TimeSpan.FromMinutes(1))
                _pairBegins.Dequeue();
            if (_pairBegins.Count >= 5)
                return StreamDeckBridgeHttpResponse.Error(429, "PAIRING_RATE_LIMITED", "Too many pairing attempts.");

            // Only accepted begins are recorded, so rejected calls do not extend the lockout.
            _pairBegins.Enqueue(now);
            // The upper bound is exclusive, giving 0 to 999999; D6 zero-pads, so 4521 becomes
            // "004521".
            code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            _pairingCode = code;
            _pairingExpiresUtc = now.AddSeconds(60);
            _pairingFailures = 0;
            expires = _pairingExpiresUtc;
        }
        var codeForUi = code;
        var expiresForUi = expires;
        // The UI event runs off the request thread so a slow handler cannot delay the response,
        // and handler exceptions are swallowed.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { PairingCodeIssued?.Invoke(codeForUi, expiresForUi); } catch { }
        });
        // The code itself is never returned to the client; it reaches the user only through
        // PairingCodeIssued on the desktop.
        return StreamDeckBridgeHttpResponse.Ok(new
        {
            ok = true,
            ttlSeconds = 60,
            message = "Enter the 6-digit code shown on Desktop."
        });
    }

    StreamDeckBridgeHttpResponse CompletePair(string body)
    {
        // A blank body is parsed as {} so that it fails as a mismatch rather than as malformed
        // JSON.
        var req = JsonSerializer.Deserialize<StreamDeckPairCompleteRequest>(string.IsNullOrWhiteSpace(body) ? "{}" : body, StreamDeckBridgeJson.Options);
        var code = (req?.Code ?? "").Trim();
        string token;
        lock (_pairGate)
        {
            var now = DateTimeOffset.UtcNow;
            // A missing or lapsed code is cleared on the spot, so later attempts keep getting
            // PAIRING_EXPIRED until a new begin.
            if (string.IsNullOrEmpty(_pairingCode) || now > _pairingExpiresUtc)
            {
                _pairingCode = null;
                _pairingExpiresUtc = default;
                return StreamDeckBridgeHttpResponse.Error(401, "PAIRING_EXPIRED", "Pairing code expired. Start pairing again.");
            }

            var expectedBytes = Encoding.UTF8.GetBytes(_pairingCode!);
            // Left-padding restores dropped leading zeros, so "4521" matches "004521". A longer
            // input such as "1234567" is caught by the length check.
            var actualBytes = Encoding.UTF8.GetBytes(code.PadLeft(6, '0'));
            if (expectedBytes.Length != actualBytes.Length ||
                !CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes))
            {
                // A wrong guess leaves the code pending for a retry; the fifth clears it, so the
                // code cannot be guessed within its minute.
                if (++_pairingFailures >= 5)
                {
                    _pairingCode = null;
                    _pairingExpiresUtc = default;
                }
                return StreamDeckBridgeHttpResponse.Error(401, "PAIRING_REJECTED", "Pairing code did not match.");
            }

            // Clearing the code before issuing the token makes each code usable once.
            _pairingCode = null;
            _pairingExpiresUtc = default;
        }
        // The token is issued and events raised outside the lock, so slow subscribers do not block
        // other pairing calls.
        token = _auth.IssueNewToken();
        PairingCompleted?.Invoke();
        _diagnostic?.Invoke("STREAMDECK_PAIR validation_success");
        return StreamDeckBridgeHttpResponse.Ok(new StreamDeckPairCompleteResponse { Token = token });
    }

    /// <summary>Returns true when a pending pairing code is still valid.</summary>
    public bool TryGetPendingPairing(out string code, out DateTimeOffset expiresUtc)
    {
        // Unlike CompletePair, this leaves an expired code stored and only reports it as absent.
        lock (_pairGate)
        {
            var now = DateTimeOffset.UtcNow;
            if (string.IsNullOrEmpty(_pairingCode) || now > _pairingExpiresUtc)
            {
                code = "";
                expiresUtc = default;
                return false;
            }

            code = _pairingCode!;
            expiresUtc = _pairingExpiresUtc;
            return true;
        }
    }

    public bool CancelPendingPairing()
    {
        lock (_pairGate)
        {
            // Only a null or empty code counts as absent. A stored but expired code is still
            // cleared and still raises PairingCancelled.
            if (string.IsNullOrEmpty(_pairingCode))
                return false;
            _pairingCode = null;
            _pairingExpiresUtc = default;
        }
        PairingCancelled?.Invoke();
        return true;
    }

    /// <summary>Test hook: expire the pending pairing code without waiting.</summary>
    public void ExpirePendingPairingForTests()
    {
        // Setting expiry one second in the past makes every "now > expiry" check treat the code as
        // lapsed. The failure count is left unchanged.
        lock (_pairGate)
        {
            if (!string.IsNullOrEmpty(_pairingCode))
                _pairingExpiresUtc = DateTimeOffset.UtcNow.AddSeconds(-1);
        }
    }

    /// <summary>
    /// The scheme match ignores case, but "Bearer" must be followed by a space; a header of just
    /// "Bearer" fails. Surrounding whitespace on the token is trimmed before the auth store
    /// compares it.
    /// </summary>
    bool IsAuthorized(string? authorization)
    {
        var header = authorization ?? "";
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return false;
        var token = header["Bearer ".Length..].Trim();
        return _auth.TokenEquals(token);
    }

    /// <summary>
    /// Lets empty PUT bodies deserialize to an object with all fields null.
    /// </summary>
    static string BodyOrEmpty(StreamDeckBridgeHttpRequest req) =>
        string.IsNullOrWhiteSpace(req.Body) ? "{}" : req.Body;

    /// <summary>
    /// Trace for " V1/Status/?x=1": trimmed, cut at '?' to "V1/Status/", prefixed to "/V1/Status/",
    /// trailing slash removed, then lowercased to "/v1/status". The length check keeps a bare "/"
    /// intact.
    /// </summary>
    static string NormalizePath(string? path)
    {
        var p = (path ?? "/").Trim();
        var q = p.IndexOf('?', StringComparison.Ordinal);
        if (q >= 0)
            p = p[..q];
        if (!p.StartsWith('/'))
            p = "/" + p;
        if (p.Length > 1)
            p = p.TrimEnd('/');
        return p.ToLowerInvariant();
    }

    /// <summary>Test hook: current pairing code if active.</summary>
    public string? PeekPairingCodeForTests()
    {
        // Returns the stored code even if it has expired, since it does not check the expiry.
        lock (_pairGate)
            return _pairingCode;
    }
}
