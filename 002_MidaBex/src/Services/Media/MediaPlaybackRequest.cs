#nullable enable

using System;

namespace MidaBex.Services.Media;

/// <summary>
/// Normalized request passed to a media engine implementation (existing WPF/libVLC or GStreamer).
/// </summary>
public sealed class MediaPlaybackRequest
{
    public required Uri Uri { get; init; }
    public bool WantVisual { get; init; }
    public bool WantAudio { get; init; }

    /// <summary>Effective gain from DesktopMediaPolicy (0..1); engines map to 0..100 or their own gain.</summary>
    public double EffectiveGain { get; init; }

    public string? OverlayId { get; init; }

    /// <summary>
    /// Frame callback receives the pixel buffer, then two integers whose meaning is defined by the
    /// engine.
    /// </summary>
    public Action<byte[], int, int>? OnVideoFrame { get; init; }

    public Action? OnEnded { get; init; }

    public Action<string>? OnError { get; init; }
}
