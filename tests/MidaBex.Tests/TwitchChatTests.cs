using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using MidaBex.Models;
using MidaBex.Services;

namespace MidaBex.Tests;

public class TwitchChatTests
{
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

        Assert.Equal(expected, string.Join("\n", payloads.Select(p =>
            $"{p.User}|{p.Message}|{p.UserColor}|{p.IrcEmotesTag}|{p.IrcEmotesIndexOffset}|{p.Source}")));
    }

    [Fact]
    public void BttvAndSevenTvMerge_LaterEntryWinsAndUrlsAreBuilt()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var bttv = JsonDocument.Parse("""
            {"channelEmotes":[{"id":"c1","code":"catJAM"},{"id":"c2","code":"Same"},{"id":"","code":"NoId"}],
             "sharedEmotes":[{"id":"s1","code":"same"}]}
            """);
        using var seventv = JsonDocument.Parse("""
            [{"name":"catJAM","data":{"host":{"url":"//cdn.7tv.app/emote/a","files":[{"name":"1x.webp"},{"name":"2x.webp"}]}}},
             {"name":"OnlyOne","data":{"host":{"url":"https://cdn.7tv.app/emote/b","files":[{"name":"1x.png"}]}}},
             {"name":"NoHost","data":{}}]
            """);

        // Same order as the refresh: BTTV first, 7TV after it.
        EmoteService.MergeBttvUserJson(bttv.RootElement, map);
        EmoteService.Merge7TvEmoteArrayIntoMap(seventv.RootElement, map);

        Assert.Equal(
            "OnlyOne=https://cdn.7tv.app/emote/b/1x.png Same=https://cdn.betterttv.net/emote/s1/2x catJAM=https://cdn.7tv.app/emote/a/2x.webp",
            string.Join(" ", map.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value)));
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
            if (p.Message == "end")
                sentinelSeen.TrySetResult();
            else
                received.Add(p);
        };
        await client.StartAsync("streamer", "token");

        var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
        await ws.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);
        // Reads the client's login lines and answers its close, so disposing the client ends cleanly.
        _ = Task.Run(async () =>
        {
            var buffer = new byte[4096];
            try
            {
                while ((await ws.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close)
                {
                }

                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (WebSocketException)
            {
            }
        });

        await sentinelSeen.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return received;
    }
}
