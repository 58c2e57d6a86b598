/*
 * Reduces a free-text IRC status string, plus an optional authentication override, to a
 * TwitchChatConnectionState, and maps states to display labels. The override wins first, then
 * case-insensitive prefix matches, then substring matches; anything else becomes Disconnected.
 */
using System;

namespace MidaBex.Services;

/// <summary>Maps integration status + auth override into a finite state (contract for UI and tests).</summary>
public static class TwitchChatConnectionStateMap
{
    /// <summary>
    /// Any enum value without its own arm, Disconnected included, is labeled "Disconnected".
    /// </summary>
    public static string DisplayLabel(TwitchChatConnectionState state)
        => state switch
        {
            TwitchChatConnectionState.Connected => "Connected",
            TwitchChatConnectionState.Connecting => "Connecting",
            TwitchChatConnectionState.Reconnecting => "Reconnecting",
            TwitchChatConnectionState.AuthenticationRequired => "Authentication Required",
            TwitchChatConnectionState.ReauthorizationRequired => "Reauthorization Required",
            _ => "Disconnected",
        };

    public static bool IsConnected(TwitchChatConnectionState state)
        => state == TwitchChatConnectionState.Connected;

    /// <summary>When token snapshot disables chat, the integration still runs a loop but UI must not claim connected.</summary>
    public static TwitchChatConnectionState FromIrcStatus(
        string? status,
        TwitchChatConnectionState authOverride = TwitchChatConnectionState.Disconnected)
    {
        // Only the two authentication states override the status text; the default Disconnected
        // override and any other value are ignored.
        if (authOverride is TwitchChatConnectionState.AuthenticationRequired or TwitchChatConnectionState.ReauthorizationRequired)
        {
            return authOverride;
        }

        // A null status becomes empty and ends up Disconnected.
        var s = status ?? "";
        // Prefix match ignoring case; for example, "chat: connected as bot" gives Connected.
        if (s.StartsWith("Chat: Connected", StringComparison.OrdinalIgnoreCase))
        {
            return TwitchChatConnectionState.Connected;
        }

        if (s.StartsWith("Chat: Connecting", StringComparison.OrdinalIgnoreCase))
        {
            return TwitchChatConnectionState.Connecting;
        }

        if (s.StartsWith("Chat: Reconnecting", StringComparison.OrdinalIgnoreCase))
        {
            return TwitchChatConnectionState.Reconnecting;
        }

        // Substring match anywhere in the text, checked only after the prefixes; for example,
        // "Chat: Authentication Required" gives AuthenticationRequired.
        if (s.Contains("Authentication Required", StringComparison.OrdinalIgnoreCase))
        {
            return TwitchChatConnectionState.AuthenticationRequired;
        }

        if (s.Contains("Reauthorization Required", StringComparison.OrdinalIgnoreCase))
        {
            return TwitchChatConnectionState.ReauthorizationRequired;
        }

        return TwitchChatConnectionState.Disconnected;
    }
}
