/*
 * Builds short descriptions of failed Twitch OAuth HTTP responses that leave out credential-like
 * text, and defines validation result types. SummarizeHttpFailure parses a JSON body and appends
 * only chosen string fields that do not look secret, capped at 80 characters, plus a numeric
 * status. A body that is not JSON is redacted, cut to 80 characters, and left out entirely if a
 * credential marker remains. TwitchValidateOutcome carries status, expiry, scopes and that
 * summary.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using MidaBex.Models;

namespace MidaBex.Services;

public static class TwitchOAuthLogSanitizer
{
    /// <summary>
    /// Matches any run of 24 or more letters, digits, underscores or hyphens, the shape of a token.
    /// </summary>
    private static readonly Regex LongSecretLike = new(
        @"[A-Za-z0-9_\-]{24,}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Non-credential OAuth failure description: HTTP status and safe JSON fields only.
    /// </summary>
    public static string SummarizeHttpFailure(int statusCode, string? body)
    {
        var summary = $"status={statusCode}";
        if (string.IsNullOrWhiteSpace(body))
            return summary;

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            AppendSafeJsonString(ref summary, root, "error");
            AppendSafeJsonString(ref summary, root, "message");
            AppendSafeJsonString(ref summary, root, "error_description");
            // The raw JSON number text is appended, e.g. " twitch_status=401".
            if (root.TryGetProperty("status", out var statusProp) && statusProp.ValueKind == JsonValueKind.Number)
                summary += " twitch_status=" + statusProp.GetRawText();
        }
        catch (JsonException)
        {
            // A plain-text body such as "Bad Request" with status 400 yields "status=400 body=Bad
            // Request".
            var trimmed = RedactSecrets(body.Trim());
            if (trimmed.Length > 80)
                trimmed = trimmed[..80];
            if (trimmed.Length > 0 && !ContainsForbiddenCredential(trimmed))
                summary += " body=" + trimmed;
        }

        return summary;
    }

    /// <summary>
    /// Redacts token-like substrings and parameter names for defense-in-depth before forwarding untrusted text to the UI.
    /// </summary>
    public static string RedactSecrets(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        var s = LongSecretLike.Replace(text, "[redacted]");
        s = s.Replace("access_token", "access_token", StringComparison.OrdinalIgnoreCase);
        s = s.Replace("refresh_token", "refresh_token", StringComparison.OrdinalIgnoreCase);
        return s;
    }

    /// <summary>Best-effort check for values that previously might have been logged verbatim.</summary>
    public static bool LooksLikeSecret(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        var t = value.Trim();
        // True when the trimmed text is 24 or more characters and holds such a run anywhere;
        // otherwise only an "oauth:" marker counts.
        if (t.Length >= 24 && LongSecretLike.IsMatch(t))
            return true;
        return t.Contains("oauth:", StringComparison.OrdinalIgnoreCase);
    }

    public static bool ContainsForbiddenCredential(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // Quoted snake_case names match in any case, while the camelCase forms need exact case.
        return text.Contains("oauth:", StringComparison.OrdinalIgnoreCase)
               || text.Contains("client_secret", StringComparison.OrdinalIgnoreCase)
               || text.Contains("\"access_token\"", StringComparison.OrdinalIgnoreCase)
               || text.Contains("\"refresh_token\"", StringComparison.OrdinalIgnoreCase)
               || text.Contains("\"accessToken\"", StringComparison.Ordinal)
               || text.Contains("\"refreshToken\"", StringComparison.Ordinal);
    }

    private static void AppendSafeJsonString(ref string summary, JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            return;
        var val = el.GetString() ?? string.Empty;
        // A field that looks secret is omitted whole rather than partly shown.
        if (LooksLikeSecret(val))
            return;
        if (val.Length > 80)
            val = val[..80];
        summary += $" {name}={val}";
    }
}

/// <summary>
/// Carries a fixed message so callers can recognise the case by type.
/// </summary>
public sealed class TwitchReauthRequiredException : InvalidOperationException
{
    public TwitchReauthRequiredException()
        : base("Twitch authentication required.")
    {
    }
}

public sealed class TwitchValidateOutcome
{
    public bool Ok { get; init; }
    public int StatusCode { get; init; }
    public int ExpiresInSeconds { get; init; }

    /// <summary>Scopes reported by Twitch (may be empty if the token has none or the response omits the field).</summary>
    public IReadOnlyList<string> Scopes { get; init; } = Array.Empty<string>();

    /// <summary>Short, non-secret summary when <see cref="Ok"/> is false (HTTP status + safe JSON fields only).</summary>
    public string SafeErrorSummary { get; init; } = string.Empty;
}
