/*
 * Inspects one media file and fills a MediaInspectionReport. The path is first checked against the
 * allowlist and the file is hashed. ffprobe then reads the container and streams. For a video
 * stream, further checks look for alpha: ffprobe looks for BlockAdditional side data in the first
 * packets, gst-discoverer is asked about codec-alpha, and ffmpeg measures the average alpha of
 * sampled frames. These signals are combined into AlphaProven. Every exit inside InspectAsync,
 * including a caught exception, sets Success and Error and calls MediaClassifier.Apply, so callers
 * get a report rather than an exception.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MidaBex.Services.Media.Intelligence;

/// <summary>
/// L1: ffprobe JSON + sampled alpha pixels + optional GStreamer discoverer hint.
/// All paths must pass <see cref="MediaPathAllowlist"/>.
/// </summary>
public sealed class MediaInspectionService
{
    private readonly MediaPathAllowlist _allowlist;
    private readonly string _ffprobePath;
    private readonly string _ffmpegPath;
    private readonly string _gstDiscovererPath;
    private readonly TimeSpan _timeout;
    /// <summary>
    /// When false, ffmpeg never decodes frames, so both alpha averages stay null and only the tag,
    /// side-data and gst signals can prove alpha.
    /// </summary>
    private readonly bool _deepAlphaSample;

    public MediaInspectionService(
        MediaPathAllowlist? allowlist = null,
        string? ffprobePath = null,
        string? ffmpegPath = null,
        string? gstDiscovererPath = null,
        TimeSpan? timeout = null,
        bool deepAlphaSample = true)
    {
        _allowlist = allowlist ?? MediaPathAllowlist.CreateDefault();
        // Each tool is looked up under its .exe name first and then its bare name, and may end up
        // null. A missing ffprobe ends inspection early, while a missing ffmpeg or gst-discoverer
        // only skips that step.
        _ffprobePath = ffprobePath ?? FfmpegProcessRunner.FindOnPath("ffprobe.exe") ?? FfmpegProcessRunner.FindOnPath("ffprobe");
        _ffmpegPath = ffmpegPath ?? FfmpegProcessRunner.FindOnPath("ffmpeg.exe") ?? FfmpegProcessRunner.FindOnPath("ffmpeg");
        _gstDiscovererPath = gstDiscovererPath
            ?? FfmpegProcessRunner.FindOnPath("gst-discoverer-1.0.exe")
            ?? FfmpegProcessRunner.FindOnPath("gst-discoverer-1.0");
        // Applies to each external process run separately, so one inspection can take several
        // timeouts in total.
        _timeout = timeout ?? TimeSpan.FromSeconds(45);
        _deepAlphaSample = deepAlphaSample;
    }

    public MediaPathAllowlist Allowlist => _allowlist;

    public async Task<MediaInspectionReport> InspectAsync(
        string path,
        MediaOwnershipClass? ownershipOverride = null,
        string? assetId = null,
        CancellationToken cancellationToken = default)
    {
        // Built before the try block so that every failure return still carries the inspection
        // time and asset id.
        var report = new MediaInspectionReport
        {
            General = { InspectedAtUtc = DateTimeOffset.UtcNow, AssetId = assetId },
        };

        try
        {
            if (string.IsNullOrWhiteSpace(_ffprobePath))
            {
                report.Success = false;
                report.Error = "ffprobe not found on PATH";
                MediaClassifier.Apply(report);
                return report;
            }

            // Throws InvalidOperationException for a path outside the roots. The catch below turns
            // this into report.Error.
            var full = _allowlist.RequireAllowed(path);
            if (!File.Exists(full))
            {
                report.Success = false;
                report.Error = "File not found";
                report.General.FilePath = full;
                MediaClassifier.Apply(report);
                return report;
            }

            var fi = new FileInfo(full);
            report.General.FilePath = full;
            report.General.FileName = fi.Name;
            report.General.FileSizeBytes = fi.Length;
            report.General.Extension = fi.Extension.ToLowerInvariant();
            report.General.Ownership = ownershipOverride ?? MediaClassifier.InferOwnership(full, assetId);
            // Hashes the whole file before any probing, so a large file costs a full read even
            // when ffprobe fails afterwards.
            report.General.SourceSha256 = await ComputeSha256Async(full, cancellationToken).ConfigureAwait(false);

            var probeArgs = new[]
            {
                "-v", "quiet", "-print_format", "json",
                "-show_format", "-show_streams",
                full,
            };
            var probe = await FfmpegProcessRunner.RunAsync(_ffprobePath, probeArgs, _timeout, cancellationToken).ConfigureAwait(false);
            // Stderr is flattened to one line and cut to 400 characters so the error message stays
            // short.
            if (!probe.Ok || string.IsNullOrWhiteSpace(probe.Stdout))
            {
                report.Success = false;
                report.Error = "ffprobe failed: " + Trim(probe.Stderr, 400);
                MediaClassifier.Apply(report);
                return report;
            }

            // Malformed JSON throws here and is reported through the outer catch.
            using var doc = JsonDocument.Parse(probe.Stdout);
            ParseFfprobe(doc.RootElement, report);

            if (report.Video is not null)
            {
                await SampleBlockAdditionalAsync(full, report, cancellationToken).ConfigureAwait(false);
            }

            if (!string.IsNullOrWhiteSpace(_gstDiscovererPath) && report.Video is not null)
            {
                await ApplyGstDiscovererAsync(full, report, cancellationToken).ConfigureAwait(false);
            }

            if (report.Video is not null)
            {
                // The ffmpeg decode is costly, so it runs only when at least one cheaper signal
                // suggests alpha.
                if (_deepAlphaSample && !string.IsNullOrWhiteSpace(_ffmpegPath)
                    && (report.Video.AlphaModeTag || report.Video.GstCodecAlpha == true || report.Video.HasBlockAdditional))
                {
                    await SampleAlphaPlanesAsync(full, report, cancellationToken).ConfigureAwait(false);
                }

                // A measured average only counts when it lies strictly between 0 and 254. A frame
                // of 0 (fully transparent) or of 255 (opaque) proves nothing by itself, while a
                // mid-frame value of 128 does.
                report.Video.AlphaProven = report.Video.GstCodecAlpha == true
                    || (report.Video.AlphaModeTag && report.Video.HasBlockAdditional)
                    || report.Video.FirstFrameAlphaYAvg is > 0.0 and < 254.0
                    || report.Video.MidFrameAlphaYAvg is > 0.0 and < 254.0;

                // Example: a first frame at 0.4 with a mid-frame at 90 sets the flag. If either
                // value is null, the pattern fails and the flag stays false.
                if (report.Video.FirstFrameAlphaYAvg is <= 1.0 && report.Video.MidFrameAlphaYAvg is > 20.0)
                {
                    report.Video.LeadingFullyTransparentFrame = true;
                    report.Notes.Add("Leading frame alpha≈0 while mid-frame alpha is visible (Army-class).");
                }
            }

            // Success is set even when the optional sampling steps found nothing, because those
            // helpers give up silently or return null.
            report.Success = true;
            MediaClassifier.Apply(report);
            return report;
        }
        catch (Exception ex)
        {
            // Cancellation and allowlist rejections also arrive here, so InspectAsync returns a
            // report instead of rethrowing.
            report.Success = false;
            report.Error = ex.Message;
            MediaClassifier.Apply(report);
            return report;
        }
    }

    /// <summary>
    /// Numeric fields are parsed with the invariant culture. Values that cannot be parsed leave the
    /// matching property null.
    /// </summary>
    private static void ParseFfprobe(JsonElement root, MediaInspectionReport report)
    {
        if (root.TryGetProperty("format", out var fmt))
        {
            report.Container.FormatName = GetString(fmt, "format_name");
            report.Container.Encoder = GetString(fmt, "tags", "encoder") ?? GetString(fmt, "tags", "ENCODER");
            if (fmt.TryGetProperty("bit_rate", out var br) && long.TryParse(br.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var bitrate))
            {
                report.Container.BitRate = bitrate;
            }

            if (fmt.TryGetProperty("duration", out var dur) && double.TryParse(dur.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            {
                report.General.DurationSeconds = d;
            }
        }

        if (!root.TryGetProperty("streams", out var streams) || streams.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        // Each video or audio stream writes into the same object, so with several streams of one
        // type the fields of the last one remain.
        foreach (var s in streams.EnumerateArray())
        {
            var codecType = GetString(s, "codec_type");
            if (string.Equals(codecType, "video", StringComparison.OrdinalIgnoreCase))
            {
                report.Video ??= new MediaInspectionVideo();
                report.Video.Codec = GetString(s, "codec_name");
                report.Video.PixFmt = GetString(s, "pix_fmt");
                report.Video.Width = GetInt(s, "width");
                report.Video.Height = GetInt(s, "height");
                report.Video.AvgFrameRate = GetString(s, "avg_frame_rate");
                report.Video.ColorSpace = GetString(s, "color_space");
                var alphaTag = GetString(s, "tags", "alpha_mode") ?? GetString(s, "tags", "ALPHA_MODE");
                // Only the exact tag value "1" counts as alpha.
                report.Video.AlphaModeTag = alphaTag == "1";

                if (string.Equals(report.Video.Codec, "gif", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(report.General.Extension, ".gif", StringComparison.OrdinalIgnoreCase))
                {
                    report.Animation = new MediaInspectionAnimation { IsGif = true, IsAnimatedImage = true };
                }
            }
            else if (string.Equals(codecType, "audio", StringComparison.OrdinalIgnoreCase))
            {
                report.Audio ??= new MediaInspectionAudio();
                report.Audio.Codec = GetString(s, "codec_name");
                report.Audio.SampleRate = GetIntFromStringOrNumber(s, "sample_rate");
                report.Audio.Channels = GetInt(s, "channels");
            }
        }

        // Runs after the stream loop because InferMime also looks at the audio and video codecs.
        report.General.MimeHint = InferMime(report);
    }

    private async Task SampleBlockAdditionalAsync(string path, MediaInspectionReport report, CancellationToken ct)
    {
        // "%+#3" reads only the first three packets of the first video stream, which keeps this
        // check cheap.
        var args = new[]
        {
            "-v", "quiet", "-print_format", "json",
            "-show_packets", "-select_streams", "v:0",
            "-read_intervals", "%+#3",
            path,
        };
        var res = await FfmpegProcessRunner.RunAsync(_ffprobePath, args, _timeout, ct).ConfigureAwait(false);
        // Any failure here leaves HasBlockAdditional false and does not fail the inspection.
        if (!res.Ok || string.IsNullOrWhiteSpace(res.Stdout))
        {
            return;
        }

        try
        {
            using var doc = JsonDocument.Parse(res.Stdout);
            if (!doc.RootElement.TryGetProperty("packets", out var packets))
            {
                return;
            }

            foreach (var packet in packets.EnumerateArray())
            {
                if (packet.TryGetProperty("side_data_list", out var side))
                {
                    foreach (var sd in side.EnumerateArray())
                    {
                        var typeName = GetString(sd, "side_data_type") ?? string.Empty;
                        // Stops at the first matching side-data entry, since a single one is
                        // enough to set the flag.
                        if (typeName.Contains("BlockAdditional", StringComparison.OrdinalIgnoreCase))
                        {
                            report.Video!.HasBlockAdditional = true;
                            return;
                        }
                    }
                }
            }
        }
        catch
        {
            // ignore
        }
    }

    private async Task ApplyGstDiscovererAsync(string path, MediaInspectionReport report, CancellationToken ct)
    {
        // Both output streams are searched, and the process result is not checked. Text with
        // neither pattern leaves GstCodecAlpha null.
        var r = await FfmpegProcessRunner.RunAsync(_gstDiscovererPath, new[] { "-v", path }, _timeout, ct).ConfigureAwait(false);
        var text = r.Stdout + "\n" + r.Stderr;
        if (Regex.IsMatch(text, @"codec-alpha\s*=\s*\(boolean\)\s*true", RegexOptions.IgnoreCase))
        {
            report.Video!.GstCodecAlpha = true;
            report.Notes.Add("gst-discoverer: codec-alpha=true");
        }
        else if (Regex.IsMatch(text, @"codec-alpha\s*=\s*\(boolean\)\s*false", RegexOptions.IgnoreCase))
        {
            report.Video!.GstCodecAlpha = false;
        }
    }

    /// <summary>
    /// Decode one frame from the start of the file and one near the middle of the duration,
    /// extracting the alpha plane and reading signalstats YAVG. Comparing the two catches
    /// leading-frame-only alpha.
    /// </summary>
    private async Task SampleAlphaPlanesAsync(string path, MediaInspectionReport report, CancellationToken ct)
    {
        // A null seek decodes the very first frame.
        report.Video!.FirstFrameAlphaYAvg = await MeasureAlphaYAvgAsync(path, report.Video.Codec, null, ct).ConfigureAwait(false);

        // The mid sample needs a known duration over 1 second. For 10 s the seek is min(5, 9.95) =
        // 5 s, and a null duration skips it.
        double? midSeek = report.General.DurationSeconds is > 1.0
            ? Math.Min(report.General.DurationSeconds.Value * 0.5, report.General.DurationSeconds.Value - 0.05)
            : null;
        if (midSeek is > 0.2)
        {
            report.Video.MidFrameAlphaYAvg = await MeasureAlphaYAvgAsync(path, report.Video.Codec, midSeek, ct).ConfigureAwait(false);
        }
    }

    private async Task<double?> MeasureAlphaYAvgAsync(string path, string? codec, double? seekSeconds, CancellationToken ct)
    {
        var args = new List<string>();
        // "-ss" goes before "-i", so ffmpeg seeks in the input before decoding the single frame.
        if (seekSeconds is > 0)
        {
            args.Add("-ss");
            // For example, 5.25 is written as "5.25" and 0.5254 as "0.525", with a dot in any
            // locale.
            args.Add(seekSeconds.Value.ToString("0.###", CultureInfo.InvariantCulture));
        }

        // The filter chain converts to RGBA, takes the alpha plane as a gray image, measures its
        // average with signalstats and prints the YAVG key. The null muxer throws the frame away.
        args.AddRange(new[]
        {
            "-hide_banner",
            // ffmpeg's own VP8 and VP9 decoders drop the WebM alpha layer, so libvpx decodes both.
            "-c:v", string.Equals(codec, "vp9", StringComparison.OrdinalIgnoreCase) ? "libvpx-vp9" : "libvpx",
            "-i", path,
            "-frames:v", "1",
            "-vf", "format=rgba,alphaextract,signalstats,metadata=print:key=lavfi.signalstats.YAVG",
            "-f", "null",
            "-",
        });

        var ffmpeg = await FfmpegProcessRunner.RunAsync(_ffmpegPath, args, _timeout, ct).ConfigureAwait(false);
        var combined = ffmpeg.Stderr + "\n" + ffmpeg.Stdout;
        // Takes the first YAVG printed. No match, or text that cannot be parsed, gives null.
        var yMatch = Regex.Match(combined, @"YAVG=([0-9.]+)", RegexOptions.IgnoreCase);
        if (yMatch.Success && double.TryParse(yMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var yavg))
        {
            return yavg;
        }

        return null;
    }

    /// <summary>
    /// Checks run in order and the first match wins. For example, ffprobe's "matroska,webm" gives
    /// video/webm, and an MP3 track inside an MP4 container still gives video/mp4. Unknown formats
    /// fall back to application/octet-stream.
    /// </summary>
    private static string? InferMime(MediaInspectionReport report)
    {
        var fmt = report.Container.FormatName ?? string.Empty;
        if (fmt.Contains("webm", StringComparison.OrdinalIgnoreCase))
        {
            return "video/webm";
        }

        if (fmt.Contains("mp4", StringComparison.OrdinalIgnoreCase) || fmt.Contains("mov", StringComparison.OrdinalIgnoreCase))
        {
            return "video/mp4";
        }

        if (fmt.Contains("mp3", StringComparison.OrdinalIgnoreCase) || string.Equals(report.Audio?.Codec, "mp3", StringComparison.OrdinalIgnoreCase))
        {
            return "audio/mpeg";
        }

        if (fmt.Contains("wav", StringComparison.OrdinalIgnoreCase))
        {
            return "audio/wav";
        }

        if (fmt.Contains("gif", StringComparison.OrdinalIgnoreCase))
        {
            return "image/gif";
        }

        if (fmt.Contains("png", StringComparison.OrdinalIgnoreCase))
        {
            return "image/png";
        }

        if (fmt.Contains("image2", StringComparison.OrdinalIgnoreCase)
            || string.Equals(report.Video?.Codec, "mjpeg", StringComparison.OrdinalIgnoreCase))
        {
            return "image/jpeg";
        }

        return "application/octet-stream";
    }

    public static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken = default)
    {
        await using var fs = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(fs, cancellationToken).ConfigureAwait(false);
        // Gives 64 lowercase hex characters, as stored in SourceSha256.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string? GetString(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var v))
        {
            return null;
        }

        // Values that are not strings are turned into text, so the number 1920 becomes "1920".
        return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
    }

    private static string? GetString(JsonElement el, string prop, string nested)
    {
        // Used for tag lookups, so a missing or non-object "tags" gives null.
        if (!el.TryGetProperty(prop, out var o) || o.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return GetString(o, nested);
    }

    private static int? GetInt(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var v))
        {
            return null;
        }

        // A number that does not fit in an int gives null instead of throwing.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n))
        {
            return n;
        }

        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ns))
        {
            return ns;
        }

        return null;
    }

    private static int? GetIntFromStringOrNumber(JsonElement el, string prop) => GetInt(el, prop);

    private static string Trim(string? s, int max)
    {
        if (s is null)
        {
            s = string.Empty;
        }

        // For example, "line1\r\nline2" becomes "line1  line2" before it is cut to max characters.
        s = s.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return s.Length <= max ? s : s[..max];
    }
}
