/*
 * Groups successful inspection reports by a structural key made of media class, container, codecs,
 * alpha flag and pixel format, then totals asset count, bytes and ownership per group. Cluster
 * calls BuildKey for each report and creates a cluster the first time a key appears. That first
 * report supplies the cluster's descriptive fields, and later reports with the same key only add
 * to its totals. The result is ordered by asset count, largest first.
 */
namespace MidaBex.Services.Media.Intelligence
{
    /// <summary>
    /// Structural clustering for inspection reports (more than “same extension” grouping).
    /// </summary>
    public static class MediaStructuralClustering
    {
        public static string BuildKey(MediaInspectionReport report)
        {
            ArgumentNullException.ThrowIfNull(report);
            var mediaClass = InferMediaClass(report);
            // A blank FormatName falls back to the raw extension, which is not trimmed or
            // lowercased.
            var container = Normalize(report.Container.FormatName) ?? report.General.Extension;
            var vCodec = Normalize(report.Video?.Codec) ?? "-";
            var aCodec = Normalize(report.Audio?.Codec) ?? "-";
            // Alpha is true if any one of the three video signals is true. A report with no video
            // stream gives false.
            var alpha = report.Video?.AlphaProven == true || (report.Video?.GstCodecAlpha == true) || report.Video?.AlphaModeTag == true;
            var pix = Normalize(report.Video?.PixFmt) ?? "-";
            // For example, class opaque-video, container mp4, h264 video, aac audio, no alpha and
            // yuv420p pixels give "opaque-video|mp4|v=h264|a=aac|alpha=False|pix=yuv420p".
            return $"{mediaClass}|{container}|v={vCodec}|a={aCodec}|alpha={alpha}|pix={pix}";
        }

        public static string InferMediaClass(MediaInspectionReport report)
        {
            // The GIF test runs first, so a .gif that also has a video stream is classed as
            // animated-image. The still-image test compares extensions exactly and
            // case-sensitively.
            if (report.Animation?.IsGif == true || string.Equals(report.General.Extension, ".gif", StringComparison.OrdinalIgnoreCase))
                return "animated-image";
            if (report.Video != null && report.Audio == null &&
                report.General.Extension is ".png" or ".jpg" or ".jpeg" or ".webp")
                return "still-image";
            if (report.Video == null && report.Audio != null)
                return "audio";
            if (report.Video != null)
            {
                var alpha = report.Video.AlphaProven || report.Video.GstCodecAlpha == true || report.Video.AlphaModeTag == true;
                return alpha ? "alpha-video" : "opaque-video";
            }
            return "unknown";
        }

        public static List<MediaStructuralCluster> Cluster(IEnumerable<MediaInspectionReport> reports)
        {
            var map = new Dictionary<string, MediaStructuralCluster>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in reports.Where(x => x.Success))
            {
                var key = BuildKey(r);
                if (!map.TryGetValue(key, out var c))
                {
                    // Descriptive fields keep the raw, un-normalized values from the first report
                    // with this key.
                    c = new MediaStructuralCluster
                    {
                        Key = key,
                        MediaClass = InferMediaClass(r),
                        Container = r.Container.FormatName ?? r.General.Extension,
                        VideoCodec = r.Video?.Codec,
                        AudioCodec = r.Audio?.Codec,
                        Alpha = r.Video?.AlphaProven == true || r.Video?.GstCodecAlpha == true || r.Video?.AlphaModeTag == true,
                        PixFmt = r.Video?.PixFmt
                    };
                    map[key] = c;
                }

                c.AssetCount++;
                c.TotalBytes += r.General.FileSizeBytes;
                var owner = r.General.Ownership.ToString();
                // For an owner seen for the first time, o stays 0, so the stored count becomes 1.
                c.OwnershipCounts.TryGetValue(owner, out var o);
                c.OwnershipCounts[owner] = o + 1;
                // Only the first three paths, in enumeration order, are kept as examples.
                if (c.RepresentativePaths.Count < 3)
                    c.RepresentativePaths.Add(r.General.FilePath);
            }

            return map.Values.OrderByDescending(c => c.AssetCount).ToList();
        }

        /// <summary>
        /// Blank input returns null, so each caller's ?? fallback applies. Any other input is
        /// trimmed and lowercased.
        /// </summary>
        private static string? Normalize(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim().ToLowerInvariant();
    }
}
