/*
 * Keeps Twitch chat connected and turns overlay media references into URLs the player can load. A
 * reconnect refreshes the token, reloads emotes into the chat window and then restarts IRC under a
 * lock. Failures that look like a dead session fall back to browser sign-in, and a rejected
 * refresh token sets a flag that stops later IRC starts. Asset resolution asks the asset cache
 * about the raw URL, then about fallback candidates, and finally returns the raw URL made absolute
 * against the app host. Status changes update shared fields that the runtime UI reads.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using MidaBex.Models;
using MidaBex.Services;
using MidaBex.Services.Media;
using MidaBex.Services.Media.Intelligence;
using MidaBex.Windows;

namespace MidaBex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Camel-case names and no indentation, so one serialized payload stays on a single log line.
    /// </summary>
    private static readonly JsonSerializerOptions ChatPayloadLogJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    private async Task ReconnectTwitchChatAsync()
    {
        // Settings are pulled from the UI before the credential check and before
        // _settings.TwitchLogin is used below.
        PullSettingsFromUi();

        if (!HasUsableTwitchCredentials())
        {
            SetTwitchTransientStatus("Opening Twitch sign-in in your browser...");
            // Without credentials the sign-in flow takes over chat startup, so nothing else runs
            // here.
            await RunTwitchSignInAndChatAsync().ConfigureAwait(true);
            return;
        }

        // The finally block turns the buttons back on for every path, including the sign-in
        // fallback that returns from inside catch.
        SetTwitchButtonsEnabled(false);
        try
        {
            // Clears the refresh retry state so this manual reconnect starts without earlier
            // attempts counted against it.
            _twitchRefreshRetry.Reset();
            await EnsureValidTwitchAccessTokenAsync().ConfigureAwait(true);
            // Emotes are fetched with the token that may just have been refreshed, and they are
            // handed to the chat window before IRC starts.
            await _emoteService.RefreshAsync(
                    _settings.TwitchLogin,
                    _twitchSession.ClientId,
                    _twitchSession.AccessToken,
                    CancellationToken.None)
                .ConfigureAwait(true);
            _chatWindow.SetEmotes(_emoteService.Current);
            _diag.LogChat(
                DiagnosticSeverity.Info,
                $"EMOTES loaded={_emoteService.Current.Count} login={_settings.TwitchLogin}");
            // forceRestart is true, so an existing connection is torn down and opened again rather
            // than kept.
            await EnsureIrcStartedAsync(true).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            var message = ex.Message ?? string.Empty;
            // Any InvalidOperationException counts as a dead session. That includes the
            // TwitchReauthRequiredException from EnsureValidTwitchAccessTokenAsync and the "Missing Twitch login or
            // access token" throw from EnsureIrcStartedAsync. Messages mentioning refresh or
            // sign-in are treated the same way and fall back to a full browser sign-in.
            if (ex is InvalidOperationException
                || message.Contains("refresh", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Sign in", StringComparison.OrdinalIgnoreCase))
            {
                SetTwitchTransientStatus("Session invalid — opening Twitch sign-in...");
                await RunTwitchSignInAndChatAsync().ConfigureAwait(true);
                return;
            }

            // Any other error only shows as status text and does not trigger a new sign-in.
            SetTwitchTransientStatus($"Chat reconnect failed: {ex.Message}");
        }
        finally
        {
            SetTwitchButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Refreshes and persists the Twitch access token when needed through
    /// RefreshTwitchTokenIfNeededAsync; true while a usable session remains. A
    /// TwitchReauthRequiredException is left to the callers, which ask for a new sign-in.
    /// </summary>
    private async Task<bool> EnsureValidTwitchAccessTokenAsync()
    {
        // The result comes from the credential check after the refresh, not from the refresh call
        // itself.
        await RefreshTwitchTokenIfNeededAsync().ConfigureAwait(true);
        return HasUsableTwitchCredentials();
    }

    private async Task MarkTwitchAuthenticationRequiredAsync(string status)
    {
        // While this flag is set, EnsureIrcStartedAsync returns without connecting.
        _twitchRefreshUnrecoverable = true;
        _diag.LogChat(DiagnosticSeverity.Warn, "TWITCH_AUTH authentication_required (refresh token rejected; no retry loop)");
        _diag.LogChat(DiagnosticSeverity.Warn, "TWITCH_CHAT auth_required");
        ApplyTwitchAuthUiPhase("reconnect_required", status);
        SetTwitchTransientStatus("Chat: Authentication Required");
        try
        {
            // Errors from stopping are swallowed so the auth-required status set above stays in
            // place.
            await _twitchIrcClient.StopAsync().ConfigureAwait(true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Always forces a restart of the IRC client.
    /// </summary>
    private Task StartIrcAsync() => EnsureIrcStartedAsync(forceRestart: true);

    private async Task EnsureIrcStartedAsync(bool forceRestart)
    {
        // The lock serializes calls to this method so two starts cannot overlap, and finally
        // releases it even when the method throws.
        await _ircLifecycleLock.WaitAsync().ConfigureAwait(true);
        try
        {
            // Returns quietly instead of throwing, so callers do not treat this state as a missing
            // token.
            if (_twitchRefreshUnrecoverable)
            {
                return;
            }

            var accessToken = GetTwitchAccessToken();
            if (string.IsNullOrWhiteSpace(_settings.TwitchLogin) || string.IsNullOrWhiteSpace(accessToken))
            {
                // ReconnectTwitchChatAsync's catch treats this InvalidOperationException as a dead
                // session and opens sign-in.
                throw new InvalidOperationException("Missing Twitch login or access token.");
            }

            await _twitchIrcClient.EnsureStartedAsync(_settings.TwitchLogin, accessToken, forceRestart).ConfigureAwait(true);
        }
        finally
        {
            _ircLifecycleLock.Release();
        }
    }

    /// <summary>
    /// Returns null only for a blank rawUrl; otherwise it always returns a string, at worst the
    /// absolutized raw URL. With ConfigureAwait(false), later steps may run off the UI thread.
    /// </summary>
    private async Task<string?> ResolveOverlayAssetBestEffortAsync(string rawUrl, string appHost, string overlayId, bool forSound)
    {
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            return null;
        }

        var kind = forSound ? "sound" : "asset";
        try
        {
            var cached = await _assetCache.ResolveAsync(rawUrl, appHost).ConfigureAwait(false);
            // A cache result is accepted only with an http, https or file scheme; any other
            // non-blank result is logged and skipped.
            if (!string.IsNullOrWhiteSpace(cached) && IsResolvableAssetUrl(cached))
            {
                cached = ApplyPlaybackAssetPreference(cached, kind, overlayId);
                _diag.LogAsset(DiagnosticSeverity.Info, $"CACHE_OK kind={kind} overlay={overlayId} source={rawUrl} resolved={cached}");
                return cached;
            }

            if (!string.IsNullOrWhiteSpace(cached))
            {
                _diag.LogAsset(DiagnosticSeverity.Warn, $"CACHE_SKIP_BAD_URI kind={kind} overlay={overlayId} source={rawUrl} resolved={cached}");
            }
        }
        catch (Exception ex)
        {
            _diag.LogAsset(DiagnosticSeverity.Warn, $"CACHE_FAIL kind={kind} overlay={overlayId} source={rawUrl} error={ex.Message}");
        }

        // Candidates are tried in order and the first acceptable cache result wins; a failure on
        // one candidate moves on to the next.
        foreach (var candidate in BuildFallbackCandidates(rawUrl, appHost, overlayId, forSound))
        {
            try
            {
                var cached = await _assetCache.ResolveAsync(candidate, appHost).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(cached) && IsResolvableAssetUrl(cached))
                {
                    cached = ApplyPlaybackAssetPreference(cached, kind, overlayId);
                    _diag.LogAsset(DiagnosticSeverity.Info, $"FALLBACK_OK kind={kind} overlay={overlayId} candidate={candidate} resolved={cached}");
                    return cached;
                }
            }
            catch (Exception ex)
            {
                _diag.LogAsset(DiagnosticSeverity.Warn, $"FALLBACK_FAIL kind={kind} overlay={overlayId} candidate={candidate} error={ex.Message}");
            }
        }

        // The direct URL skips both the cache and the playback preference rewrite.
        var direct = Absolutize(rawUrl, appHost);
        _diag.LogAsset(DiagnosticSeverity.Info, $"DIRECT_URL kind={kind} overlay={overlayId} direct={direct}");
        return direct;
    }

    private string[] BuildFallbackCandidates(string rawUrl, string appHost, string overlayId, bool forSound)
    {
        var resolvedRaw = rawUrl.Trim();
        var baseHost = appHost.Trim().TrimEnd('/');
        if (!baseHost.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !baseHost.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            baseHost = "https://" + baseHost;
        }

        var candidates = new List<string>();
        if (_runtimeClient.TryGetOverlayHints(overlayId, out var imageUrl, out var soundUrl))
        {
            var preferred = forSound ? soundUrl : imageUrl;
            if (!string.IsNullOrWhiteSpace(preferred))
            {
                // The null-forgiving operator is safe here because of the whitespace check just
                // above.
                candidates.Add(preferred!);
            }
        }

        var fileName = Path.GetFileName(resolvedRaw);
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            var streamerId = ExtractStreamerIdFromUploadPath(resolvedRaw);
            if (!string.IsNullOrWhiteSpace(streamerId))
            {
                candidates.Add($"{baseHost}/uploads/{streamerId}/{fileName}");
            }

            // The root uploads form is added only when the raw URL does not already contain an
            // uploads segment.
            if (!resolvedRaw.Contains("/uploads/", StringComparison.OrdinalIgnoreCase))
            {
                candidates.Add($"{baseHost}/uploads/{fileName}");
            }
        }

        return candidates.ToArray();
    }

    /// <summary>
    /// "/uploads/abc/clip.png" yields rest "abc/clip.png", parts ["abc", "clip.png"] and so "abc".
    /// "/uploads/clip.png" has one part and yields null. Empty entries are removed, so doubled
    /// slashes do not shift the parts.
    /// </summary>
    private static string? ExtractStreamerIdFromUploadPath(string value)
    {
        const string marker = "/uploads/";
        var idx = value.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
        {
            return null;
        }

        var rest = value[(idx + marker.Length)..];
        var parts = rest.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length < 2 ? null : parts[0];
    }

    /// <summary>
    /// Any exception returns the input unchanged, so this step can only change a URL, never lose
    /// one. A log entry is written only when the URL changed, compared case-insensitively.
    /// </summary>
    private string ApplyPlaybackAssetPreference(string resolved, string kind, string overlayId)
    {
        try
        {
            var effective = MediaPlaybackAssetPreferenceUtil.Sanitize(
                DesktopMediaPolicy.Current.MediaPlaybackAssetPreference);
            var playback = PlaybackAssetResolver.ResolvePlaybackUri(resolved, effective, canonicalization: null);
            if (!string.Equals(playback, resolved, StringComparison.OrdinalIgnoreCase))
            {
                _diag.LogAsset(
                    DiagnosticSeverity.Info,
                    $"CANONICAL_RESOLVE kind={kind} overlay={overlayId} preference={effective} " +
                    $"original={resolved} resolved={playback}");
            }

            return playback;
        }
        catch (Exception ex)
        {
            _diag.LogAsset(
                DiagnosticSeverity.Warn,
                $"CANONICAL_RESOLVE_FAIL kind={kind} overlay={overlayId} error={ex.Message}");
            return resolved;
        }
    }

    /// <summary>
    /// Only the scheme prefix is checked, after trimming; the rest of the string is not validated.
    /// </summary>
    private static bool IsResolvableAssetUrl(string value)
    {
        var trimmed = value.Trim();
        return trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("file://", StringComparison.OrdinalIgnoreCase);
    }

    private static string EffectiveHostForAssets(string payloadHost, string settingsHost)
    {
        var h = !string.IsNullOrWhiteSpace(payloadHost)
            ? payloadHost.Trim()
            : (settingsHost ?? "").Trim();
        if (string.IsNullOrWhiteSpace(h))
        {
            return ChannelEndpoints.ProductionAppHost;
        }

        if (!h.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !h.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return "https://" + h.TrimStart('/');
        }

        return h.TrimEnd('/');
    }

    private static string Absolutize(string rawUrl, string appHost)
    {
        if (Uri.TryCreate(rawUrl, UriKind.Absolute, out var abs))
        {
            return abs.ToString();
        }

        var host = appHost.Trim().TrimEnd('/');
        if (!host.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            host = "https://" + host;
        }

        if (rawUrl.StartsWith("/", StringComparison.Ordinal))
        {
            return $"{host}{rawUrl}";
        }

        return $"{host}/{rawUrl.TrimStart('/')}";
    }

    /// <summary>
    /// Gives a short log form: "none", "missing:" with the local path, "file:" with the file name,
    /// or the first 64 characters followed by "...".
    /// </summary>
    private static string DescribePath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "none";
        }

        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.IsFile)
        {
            var local = uri.LocalPath;
            if (!File.Exists(local))
            {
                return "missing:" + local;
            }

            return "file:" + Path.GetFileName(local);
        }

        var trimmed = value.Trim();
        return trimmed.Length > 64 ? trimmed[..64] + "..." : trimmed;
    }

    /// <summary>
    /// The auth checks come first because their text also matches the broader "Failed" check below,
    /// which would otherwise only give Warn.
    /// </summary>
    private static DiagnosticSeverity SeverityFromRuntimeStatus(string status)
    {
        if (string.IsNullOrEmpty(status))
        {
            return DiagnosticSeverity.Info;
        }

        if (status.Contains("Auth Failed", StringComparison.OrdinalIgnoreCase)
            || status.Contains("Authentication failed", StringComparison.OrdinalIgnoreCase))
        {
            return DiagnosticSeverity.Error;
        }

        if (status.Contains("Error", StringComparison.OrdinalIgnoreCase)
            || status.Contains("Failed", StringComparison.OrdinalIgnoreCase)
            || status.Contains("Parse Error", StringComparison.OrdinalIgnoreCase))
        {
            return DiagnosticSeverity.Warn;
        }

        return DiagnosticSeverity.Info;
    }

    private void SetTwitchTransientStatus(string status)
    {
        _lastIrcStatus = status ?? string.Empty;
        // The connected flag comes only from the status prefix, so any other status marks chat as
        // disconnected.
        _ircChatConnected = _lastIrcStatus.StartsWith("Chat: Connected", StringComparison.OrdinalIgnoreCase);
        _chatWindow.SetStatus(_lastIrcStatus);
        NotifyRuntimeStateChangedForUi();
    }

    private void SetTwitchButtonsEnabled(bool enabled)
    {
        // Does nothing when _twitchWindow is null.
        _twitchWindow?.SetButtonsEnabled(enabled);
    }
}
