namespace MidaBex.Models;

/// <summary>
/// One event alert (raid, follow, sub, subgift, cheer, shoutout or clip) as the runtime sends it.
/// </summary>
public sealed record EventAlertPayload
{
    public string Kind { get; init; } = string.Empty;
    public string? UserLogin { get; init; }
    public string? UserName { get; init; }
    public int? Viewers { get; init; }
    public string? ImageUrl { get; init; }
    public string? BannerBackgroundUrl { get; init; }
    public string? SoundUrl { get; init; }
    public int DurationMs { get; init; }
    public bool PlaySound { get; init; }
    public string? AppHost { get; init; }
    public string? RaidClipEmbedUrl { get; init; }
    public string? ClipSccMp4Url { get; init; }
    public string? RaidClipMp4Url { get; init; }
    public string? RaidClipId { get; init; }
    public string? RaidClipThumbnailUrl { get; init; }
    public int? RaidClipDurationMs { get; init; }
    public bool IsResub { get; init; }
    public bool ClipAutoplayEnabled { get; init; }
    public string? ClipEmbedUrl { get; init; }
    public int VolumePercent { get; init; } = 100;
    public int? Bits { get; init; }
    public string? Message { get; init; }
    public bool IsAnonymous { get; init; }
}
