/*
 * Immutable struct bundling a screen effect's id, duration, message, optional sound and asset
 * URLs, and host.
 */
namespace MidaBex.Models;

public readonly record struct ScreenEffectPayload(
    string EffectId,
    int DurationMs,
    string Message,
    string? SoundUrl,
    string? AssetUrl,
    string AppHost);
