#nullable enable

using System;

namespace MidaBex.Services.Media;

/// <summary>
/// User-selected media pipeline for visual/audio playback. <see cref="Existing"/> is the
/// WPF/NAudio/libVLC path; <see cref="GStreamer"/> is the shared libgstreamer bridge.
/// </summary>
public enum MediaEngineSelection
{
    Existing = 0,
    GStreamer = 1,
}

public static class MediaEngineSelectionUtil
{
    public const string ExistingSettingsValue = "Existing";
    public const string GStreamerSettingsValue = "GStreamer";

    /// <summary>
    /// Any value other than "GStreamer" (ignoring case), including null, parses as Existing.
    /// </summary>
    public static MediaEngineSelection Parse(string? value) =>
        string.Equals(value, GStreamerSettingsValue, StringComparison.OrdinalIgnoreCase)
            ? MediaEngineSelection.GStreamer
            : MediaEngineSelection.Existing;

    public static string ToSettingsString(MediaEngineSelection selection) =>
        selection == MediaEngineSelection.GStreamer ? GStreamerSettingsValue : ExistingSettingsValue;

    /// <summary>
    /// Always resolves to <see cref="MediaEngineSelection.GStreamer"/>. Does **not** apply the startup probe;
    /// combine with the probe result via <see cref="ShouldUseGStreamer"/>.
    /// </summary>
    public static MediaEngineSelection Sanitize(MediaEngineSelection selection) => MediaEngineSelection.GStreamer;

    /// <inheritdoc cref="Sanitize(MediaEngineSelection)"/>
    public static MediaEngineSelection Sanitize(string? value) => Sanitize(Parse(value));

    /// <summary>
    /// Whether a concrete media request should be routed through the GStreamer desktop path.
    /// <paramref name="selected"/> is the engine preference. <paramref name="runtimeAvailable"/>
    /// must come from <see cref="GStreamerRuntimeProbe.Probe"/> for the **current** bridge; a false negative
    /// falls back to Existing when GStreamer was selected.
    /// </summary>
    public static bool ShouldUseGStreamer(MediaEngineSelection selected, bool runtimeAvailable) =>
        selected == MediaEngineSelection.GStreamer && runtimeAvailable;

    /// <summary>
    /// Lets callers detect the fallback case that ShouldUseGStreamer hides behind a false result.
    /// </summary>
    public static bool IsGStreamerSelectedButUnavailable(MediaEngineSelection selected, bool runtimeAvailable) =>
        selected == MediaEngineSelection.GStreamer && !runtimeAvailable;
}
