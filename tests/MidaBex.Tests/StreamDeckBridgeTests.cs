using System.Net;
using System.Text.Json;
using MidaBex.Services.StreamDeckBridge;

namespace MidaBex.Tests;

/// <summary>
/// Each test gets its own temp folder, auth store, router and server on a free port.
/// </summary>
public sealed class StreamDeckBridgeTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("mbx-deck-").FullName;
    private readonly Host _host = new();
    private StreamDeckBridgeRouter _router = null!;
    private StreamDeckLoopbackHttpServer _server = null!;
    private HttpClient _http = null!;

    public async Task InitializeAsync()
    {
        // The health endpoint echoes the version from this provider.
        _router = new StreamDeckBridgeRouter(new StreamDeckBridgeAuthStore(_dir), _host, () => "9.8.7");
        _server = new StreamDeckLoopbackHttpServer(_router, _dir);
        await _server.StartAsync(Loopback.FreePort());
        _http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + _server.Port), Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _server.DisposeAsync();
        // Disposing the server must remove the discovery file it wrote.
        Assert.False(File.Exists(StreamDeckBridgeContract.DiscoveryPath(_dir)));
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Health_AnswersUnpaired_AndDiscoveryNamesThePort()
    {
        using var resp = await _http.GetAsync("/v1/health");

        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        var health = JsonSerializer.Deserialize<StreamDeckHealthDto>(await resp.Content.ReadAsStringAsync())!;
        // Pairing is required because the fresh auth store holds no token.
        Assert.Equal(("production", "9.8.7", true, false), (health.Channel, health.DesktopVersion, health.PairingRequired, health.Paired));
        var discovery = JsonSerializer.Deserialize<StreamDeckBridgeDiscoveryFile>(
            File.ReadAllText(StreamDeckBridgeContract.DiscoveryPath(_dir)), StreamDeckBridgeJson.Options)!;
        Assert.Equal(_server.Port, discovery.Port);
    }

    /// <summary>
    /// The origin row expects 403, not 401, with no token at all. So a browser Origin is refused
    /// before the token is checked.
    /// </summary>
    [Theory]
    [InlineData(null, null, 401, "UNAUTHORIZED")]
    [InlineData("Bearer scc_pair_0000000000000000000000000000000000000000000000000000000000000000", null, 401, "UNAUTHORIZED")]
    [InlineData(null, "https://page.example", 403, "ORIGIN_REJECTED")]
    public async Task Command_WithoutValidTokenOrFromABrowser_IsRefused(string? auth, string? origin, int status, string code)
    {
        using var req = new HttpRequestMessage(HttpMethod.Put, "/v1/chaos") { Content = new StringContent("{\"enabled\":false}") };
        if (auth != null)
            req.Headers.TryAddWithoutValidation("Authorization", auth);
        if (origin != null)
            req.Headers.TryAddWithoutValidation("Origin", origin);

        using var resp = await _http.SendAsync(req);

        Assert.Equal(status, (int)resp.StatusCode);
        Assert.Contains(code, await resp.Content.ReadAsStringAsync());
        // A refusal never reaches the desktop host.
        Assert.Equal(0, _host.Calls);
    }

    [Fact]
    public async Task Pairing_FiveWrongCodesClearTheShownCode()
    {
        async Task<string> PostAsync(string path, string? code = null)
        {
            using var resp = await _http.PostAsync(path, new StringContent(code == null ? "" : $"{{\"code\":\"{code}\"}}"));
            return await resp.Content.ReadAsStringAsync();
        }

        // A matching code would issue a DPAPI-protected token, which needs Windows.
        await PostAsync("/v1/pair/begin");
        var code = _router.PeekPairingCodeForTests()!;
        // Adding one modulo 1,000,000 always gives a different six-digit code; for example, 999999
        // becomes 000000.
        var wrong = ((int.Parse(code) + 1) % 1_000_000).ToString("D6");
        for (var i = 0; i < 5; i++)
            Assert.Contains("PAIRING_REJECTED", await PostAsync("/v1/pair/complete", wrong));
        // After five wrong codes the right code is answered as expired.
        Assert.Contains("PAIRING_EXPIRED", await PostAsync("/v1/pair/complete", code));
    }

    /// <summary>
    /// Counts every call so that refusal tests can assert the host was never reached.
    /// </summary>
    private sealed class Host : IStreamDeckDesktopHost
    {
        public int Calls;
        public StreamDeckStatusDto ReadStatus() { Calls++; return new StreamDeckStatusDto(); }
        public void SetChaosEnabled(bool enabled) => Calls++;
        public Task SetWebsocketConnectedAsync(bool connected) { Calls++; return Task.CompletedTask; }
        public void SetPassThrough(string id, bool enabled) => Calls++;
        public bool TogglePassThrough(string id) { Calls++; return true; }
        public Task<StreamDeckTwitchReconnectResult> ReconnectTwitchChatAsync() { Calls++; return Task.FromResult(StreamDeckTwitchReconnectResult.Success); }
        public StreamDeckVolumeStatusDto SetVolume(string category, int? percent, int? delta, bool? toggleMute = null, bool? muted = null) { Calls++; return new(); }
    }
}
