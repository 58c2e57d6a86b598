using MidaBex.Models;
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

    // Settings as the volume window and the Stream Deck write them: gain is item x category x
    // master, and a master or category mute silences the category.
    [Theory]
    [InlineData(false, false, 0.4, true)]
    [InlineData(true, false, 0.0, false)]
    [InlineData(false, true, 0.0, false)]
    public void ResolvedGainFollowsVolumesAndMutes(bool masterMuted, bool alertMuted, double gain, bool audio)
    {
        var settings = new DesktopSettings
        {
            MasterVolumePercent = 100,
            AlertVolumePercent = 80,
            MasterVolumeMuted = masterMuted,
            AlertVolumeMuted = alertMuted,
        };
        try
        {
            DesktopMediaPolicy.UpdateFromSettings(settings);
            var decision = DesktopMediaPolicy.Resolve(MediaCategory.Alert, 50);

            Assert.Equal(gain, decision.EffectiveGain, 3);
            Assert.Equal(audio, decision.AudioEnabled);
            // A category mute leaves the other categories alone; the master mute silences them too.
            Assert.Equal(masterMuted ? 0.0 : 1.0, DesktopMediaPolicy.Resolve(MediaCategory.Clip, null).EffectiveGain, 3);
        }
        finally
        {
            DesktopMediaPolicy.UpdateFromSettings(new DesktopSettings());
        }
    }
}
