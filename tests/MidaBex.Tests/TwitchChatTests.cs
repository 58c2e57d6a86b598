using System.Net;
using System.Net.WebSockets;
using System.Text;
using MidaBex.Models;
using MidaBex.Services;

namespace MidaBex.Tests;

public class TwitchChatTests
{
    /// <summary>
    /// Lines are handled in order, so once this line is raised, every line before it has been
    /// processed.
    /// </summary>
    private const string Sentinel = ":v!v@v.tmi.twitch.tv PRIVMSG #streamer :end";

    // Expected: "User|Message|UserColor|IrcEmotesTag|IrcEmotesIndexOffset|Source" per payload; "" when dropped.
    [Theory]
    [InlineData(@"@color=#1E90FF;display-name=Some\sOne;emotes=25:0-4;bits=100 :someone!someone@someone.tmi.twitch.tv PRIVMSG #streamer :Kappa hi",
        "Some One|[100 bits] Kappa hi|#1E90FF|25:0-4|11|irc")]
    [InlineData(":viewer!viewer@viewer.tmi.twitch.tv PRIVMSG #streamer :hello", "viewer|hello|||0|irc")]
    [InlineData("@color=;custom-reward-id=r1;emotes=25:6-10 :viewer!viewer@viewer.tmi.twitch.tv PRIVMSG #streamer :do it Kappa",
        "viewer|[Redeem] do it Kappa||25:6-10|9|irc")]
    [InlineData(@"@display-name=Gifter;color=#FF0000;msg-id=subgift;system-msg=Gifter\sgifted\sa\ssub! :tmi.twitch.tv USERNOTICE #streamer",
        "Gifter|Gifter gifted a sub!|#FF0000||0|irc-notice")]
    [InlineData("@login=raider;msg-id=raid;msg-param-displayName=Raider;msg-param-viewerCount=5 :tmi.twitch.tv USERNOTICE #streamer",
        "raider|Raider raided with 5 viewers|||0|irc-notice")]
    [InlineData("@login=fan;msg-id=resub :tmi.twitch.tv USERNOTICE #streamer :great stream", "fan|great stream|||0|irc-notice")]
    [InlineData("@msg-id=unknown :tmi.twitch.tv USERNOTICE #streamer", "")]
    [InlineData(":viewer!viewer@viewer.tmi.twitch.tv JOIN #streamer", "")]
    public async Task IrcLinesBecomeChatPayloads(string line, string expected)
    {
        var payloads = await ReceiveFromLoopbackIrcAsync(line + "\r\n" + Sentinel + "\r\n");

        // A bits or redeem prefix shifts emote indices by its length: "[100 bits] " gives 11 and
        // "[Redeem] " gives 9. Escaped \s in tags becomes a space, and login stands in when no
        // display-name is sent. An unknown msg-id or a JOIN raises nothing.
        Assert.Equal(expected, string.Join("\n", payloads.Select(p =>
            $"{p.User}|{p.Message}|{p.UserColor}|{p.IrcEmotesTag}|{p.IrcEmotesIndexOffset}|{p.Source}")));
    }

