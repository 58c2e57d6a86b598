/*
 * Assigns an inspection report a classification, a human-readable reason and a suggested canonical
 * profile by testing rules in a fixed order; the first rule that matches sets all three and
 * returns. Failed inspections, and reports matching no rule, get E_UnsupportedOrSpecial with no
 * profile. InferOwnership separately maps a path or URL plus optional asset id to an ownership
 * class by substring and file-name matching.
 */
namespace MidaBex.Services.Media.Intelligence;

public static class MediaClassifier
{
    public static void Apply(MediaInspectionReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // Tags is created if missing because two branches below append to it.
        report.Tags ??= new List<string>();

        if (!report.Success)
        {
            // The report's own error text is reused as the reason, with a generic fallback when
            // none was recorded.
            report.Classification = MediaClassification.E_UnsupportedOrSpecial;
            report.ClassificationReason = report.Error ?? "Inspection failed";
            report.SuggestedProfileId = null;
            return;
        }

        var ext = (report.General.Extension ?? string.Empty).ToLowerInvariant();
        var video = report.Video;
        var audio = report.Audio;
        var format = report.Container.FormatName ?? string.Empty;

        // Named fixture quirks (new fixtures only — do not change runtime mapping)
        if (video?.LeadingFullyTransparentFrame == true && video.AlphaProven)
        {
            // This check runs before the WebM rule, so an alpha WebM with a transparent first
            // frame gets D here rather than B below.
            report.Tags.Add("fixture:leading-transparent-frame");
            report.Classification = MediaClassification.D_ConversionExperimentRequired;
            report.ClassificationReason =
                "Alpha WebM with a fully transparent / empty first frame (Army-class). Structure matches working Banshee but leading frame may break first-frame reveal.";
            report.SuggestedProfileId = CanonicalMediaProfile.AlphaWebmV1.Id;
            return;
        }

        // All conditions must hold. For example, an MP4 with h264, aac and yuv444p misses this
        // rule, then misses the audio, GIF, image and WebM rules, and ends as E.
        if (video is not null
            && string.Equals(video.Codec, "h264", StringComparison.OrdinalIgnoreCase)
            && audio is not null
            && string.Equals(audio.Codec, "aac", StringComparison.OrdinalIgnoreCase)
            && (format.Contains("mp4", StringComparison.OrdinalIgnoreCase) || ext == ".mp4")
            && string.Equals(video.PixFmt, "yuv420p", StringComparison.OrdinalIgnoreCase)
            && !video.AlphaProven)
        {
            report.Classification = MediaClassification.A_SafeAlreadyCanonical;
            report.ClassificationReason = "Already matches normal-video-v1 (mp4/h264/aac/yuv420p).";
            report.SuggestedProfileId = CanonicalMediaProfile.NormalVideoV1.Id;
            return;
        }

        // Audio-only input is handled here. MP3 is tested before WAV, so a file matching both
        // conditions is classed as already canonical.
        if (video is null && audio is not null && (ext == ".mp3" || string.Equals(audio.Codec, "mp3", StringComparison.OrdinalIgnoreCase)))
        {
            report.Classification = MediaClassification.A_SafeAlreadyCanonical;
            report.ClassificationReason = "MP3 audio matches audio-v1 policy.";
            report.SuggestedProfileId = CanonicalMediaProfile.AudioV1.Id;
            return;
        }

        if (video is null && audio is not null && (ext == ".wav" || string.Equals(audio.Codec, "pcm_s16le", StringComparison.OrdinalIgnoreCase)))
        {
            report.Classification = MediaClassification.B_SafeButNonCanonical;
            report.ClassificationReason = "WAV audio works but audio-v1 prefers MP3.";
            report.SuggestedProfileId = CanonicalMediaProfile.AudioV1.Id;
            return;
        }

        // Animated / GIF — keep specialized path; optional webm experiment
        if (report.Animation?.IsGif == true || ext == ".gif")
        {
            report.Tags.Add("fixture:gif-plus-optional-audio");
            report.Classification = MediaClassification.D_ConversionExperimentRequired;
            report.ClassificationReason =
                "GIF path is specialized (WPF). animated-v1 WebM experiment optional; keep original GIF until A/B.";
            report.SuggestedProfileId = CanonicalMediaProfile.AnimatedV1.Id;
            return;
        }

        // Images are recognised by extension or by a png/mjpeg video codec, and get no suggested
        // profile.
        if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".webp" || string.Equals(video?.Codec, "png", StringComparison.OrdinalIgnoreCase)
            || string.Equals(video?.Codec, "mjpeg", StringComparison.OrdinalIgnoreCase))
        {
            report.Classification = MediaClassification.A_SafeAlreadyCanonical;
            report.ClassificationReason = "Static image — keep original; no video canonical profile.";
            report.SuggestedProfileId = null;
            return;
        }

