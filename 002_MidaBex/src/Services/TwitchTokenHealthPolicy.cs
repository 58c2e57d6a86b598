using System;

namespace MidaBex.Services;

/// <summary>
/// Contract for Twitch token health (swift Day 2 / BT-03).
/// Prefer refreshing before expiry using local clock + refresh token when available.
/// </summary>
public static class TwitchTokenHealthPolicy
{
    /// <summary>Start proactive refresh when access expires within this window.</summary>
    public static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(15);

    public static TwitchTokenAction Decide(bool hasSecrets, bool unrecoverable, bool accessValidByLocalClock)
        => Decide(hasSecrets, unrecoverable, accessValidByLocalClock, TwitchLiveAccessHint.NotChecked);

    /// <summary>
    /// Live validate may contradict a fresh local clock (revoked / invalidated token).
    /// </summary>
    public static TwitchTokenAction Decide(
        bool hasSecrets,
        bool unrecoverable,
        bool accessValidByLocalClock,
        TwitchLiveAccessHint live)
    {
        // Missing secrets or an unrecoverable state always need a new sign-in; refreshing can't
        // help.
        if (unrecoverable || !hasSecrets)
        {
            return TwitchTokenAction.AuthenticationRequired;
        }

        // A live StillValid wins over the local clock, even if the clock says the token expired.
        if (live == TwitchLiveAccessHint.StillValid)
        {
            return TwitchTokenAction.None;
        }

        // A local clock that says valid is only trusted if live validate reported neither
        // ExpiringSoon nor Rejected; NotChecked with a stale clock leads to Refresh.
        if (accessValidByLocalClock && live is not (TwitchLiveAccessHint.ExpiringSoon or TwitchLiveAccessHint.Rejected))
        {
            return TwitchTokenAction.None;
        }

        return TwitchTokenAction.Refresh;
    }

    /// <summary>Classify Helix /oauth2/validate for before-expiry checks (not on click-through).</summary>
    public static TwitchLiveAccessHint ClassifyValidate(bool httpOk, int statusCode, int expiresInSeconds)
    {
        if (httpOk)
        {
            // Exactly 900s left counts as ExpiringSoon.
            return expiresInSeconds > RefreshMargin.TotalSeconds
                ? TwitchLiveAccessHint.StillValid
                : TwitchLiveAccessHint.ExpiringSoon;
        }

        if (statusCode is 401 or 403)
        {
            return TwitchLiveAccessHint.Rejected;
        }

        // Other errors, such as 5xx or network failures, are inconclusive, so the local clock
        // decides.
        return TwitchLiveAccessHint.NotChecked;
    }
}
