using System.Net;
using System.Text;
using MidaBex.Models;
using MidaBex.Services;

namespace MidaBex.Tests;

/// <summary>
/// xUnit builds a new instance per test, so each test gets its own listener on its own free port,
/// and the recorded request fields never carry over between tests.
/// </summary>
public sealed class TwitchOAuthTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _host;
    private int _status = 200;
    private string _body = "{}";
    private string? _requestLine;
    private string? _requestBody;

    public TwitchOAuthTests()
    {
        var port = Loopback.FreePort();
        _host = $"http://127.0.0.1:{port}";
        Loopback.Start(_listener, port);
        // Fire-and-forget. The loop ends when Dispose closes the listener and the pending
        // GetContextAsync fails.
        _ = ServeAsync();
    }

    // Plays the app host's refresh endpoint: records the request, answers _status with _body.
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _requestLine = ctx.Request.HttpMethod + " " + ctx.Request.Url!.AbsolutePath;
            using (var reader = new StreamReader(ctx.Request.InputStream))
                _requestBody = await reader.ReadToEndAsync();
            ctx.Response.StatusCode = _status;
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(_body));
            // Closing the response is what lets the client's awaited call complete.
            ctx.Response.Close();
        }
    }

    [Fact]
    public async Task Refresh_posts_the_refresh_token_and_returns_the_new_and_rotated_tokens()
    {
        _body = """{"accessToken":"at-2","refreshToken":"rt-2","expiresAt":1893456000000,"grantedScopes":["chat:read"]}""";

        var payload = await new TwitchOAuthService().RefreshTokenAsync(_host, "rt-1");

        Assert.Equal("POST /api/auth/twitch/desktop/refresh", _requestLine);
        // The request uses a snake_case key, while the response is read with camelCase keys.
        Assert.Equal("""{"refresh_token":"rt-1"}""", _requestBody);
        Assert.Equal("at-2", payload.AccessToken);
        Assert.Equal("rt-2", payload.RefreshToken);
        // The expiry in milliseconds is passed through unchanged.
        Assert.Equal(1893456000000, payload.ExpiresAtUnixMs);
        Assert.Equal(["chat:read"], payload.GrantedScopes!);
    }

    // 400 and 401 mean the refresh token is dead (sign in again); other failures stay transient.
    [Theory]
    [InlineData(400, typeof(TwitchReauthRequiredException))]
    [InlineData(401, typeof(TwitchReauthRequiredException))]
    [InlineData(503, typeof(HttpRequestException))]
    public async Task Refresh_failure_status_decides_between_reauth_and_transient(int status, Type expected)
    {
        _status = status;
        // The body is the same for every row, so only the status code decides which exception is
        // thrown.
        _body = """{"error":"invalid_grant"}""";

        var ex = await Record.ExceptionAsync(() => new TwitchOAuthService().RefreshTokenAsync(_host, "rt-1"));

        Assert.IsType(expected, ex);
    }

    [Fact]
    public void Parse_keeps_the_previous_refresh_token_and_defaults_expiry_to_an_hour()
    {
        // This is captured before Parse, so its default of now plus one hour can't be earlier. The
        // 60_000 ms upper bound allows a minute for the call itself.
        var before = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();

        var payload = TwitchDesktopRefreshPayload.Parse("""{"accessToken":"at"}""", "rt-old");

        Assert.Equal("rt-old", payload.RefreshToken);
        Assert.InRange(payload.ExpiresAtUnixMs, before, before + 60_000);
        // A missing grantedScopes stays null rather than becoming an empty list.
        Assert.Null(payload.GrantedScopes);
    }

    [Theory]
    [InlineData("""{"grantedScopes":[" chat:read ","",5,"chat:edit"]}""", "chat:read|chat:edit")]
    [InlineData("""{"grantedScopes":"chat:read  chat:edit"}""", "chat:read|chat:edit")]
    public void Parse_reads_scopes_from_an_array_or_a_spaced_string(string json, string expected)
    {
        var payload = TwitchDesktopRefreshPayload.Parse(json, "rt");

        Assert.Equal(expected, string.Join('|', payload.GrantedScopes!));
    }

    [Fact]
    public void Plaintext_import_builds_a_session_valid_until_the_stored_expiry()
    {
        var settings = new DesktopSettings
        {
            TwitchAccessToken = "at",
            TwitchRefreshToken = "rt",
            TwitchClientId = "cid",
            TwitchTokenExpiresAtUnixMs = 1893456000000,
        };

        var session = TwitchCredentialStore.TryImportFromPlainSettings(settings, 0, 0, settings.TwitchTokenExpiresAtUnixMs);

        Assert.NotNull(session);
        Assert.True(session.HasAllSecrets);
        Assert.Equal(("at", "rt", "cid"), (session.AccessToken, session.RefreshToken, session.ClientId));
        // The stored Unix milliseconds come back as local-time ticks.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1893456000000).LocalDateTime.Ticks, session.AccessValidUntilLocalTicks);
    }

    [Theory]
    [InlineData("", "rt", "cid")]
    [InlineData("at", " ", "cid")]
    [InlineData("at", "rt", null)]
    public void Plaintext_import_needs_all_three_secrets(string access, string refresh, string? clientId)
    {
        var settings = new DesktopSettings { TwitchAccessToken = access, TwitchRefreshToken = refresh, TwitchClientId = clientId };

        Assert.Null(TwitchCredentialStore.TryImportFromPlainSettings(settings, 0, 0, 0));
    }

    public void Dispose() => _listener.Close();
}
