namespace MidaBex.Services.Media;

/// <summary>
/// Volume percents are whole numbers 0–100; gain is item × category × master on a 0..1 scale.
/// </summary>
public static class MediaVolumePolicy
{
    /// <summary>A missing value means full volume.</summary>
    public static int SanitizeVolumePercent(int? percent) =>
        percent is { } p ? Math.Clamp(p, 0, 100) : 100;

    /// <summary>
    /// Values up to 2 are the legacy gain scale (0.5 is 50 %); larger values are percents.
    /// </summary>
    public static int SanitizeVolumePercentFromDouble(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return 100;
        var percent = value <= 2 ? value * 100 : value;
        return Math.Clamp((int)Math.Round(percent, MidpointRounding.AwayFromZero), 0, 100);
    }

    public static double CalculateEffectiveGain(int itemPercent, int categoryPercent, int masterPercent) =>
        SanitizeVolumePercent(itemPercent) / 100.0 *
        (SanitizeVolumePercent(categoryPercent) / 100.0) *
        (SanitizeVolumePercent(masterPercent) / 100.0);
}
