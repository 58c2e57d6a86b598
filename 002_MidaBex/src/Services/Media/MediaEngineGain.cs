/*
 * Converts a linear gain into each playback backend's volume value by clamping both the gain and
 * the base volume into 0..1 and multiplying them. libVLC instead clamps its base to 0..200 and
 * rounds half away from zero, so a gain of 0.5 with base 150 gives 75.
 */
#nullable enable

using System;
using System.Globalization;

namespace MidaBex.Services.Media;

/// <summary>
/// Maps effective gain 0..1 to engine-specific volume scales.
/// </summary>
public static class MediaEngineGain
{
    /// <summary>WPF / HTML audio 0..1 scale.</summary>
    public static double ToWpfVolume(double effectiveGain, double baseVolume = 1.0)
        => Clamp01(effectiveGain) * Clamp01(baseVolume);

    /// <summary>NAudio <see cref="NAudio.Wave.WaveOutEvent.Volume"/> (0..1).</summary>
    public static float ToNAudioVolume(double effectiveGain, float pipelineBaseVolume)
        => (float)(Clamp01(effectiveGain) * Clamp01(pipelineBaseVolume));

    /// <summary>libVLC <c>SetVolume</c> 0..200 (existing alert engine cap).</summary>
    public static int ToLibVlcVolume(double effectiveGain, int baseVolume = 100)
        => Math.Clamp((int)Math.Round(Clamp01(effectiveGain) * Math.Clamp(baseVolume, 0, 200), MidpointRounding.AwayFromZero), 0, 200);

    /// <summary>CSS / HTML media element 0..1.</summary>
    public static double ToHtmlMediaVolume(double effectiveGain, double baseVolume = 1.0)
        => Clamp01(effectiveGain) * Clamp01(baseVolume);

    /// <summary>
    /// Formats with the invariant culture and at most three decimals, so 2/3 becomes 0.667 with a
    /// dot separator whatever the user's locale.
    /// </summary>
    public static string ToHtmlMediaVolumeLiteral(double effectiveGain, double baseVolume = 1.0)
        => ToHtmlMediaVolume(effectiveGain, baseVolume).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>GStreamer <c>volume</c> property 0..1.</summary>
    public static double ToGStreamerVolume(double effectiveGain, double baseVolume = 1.0)
        => Clamp01(effectiveGain) * Clamp01(baseVolume);

    /// <summary>
    /// NaN fails both comparisons and is returned unchanged.
    /// </summary>
    private static double Clamp01(double v)
    {
        if (v < 0) return 0;
        if (v > 1) return 1;
        return v;
    }

    /// <summary>
    /// This float overload is the one ToNAudioVolume picks for its float base volume.
    /// </summary>
    private static float Clamp01(float v)
    {
        if (v < 0) return 0;
        if (v > 1) return 1;
        return v;
    }
}