        if (ext == ".webm" || format.Contains("webm", StringComparison.OrdinalIgnoreCase))
        {
            // Any one of the three alpha signals is enough for the B classification. Without them
            // the WebM is treated as opaque and classed C.
            if (video?.AlphaProven == true
                || video?.GstCodecAlpha == true
                || video?.AlphaModeTag == true)
            {
                report.Classification = MediaClassification.B_SafeButNonCanonical;
                report.ClassificationReason =
                    "VP8(+Vorbis) alpha WebM works on Existing WebView2 path for many fixtures (e.g. Banshee) but is non-canonical; alpha-webm-v1 re-encode not prefer-safe yet.";
                report.SuggestedProfileId = CanonicalMediaProfile.AlphaWebmV1.Id;
                return;
            }

            report.Classification = MediaClassification.C_ConversionRecommended;
            report.ClassificationReason = "Opaque/uncertain WebM — candidate for normal-video-v1 experiment or alpha POC.";
            report.SuggestedProfileId = CanonicalMediaProfile.NormalVideoV1.Id;
            return;
        }

        report.Classification = MediaClassification.E_UnsupportedOrSpecial;
        // The reason records extension, format and both codecs so that unmatched inputs can be
        // diagnosed.
        report.ClassificationReason = $"No heuristic match for ext={ext} fmt={format} v={video?.Codec} a={audio?.Codec}";
        report.SuggestedProfileId = null;
    }

    public static MediaOwnershipClass InferOwnership(string pathOrUrl, string? assetId = null)
    {
        // Path and asset id are joined with a space, so the marker substrings below can match in
        // either value; null inputs become empty strings.
        var s = (pathOrUrl ?? string.Empty) + " " + (assetId ?? string.Empty);
        if (s.Contains("system-overlays", StringComparison.OrdinalIgnoreCase)
            || s.Contains("scc-sys-fixtures", StringComparison.OrdinalIgnoreCase)
            || s.Contains("sys_overlay", StringComparison.OrdinalIgnoreCase))
            return MediaOwnershipClass.SccSystem;

        // This list compares only the file name of the path argument, case-insensitively, against
        // a fixed set of names.
        if (Path.GetFileName(pathOrUrl ?? string.Empty).ToLowerInvariant() is
            "army.webm" or "bear.webm" or "banshee.webm" or "reindeer.webm" or "sexy-distraction.webm"
            or "ghost-parade.gif" or "ghost-parade-mp3.mp3" or "welcome.mp4" or "welcomescc.mp4")
            return MediaOwnershipClass.SccSystem;

        // Checked after the system rules, so a path matching both is classed as system.
        if (s.Contains("/uploads/", StringComparison.OrdinalIgnoreCase)
            || s.Contains("galbetra", StringComparison.OrdinalIgnoreCase))
            return MediaOwnershipClass.GalbeTra;

        return MediaOwnershipClass.Unknown;
    }
}
