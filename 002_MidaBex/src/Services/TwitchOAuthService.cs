/*
 * Signs a desktop user in to Twitch through an app host, then refreshes and validates the
 * resulting tokens. Sign-in asks the host to start a flow, opens the returned authorize URL in the
 * browser, and polls the host by state until it reports a result. Refresh posts the stored refresh
 * token to the host, while validation calls the Twitch validate endpoint directly. All requests
 * share one HttpClient with a 25-second timeout. When a logger is given, refresh and validation
 * failures are logged as a sanitized summary rather than the raw response body.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MidaBex.Services;

public sealed class TwitchOAuthService
{
    private readonly HttpClient _httpClient;
    private readonly DiagnosticFileLogger? _log;

    /// <summary>
    /// With a logger, the client comes from HttpRequestDiagnostics tagged "OAUTH"; without one, a
    /// plain client is used. Both get the same 25-second timeout.
    /// </summary>
    public TwitchOAuthService(DiagnosticFileLogger? log = null)
    {
        _log = log;
        _httpClient = log is null
            ? new HttpClient { Timeout = TimeSpan.FromSeconds(25) }
            : HttpRequestDiagnostics.CreateClient(log, "OAUTH", TimeSpan.FromSeconds(25));
    }

    /// <summary>
    /// Returns the tuple once a poll reports any status other than "pending" or "error". A missing
    /// field in that body makes GetProperty throw, and so does a non-success status on any request.
    /// </summary>
    public async Task<(
        string AccessToken,
        string RefreshToken,
        long ExpiresAtUnixMs,
        string Login,
        string DisplayName,
        string ClientId,
        string[] GrantedScopes)> StartDesktopOAuthAsync(string appHost)
    {
        string host = NormalizeHost(appHost);
        HttpResponseMessage startResp = await _httpClient.GetAsync($"{host}/api/auth/twitch/desktop/start").ConfigureAwait(false);
        startResp.EnsureSuccessStatusCode();
        string startBody = await startResp.Content.ReadAsStringAsync().ConfigureAwait(false);
        using JsonDocument startDoc = JsonDocument.Parse(startBody);
        JsonElement startRoot = startDoc.RootElement;
        string state = startRoot.GetProperty("state").GetString() ?? throw new InvalidOperationException("Missing OAuth state");
        string authorizeUrl = startRoot.GetProperty("authorize_url").GetString() ?? throw new InvalidOperationException("Missing authorize URL");

        // UseShellExecute hands the URL to the system's default handler; the user completes
        // consent there while this method polls.
        Process.Start(new ProcessStartInfo(authorizeUrl) { UseShellExecute = true });

        // Polling lasts at most three minutes at 1.5-second intervals, so about 120 polls at most,
        // fewer because each request also takes time; after that a TimeoutException ends the flow.
        DateTimeOffset timeoutAt = DateTimeOffset.UtcNow.AddMinutes(3);
        while (DateTimeOffset.UtcNow < timeoutAt)
        {
            await Task.Delay(TimeSpan.FromSeconds(1.5)).ConfigureAwait(false);
            // The state from the start call is URL-escaped and identifies this flow on every poll.
            HttpResponseMessage pollResp = await _httpClient.GetAsync($"{host}/api/auth/twitch/desktop/poll?state={Uri.EscapeDataString(state)}").ConfigureAwait(false);
            pollResp.EnsureSuccessStatusCode();
            string pollBody = await pollResp.Content.ReadAsStringAsync().ConfigureAwait(false);

            using JsonDocument pollDoc = JsonDocument.Parse(pollBody);
            JsonElement poll = pollDoc.RootElement;
            // A null status is treated as still pending.
            string status = poll.GetProperty("status").GetString() ?? "pending";

            if (status == "pending")
                continue;
            // Uses the host's error text when present and a string, otherwise a generic message.
            if (status == "error")
                throw new InvalidOperationException(poll.TryGetProperty("error", out JsonElement errEl) ? errEl.GetString() ?? "Desktop OAuth failed" : "Desktop OAuth failed");

            string[] scopes = ParseScopesProperty(poll);

            return (
                poll.GetProperty("accessToken").GetString() ?? string.Empty,
                poll.GetProperty("refreshToken").GetString() ?? string.Empty,
                poll.GetProperty("expiresAt").GetInt64(),
                poll.GetProperty("login").GetString() ?? string.Empty,
                poll.GetProperty("displayName").GetString() ?? string.Empty,
                poll.GetProperty("clientId").GetString() ?? string.Empty,
                scopes
            );
        }

        throw new TimeoutException("OAuth timed out");
    }

    /// <summary>Refresh via app host using the stored refresh token.</summary>
    public async Task<TwitchDesktopRefreshPayload> RefreshTokenAsync(
        string appHost,
        string refreshToken,
        CancellationToken cancellationToken = default)
    {
        // A blank refresh token cannot succeed, so the caller is told to sign in again without any
        // network call.
        if (string.IsNullOrWhiteSpace(refreshToken))
            throw new TwitchReauthRequiredException();

        string host = NormalizeHost(appHost);
        using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, $"{host}/api/auth/twitch/desktop/refresh");
        // The body is {"refresh_token": "<token>"}, built from a dictionary so the token is
        // JSON-escaped.
        string json = JsonSerializer.Serialize(new Dictionary<string, string> { ["refresh_token"] = refreshToken });
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using HttpResponseMessage resp = await _httpClient.SendAsync(req, cancellationToken).ConfigureAwait(false);
        string body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The summary is built before the status checks so both the log line and the exception
        // message carry it instead of the raw body.
        string safeSummary = TwitchOAuthLogSanitizer.SummarizeHttpFailure((int)resp.StatusCode, body);
        if (!resp.IsSuccessStatusCode)
            _log?.LogHttp(DiagnosticSeverity.Warn, $"OAUTH refresh {safeSummary}");

        // A 400 or 401 from the host is turned into a re-authentication exception; other
        // non-success codes become HttpRequestException below.
        if (resp.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Unauthorized)
            throw new TwitchReauthRequiredException();

        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Twitch token refresh failed ({safeSummary}).");

        // The previous refresh token is passed as the fallback for responses that do not return a
        // new one.
        TwitchDesktopRefreshPayload payload = TwitchDesktopRefreshPayload.Parse(body, refreshToken);
        // A success status without an access token still counts as a failure.
        if (string.IsNullOrWhiteSpace(payload.AccessToken))
            throw new HttpRequestException("Twitch token refresh returned no access token.");

        return payload;
    }

    /// <summary>Validate an access token and return its granted scopes.</summary>
    public async Task<IReadOnlyList<string>> ValidateAccessTokenAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        // Drops the failure classification; callers that need to tell a rejected token from other
        // failures use the detailed method.
        TwitchValidateOutcome outcome = await ValidateAccessTokenDetailedAsync(accessToken, cancellationToken).ConfigureAwait(false);
        return outcome.Scopes;
    }

    /// <summary>Validate with failure classification.</summary>
    public async Task<TwitchValidateOutcome> ValidateAccessTokenDetailedAsync(
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, "https://id.twitch.tv/oauth2/validate");
        // The validate endpoint is called with the "OAuth" authorization scheme followed by the
        // token.
        req.Headers.Authorization = new AuthenticationHeaderValue("OAuth", accessToken);
        using HttpResponseMessage resp = await _httpClient.SendAsync(req, cancellationToken).ConfigureAwait(false);
        string body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // Non-success results come back as an outcome with Ok false, carrying the status and
        // sanitized summary, instead of an exception.
        if (!resp.IsSuccessStatusCode)
        {
            string safeSummary = TwitchOAuthLogSanitizer.SummarizeHttpFailure((int)resp.StatusCode, body);
            _log?.LogHttp(DiagnosticSeverity.Warn, $"OAUTH validate {safeSummary}");
            return new TwitchValidateOutcome
            {
                Ok = false,
                StatusCode = (int)resp.StatusCode,
                SafeErrorSummary = safeSummary
            };
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;
            int expiresIn = 0;
            // A missing or non-integer expires_in leaves 0, and a negative value is clamped, so -5
            // becomes 0.
            if (root.TryGetProperty("expires_in", out JsonElement expEl) && expEl.TryGetInt32(out int e))
                expiresIn = Math.Max(0, e);

            List<string> list = new();
            // Only string entries are kept, trimmed; blank strings, numbers and nulls are skipped,
            // and a missing or non-array field gives an empty list.
            if (root.TryGetProperty("scopes", out JsonElement scopes) && scopes.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in scopes.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        string? s = item.GetString();
                        if (!string.IsNullOrWhiteSpace(s))
                            list.Add(s.Trim());
                    }
                }
            }

            return new TwitchValidateOutcome
            {
                Ok = true,
                StatusCode = (int)resp.StatusCode,
                ExpiresInSeconds = expiresIn,
                Scopes = list
            };
        }
        catch (JsonException)
        {
            // An unparseable success body is reported with a summary built from the status alone,
            // so no body text enters it.
            return new TwitchValidateOutcome
            {
                Ok = false,
                StatusCode = (int)resp.StatusCode,
                SafeErrorSummary = $"status={(int)resp.StatusCode} parse_error"
            };
        }
    }

    /// <summary>
    /// Accepts grantedScopes as an array of strings or as one space-separated string, so "chat:read
    /// chat:edit" yields two entries. An absent field or any other kind yields an empty array, and
    /// duplicates are kept.
    /// </summary>
    private static string[] ParseScopesProperty(JsonElement poll)
    {
        if (!poll.TryGetProperty("grantedScopes", out JsonElement scopesEl))
            return Array.Empty<string>();

        if (scopesEl.ValueKind == JsonValueKind.Array)
        {
            List<string> list = new();
            foreach (JsonElement item in scopesEl.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    string? s = item.GetString();
                    if (!string.IsNullOrWhiteSpace(s))
                        list.Add(s.Trim());
                }
            }

            return list.ToArray();
        }

        if (scopesEl.ValueKind == JsonValueKind.String)
        {
            string raw = scopesEl.GetString() ?? "";
            return raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        return Array.Empty<string>();
    }

    private static string NormalizeHost(string appHost)
    {
        // TrimEnd removes every trailing slash, so "example.com//" becomes "example.com"; a value
        // made only of spaces and slashes ends up empty and throws.
        string host = (appHost ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(host))
            throw new InvalidOperationException("App Host is required");
        if (!host.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            host = "https://" + host;
        return host;
    }
}

/// <summary>Parsed result of desktop refresh (access token, rotated refresh token, optional scopes).</summary>
public sealed class TwitchDesktopRefreshPayload
{
    public string AccessToken { get; init; } = "";
    public string RefreshToken { get; init; } = "";
    public long ExpiresAtUnixMs { get; init; }
    public string[]? GrantedScopes { get; init; }

    /// <summary>
    /// Each field falls back to a default instead of failing, and a blank body is parsed as an
    /// empty object so every field takes its default. A body that is not JSON still throws from
    /// JsonDocument.Parse.
    /// </summary>
    public static TwitchDesktopRefreshPayload Parse(string json, string previousRefreshToken)
    {
        using JsonDocument doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        JsonElement root = doc.RootElement;
        string accessToken = root.TryGetProperty("accessToken", out JsonElement at)
            ? at.GetString() ?? ""
            : "";
        string refreshToken = root.TryGetProperty("refreshToken", out JsonElement rt)
            ? rt.GetString() ?? ""
            : "";
        // When the host returns no new refresh token, the old one stays in use.
        if (string.IsNullOrWhiteSpace(refreshToken))
            refreshToken = previousRefreshToken;

        long expiresAt;
        // Without an integer expiresAt, the token is assumed to expire one hour from now, in Unix
        // milliseconds.
        if (root.TryGetProperty("expiresAt", out JsonElement ea) && ea.TryGetInt64(out long ms))
            expiresAt = ms;
        else
            expiresAt = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();

        // Null means the response said nothing about scopes, as opposed to an empty array when it
        // reported none.
        string[]? scopes = null;
        if (root.TryGetProperty("grantedScopes", out JsonElement gs))
            scopes = ParseScopeElement(gs);

        return new TwitchDesktopRefreshPayload
        {
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            ExpiresAtUnixMs = expiresAt,
            GrantedScopes = scopes
        };
    }

    /// <summary>
    /// Same rules as the poll scope parsing in the service: string array entries trimmed with
    /// blanks dropped, or one space-separated string split.
    /// </summary>
    private static string[] ParseScopeElement(JsonElement gs)
    {
        if (gs.ValueKind == JsonValueKind.Array)
        {
            List<string> list = new();
            foreach (JsonElement item in gs.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    string? s = item.GetString();
                    if (!string.IsNullOrWhiteSpace(s))
                        list.Add(s.Trim());
                }
            }

            return list.ToArray();
        }

        if (gs.ValueKind == JsonValueKind.String)
        {
            string raw = gs.GetString() ?? "";
            return raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        return Array.Empty<string>();
    }
}
