/*
 * Keeps one Twitch chat connection alive for a single account over a WebSocket and turns inbound
 * IRC lines into chat payloads for subscribers. EnsureStartedAsync runs starts one at a time,
 * stops any previous loop, then launches RunAsync on the thread pool. RunAsync connects,
 * registers, joins the account's own channel, and hands off to ReceiveLoopAsync, retrying with
 * backoff after drops or errors. ReceiveLoopAsync reassembles frames, answers PING, detects login
 * failure, and routes USERNOTICE and PRIVMSG lines through static parsers into MessageReceived.
 * _startGate guards the loop task and active credentials shared by callers and the loop; a login
 * failure sets _authRejected and cancels the loop so it stops retrying.
 */
using System.Net.WebSockets;
using System.Text;
using MidaBex.Models;
using System.Globalization;
using System.Linq;

namespace MidaBex.Services;

public sealed class TwitchIrcClient : IAsyncDisposable
{
    /// <summary>
    /// Replaced on every connection attempt by RunAsync and disposed and nulled in its finally, so
    /// it is null between attempts; StopCoreAsync and SendRawAsync read it without taking a lock.
    /// </summary>
    private ClientWebSocket? _ws;
    /// <summary>
    /// A fresh source is made for each start; cancelling it ends both the receive loop and the
    /// backoff wait, and ReceiveLoopAsync cancels it itself on login failure.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private string? _activeLogin;
    private string? _activeAccessToken;
    /// <summary>
    /// Set by ReceiveLoopAsync when the server rejects the login; RunAsync then exits instead of
    /// reconnecting, and the same-account shortcut in EnsureStartedAsync is bypassed. Cleared only
    /// by a new start.
    /// </summary>
    private bool _authRejected;
    /// <summary>
    /// Counts consecutive reconnect attempts; zero selects the "connecting" wording, and the value
    /// picks the backoff delay. Reset after a successful join and on each start.
    /// </summary>
    private int _retryAttempt;
    private readonly object _startGate = new();
    /// <summary>
    /// Unlike the lock, this can be held across the awaited stop, which is what keeps overlapping
    /// starts strictly sequential.
    /// </summary>
    private readonly SemaphoreSlim _startSerial = new(1, 1);

    // Lifecycle events for UI/diag
    public event Action<string>? StatusChanged;
    public bool IsLoopRunning
    {
        get
        {
            lock (_startGate)
            {
                var t = _loop;
                // A loop that has faulted, or has finished after a login rejection, counts as not
                // running.
                return t != null && !t.IsCompleted;
            }
        }
    }

    /// <summary>True when an IRC loop is running (or being torn down) with this OAuth token. Used to skip redundant reconnects when switching to chat.</summary>
    public bool UsesAccessToken(string accessToken)
    {
        if (string.IsNullOrEmpty(accessToken)) return false;
        lock (_startGate)
        {
            // Returns false once StopCoreAsync has cleared the active token.
            return string.Equals(_activeAccessToken, accessToken, StringComparison.Ordinal);
        }
    }
    public event Action<ChatMessagePayload>? MessageReceived;
    /// <summary>Twitch's IRC WebSocket; tests point it at a loopback peer.</summary>
    internal Uri ServerUri { get; init; } = new("wss://irc-ws.chat.twitch.tv:443");
    public event Action? AuthenticationRejected;

    // Optional hooks (so MainWindow can log+copy)
    public Action<DiagnosticSeverity, string>? DiagnosticLog { get; set; }
    /// <summary>Every line received from IRC before parsing (TWITCH_CHAT), including PING and PRIVMSG.</summary>
    public Action<DiagnosticSeverity, string>? RawInboundLog { get; set; }

    /// <summary>Start IRC for the given login if needed; if connecting/connected as the same account, no-op. Uses <see cref="_startSerial"/> to avoid double run-loop starts.</summary>
    public Task StartAsync(string login, string accessToken) =>
        EnsureStartedAsync(login, accessToken, forceRestart: false);

    /// <summary>Same as <see cref="StartAsync"/>. Pass <paramref name="forceRestart"/> only for explicit user IRC retry.</summary>
    public async Task EnsureStartedAsync(string login, string accessToken, bool forceRestart = false)
    {
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(accessToken))
            throw new InvalidOperationException("Missing Twitch login or access token.");

