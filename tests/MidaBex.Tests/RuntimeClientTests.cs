using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using MidaBex.Models;
using MidaBex.Services;

namespace MidaBex.Tests;

/// <summary>
/// An HttpListener on loopback plays the server side of the client's socket. xUnit builds a new
/// instance per test, so each test has its own port and client.
/// </summary>
public sealed class RuntimeClientTests : IAsyncLifetime
{
    private readonly HttpListener _listener = new();
    private readonly string _url;
    private readonly RuntimeClient _client = new();
    private readonly ConcurrentQueue<RuntimeConnectionSnapshot> _snapshots = new();

    public RuntimeClientTests()
    {
        var port = Loopback.FreePort();
        Loopback.Start(_listener, port);
        _url = $"ws://127.0.0.1:{port}/ws/desktop";
        _client.Configure(_url, "key-123", "instance-0001");
        // A concurrent queue, because StatusChanged can be raised off the test thread.
        _client.StatusChanged += _snapshots.Enqueue;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // A manual stop keeps the client from reconnecting while the listener closes.
        await _client.StopAsync(manualDisconnect: true);
        _listener.Close();
    }

    [Fact]
    public async Task Connect_SendsAuthWithCapabilities_AndReachesConnected()
    {
        var (_, auth) = await ConnectAsync();

        Assert.Equal("auth", auth.GetProperty("type").GetString());
        Assert.Equal("key-123", auth.GetProperty("auth_key").GetString());
        Assert.Equal("instance-0001", auth.GetProperty("desktop_instance_id").GetString());
        // The client announces execution_ack_version 2 in its auth frame.
        Assert.Equal(2, auth.GetProperty("capabilities").GetProperty("execution_ack_version").GetInt32());
        Assert.Equal(RuntimeConnectionPhase.Connected, _client.LastSnapshot.Phase);
        Assert.True(_client.IsRuntimeSessionReady);
    }

    [Fact]
    public async Task TrackedItems_RaiseOnce_AndAckQueued_RedeliveryNotRaisedAgain()
    {
        var overlays = new ConcurrentQueue<OverlayPayload>();
        var controls = new ConcurrentQueue<ControlPayload>();
        _client.OverlayReceived += overlays.Enqueue;
        _client.ControlReceived += controls.Enqueue;
        var (peer, _) = await ConnectAsync();

        const string overlay = """{"type":"overlay","event_id":"e1","overlay_id":"ov1","asset_url":"/a.png","sound_asset_url":"","media_kind":"image","duration_ms":3000,"repeat_count":1,"play_sound":false,"app_host":"h"}""";
        await SendAsync(peer, overlay);
        await SendAsync(peer, """{"type":"control","event_id":"e2","profile_id":"p","control_id":"c","actions":[{"kind":"key","key":"W","mouse_button":"","duration_ms":50}]}""");
        await SendAsync(peer, overlay);

        // Every frame is acked "queued" in arrival order, including the redelivered e1. Only
        // raising the event is deduplicated.
        foreach (var id in new[] { "e1", "e2", "e1" })
        {
            var ack = await ReceiveAsync(peer);
            Assert.Equal(("delivery_ack", id, "queued"),
                (ack.GetProperty("type").GetString(), ack.GetProperty("event_id").GetString(), ack.GetProperty("status").GetString()));
        }

        var single = Assert.Single(overlays);
        // The frame has no volume_percent, so the volume is 100.
        Assert.Equal(("ov1", 3000, 100), (single.OverlayId, single.DurationMs, single.VolumePercent));
        Assert.Equal("W", Assert.Single(Assert.Single(controls).Actions).Key);
    }

    /// <summary>
    /// Values on the 0..1 scale are multiplied by 100, so 0.5 gives 50. The string "80" is read as
    /// 80.
    /// </summary>
    [Theory]
    [InlineData("0.5", 50)]
    [InlineData("\"80\"", 80)]
    public async Task OverlayVolume_IsReadFromTheLegacyScaleAndFromStrings(string volume, int expected)
    {
        var overlays = new ConcurrentQueue<OverlayPayload>();
        _client.OverlayReceived += overlays.Enqueue;
        var (peer, _) = await ConnectAsync();

        await SendAsync(peer, $$"""{"type":"overlay","event_id":"e4","overlay_id":"ov4","asset_url":"/a.png","sound_asset_url":"","media_kind":"image","duration_ms":3000,"repeat_count":1,"play_sound":true,"app_host":"h","volume_percent":{{volume}}}""");

        Assert.Equal("queued", (await ReceiveAsync(peer)).GetProperty("status").GetString());
        Assert.Equal(expected, Assert.Single(overlays).VolumePercent);
    }

