/*
 * Recognizes a Twitch IRC login-failure line by two case-insensitive substrings; null, empty or
 * whitespace lines never count as failures.
 */
using System;

namespace MidaBex.Services;

/// <summary>Pure parsers for IRC auth failure lines (unit-testable).</summary>
public static class TwitchIrcProtocol
{
    public static bool IsLoginAuthenticationFailed(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        return line.Contains("Login authentication failed", StringComparison.OrdinalIgnoreCase)
               || line.Contains("Login unsuccessful", StringComparison.OrdinalIgnoreCase);
    }
}
