/*
 * Checks whether the stored Twitch access token is still usable and refreshes it when it is not,
 * then updates the saved session, the granted scopes, the warning flag and the UI phase. Callers
 * wait on _twitchRefreshLock, which is released on every exit. The checks run from cheap to
 * costly: a policy decision on the local expiry clock, then a live validate call, then a network
 * refresh held back by a retry backoff. It returns true only when the refresh yields a different
 * access token; reauthentication errors propagate, and other failures are logged as transient and
 * return false.
 */
using System.Collections.Generic;
using MidaBex.Models;
using MidaBex.Services;
using System.Windows;

namespace MidaBex;

public partial class MainWindow : Window
{
    private async Task<bool> RefreshTwitchTokenIfNeededAsync()
    {
        // ConfigureAwait(true) keeps each continuation on the UI context, which the later
        // ApplyTwitchAuthUiPhase calls rely on.
        await _twitchRefreshLock.WaitAsync().ConfigureAwait(true);
        try
        {
            long marginMs = (long)TwitchTokenHealthPolicy.RefreshMargin.TotalMilliseconds;
            DesktopTwitchSession? twitchSession = _twitchSession;
            bool locallyValid = twitchSession != null && twitchSession.HasAllSecrets && twitchSession.IsAccessValidByLocalClock(DateTime.Now, marginMs);
            DesktopTwitchSession? twitchSession2 = _twitchSession;
            // This first decision uses only local data, so a token that is still good by the local
            // clock returns before any network call.
            TwitchTokenAction twitchTokenAction = TwitchTokenHealthPolicy.Decide(twitchSession2 != null && twitchSession2.HasAllSecrets, _twitchRefreshUnrecoverable, locallyValid);
            if (twitchTokenAction == TwitchTokenAction.UseCurrentTokenWithoutNetworkRefresh)
            {
                _diag.LogChat(DiagnosticSeverity.Info, "TWITCH_AUTH token_still_valid");
                _twitchRefreshRetry.Reset();
                return false;
            }

            if (twitchTokenAction == TwitchTokenAction.AuthenticationRequired)
            {
                // This throw is caught by the TwitchReauthRequiredException handler below, which
                // logs and rethrows it, so it never counts as a transient failure or starts a
                // backoff.
                throw new TwitchReauthRequiredException();
            }

            DesktopTwitchSession? validatingSession = _twitchSession;
            if (validatingSession != null && validatingSession.HasAllSecrets)
            {
                TwitchValidateOutcome twitchValidateOutcome = await _twitchOAuthService.ValidateAccessTokenDetailedAsync(validatingSession.AccessToken, CancellationToken.None).ConfigureAwait(true);
                TwitchLiveAccessHint twitchLiveAccessHint = TwitchTokenHealthPolicy.ClassifyValidate(twitchValidateOutcome.Ok, twitchValidateOutcome.StatusCode, twitchValidateOutcome.ExpiresInSeconds);
                // The decision is repeated with the live hint, which can keep the current token
                // even when the local clock says it has expired.
                twitchTokenAction = TwitchTokenHealthPolicy.Decide(true, _twitchRefreshUnrecoverable, locallyValid, twitchLiveAccessHint);
                if (twitchTokenAction == TwitchTokenAction.UseCurrentTokenWithoutNetworkRefresh)
                {
                    // The local expiry is resynced only when the server reports a positive
                    // lifetime, e.g. ExpiresInSeconds 3600 stores now plus one hour as local
                    // ticks.
                    if (twitchLiveAccessHint == TwitchLiveAccessHint.StillValid && twitchValidateOutcome.ExpiresInSeconds > 0)
                    {
                        PersistTwitchSession(validatingSession with
                        {
                            AccessValidUntilLocalTicks = DateTime.Now.AddSeconds(twitchValidateOutcome.ExpiresInSeconds).Ticks
                        }, false);
                    }

                    _diag.LogChat(DiagnosticSeverity.Info, $"TWITCH_AUTH token_still_valid live_expires_in={twitchValidateOutcome.ExpiresInSeconds}");
                    _twitchRefreshRetry.Reset();
                    return false;
                }
            }

            // While the backoff window is open the method returns false without refreshing and
            // leaves the retry state as it is.
            if (!_twitchRefreshRetry.CanAttempt(DateTimeOffset.UtcNow))
            {
                _diag.LogChat(DiagnosticSeverity.Info, "TWITCH_AUTH refresh_backoff");
                return false;
            }

            DesktopTwitchSession? session = _twitchSession;
            // An InvalidOperationException thrown here is caught by the general handler, so it is
            // recorded as a transient failure with a retry delay.
            if (session == null || !session.HasAllSecrets)
            {
                ApplyTwitchAuthUiPhase("reconnect_required", "Twitch: missing session — use Sign In with Twitch.");
                throw new InvalidOperationException("Missing Twitch session. Sign in again.");
            }

            // Session age over 30 days is only logged; the refresh still proceeds.
            if (!session.IsWithinThirtyDayReuseWindow(DateTime.Now))
            {
                _diag.LogChat(DiagnosticSeverity.Info, "TWITCH_AUTH session_age_over_30d still attempting token refresh (policy: reuse for up to 30 days, refresh when possible).");
            }

            ApplyTwitchAuthUiPhase("refreshing", null);
            // The old tokens are kept to detect rotation and to compute the return value.
            string previousAccessToken = session.AccessToken;
            string previousRefreshToken = session.RefreshToken;
            TwitchDesktopRefreshPayload twitchDesktopRefreshPayload = await _twitchOAuthService.RefreshTokenAsync(_settings.AppHost, session.RefreshToken, CancellationToken.None).ConfigureAwait(true);
            // ExpiresAtUnixMs is converted to local ticks so that it matches the
            // AccessValidUntilLocalTicks value read by the local clock check.
            long ticks = DateTimeOffset.FromUnixTimeMilliseconds(twitchDesktopRefreshPayload.ExpiresAtUnixMs).LocalDateTime.Ticks;
            DesktopTwitchSession s = session with { AccessToken = twitchDesktopRefreshPayload.AccessToken, RefreshToken = twitchDesktopRefreshPayload.RefreshToken, AccessValidUntilLocalTicks = ticks };
            // The new tokens are saved before any scope work, so they persist even if a later step
            // throws.
            PersistTwitchSession(s, false);
            _twitchRefreshUnrecoverable = false;
            // Stored scopes come from the space-separated settings string; a blank string gives
            // null.
            IReadOnlyList<string>? storedScopes = TwitchScopeCatalog.Normalize(string.IsNullOrWhiteSpace(_settings.TwitchGrantedScopes) ? null : _settings.TwitchGrantedScopes.Split(' '));
            IReadOnlyList<string>? grantedScopes = (twitchDesktopRefreshPayload.GrantedScopes != null && twitchDesktopRefreshPayload.GrantedScopes.Length != 0) ? twitchDesktopRefreshPayload.GrantedScopes : null;
            // If the refresh payload lists no scopes, the validate endpoint is asked instead; any
            // error there is swallowed and leaves the granted scopes null.
            if (grantedScopes == null || grantedScopes.Count == 0)
            {
                try
                {
                    IReadOnlyList<string> validatedScopes = await _twitchOAuthService.ValidateAccessTokenAsync(s.AccessToken, CancellationToken.None).ConfigureAwait(true);
                    if (validatedScopes.Count > 0)
                    {
                        grantedScopes = validatedScopes;
                    }
                }
                catch
                {
                    grantedScopes = null;
                }
            }

            TwitchScopeEvaluation twitchScopeEvaluation = TwitchScopeEvaluator.Evaluate(TwitchScopeCatalog.Required, grantedScopes, storedScopes);
            // An empty effective set leaves the previously stored scopes untouched.
            if (twitchScopeEvaluation.EffectiveGranted.Count > 0)
            {
                _settings.TwitchGrantedScopes = string.Join(" ", twitchScopeEvaluation.EffectiveGranted);
            }

            _settingsStore.Save(_settings);
            _twitchRefreshRetry.Reset();
            _diag.LogChat(DiagnosticSeverity.Info, "TWITCH_AUTH refresh_success");
            if (twitchScopeEvaluation.Verdict == TwitchScopeVerdict.Mismatch)
            {
                _twitchScopeWarningActive = true;
                _diag.LogChat(DiagnosticSeverity.Warn, twitchScopeEvaluation.LogEvent + " detail=missing " + string.Join(", ", twitchScopeEvaluation.Missing));
            }
            else
            {
                // The warning flag is cleared only on an exact Match; any other verdict that is
                // not Mismatch leaves it as it was.
                if (twitchScopeEvaluation.Verdict == TwitchScopeVerdict.Match)
                {
                    _twitchScopeWarningActive = false;
                }

                _diag.LogChat(DiagnosticSeverity.Info, twitchScopeEvaluation.LogEvent);
            }

            if (!string.Equals(previousRefreshToken, twitchDesktopRefreshPayload.RefreshToken, StringComparison.Ordinal))
            {
                _diag.LogChat(DiagnosticSeverity.Info, "TWITCH_AUTH refresh_token_rotated");
            }

            ApplyTwitchAuthUiPhase("connected", null);
            // The result is true only when the access token actually changed, e.g. when the server
            // returns the same token it is false.
            return !string.Equals(previousAccessToken, twitchDesktopRefreshPayload.AccessToken, StringComparison.Ordinal);
        }
        catch (TwitchReauthRequiredException)
        {
            _diag.LogChat(DiagnosticSeverity.Warn, "TWITCH_AUTH refresh_failed");
            throw;
        }
        catch (Exception ex)
        {
            // RecordTransientFailure returns the delay before the next allowed attempt, and the
            // error message is redacted before it is logged.
            TimeSpan timeSpan = _twitchRefreshRetry.RecordTransientFailure(DateTimeOffset.UtcNow);
            _diag.LogChat(DiagnosticSeverity.Warn, $"TWITCH_AUTH refresh_failed_transient retry_in_ms={(int)timeSpan.TotalMilliseconds} {TwitchOAuthLogSanitizer.RedactSecrets(ex.Message)}");
            return false;
        }
        finally
        {
            _twitchRefreshLock.Release();
        }
    }
}