    [Fact]
    public async Task AlertEffectSpinnerAndViewerFrames_AreRaisedOnceWithTheirValues()
    {
        var raised = new ConcurrentQueue<string>();
        // The alert's clip URL comes from "clipMp4Url" with its spaces trimmed, and a volume of
        // 0.4 becomes 40.
        _client.EventAlertReceived += a => raised.Enqueue($"alert:{a.Kind}:{a.UserName}:{a.Viewers}:{a.ClipSccMp4Url}:{a.VolumePercent}");
        _client.ScreenEffectReceived += e => raised.Enqueue($"effect:{e.EffectId}:{e.DurationMs}:{e.Message}:{e.AssetUrl}");
        _client.ChaosSpinnerReceived += url => raised.Enqueue("spinner:" + url);
        _client.ViewerCountReceived += count => raised.Enqueue("count:" + count);
        _client.LiveViewersReceived += viewers => raised.Enqueue("live:" + string.Join(",", viewers));
        var (peer, _) = await ConnectAsync();

        await SendAsync(peer, """{"type":"event_alert","event_id":"a1","kind":"raid","user_name":"Raider","viewers":5,"clipMp4Url":" https://c/1.mp4 ","volume_percent":0.4}""");
        await SendAsync(peer, """{"type":"screen_effect","effect_id":"shake","duration_ms":1500,"message":"Boom","asset_url":"/fx.webm","app_host":"h"}""");
        await SendAsync(peer, """{"type":"chaos_spinner","asset_url":"/wheel.webm"}""");
        await SendAsync(peer, """{"type":"viewer_count","count":42}""");
        await SendAsync(peer, """{"type":"live_viewers","viewers":["ann","bob"]}""");

        // Only one ack is read, for the event_alert frame, the one frame here with an event_id.
        Assert.Equal("queued", (await ReceiveAsync(peer)).GetProperty("status").GetString());
        // Raising can finish after the ack, so the test polls instead of asserting at once.
        await WaitUntil(() => raised.Count == 5);
        Assert.Equal(
            new[] { "alert:raid:Raider:5:https://c/1.mp4:40", "effect:shake:1500:Boom:/fx.webm", "spinner:/wheel.webm", "count:42", "live:ann,bob" },
            raised);
    }

    [Fact]
    public async Task ChaosDisabled_AcksFailedWithReason_AndRaisesNothing()
    {
        var raised = 0;
        // The gate is asked per control frame, so a disabled gate answers with a failed ack
        // instead of raising ControlReceived.
        _client.IsChaosExecutionEnabled = () => false;
        _client.ControlReceived += _ => raised++;
        var (peer, _) = await ConnectAsync();

        await SendAsync(peer, """{"type":"control","event_id":"e3","profile_id":"p","control_id":"c","actions":[]}""");
        var ack = await ReceiveAsync(peer);

        Assert.Equal(("e3", "failed", "chaos_disabled"),
            (ack.GetProperty("event_id").GetString(), ack.GetProperty("status").GetString(), ack.GetProperty("reason").GetString()));
        Assert.Equal(0, raised);
    }

    [Fact]
    public async Task AuthRejected_EndsInAuthenticationFailed_WithoutRetry()
    {
        await _client.StartAsync();
        var peer = await AcceptAsync();
        await ReceiveAsync(peer);
        await SendAsync(peer, """{"type":"error","code":"AUTH_FAILED","message":"bad key"}""");

        await WaitUntil(() => _client.LastSnapshot.Phase == RuntimeConnectionPhase.AuthenticationFailed);
        // This grace period shows that no retry starts after the rejection.
        await Task.Delay(300);
        Assert.Equal(RuntimeConnectionPhase.AuthenticationFailed, _client.LastSnapshot.Phase);
        Assert.DoesNotContain(_snapshots, s => s.IsRetrying);
        Assert.False(_client.IsRuntimeSessionReady);
    }

