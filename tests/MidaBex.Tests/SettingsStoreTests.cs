using MidaBex.Models;
using MidaBex.Services;

namespace MidaBex.Tests;

/// <summary>
/// StoreUnder changes an environment variable for the whole process, so this class shares a
/// collection to stay out of parallel runs.
/// </summary>
[Collection("ProcessWideState")]
public sealed class SettingsStoreTests
{
    [Fact]
    public void SaveThenLoad_RoundTripsInTheAppDataFolder_WithoutTokens()
    {
        var root = Directory.CreateTempSubdirectory("mbx-cfg-").FullName;
        try
        {
            var store = StoreUnder(root);
            Assert.Equal(Path.Combine(root, "MidaBexCSharp"), store.AppDataDir);
            var settings = store.Load();
            Assert.True(DesktopInstanceIdentity.IsValid(settings.DesktopInstanceId));
            settings.AppHost = "http://127.0.0.1:5080";
            settings.ChatFontSize = 22;
            settings.PassThroughChatEnabled = false;
            // Volumes are held to 0..100, so 140 loads back as 100.
            settings.AlertVolumePercent = 140;
            settings.TwitchAccessToken = "plain-secret-token";

            store.Save(settings);

            // The access token is neither written to settings.json nor loaded back.
            Assert.DoesNotContain("plain-secret-token", File.ReadAllText(Path.Combine(store.AppDataDir, "settings.json")));
            var loaded = StoreUnder(root).Load();
            Assert.Equal((settings.DesktopInstanceId, "http://127.0.0.1:5080", 22.0, (bool?)false, 100),
                (loaded.DesktopInstanceId, loaded.AppHost, loaded.ChatFontSize, loaded.PassThroughChatEnabled, loaded.AlertVolumePercent));
            Assert.True(string.IsNullOrEmpty(loaded.TwitchAccessToken));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    // SettingsStore fixes its folder from the roaming app data folder when built; on Linux that
    // folder follows XDG_CONFIG_HOME.
    private static SettingsStore StoreUnder(string root)
    {
        // The previous value is restored even if construction throws; restoring null removes the
        // variable.
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        try
        {
            return new SettingsStore();
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
        }
    }

    [Fact]
    public void Parse_ReadsFieldsCaseInsensitively_AndSanitisesMedia()
    {
        var settings = SettingsStore.Parse("{\"appHost\":\"https://a.example\",\"CHATEDITMODE\":true,\"chatFontFamily\":\"Arial\"," +
            "\"MediaEngine\":\"Existing\",\"MediaPlaybackAssetPreference\":\"Canonical\",\"ClipVolumePercent\":-5}");

        Assert.Equal(("https://a.example", true, "Arial", 0), (settings.AppHost, settings.ChatEditMode, settings.ChatFontFamily, settings.ClipVolumePercent));
        // Values not accepted for the media settings fall back to their defaults.
        Assert.Equal(("GStreamer", "Original"), (settings.MediaEngine, settings.MediaPlaybackAssetPreference));
        // Fields absent from the JSON keep their defaults.
        Assert.Equal(("Segoe UI", 100), (settings.ViewerCountFontFamily, settings.MasterVolumePercent));
    }

    /// <summary>
    /// Out-of-range values are clamped. A non-numeric value or truncated JSON leaves the default of
    /// 100 without throwing.
    /// </summary>
    [Theory]
    [InlineData("{\"MasterVolumePercent\":40}", 40)]
    [InlineData("{\"MasterVolumePercent\":250}", 100)]
    [InlineData("{\"MasterVolumePercent\":\"loud\"}", 100)]
    [InlineData("{\"MasterVolumePercent\":40", 100)]
    public void Parse_ReadsVolumesFromTheRawJson(string json, int master)
    {
        Assert.Equal(master, SettingsStore.Parse(json).MasterVolumePercent);
    }

    /// <summary>
    /// Blank or unparsable endpoints are replaced by the production ones, and the replacement is
    /// reported. A loopback override is kept, reports no change, and gives no app_host= reason.
    /// </summary>
    [Theory]
    [InlineData("", "", true, ChannelEndpoints.ProductionAppHost, ChannelEndpoints.ProductionWsUrl)]
    [InlineData("  ", "not a url", true, ChannelEndpoints.ProductionAppHost, ChannelEndpoints.ProductionWsUrl)]
    [InlineData("http://127.0.0.1:5080", "ws://127.0.0.1:5081/ws/desktop", false, "http://127.0.0.1:5080", "ws://127.0.0.1:5081/ws/desktop")]
    public void ApplyCompiledEndpoints_BlankTakesProduction_LoopbackOverrideStays(
        string appHost, string wsUrl, bool changed, string expectedHost, string expectedWs)
    {
        var settings = SettingsStore.Parse($"{{\"AppHost\":\"{appHost}\",\"WsUrl\":\"{wsUrl}\"}}");

        Assert.Equal(changed, ChannelEndpoints.ApplyCompiledEndpoints(settings, out var reason));

        Assert.Equal((expectedHost, expectedWs), (settings.AppHost, settings.WsUrl));
        Assert.Equal(changed, reason.Contains("app_host=", StringComparison.Ordinal));
    }
}
