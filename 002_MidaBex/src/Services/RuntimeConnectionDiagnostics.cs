/*
 * Turns connection inputs into redacted text for display and logs, and maps connection failures
 * onto RuntimeConnectionPhase values. URLs are reduced to host or endpoint, auth keys to a short
 * hash prefix, and messages or close reasons that look like they hold credentials are redacted or
 * dropped. ClassifyConnectException and ClassifyClose choose a phase. UserCopy turns a phase into
 * user-facing text, and TechnicalSummary and FormatDetails build the diagnostic text. All members
 * are static and share no state.
 */
using System;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Text;

namespace MidaBex.Services;

public static class RuntimeConnectionDiagnostics
{
    public static string DiagnosticEnvironmentName => "Production";

    /// <summary>
    /// Returns only the host so paths, queries and credentials in the URL never reach output. Blank
    /// input gives "(none)"; input that does not parse as an absolute URI after trimming, or parses
    /// with an empty host, gives "(invalid)".
    /// </summary>
    public static string SafeHost(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return "(none)";
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u))
            return "(invalid)";
        return string.IsNullOrWhiteSpace(u.Host) ? "(invalid)" : u.Host;
    }

    public static string SafeEndpoint(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return "(none)";
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u))
            return "(invalid)";
        return u.GetLeftPart(UriPartial.Path);
    }

    /// <summary>
    /// Gives the first 12 lowercase hex characters of the SHA-256 of the trimmed key's UTF-8 bytes,
    /// so two keys can be told apart without showing either. A null or whitespace-only key gives an
    /// empty string, not a hash.
    /// </summary>
    public static string AuthKeyFingerprint(string? authKey)
    {
        var t = (authKey ?? string.Empty).Trim();
        if (t.Length == 0)
            return "";
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(t)))
            .ToLowerInvariant()[..12];
    }

    /// <summary>
    /// A case-insensitive substring check against three markers. Note that "bearer " includes its
    /// trailing space.
    /// </summary>
    public static bool LooksLikeSecret(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;
        return text.Contains("auth_key", StringComparison.OrdinalIgnoreCase)
               || text.Contains("bearer ", StringComparison.OrdinalIgnoreCase)
               || text.Contains("access_token", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Redaction is checked on the whole trimmed message before truncation, so a marker past
    /// character 240 still redacts it. A 300-character clean message becomes its first 240
    /// characters plus "...", 243 in total.
    /// </summary>
    public static string SanitizeExceptionMessage(string? message)
    {
        var m = (message ?? string.Empty).Trim();
        if (m.Length == 0)
            return "";
        if (LooksLikeSecret(m))
            return "(redacted)";
        return m.Length > 240 ? m[..240] + "..." : m;
    }

    /// <summary>
    /// Walks from the outer exception inward, and the first level that matches decides the phase. A
    /// SocketException always returns at its level, so exceptions nested under it are never
    /// inspected.
    /// </summary>
    public static RuntimeConnectionPhase ClassifyConnectException(Exception ex)
    {
        for (Exception? walk = ex; walk != null; walk = walk.InnerException)
        {
            if (walk is AuthenticationException)
                return RuntimeConnectionPhase.TlsFailed;
            if (walk is SocketException se)
            {
                return se.SocketErrorCode switch
                {
                    SocketError.NetworkUnreachable or SocketError.TimedOut or SocketError.ConnectionRefused
                        or SocketError.HostUnreachable or SocketError.HostNotFound or SocketError.TryAgain
                        => RuntimeConnectionPhase.ServerUnavailable,
                    _ => RuntimeConnectionPhase.ConnectionError
                };
            }

            // Message tests run in a fixed order, so a message containing both "certificate" and
            // "503" is classed as TlsFailed. Status codes match as plain substrings, so "404"
            // anywhere in the text counts.
            var msg = walk.Message ?? string.Empty;
            if (ContainsAny(msg, "ssl", "tls", "certificate", "trust", "schannel"))
                return RuntimeConnectionPhase.TlsFailed;
            if (ContainsAny(msg, "502", "503", "504", "521", "522", "523"))
                return RuntimeConnectionPhase.ServerUnavailable;
            if (ContainsAny(msg, "401", "403", "404", "426", "status code"))
                return RuntimeConnectionPhase.HandshakeFailed;
            if (ContainsAny(msg, "no such host", "name or service not known", "connection refused",
                    "timed out", "actively refused", "network is unreachable", "unable to connect"))
                return RuntimeConnectionPhase.ServerUnavailable;
        }

        // Only the outermost exception's type is tested here. A WebSocketException whose chain
        // matched nothing above becomes HandshakeFailed.
        return ex is WebSocketException ? RuntimeConnectionPhase.HandshakeFailed : RuntimeConnectionPhase.ConnectionError;
    }

    /// <summary>
    /// Once authenticated, every close maps to ConnectionError whatever its code. Before that, only
    /// codes 4001, 4003 and 4008 mean AuthenticationFailed. A null code or any other code gives
    /// ConnectionError.
    /// </summary>
    public static RuntimeConnectionPhase ClassifyClose(int? closeCode, bool authSent, bool authenticated)
    {
        if (authenticated)
            return RuntimeConnectionPhase.ConnectionError;
        return closeCode is 4001 or 4003 or 4008
            ? RuntimeConnectionPhase.AuthenticationFailed
            : RuntimeConnectionPhase.ConnectionError;
    }

    /// <summary>
    /// Matching trims the input and ignores case. Any code starting with "ACCOUNT_" counts, such as
    /// "account_locked".
    /// </summary>
    public static bool IsAuthenticationErrorCode(string? code)
    {
        var c = (code ?? string.Empty).Trim();
        return c.Equals("AUTH_FAILED", StringComparison.OrdinalIgnoreCase)
               || c.Equals("RATE_LIMITED", StringComparison.OrdinalIgnoreCase)
               || c.Equals("beta_access_required", StringComparison.OrdinalIgnoreCase)
               || c.StartsWith("ACCOUNT_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps the same codes that IsAuthenticationErrorCode accepts onto the close codes that
    /// ClassifyClose treats as authentication failures: AUTH_FAILED to 4001, RATE_LIMITED to 4008,
    /// and the others to 4003. Unrecognised or blank codes give null.
    /// </summary>
    public static int? CloseCodeForAuthError(string? code)
    {
        var c = (code ?? string.Empty).Trim();
        if (c.Equals("AUTH_FAILED", StringComparison.OrdinalIgnoreCase))
            return 4001;
        if (c.Equals("RATE_LIMITED", StringComparison.OrdinalIgnoreCase))
            return 4008;
        if (c.Equals("beta_access_required", StringComparison.OrdinalIgnoreCase)
            || c.StartsWith("ACCOUNT_", StringComparison.OrdinalIgnoreCase))
            return 4003;
        return IsAuthenticationErrorCode(c) ? 4003 : null;
    }

    public static string FormatDetails(RuntimeConnectionSnapshot snap)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Environment: {snap.Environment}");
        sb.AppendLine($"Server: {snap.SafeHost}");
        sb.AppendLine($"Status: {snap.CompactStatus}");
        // The "u" format writes a sortable universal time such as "2000-01-01 00:00:00Z".
        sb.AppendLine($"Last attempt: {snap.LastAttemptUtc:u}");
        if (!string.IsNullOrWhiteSpace(snap.AttemptId))
            sb.AppendLine($"Attempt ID: {snap.AttemptId}");
        if (snap.CloseCode.HasValue)
            sb.AppendLine($"WebSocket close code: {snap.CloseCode.Value}");
        if (!string.IsNullOrWhiteSpace(snap.CloseReason))
        {
            // Unlike TechnicalSummary, which drops a secret-looking close reason entirely, this
            // keeps the line and shows "(redacted)".
            var reason = LooksLikeSecret(snap.CloseReason) ? "(redacted)" : snap.CloseReason.Trim();
            sb.AppendLine($"Close reason: {reason}");
        }
        sb.AppendLine($"Reconnect attempt: {snap.ReconnectAttempt}");
        if (!string.IsNullOrWhiteSpace(snap.TechnicalSummary))
            sb.AppendLine(snap.TechnicalSummary);
        // TrimEnd removes the trailing newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Returns a title, a longer body and a compact status label for each phase. Any phase not
    /// listed, including ConnectionError, falls to the generic connection-failed text.
    /// </summary>
    public static (string Title, string Body, string Compact) UserCopy(RuntimeConnectionPhase phase)
    {
        return phase switch
        {
            RuntimeConnectionPhase.Connecting => (
                "Connecting",
                "Connecting to ZensaZa Controls…",
                "Connecting..."),
            RuntimeConnectionPhase.Reconnecting => (
                "Reconnecting",
                "The Desktop is trying to reconnect to ZensaZa Controls.",
                "Reconnecting..."),
            RuntimeConnectionPhase.Connected => (
                "Connected",
                "Connected to ZensaZa Controls.",
                "Connected"),
            RuntimeConnectionPhase.Disconnected => (
                "Disconnected",
                "Disconnected from ZensaZa Controls.",
                "Disconnected"),
            RuntimeConnectionPhase.TlsFailed => (
                "Secure connection failed",
                "The Desktop could not establish a secure TLS connection to the ZensaZa Controls server.",
                "Secure connection failed"),
            RuntimeConnectionPhase.ServerUnavailable => (
                "Unable to reach ZensaZa Controls",
                "The Desktop could not reach the server. Check your internet connection and try again.",
                "Unable to reach server"),
            RuntimeConnectionPhase.HandshakeFailed => (
                "ZensaZa Controls connection failed",
                "The Desktop could not establish a secure connection to the ZensaZa Controls server. " +
                "Check your internet connection, environment selection, and connection settings, then try again.\n\n" +
                "Error: WebSocket handshake failed",
                "Connection failed"),
            RuntimeConnectionPhase.AuthenticationFailed => (
                "ZensaZa Controls authentication failed",
                "The Desktop reached the server, but the server rejected the connection credentials. " +
                "Verify that this Desktop is using the correct ZensaZa Controls auth key and environment, then reconnect.",
                "Authentication failed"),
            RuntimeConnectionPhase.Authenticating => (
                "Authenticating",
                "The Desktop reached the server and is verifying credentials.",
                "Authenticating..."),
            _ => (
                "Connection failed",
                "The Desktop could not stay connected to ZensaZa Controls. Check your internet connection and try again.",
                "Connection failed")
        };
    }

    /// <summary>
    /// Builds one space-separated line of key=value pairs, beginning with the phase. Each optional
    /// part is left out when blank, so a phase with no other data yields just "phase=Connecting".
    /// </summary>
    public static string TechnicalSummary(
        RuntimeConnectionPhase phase,
        string? exceptionType,
        string? exceptionMessage,
        int? closeCode,
        string? closeReason,
        string? httpHint = null)
    {
        var sb = new StringBuilder();
        sb.Append("phase=").Append(phase);
        if (!string.IsNullOrWhiteSpace(exceptionType))
            sb.Append(" exception_type=").Append(exceptionType);
        // The message always goes through SanitizeExceptionMessage, so it is either truncated to
        // 240 characters plus "...", replaced by "(redacted)", or left out when blank.
        var msg = SanitizeExceptionMessage(exceptionMessage);
        if (!string.IsNullOrWhiteSpace(msg))
            sb.Append(" message=").Append(msg);
        if (closeCode.HasValue)
            sb.Append(" close_code=").Append(closeCode.Value);
        if (!string.IsNullOrWhiteSpace(closeReason) && !LooksLikeSecret(closeReason))
            sb.Append(" close_reason=").Append(closeReason.Trim());
        if (!string.IsNullOrWhiteSpace(httpHint))
            sb.Append(" http_status=").Append(httpHint);
        return sb.ToString();
    }

    /// <summary>
    /// Case-insensitive ordinal search that stops at the first needle found. With no needles it
    /// returns false.
    /// </summary>
    private static bool ContainsAny(string text, params string[] needles)
    {
        foreach (var n in needles)
        {
            if (text.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }
}