    [Fact]
    public async Task PeerClose_ReconnectsAfterPolicyDelay_ManualStopStaysDown()
    {
        var lost = 0;
        _client.RuntimeSessionLost += () => lost++;
        var (peer, _) = await ConnectAsync();

        var watch = Stopwatch.StartNew();
        // Even a normal closure from the peer counts as a lost session and starts a reconnect.
        await peer.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        // The client reconnects by itself, so it is not started again.
        var (_, auth) = await ConnectAsync(start: false);
        // The lower bound is the policy delay for attempt 0, minus 100 ms for timer skew.
        Assert.InRange(watch.ElapsedMilliseconds, RuntimeReconnectPolicy.DelayMs(0) - 100, 10_000);
        Assert.Equal("auth", auth.GetProperty("type").GetString());
        Assert.Contains(_snapshots, s => s.Phase == RuntimeConnectionPhase.Reconnecting && s.IsRetrying);
        Assert.Equal(1, lost);

        await _client.StopAsync(manualDisconnect: true);
        // Cleared so that any snapshot raised after the manual stop fails the assertion below.
        _snapshots.Clear();
        await Task.Delay(300);
        Assert.Equal(RuntimeConnectionPhase.Disconnected, _client.LastSnapshot.Phase);
        Assert.True(_client.IsManualDisconnectActive);
        Assert.False(_client.IsRuntimeSessionReady);
        Assert.Empty(_snapshots);
        // The manual stop of a ready session also raises RuntimeSessionLost, giving 2.
        Assert.Equal(2, lost);
    }

    [Fact]
    public async Task ExecutionAck_AndQueueStatusAnswer_OnTheWire()
    {
        _client.GetExecutionQueueSnapshot = () => new object[] { new { execution_id = "x1", status = "queued", position = 1 } };
        // The ack takes claim_generation and dispatch_attempt_id from the lease found by execution
        // id.
        var lease = new ExecutionOwnershipLease(
            new ExecutionOwnershipPayload("x1", true, "granted", false, ClaimGeneration: 3, DispatchAttemptId: "d7"),
            Environment.TickCount64);
        _client.GetOwnershipLease = id => id == "x1" ? lease : null;
        var (peer, _) = await ConnectAsync();

        _client.SendExecutionAck("x1", "failed", "r1", "playback_failed", clientMeta: new { type = "control" });
        var ack = await ReceiveAsync(peer);
        Assert.Equal("execution_ack", ack.GetProperty("type").GetString());
        // correlation_id carries the execution id, stage repeats the status, and clientMeta comes
        // back as "result".
        Assert.Equal(("x1", "failed", "failed", "r1", "playback_failed", "instance-0001", "control"),
            (ack.GetProperty("correlation_id").GetString(), ack.GetProperty("stage").GetString(),
                ack.GetProperty("status").GetString(), ack.GetProperty("redemption_id").GetString(),
                ack.GetProperty("reason").GetString(), ack.GetProperty("desktop_instance_id").GetString(),
                ack.GetProperty("result").GetProperty("type").GetString()));
        Assert.Equal((3, "d7"), (ack.GetProperty("claim_generation").GetInt32(), ack.GetProperty("dispatch_attempt_id").GetString()));

        // The client answers this request from GetExecutionQueueSnapshot.
        await SendAsync(peer, """{"type":"execution_queue_status_request"}""");
        var status = await ReceiveAsync(peer);
        Assert.Equal("execution_queue_status", status.GetProperty("type").GetString());
        Assert.Equal("instance-0001", status.GetProperty("desktop_instance_id").GetString());
        Assert.Equal("x1", Assert.Single(status.GetProperty("executions").EnumerateArray()).GetProperty("execution_id").GetString());
    }

    /// <summary>Starts the client unless told not to, accepts its socket, reads the auth frame and accepts it.</summary>
    private async Task<(WebSocket Peer, JsonElement Auth)> ConnectAsync(bool start = true)
    {
        if (start)
        {
            await _client.StartAsync();
        }

        var peer = await AcceptAsync();
        var auth = await ReceiveAsync(peer);
        await SendAsync(peer, """{"type":"auth_ok"}""");
        // Waiting for the ready flag means callers start with a fully authenticated session.
        await WaitUntil(() => _client.IsRuntimeSessionReady);
        return (peer, auth);
    }

    private async Task<WebSocket> AcceptAsync()
    {
        // The timeout makes a client that never connects fail the test instead of hanging it.
        var context = await _listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        return (await context.AcceptWebSocketAsync(null)).WebSocket;
    }

    private static Task SendAsync(WebSocket ws, string json)
        => ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

    private static async Task<JsonElement> ReceiveAsync(WebSocket ws)
    {
        // A single receive must hold the whole frame; EndOfMessage asserts this.
        var buffer = new byte[64 * 1024];
        var result = await ws.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(result.EndOfMessage);
        // Clone detaches the element from its document so it stays usable on its own.
        return JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement.Clone();
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls every 10 ms for at most 5 s.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not reached within 5 s");
            await Task.Delay(10);
        }
    }
}
