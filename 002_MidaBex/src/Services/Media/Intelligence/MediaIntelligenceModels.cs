using System.Text.Json.Serialization;

namespace MidaBex.Services.Media.Intelligence;

/// <summary>L1 deterministic inspection — ffprobe (+ tag + sampled pixel heuristics).</summary>
public sealed class MediaInspectionReport
{
    /// <summary>
    /// Always non-null so failure paths can set FilePath without a null check; Video, Audio and
    /// Animation stay null when no matching stream was found.
    /// </summary>
    public MediaInspectionGeneral General { get; set; } = new();
    public MediaInspectionContainer Container { get; set; } = new();
    public MediaInspectionVideo? Video { get; set; }
    public MediaInspectionAudio? Audio { get; set; }
    public MediaInspectionAnimation? Animation { get; set; }

    /// <summary>Filled by classifier; not authoritative.</summary>
    public MediaClassification Classification { get; set; } = MediaClassification.E_UnsupportedOrSpecial;

    public string ClassificationReason { get; set; } = string.Empty;
    public string? SuggestedProfileId { get; set; }
    public List<string> Tags { get; set; } = new();
    public List<string> Notes { get; set; } = new();
    /// <summary>
    /// False whenever Error is set; every early return in InspectAsync sets both before
    /// classifying.
    /// </summary>
    public bool Success { get; set; }
    public string? Error { get; set; }
}

public sealed class MediaInspectionGeneral
{
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    /// <summary>
    /// Lowercase hex SHA-256 of the whole file; empty when inspection stopped before hashing.
    /// </summary>
    public string SourceSha256 { get; set; } = string.Empty;
    public string? MimeHint { get; set; }
    /// <summary>
    /// Container duration from ffprobe; null when ffprobe reports none or it fails to parse, which
    /// also skips the mid-clip alpha sample.
    /// </summary>
    public double? DurationSeconds { get; set; }
    /// <summary>
    /// Taken from the caller's override when given, otherwise inferred from path and asset id.
    /// </summary>
    public MediaOwnershipClass Ownership { get; set; }
    public DateTimeOffset InspectedAtUtc { get; set; }
    public string ProbeTool { get; set; } = "ffprobe";
    public string? AssetId { get; set; }
}

public sealed class MediaInspectionVideo
{
    public string? Codec { get; set; }
    public string? PixFmt { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    /// <summary>
    /// Kept as ffprobe's rational string, for example "30000/1001", rather than a number.
    /// </summary>
    public string? AvgFrameRate { get; set; }
    public string? ColorSpace { get; set; }
    /// <summary>WebM alpha_mode=1 stream tag (hint only).</summary>
    public bool AlphaModeTag { get; set; }
    /// <summary>GStreamer discoverer reported codec-alpha=(boolean)true.</summary>
    public bool? GstCodecAlpha { get; set; }
    /// <summary>Packet BlockAdditional side data present (coarse alpha-channel presence signal).</summary>
    public bool HasBlockAdditional { get; set; }
    /// <summary>Alpha plane YAVG of the first decoded frame (0 transparent, 255 opaque); null when not sampled.</summary>
    public double? FirstFrameAlphaYAvg { get; set; }
    /// <summary>Alpha plane YAVG at a later in-file offset — detects leading-frame-only alpha.</summary>
    public double? MidFrameAlphaYAvg { get; set; }
    /// <summary>True when alpha is signalled by the decoder/tags or measured between fully transparent and fully opaque.</summary>
    public bool AlphaProven { get; set; }
    /// <summary>Leading sample was fully transparent while later sample showed mid-clip alpha — Army-class.</summary>
    public bool LeadingFullyTransparentFrame { get; set; }
}

public sealed class MediaInspectionAudio
{
    public string? Codec { get; set; }
    public int? SampleRate { get; set; }
    public int? Channels { get; set; }
}

public sealed class MediaInspectionContainer
{
    public string? FormatName { get; set; }
    public string? Encoder { get; set; }
    public long? BitRate { get; set; }
}

public sealed class MediaInspectionAnimation
{
    public bool IsGif { get; set; }
    public bool IsAnimatedImage { get; set; }
    /// <summary>0 = infinite loop when known.</summary>
    public int? LoopCount { get; set; }
}

/// <summary>Deterministic grouping for batch C0.</summary>
public sealed class MediaStructuralCluster
{
    /// <summary>Signature: container|v_codec|a_codec|alpha|pix_fmt</summary>
    public string Key { get; set; } = string.Empty;
    public string? Container { get; set; }
    public string? VideoCodec { get; set; }
    public string? AudioCodec { get; set; }
    public bool Alpha { get; set; }
    public string? PixFmt { get; set; }
    public string MediaClass { get; set; } = string.Empty;
    /// <summary>
    /// Keyed by ownership class name, counting assets per class within this cluster.
    /// </summary>
    public Dictionary<string, int> OwnershipCounts { get; set; } = new();
    public int AssetCount { get; set; }
    public long TotalBytes { get; set; }
    /// <summary>
    /// A sample of member paths for display, not the full membership.
    /// </summary>
    public List<string> RepresentativePaths { get; set; } = new();
}