        // The normalised nick serves for NICK, for the JOIN channel and for comparison with the
        // active login, e.g. " Foo " becomes "foo".
        var nick = login.Trim().ToLowerInvariant();

        // Overlapping starts run one after another; otherwise both could await the same stop and
        // then each start a loop, leaving the first running unseen.
        await _startSerial.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (_startGate)
            {
                var otherLoop = _loop != null && !_loop.IsCompleted;
                // No-op only when a loop is live, not rejected, runs with the same nick and token,
                // and no restart was asked for; any other case falls through to stop and restart.
                if (otherLoop
                    && !_authRejected
                    && string.Equals(_activeLogin, nick, StringComparison.Ordinal)
                    && string.Equals(_activeAccessToken, accessToken, StringComparison.Ordinal)
                    && !forceRestart)
                    return;
            }

            // A live loop here belongs to another account or token, or a forced restart; it is
            // stopped without announcing Disconnected because a new connection follows at once.
            if (IsLoopRunning)
            {
                DiagnosticLog?.Invoke(DiagnosticSeverity.Info, "TWITCH_CHAT reconnecting");
                await StopCoreAsync(announceDisconnected: false).ConfigureAwait(false);
                StatusChanged?.Invoke("Chat: Reconnecting...");
            }

            lock (_startGate)
            {
                _authRejected = false;
                _retryAttempt = 0;
                _activeLogin = nick;
                _activeAccessToken = accessToken;
                _cts = new CancellationTokenSource();
                var token = accessToken;
                // Copying into locals ties the lambda to this run's token source even if a later
                // start replaces the field.
                var cts = _cts;
                // Returns as soon as the loop is scheduled, not when the connection is up;
                // progress is reported through StatusChanged.
                _loop = Task.Run(() => RunAsync(nick, token, cts.Token));
            }
        }
        finally
        {
            _startSerial.Release();
        }
    }

    public Task StopAsync() => StopCoreAsync(announceDisconnected: true);

    /// <summary>
    /// Order matters: cancel, try a graceful close, wait for the loop to finish and leave its
    /// finally, then clear shared state. Any exception is swallowed so callers never see a stop
    /// fail.
    /// </summary>
    private async Task StopCoreAsync(bool announceDisconnected)
    {
        try
        {
            _cts?.Cancel();
            // A close handshake is only attempted in states that allow one; a failed close is
            // ignored because the loop is drained next either way.
            if (_ws is { State: WebSocketState.Open or WebSocketState.CloseReceived })
            {
                try
                {
                    await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "shutdown", CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch
                {
                }
            }

            Task? loopToDrain;
            lock (_startGate)
                loopToDrain = _loop;

            if (loopToDrain is not null)
            {
                try
                {
                    // Awaiting the loop means its own socket cleanup has run before state is
                    // cleared, so a following start does not overlap it.
                    await loopToDrain.ConfigureAwait(false);
                }
                catch
                {
                }
            }

            _ws?.Dispose();
            _ws = null;

            lock (_startGate)
            {
                // Clearing these makes IsLoopRunning and UsesAccessToken report false until the
                // next start.
                _loop = null;
                _activeAccessToken = null;
                _activeLogin = null;
            }

            DiagnosticLog?.Invoke(DiagnosticSeverity.Info, "IRC stopped");
            if (announceDisconnected)
            {
                DiagnosticLog?.Invoke(DiagnosticSeverity.Info, "TWITCH_CHAT disconnected");
                StatusChanged?.Invoke("Chat: Disconnected");
            }
        }
        catch
        {
            // ignore: app shutdown race, double-start, or socket already torn down
        }
    }

    /// <summary>
    /// Each pass is one connection attempt. The loop exits on cancellation or login rejection; a
    /// server close or socket drop returns from the receive loop and leads to a backoff and retry.
    /// </summary>
    private async Task RunAsync(string login, string accessToken, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            _ws = new ClientWebSocket();

            try
            {
                var connectingKey = _retryAttempt == 0 ? "TWITCH_CHAT connecting" : "TWITCH_CHAT reconnecting";
                DiagnosticLog?.Invoke(DiagnosticSeverity.Info, connectingKey);
                StatusChanged?.Invoke(_retryAttempt == 0 ? "Chat: Connecting..." : "Chat: Reconnecting...");
                await _ws.ConnectAsync(ServerUri, ct).ConfigureAwait(false);
                // PASS precedes NICK as IRC registration requires; the CAP request asks for tags
                // (display-name, color, emotes, bits) and commands (USERNOTICE). SendRawAsync
                // silently skips if the socket is not open.
                await SendRawAsync($"PASS oauth:{accessToken}\r\n", ct).ConfigureAwait(false);
                await SendRawAsync($"NICK {login}\r\n", ct).ConfigureAwait(false);
                await SendRawAsync("CAP REQ :twitch.tv/tags twitch.tv/commands twitch.tv/membership\r\n", ct).ConfigureAwait(false);
                await SendRawAsync($"JOIN #{login}\r\n", ct).ConfigureAwait(false);
                DiagnosticLog?.Invoke(DiagnosticSeverity.Info, $"IRC connected JOIN #{login}");
                DiagnosticLog?.Invoke(DiagnosticSeverity.Info, "TWITCH_CHAT connected");
                StatusChanged?.Invoke($"Chat: Connected #{login}");
                // Resetting after a successful join means a later drop starts backoff again from
                // the first delay.
                _retryAttempt = 0;

                await ReceiveLoopAsync(ct).ConfigureAwait(false);

                if (_authRejected)
                    break;
            }
            catch (OperationCanceledException)
            {
                // Cancellation during connect, send or receive ends the loop with no reconnect.
                break;
            }
            catch (Exception ex)
            {
                // Network and protocol failures are logged and fall through to the backoff below.
                DiagnosticLog?.Invoke(DiagnosticSeverity.Warn, $"IRC error: {ex.Message}");
                if (!_authRejected)
                    StatusChanged?.Invoke("Chat: Reconnecting...");
            }
            finally
            {
                // A ClientWebSocket can only connect once, so each attempt builds a new one and
                // this one is discarded.
                _ws?.Dispose();
                _ws = null;
            }

            if (_authRejected || ct.IsCancellationRequested)
                return;

            // The delay is taken before incrementing, so the first retry uses DelayForAttempt(0).
            var delay = TwitchIrcBackoff.DelayForAttempt(_retryAttempt);
            _retryAttempt++;
            DiagnosticLog?.Invoke(DiagnosticSeverity.Info, "TWITCH_CHAT reconnecting");
            StatusChanged?.Invoke("Chat: Reconnecting...");
            try
            {
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Returns on a close frame, when the socket leaves Open, on cancellation, or after a login
    /// failure; cancellation inside ReceiveAsync surfaces as OperationCanceledException to
    /// RunAsync.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // The buffer is reused; a message longer than 16 KiB is assembled across several receives
        // in the MemoryStream.
        var buffer = new byte[16 * 1024];

        while (!ct.IsCancellationRequested && _ws?.State == WebSocketState.Open)
        {
            using var ms = new MemoryStream();

            while (!ct.IsCancellationRequested)
            {
                var result = await _ws!.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                // A close frame returns to RunAsync, which then reconnects after backoff.
                if (result.MessageType == WebSocketMessageType.Close)
                    return;

                ms.Write(buffer, 0, result.Count);
                if (result.EndOfMessage) break;
            }

            // Decoding only after the whole message keeps multi-byte UTF-8 characters that
            // straddle frames intact; one message can hold several IRC lines, and blank ones are
            // dropped.
            var payload = Encoding.UTF8.GetString(ms.ToArray());
            var lines = payload.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                LogRawInboundLine(line);

                // Checked first on each line; the flag is set before cancelling so RunAsync sees
                // it and exits instead of retrying.
                if (TwitchIrcProtocol.IsLoginAuthenticationFailed(line))
                {
                    _authRejected = true;
                    DiagnosticLog?.Invoke(DiagnosticSeverity.Warn, "TWITCH_CHAT auth_required");
                    StatusChanged?.Invoke("Chat: Authentication Required");
                    AuthenticationRejected?.Invoke();
                    try
                    {
                        _cts?.Cancel();
                    }
                    catch
                    {
                        // ignore
                    }
                    return;
                }

                if (line.StartsWith("PING", StringComparison.OrdinalIgnoreCase))
                {
                    // For "PING :tmi.twitch.tv" the reply is "PONG :tmi.twitch.tv".
                    var token = line.Substring(4).Trim(); // ":tmi.twitch.tv"
                    await SendRawAsync($"PONG {token}\r\n", ct).ConfigureAwait(false);
                    continue;
                }

                var work = line;
                // Strips the "@..." tag section from work, so the remaining text starts at the
                // ":prefix".
                var tags = ParseTags(ref work);

                // USERNOTICE is tested before PRIVMSG; a notice that yields no text is dropped but
                // never treated as a chat line.
                if (TryParseUserNotice(work, out var noticeTrailing))
                {
                    if (TryBuildUserNoticePayload(tags, noticeTrailing, out var noticePayload) && noticePayload is not null)
                        MessageReceived?.Invoke(noticePayload);
                    continue;
                }

                if (!TryParsePrivmsg(work, out var messageLoginName, out var content))
                    continue;

                // Prefers the unescaped display-name and falls back to the login from the prefix.
                var display = tags.TryGetValue("display-name", out var dn) ? UnescapeTwitchIrcTags(dn) : null;
                var author = string.IsNullOrWhiteSpace(display) ? messageLoginName : display;

                string? color = tags.TryGetValue("color", out var c) ? c : null;
                if (string.IsNullOrWhiteSpace(color)) color = null;

                // Passed through still encoded; an empty tag means no emotes.
                string? emotes = tags.TryGetValue("emotes", out var em) && !string.IsNullOrEmpty(em) ? em : null;

                var bitPrefixLength = 0;
                if (tags.TryGetValue("bits", out var bitsVal) &&
                    int.TryParse(bitsVal, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bits) &&
                    bits > 0)
                {
                    // IrcEmotesIndexOffset records the added prefix length so emote ranges can be
                    // shifted; for 100 bits "[100 bits] " is 11 characters.
                    var prefix = $"[{bits} bits] ";
                    bitPrefixLength = prefix.Length;
                    content = prefix + content;
                }

                if (tags.TryGetValue("custom-reward-id", out var rewardId) && !string.IsNullOrWhiteSpace(rewardId))
                {
                    // Empty content becomes just "[Redeem]" and content already starting with it
                    // is left alone. With 100 bits and "hi" the text becomes "[Redeem] [100 bits]
                    // hi" and the offset 11 + 9 = 20.
                    if (string.IsNullOrWhiteSpace(content))
                        content = "[Redeem]";
                    else if (!content.StartsWith("[Redeem]", StringComparison.OrdinalIgnoreCase))
                    {
                        // The added tag shifts the emote ranges just as the bits prefix does.
                        content = "[Redeem] " + content;
                        bitPrefixLength += "[Redeem] ".Length;
                    }
                }

                // The timestamp is the local receive time, not a server-sent one.
                MessageReceived?.Invoke(new ChatMessagePayload(author, content, DateTimeOffset.Now, color,
                    Source: "irc",
                    IrcEmotesTag: emotes,
                    IrcEmotesIndexOffset: bitPrefixLength));
            }
        }
    }

    /// <summary>
    /// USERNOTICE lines (raids, resubs, gifts, etc.) — must not be mistaken for PRIVMSG.
    /// Trailing is after the last " :" and is empty when no system text is sent.
    /// </summary>
    private static bool TryParseUserNotice(string work, out string? trailing)
    {
        // ":tmi.twitch.tv USERNOTICE #chan :Great run" gives "Great run"; ":tmi.twitch.tv
        // USERNOTICE #chan" still succeeds with "" as trailing. The split is at the first " :"
        // after the channel.
        trailing = null;
        // Matching the server prefix at the start of the line keeps user text that mentions
        // USERNOTICE from being taken as a notice.
        if (!work.StartsWith(":tmi.twitch.tv USERNOTICE ", StringComparison.OrdinalIgnoreCase))
            return false;

        var rest = work.Substring(":tmi.twitch.tv USERNOTICE ".Length).TrimStart();
        if (!rest.StartsWith('#'))
            return false;

        var colonSpace = rest.IndexOf(" :", StringComparison.Ordinal);
        if (colonSpace < 0)
        {
            trailing = "";
            return true;
        }

        trailing = rest.Substring(colonSpace + 2);
        return true;
    }

    private static bool TryBuildUserNoticePayload(
        Dictionary<string, string> tags,
        string? noticeTrailing,
        out ChatMessagePayload? payload)
    {
        // Text is taken from the system-msg tag, then the trailing text, then the msg-id fallback;
        // the author from display-name, then login, then "Twitch". With no text the notice is
        // dropped.
        payload = null;

        var display = tags.TryGetValue("display-name", out var dn) ? UnescapeTwitchIrcTags(dn) : null;
        var login = tags.TryGetValue("login", out var lo) ? lo : "";
        var author = string.IsNullOrWhiteSpace(display) ? login : display;
        if (string.IsNullOrWhiteSpace(author))
            author = "Twitch";

        string? color = tags.TryGetValue("color", out var c) ? c : null;
        if (string.IsNullOrWhiteSpace(color))
            color = null;

        string text;
        if (tags.TryGetValue("system-msg", out var sysp) && !string.IsNullOrWhiteSpace(sysp))
            text = UnescapeTwitchIrcTags(sysp);
        else if (!string.IsNullOrWhiteSpace(noticeTrailing))
            text = noticeTrailing.Trim();
        else
            text = BuildUserNoticeFallback(tags) ?? "";

        if (string.IsNullOrWhiteSpace(text))
            return false;

        payload = new ChatMessagePayload(author, text, DateTimeOffset.Now, color, "irc-notice");
        return true;
    }

    /// <summary>IRCv3 message-tag unescape for display-name / system-msg.</summary>
    private static string UnescapeTwitchIrcTags(string value)
    {
        // Null or empty gives ""; "Foo\sbar" becomes "Foo bar", and "\:" becomes ";" as IRCv3 tag
        // escaping defines.
        if (string.IsNullOrEmpty(value)) return "";

        // The double backslash is set aside first and restored last, so an escaped backslash
        // followed by "s" is not turned into a space.
        return value
            .Replace("\\\\", "\0", StringComparison.Ordinal)
            .Replace("\\s", " ", StringComparison.Ordinal)
            .Replace("\\:", ";", StringComparison.Ordinal)
            .Replace("\\n", "\n", StringComparison.Ordinal)
            .Replace("\\r", "\r", StringComparison.Ordinal)
            .Replace("\0", "\\", StringComparison.Ordinal);
    }

    /// <summary>
    /// Used only when neither system-msg nor trailing text exists; unknown msg-id values return
    /// null so the notice is dropped. For raid with displayName "Foo" and viewerCount "12" the text
    /// is "Foo raided with 12 viewers".
    /// </summary>
    private static string? BuildUserNoticeFallback(IReadOnlyDictionary<string, string> tags)
    {
        if (!tags.TryGetValue("msg-id", out var msgId) || string.IsNullOrWhiteSpace(msgId))
            return null;

        var id = msgId.Trim().ToLowerInvariant();
        switch (id)
        {
            case "raid":
            {
                tags.TryGetValue("msg-param-displayName", out var raider);
                tags.TryGetValue("msg-param-viewerCount", out var vc);
                if (string.IsNullOrWhiteSpace(raider))
                    return null;
                raider = UnescapeTwitchIrcTags(raider);
                return !string.IsNullOrWhiteSpace(vc)
                    ? $"{raider} raided with {vc} viewers"
                    : $"Raid from {raider}";
            }
            case "subgift":
            {
                tags.TryGetValue("msg-param-recipient-display-name", out var recip);
                if (string.IsNullOrWhiteSpace(recip))
                    tags.TryGetValue("msg-param-recipient-name", out recip);
                // With no recipient name in either tag, "?" is shown.
                recip = UnescapeTwitchIrcTags(recip ?? "?");
                return $"Gifted a sub to {recip}";
            }
            case "anonsubgift":
            {
                tags.TryGetValue("msg-param-recipient-display-name", out var recipA);
                if (string.IsNullOrWhiteSpace(recipA))
                    tags.TryGetValue("msg-param-recipient-name", out recipA);
                recipA = UnescapeTwitchIrcTags(recipA ?? "?");
                return $"Anonymous gifted a sub to {recipA}";
            }
            case "submysterygift":
            {
                tags.TryGetValue("msg-param-sender-name", out var sender);
                if (string.IsNullOrWhiteSpace(sender))
                    tags.TryGetValue("msg-param-sender-login", out sender);
                sender = UnescapeTwitchIrcTags(sender ?? "Someone");
                tags.TryGetValue("msg-param-mass-gift-count", out var countStr);
                // A missing, unparsable or non-positive count gives the wording without a number.
                if (int.TryParse(countStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0)
                    return $"{sender} is gifting {n} subs to the community!";
                return $"{sender} is gifting subs to the community!";
            }
            case "bitsbadgetier":
            {
                tags.TryGetValue("msg-param-threshold", out var thr);
                if (!string.IsNullOrWhiteSpace(thr))
                    return $"Bits badge tier: {thr}";
                return "Bits badge milestone";
            }
            case "rewardgift":
                return "Channel point reward";
            case "giftpaidupgrade":
            case "anongiftpaidupgrade":
                return "Subscription upgrade";
            default:
                return null;
        }
    }

    private static bool TryParsePrivmsg(string work, out string loginName, out string message)
    {
        loginName = "";
        message = "";

        // Must be PRIVMSG (not NOTICE/JOIN/etc.)
        var privmsgIdx = work.IndexOf(" PRIVMSG ", StringComparison.Ordinal);
        if (privmsgIdx < 0) return false;

        // ":<login>!<rest>"
        if (!work.StartsWith(':') || work.Length < 3) return false;

        var bang = work.IndexOf('!', 1);
        // A bang at index 1, as in ":!x", would give an empty login and is rejected.
        if (bang < 2) return false;

        loginName = work.Substring(1, bang - 1);

        // After PRIVMSG there is the channel and " :"
        var after = work.Substring(privmsgIdx + " PRIVMSG ".Length).TrimStart();

        // after should start with "#channel"
        if (!after.StartsWith('#')) return false;

        // Find message separator: " :..."
        int msgSep = after.IndexOf(" :", StringComparison.Ordinal);
        if (msgSep < 0) return false;

        message = after.Substring(msgSep + 2);
        return true;
    }


    /// <summary>
    /// Keys are case-insensitive, a repeated key keeps its last value, parts without "=" or with an
    /// empty key are skipped, and values stay escaped for the callers to unescape.
    /// </summary>
    private static Dictionary<string, string> ParseTags(ref string line)
    {
        // tags are at start: "@...." then space
        var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (!line.StartsWith("@", StringComparison.Ordinal))
            return tags;

        // find first space
        var spaceIdx = line.IndexOf(' ');
        // No space, or "@" followed directly by a space, leaves the line unchanged and returns no
        // tags.
        if (spaceIdx <= 1) return tags;

        var tagPart = line.Substring(1, spaceIdx - 1);
        line = line.Substring(spaceIdx + 1); // shrink so prefix parsing continues normally

        // split by ';'
        var parts = tagPart.Split(';', StringSplitOptions.RemoveEmptyEntries);
        foreach (var p in parts)
        {
            var eq = p.IndexOf('=');
            if (eq <= 0) continue;

            var key = p.Substring(0, eq);
            var val = p.Substring(eq + 1);

            tags[key] = val;
        }

        return tags;
    }

    private void LogRawInboundLine(string line)
    {
        if (RawInboundLog is null)
            return;

        const int maxChars = 16 * 1024;
        if (line.Length > maxChars)
            line = line[..maxChars] + "…[truncated]";

        RawInboundLog(DiagnosticSeverity.Info, line);
    }

    private async Task SendRawAsync(string raw, CancellationToken ct)
    {
        var ws = _ws;
        // Between attempts the socket is null or not open and the send is silently skipped; each
        // call sends one text frame.
        if (ws is null || ws.State != WebSocketState.Open) return;

        var bytes = Encoding.UTF8.GetBytes(raw);
        await ws.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Stops with a Disconnected announcement, then disposes the last token source.
        await StopAsync().ConfigureAwait(false);
        _cts?.Dispose();
    }
}
