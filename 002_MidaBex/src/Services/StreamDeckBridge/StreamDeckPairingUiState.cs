/*
 * Builds the model for each Stream Deck pairing screen as a fixed set of texts and button flags.
 * Derive picks which screen to show from the stored-token flag and any pending pairing code. A
 * pending code of exactly six digits takes priority: it yields PairingActive with a countdown, or
 * Expired once the current time is past its expiry. Without such a code the result is Paired or
 * Idle, so Derive never returns TokenRevealed.
 */
#nullable enable

using System;
using System.Text.RegularExpressions;

namespace MidaBex.Services.StreamDeckBridge;

/// <summary>
/// View model / orchestration state for the Desktop Stream Deck pairing window.
/// The actual WPF window consumes this contract without depending on service internals.
/// </summary>
public static class StreamDeckPairingUiState
{
    /// <summary>
    /// Anchored at both ends, so "123456" passes while "1234567" or " 123456" fail.
    /// </summary>
    private static readonly Regex SixDigits = new(@"^\d{6}$", RegexOptions.CultureInvariant);

    public static bool IsDisplayablePairingCode(string? code) =>
        !string.IsNullOrEmpty(code) && SixDigits.IsMatch(code);

    /// <summary>
    /// Rounds up so a partial second still counts: 59.2 s becomes 60 and shows Expires in 01:00.
    /// Negative time shows 00:00, and minutes above 99 print with more than two digits.
    /// </summary>
    public static string FormatCountdown(TimeSpan remaining)
    {
        var secs = (int)Math.Ceiling(remaining.TotalSeconds);
        if (secs < 0) secs = 0;
        return $"Expires in {secs / 60:D2}:{secs % 60:D2}";
    }

    public static StreamDeckPairingUiModel Idle() =>
        new()
        {
            Phase = StreamDeckPairingPhase.Idle,
            Headline = "Not Paired",
            Instruction =
                "Generate a pairing token, then paste it into the Stream Deck plugin on this computer. " +
                "Legacy Stream Deck versions may still start pairing with a 6-digit code.",
            ShowCancel = false,
            ShowRevoke = false,
            ShowGenerate = true,
            ShowRegenerate = false,
        };

    public static StreamDeckPairingUiModel PairingActive(string code, TimeSpan remaining)
    {
        // A code that is not six digits is replaced by an empty string, which also hides it
        // through ShowCode.
        var safe = IsDisplayablePairingCode(code) ? code : "";
        return new StreamDeckPairingUiModel
        {
            Phase = StreamDeckPairingPhase.PairingActive,
            Headline = "Pairing code",
            Code = safe,
            ShowCode = safe.Length == 6,
            Countdown = FormatCountdown(remaining),
            Instruction = "Enter this code in the Stream Deck Property Inspector.",
            ShowCancel = true,
            ShowRevoke = false,
            ShowGenerate = false,
            ShowRegenerate = false,
        };
    }

    public static StreamDeckPairingUiModel Expired() =>
        new()
        {
            Phase = StreamDeckPairingPhase.Expired,
            Headline = "Pairing code expired.",
            Instruction = "Generate a Desktop pairing token, or start pairing again from Stream Deck.",
            ShowCancel = false,
            ShowRevoke = false,
            ShowGenerate = true,
            ShowRegenerate = false,
        };

    public static StreamDeckPairingUiModel Paired() =>
        new()
        {
            Phase = StreamDeckPairingPhase.Paired,
            Headline = "Paired credential exists",
            Instruction =
                "A Stream Deck pairing credential is stored on this PC. The token cannot be shown again. " +
                "Regenerate if the plugin needs a new token.",
            ShowCancel = false,
            ShowRevoke = true,
            ShowGenerate = false,
            ShowRegenerate = true,
        };

    /// <summary>
    /// This is the only screen that sets ShowDurableToken; its Revoke and Regenerate flags match
    /// Paired.
    /// </summary>
    public static StreamDeckPairingUiModel TokenRevealed() =>
        new()
        {
            Phase = StreamDeckPairingPhase.TokenRevealed,
            Headline = "Pairing Token",
            Instruction =
                "Copy this token now. It will not be shown again after you close this window. " +
                "This token allows the Stream Deck plugin on this computer to communicate with ZensaZa Controls Desktop.",
            ShowCancel = false,
            ShowRevoke = true,
            ShowGenerate = false,
            ShowRegenerate = true,
            ShowDurableToken = true,
        };

    /// <summary>
    /// Expiry is strict: at exactly pendingExpiresUtc the code is still active and the countdown
    /// shows 00:00.
    /// </summary>
    public static StreamDeckPairingUiModel Derive(
        bool hasPersistentToken,
        string? pendingCode,
        DateTimeOffset pendingExpiresUtc,
        DateTimeOffset now)
    {
        if (IsDisplayablePairingCode(pendingCode))
        {
            if (now > pendingExpiresUtc)
                return Expired();
            // The null-forgiving operator holds because the check above rejects null.
            return PairingActive(pendingCode!, pendingExpiresUtc - now);
        }

        return hasPersistentToken ? Paired() : Idle();
    }
}
