using System.Text;
using System.Text.Json;
using MidaBex.Models;
using MidaBex.Services;
using MidaBex.Services.Media;
using MidaBex.Services.Media.Intelligence;

namespace MidaBex.Tests;

/// <summary>
/// DesktopMediaPolicy holds one static snapshot and the clip cache follows the app data folder that
/// SettingsStoreTests moves, so these tests never run beside those.
/// </summary>
[Collection("ProcessWideState")]
public class MediaPolicyTests
{
    [Theory]
    [InlineData(MediaCategory.Overlay, null, 0.2, true)]
    [InlineData(MediaCategory.OverlayAudioOnly, null, 0.15, true)]
    [InlineData(MediaCategory.Alert, null, 0.1, true)]
    [InlineData(MediaCategory.Clip, null, 0.05, true)]
    [InlineData(MediaCategory.ChaosWheel, null, 0.25, true)]
    [InlineData(MediaCategory.Alert, "Master", 0.0, false)]
    [InlineData(MediaCategory.Clip, "Clip", 0.0, false)]
    [InlineData(MediaCategory.ChaosWheel, "Overlay", 0.25, true)]
    public void Resolve_MultipliesItemCategoryMaster_AndMutesSilence(
        MediaCategory category, string? muted, double gain, bool audio)
    {
        var s = new DesktopSettings
        {
            MasterVolumePercent = 50,
            OverlayVolumePercent = 80,
            OverlayAudioOnlyVolumePercent = 60,
            AlertVolumePercent = 40,
            ClipVolumePercent = 20,
            ChaosWheelVolumePercent = 100,
        };
        if (muted != null)
            typeof(DesktopSettings).GetProperty(muted + "VolumeMuted")!.SetValue(s, true);
        DesktopMediaPolicy.UpdateFromSettings(s);

        var d = DesktopMediaPolicy.Resolve(category, 50);

        Assert.Equal(gain, d.EffectiveGain, 6);
        Assert.Equal(audio, d.AudioEnabled);
        Assert.True(d.VisualEnabled);
    }

    [Theory]
    [InlineData(MediaCategory.Overlay, false, true)]
    [InlineData(MediaCategory.OverlayAudioOnly, false, true)]
    [InlineData(MediaCategory.Alert, true, false)]
    [InlineData(MediaCategory.Clip, true, false)]
    [InlineData(MediaCategory.ChaosWheel, true, true)]
    public void Resolve_AppliesVisualAndAudioSwitchesPerCategory(MediaCategory category, bool visual, bool audio)
    {
        DesktopMediaPolicy.UpdateFromSettings(new DesktopSettings
        {
            OverlayVisualsEnabled = false,
            AlertAudioEnabled = false,
        });

        var d = DesktopMediaPolicy.Resolve(category, null);

        Assert.Equal(visual, d.VisualEnabled);
        Assert.Equal(audio, d.AudioEnabled);
    }

    [Theory]
    [InlineData(true, false, false, false)]
    [InlineData(false, true, true, false)]
    [InlineData(false, true, false, true)]
    [InlineData(false, false, true, true)]
    public void ShouldSkipEntirely_OnlyWithoutVisualAndWithoutRequestedEnabledAudio(
        bool visuals, bool audioEnabled, bool payloadAudio, bool skip)
    {
        var snap = new MediaPolicySnapshot(100, 100, 100, 100, 100, 100, visuals, audioEnabled, true, true);

        Assert.Equal(skip, MediaPresentationPolicy.ShouldSkipEntirely(snap, MediaCategory.Overlay, payloadAudio));
    }

    [Theory]
    [InlineData("SOUND", MediaCategory.OverlayAudioOnly)]
    [InlineData("video", MediaCategory.Overlay)]
    public void CategoryForOverlayMediaKind_OnlySoundIsAudioOnly(string kind, MediaCategory expected) =>
        Assert.Equal(expected, DesktopMediaPolicy.CategoryForOverlayMediaKind(kind));