    [Fact]
    public async Task Login_SendsPassNickAndJoin_AnswersPing_AndRaisesARejectedLogin()
    {
        var port = Loopback.FreePort();
        using var listener = new HttpListener();
        Loopback.Start(listener, port);
        var rejected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var client = new TwitchIrcClient { ServerUri = new Uri($"ws://127.0.0.1:{port}/") };
        client.AuthenticationRejected += () => rejected.TrySetResult();
        // The login is trimmed and lower-cased for NICK and JOIN, and the token is sent as
        // "oauth:" plus the token.
        await client.StartAsync(" Streamer", "token");
        var ws = await AcceptAsync(listener);

        Assert.Equal("PASS oauth:token", await ReadLineAsync(ws));
        Assert.Equal("NICK streamer", await ReadLineAsync(ws));
        // The capability request comes between NICK and JOIN.
        Assert.StartsWith("CAP REQ ", await ReadLineAsync(ws));
        Assert.Equal("JOIN #streamer", await ReadLineAsync(ws));
        await SendAsync(ws, "PING :tmi.twitch.tv\r\n");
        Assert.Equal("PONG :tmi.twitch.tv", await ReadLineAsync(ws));
        // This notice text must raise AuthenticationRejected.
        await SendAsync(ws, ":tmi.twitch.tv NOTICE * :Login authentication failed\r\n");
        await rejected.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task OverlappingStartsWithANewToken_ReplaceTheLoopOnce()
    {
        var port = Loopback.FreePort();
        using var listener = new HttpListener();
        Loopback.Start(listener, port);
        await using var client = new TwitchIrcClient { ServerUri = new Uri($"ws://127.0.0.1:{port}/") };
        await client.StartAsync("streamer", "old");
        var first = AnswerCloseAsync(await AcceptAsync(listener));

        // Two concurrent starts with the same new token must replace the old loop only once.
        await Task.WhenAll(client.StartAsync("streamer", "new"), client.StartAsync("streamer", "new")).WaitAsync(TimeSpan.FromSeconds(10));
        await first.WaitAsync(TimeSpan.FromSeconds(10));
        _ = AnswerCloseAsync(await AcceptAsync(listener));

        // No third connection may arrive within a second.
        var third = listener.GetContextAsync();
        Assert.NotSame(third, await Task.WhenAny(third, Task.Delay(1000)));
        Assert.True(client.UsesAccessToken("new"));
    }

    [Fact]
    public async Task EmoteRefresh_MergesBttvFfzAnd7Tv_LaterProviderWins()
    {
        // Providers merge in the order BTTV, FFZ, 7TV, and later ones overwrite earlier ones. Keys
        // ignore case, so the shared "same" overwrites the channel "Same" but keeps its casing.
        // Entries without an id or host are skipped. FFZ takes its highest scale and 7TV its last
        // file. Protocol-relative URLs become https.
        var answers = new Dictionary<string, string>
        {
            ["https://api.betterttv.net/3/cached/users/twitch/streamer"] =
                """{"channelEmotes":[{"id":"c1","code":"catJAM"},{"id":"c2","code":"Same"},{"id":"","code":"NoId"}],"sharedEmotes":[{"id":"s1","code":"same"}]}""",
            ["https://api.betterttv.net/3/cached/emotes/global"] = """[{"id":"g1","code":"Global"}]""",
            ["https://api.frankerfacez.com/v1/room/streamer"] =
                """{"sets":{"7":{"emoticons":[{"name":"Global","urls":{"1":"//cdn.ffz/g/1"}},{"name":"Ffz","urls":{"1":"//cdn.ffz/f/1","2":"https://cdn.ffz/f/2"}}]}}}""",
            ["https://7tv.io/v3/emote-sets/global"] =
                """{"emotes":[{"name":"OnlyOne","data":{"host":{"url":"https://cdn.7tv.app/emote/b","files":[{"name":"1x.png"}]}}}]}""",
            ["https://7tv.io/v3/users/twitch/streamer"] =
                """{"emote_set":{"emotes":[{"name":"catJAM","data":{"host":{"url":"//cdn.7tv.app/emote/a","files":[{"name":"1x.webp"},{"name":"2x.webp"}]}}},{"name":"NoHost","data":{}}]}}""",
        };
        using var http = new HttpClient(new AnswerHandler(answers));
        var emotes = new EmoteService(http);

        // "@Streamer " is trimmed, loses its "@" and is lower-cased to "streamer" in every
        // provider URL.
        await emotes.RefreshAsync("@Streamer ", null, null, CancellationToken.None);

        Assert.Equal(
            "Ffz=https://cdn.ffz/f/2 Global=https://cdn.ffz/g/1 OnlyOne=https://cdn.7tv.app/emote/b/1x.png " +
            "Same=https://cdn.betterttv.net/emote/s1/2x catJAM=https://cdn.7tv.app/emote/a/2x.webp",
            string.Join(" ", emotes.Current.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value)));
    }

    /// <summary>Plays the emote providers: answers a known URL with its JSON, anything else with 404.</summary>
    private sealed class AnswerHandler(Dictionary<string, string> answers) : HttpMessageHandler
    {
        /// <summary>
        /// Matching is on the exact absolute URI, so any change to a provider URL yields 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(answers.TryGetValue(request.RequestUri!.AbsoluteUri, out var json)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    /// <summary>
    /// Plays Twitch's IRC WebSocket on 127.0.0.1: sends <paramref name="frame"/> once the client
    /// connects and returns what the client raised before the sentinel line.
    /// </summary>
    private static async Task<List<ChatMessagePayload>> ReceiveFromLoopbackIrcAsync(string frame)
    {
        var port = Loopback.FreePort();
        using var listener = new HttpListener();
        Loopback.Start(listener, port);

        var received = new List<ChatMessagePayload>();
        var sentinelSeen = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var client = new TwitchIrcClient { ServerUri = new Uri($"ws://127.0.0.1:{port}/") };
        client.MessageReceived += p =>
        {
            // The sentinel is recognised by its message text alone.
            if (p.Message == "end")
                sentinelSeen.TrySetResult();
            else
                received.Add(p);
        };
        await client.StartAsync("streamer", "token");

        var ws = await AcceptAsync(listener);
        await SendAsync(ws, frame);
        // Answering the close lets the client's dispose finish without waiting on the peer.
        _ = AnswerCloseAsync(ws);

        await sentinelSeen.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return received;
    }

    /// <summary>Reads the client's lines and answers its close, so a stop or dispose ends cleanly.</summary>
    private static async Task AnswerCloseAsync(WebSocket ws)
    {
        var buffer = new byte[4096];
        try
        {
            // Drains the client's frames until it sends its close.
            while ((await ws.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close)
            {
            }

            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch (WebSocketException)
        {
        }
    }

    private static async Task<WebSocket> AcceptAsync(HttpListener listener)
    {
        var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        return (await context.AcceptWebSocketAsync(null)).WebSocket;
    }

    private static Task SendAsync(WebSocket ws, string text)
        => ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The client sends each IRC line as its own message.</summary>
    private static async Task<string> ReadLineAsync(WebSocket ws)
    {
        var buffer = new byte[4096];
        var result = await ws.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));
        // The line is returned without its CRLF ending.
        return Encoding.UTF8.GetString(buffer, 0, result.Count).TrimEnd('\r', '\n');
    }
}
