#nullable enable

using System;

namespace MidaBex.Services.StreamDeckBridge;

/// <summary>
/// Pure coordination helper used by the shell and tests.
/// </summary>
public static class StreamDeckPairingWindowOrchestrator
{
    /// <summary>
    /// When the bridge surfaces a new pairing code while the window may already be open.
    /// Callers should populate the model then call Show / focus so reuse is deterministic.
    /// </summary>
    public static void OnPairingCodeIssued(
        string code,
        DateTimeOffset expiresUtc,
        Action openOrReuseWindow,
        Action<string, DateTimeOffset> displayChallengeAndFocus)
    {
        // Whitespace-only codes are rejected as well as null and empty.
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentNullException.ThrowIfNull(openOrReuseWindow);
        ArgumentNullException.ThrowIfNull(displayChallengeAndFocus);

        // The window is opened or reused first so the display callback always has a window to
        // populate and focus.
        openOrReuseWindow();
        displayChallengeAndFocus(code, expiresUtc);
    }
}