    [Theory]
    [InlineData("\0\0\0\u0018ftypisom", 64, true)]
    [InlineData("\0\0\0\u0008free\0\0\0\u0010moov", 64, true)]
    [InlineData("<html><body>403</body></html>", 2048, false)]
    [InlineData("\0\0\0\0", 7, false)]
    [InlineData("\0", 512, false)]
    [InlineData("\0", 1024, true)]
    public void FileLooksLikeIsoMp4_SniffsBoxesAndRejectsPages(string head, int length, bool expected)
    {
        var path = Path.Combine(Path.GetTempPath(), "midabex-sniff-" + Guid.NewGuid().ToString("N"));
        var bytes = new byte[length];
        Encoding.Latin1.GetBytes(head).AsSpan(0, Math.Min(head.Length, length)).CopyTo(bytes);
        File.WriteAllBytes(path, bytes);
        try
        {
            Assert.Equal(expected, ClipTempCache.FileLooksLikeIsoMp4(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Theory]
    [InlineData(" ab/../c ", "clip_abc.mp4")]
    [InlineData("Clip-ID_9", "clip_Clip-ID_9.mp4")]
    [InlineData("!!!", "clip_unknown.mp4")]
    [InlineData(null, "clip_unknown.mp4")]
    public void ExpectedClipFileName_KeepsOnlySafeCharacters(string? id, string expected) =>
        Assert.Equal(expected, ClipTempCache.ExpectedClipFileName(id!));

    [Fact]
    public void CachePathRules_AcceptOnlyClipFilesInsideTheRoot()
    {
        var root = ClipTempCache.GetCacheRoot();
        var inside = Path.Combine(root, ClipTempCache.ExpectedClipFileName("t" + Guid.NewGuid().ToString("N")));
        var other = Path.Combine(root, "keep-" + Guid.NewGuid().ToString("N") + ".mp4");
        var sibling = root.TrimEnd(Path.DirectorySeparatorChar) + "2" + Path.DirectorySeparatorChar + "clip_x.mp4";
        File.WriteAllText(inside, "x");
        File.WriteAllText(other, "x");
        try
        {
            Assert.True(ClipTempCache.IsPathUnderClipCache(inside));
            Assert.False(ClipTempCache.IsPathUnderClipCache(sibling));
            Assert.False(ClipTempCache.IsPathUnderClipCache(Path.Combine(root, "..", "clip_x.mp4")));
            Assert.False(ClipTempCache.IsExpectedClipFileForId(other, "x"));

            ClipTempCache.SafeDeleteIfInCache(other);
            ClipTempCache.SafeDeleteIfInCache(inside);

            Assert.True(File.Exists(other));
            Assert.False(File.Exists(inside));
        }
        finally
        {
            File.Delete(inside);
            File.Delete(other);
        }
    }

    [Fact]
    public void DefaultAllowlist_AdmitsTheFixturesRootButNotTheRestOfTemp()
    {
        var allowlist = MediaPathAllowlist.CreateDefault();

        Assert.True(allowlist.IsAllowed(Path.Combine(MediaIntelligencePaths.DefaultFixturesDirectory, "a.webm")));
        Assert.False(allowlist.IsAllowed(Path.Combine(Path.GetTempPath(), "a.webm")));
    }

    [Theory]
    [InlineData("https://cdn.example/a.mp4", "https://h", null, "https://cdn.example/a.mp4")]
    [InlineData("/clips/a.mp4", "https://h/", "https://s", "https://h/clips/a.mp4")]
    [InlineData("/clips/a.mp4", " ", "https://s", "https://s/clips/a.mp4")]
    [InlineData("clip.mp4", "https://h", null, "clip.mp4")]
    [InlineData("  ", "https://h", null, null)]
    public void ToAbsolutePlayableUrl_PrefixesSiteRelativePaths(string? url, string? appHost, string? settingsHost, string? expected) =>
        Assert.Equal(expected, EventAlertClipUrl.ToAbsolutePlayableUrl(url, appHost, settingsHost));

    [Theory]
    [InlineData("""{"raid_clip_mp4_url":"https://r/1.mp4","clip_scc_mp4_url":" https://s/1.mp4 "}""", "https://s/1.mp4", 0)]
    [InlineData("""{"clip_scc_mp4_url":"","clipMp4Url":"https://c/1.mp4","raidClipMp4Url":"https://r/1.mp4"}""", "https://c/1.mp4", 3)]
    [InlineData("""{"clipSccMp4Url":5}""", null, -1)]
    public void ReadNormalizedClipUrl_TakesFirstNonBlankKeyInPriorityOrder(string json, string? expected, int index)
    {
        using var doc = JsonDocument.Parse(json);

        Assert.Equal(expected, EventAlertClipUrl.ReadNormalizedClipUrl(doc.RootElement, out var sourceIndex));
        Assert.Equal(index, sourceIndex);
    }
}
