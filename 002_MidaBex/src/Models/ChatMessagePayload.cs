/*
 * Immutable record carrying one chat message with its sender, time, and optional colour, source
 * and emote fields.
 */
namespace MidaBex.Models;

public sealed record ChatMessagePayload(
    string User,
    string Message,
    DateTimeOffset At,
    string? UserColor = null,
    string Source = "unknown",
    string? IrcEmotesTag = null,
    int IrcEmotesIndexOffset = 0);
