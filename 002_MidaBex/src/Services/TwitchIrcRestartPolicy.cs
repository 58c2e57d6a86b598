/*
 * Chooses what happens to the IRC session when token state changes, checking the conditions in a
 * fixed priority order.
 */
namespace MidaBex.Services;

/// <summary>Decide restart vs stay on a live authenticated IRC session when token material changes.</summary>
public static class TwitchIrcRestartPolicy
{
    public static TwitchIrcRestartDecision Decide(
        bool ircRunning,
        bool tokenChanged,
        bool authenticationInvalid,
        bool insufficientChatScopes)
    {
        // Stop reasons outrank reconnects; for example, a changed token with insufficient scopes
        // returns StopInsufficientScopes.
        if (authenticationInvalid)
        {
            return TwitchIrcRestartDecision.StopAuthInvalid;
        }

        if (insufficientChatScopes)
        {
            return TwitchIrcRestartDecision.StopInsufficientScopes;
        }

        if (tokenChanged)
        {
            return TwitchIrcRestartDecision.ReconnectOnce;
        }

        // An unchanged token still triggers a reconnect when IRC is not running.
        if (!ircRunning)
        {
            return TwitchIrcRestartDecision.ReconnectOnce;
        }

        return TwitchIrcRestartDecision.LeaveRunning;
    }
}
