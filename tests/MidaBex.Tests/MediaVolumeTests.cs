using MidaBex.Services.Media;

namespace MidaBex.Tests;

public class MediaVolumeTests
{
    [Theory]
    [InlineData(null, 100)]
    [InlineData(-5, 0)]
    [InlineData(150, 100)]
    [InlineData(40, 40)]
    public void VolumePercentIsClampedAndMissingMeansFull(int? raw, int expected)
    {
        Assert.Equal(expected, MediaVolumePolicy.SanitizeVolumePercent(raw));
    }

    [Theory]
    [InlineData(0.5, 50)]
    [InlineData(2.0, 100)]
    [InlineData(40.0, 40)]
    [InlineData(double.NaN, 100)]
    public void DoubleVolumeReadsLegacyGainScaleUpToTwo(double raw, int expected)
    {
        Assert.Equal(expected, MediaVolumePolicy.SanitizeVolumePercentFromDouble(raw));
    }
}
