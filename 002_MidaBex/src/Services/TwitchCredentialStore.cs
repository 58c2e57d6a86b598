/*
 * Stores a Twitch OAuth session in a single file encrypted with DPAPI for the current Windows
 * user, so only that account can decrypt it. Write validates the session, stamps the first full
 * sign-in time, serializes a private payload with short JSON keys and overwrites the file. TryRead
 * reverses this and reports failure instead of throwing. The static helpers move tokens out of
 * plain settings: TryImportFromPlainSettings builds a session whose expiry comes from
 * ComputeValidUntilLocalTicks, and StripTokensFromSettings blanks the token and expiry fields.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MidaBex.Models;

namespace MidaBex.Services;

/// <summary>
/// Holds Twitch OAuth session material encrypted with Windows DPAPI (CurrentUser).
/// File: <c>twitch_oauth.protected</c> in the given app data directory.
/// </summary>
public sealed class TwitchCredentialStore
{
    private readonly string _path;

    public TwitchCredentialStore(string appDataDirectory)
    {
        _path = Path.Combine(appDataDirectory ?? throw new ArgumentNullException(nameof(appDataDirectory)), "twitch_oauth.protected");
    }

    /// <summary>
    /// session is never null on return: any failure leaves an empty session, and the result is true
    /// only when HasAllSecrets holds for the decrypted data.
    /// </summary>
    public bool TryRead(out DesktopTwitchSession session)
    {
        session = new DesktopTwitchSession();
        try
        {
            if (!File.Exists(_path))
                return false;
            var buf = File.ReadAllBytes(_path);
            // Files shorter than 8 bytes are rejected before decryption is attempted.
            if (buf is null || buf.Length < 8)
                return false;
            // Decryption or JSON errors land in the catch, so a corrupted file or one written by
            // another user reads as no session.
            var plain = ProtectedData.Unprotect(buf, null, DataProtectionScope.CurrentUser);
            var payload = JsonSerializer.Deserialize<EncryptedPayload>(Encoding.UTF8.GetString(plain));
            if (payload is null || string.IsNullOrWhiteSpace(payload.AccessToken))
                return false;
            session = new DesktopTwitchSession
            {
                AccessToken = payload.AccessToken,
                RefreshToken = payload.RefreshToken ?? string.Empty,
                ClientId = payload.ClientId ?? string.Empty,
                AccessValidUntilLocalTicks = payload.AccessValidUntilLocalTicks,
                FirstFullAuthLocalTicks = payload.FirstFullAuthLocalTicks,
            };
            return session.HasAllSecrets;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Throws before touching the file when a required secret is missing, so an incomplete session
    /// never replaces a stored one.
    /// </summary>
    public void Write(DesktopTwitchSession session, bool isFullOAuthCompletion)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));
        if (!session.HasAllSecrets)
            throw new InvalidOperationException("Session is missing required token fields.");
        // A full OAuth completion always restamps the first-auth time to now. A refresh keeps the
        // stored value and only fills it in when it is zero.
        if (isFullOAuthCompletion)
        {
            session = session with { FirstFullAuthLocalTicks = DateTime.Now.Ticks };
        }
        else if (session.FirstFullAuthLocalTicks == 0)
        {
            // Refresh-only path without a prior sign-in: initialize from now.
            session = session with { FirstFullAuthLocalTicks = DateTime.Now.Ticks };
        }

        var payload = new EncryptedPayload
        {
            AccessToken = session.AccessToken,
            RefreshToken = session.RefreshToken,
            ClientId = session.ClientId,
            AccessValidUntilLocalTicks = session.AccessValidUntilLocalTicks,
            FirstFullAuthLocalTicks = session.FirstFullAuthLocalTicks,
        };
        var json = JsonSerializer.Serialize(payload);
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        // Creates the directory if needed; WriteAllBytes then replaces any earlier file.
        Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? ".");
        File.WriteAllBytes(_path, cipher);
    }

    /// <summary>
    /// Delete failures are ignored, so a later TryRead may still find the file.
    /// </summary>
    public void Clear()
    {
        try
        {
            if (File.Exists(_path))
                File.Delete(_path);
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Builds a session from token fields still held in the plain JSON settings.
    /// </summary>
    public static DesktopTwitchSession? TryImportFromPlainSettings(
        DesktopSettings settings,
        long expiresAtFromOAuthUnixMs,
        long expiresInFromRefresh,
        long tokenExpiresFallback)
    {
        // All three token fields must be non-blank, otherwise there is nothing to import.
        if (string.IsNullOrWhiteSpace(settings.TwitchAccessToken) ||
            string.IsNullOrWhiteSpace(settings.TwitchRefreshToken) ||
            string.IsNullOrWhiteSpace(settings.TwitchClientId))
        {
            return null;
        }

        var validUntilTicks = ComputeValidUntilLocalTicks(
            expiresAtFromOAuthUnixMs, expiresInFromRefresh, tokenExpiresFallback);
        // The import moment is recorded as the first full sign-in time.
        var firstDesignTicks = DateTime.Now.Ticks;
        return new DesktopTwitchSession
        {
            AccessToken = settings.TwitchAccessToken!,
            RefreshToken = settings.TwitchRefreshToken!,
            ClientId = settings.TwitchClientId!,
            AccessValidUntilLocalTicks = validUntilTicks,
            FirstFullAuthLocalTicks = firstDesignTicks,
        };
    }

    /// <summary>
    /// The client id stays in settings; only the tokens and their expiry are cleared.
    /// </summary>
    public static void StripTokensFromSettings(DesktopSettings s)
    {
        s.TwitchAccessToken = string.Empty;
        s.TwitchRefreshToken = string.Empty;
        s.TwitchTokenExpiresAtUnixMs = 0;
    }

    /// <summary>
    /// The sources are checked in this order: a positive refresh expires_in in seconds, then the
    /// OAuth expiry in Unix milliseconds, then the settings fallback, then one hour from now. For
    /// example, expiresInFromRefresh 3600 gives now plus one hour whatever the other two values
    /// are. Both millisecond values are converted to local time before taking ticks.
    /// </summary>
    public static long ComputeValidUntilLocalTicks(long expiresAtFromOAuthUnixMs, long expiresInFromRefresh, long settingsFallbackUnixMs)
    {
        if (expiresInFromRefresh > 0)
        {
            var local = DateTime.Now.AddSeconds(expiresInFromRefresh);
            return local.Ticks;
        }
        if (expiresAtFromOAuthUnixMs > 0)
        {
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(expiresAtFromOAuthUnixMs).LocalDateTime;
            return dt.Ticks;
        }
        if (settingsFallbackUnixMs > 0)
        {
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(settingsFallbackUnixMs).LocalDateTime;
            return dt.Ticks;
        }
        return DateTime.Now.AddHours(1).Ticks;
    }

    /// <summary>
    /// The JSON keys are the on-disk format. Changing them leaves AccessToken null in existing
    /// files, so TryRead reports no session.
    /// </summary>
    private sealed class EncryptedPayload
    {
        [JsonPropertyName("at")]
        public string? AccessToken { get; set; }

        [JsonPropertyName("rt")]
        public string? RefreshToken { get; set; }

        [JsonPropertyName("cid")]
        public string? ClientId { get; set; }

        [JsonPropertyName("vLocal")]
        public long AccessValidUntilLocalTicks { get; set; }

        [JsonPropertyName("firstLocal")]
        public long FirstFullAuthLocalTicks { get; set; }
    }
}
