/*
 * Keeps downloaded MP4 clips in one local cache folder and manages their life there.
 * DownloadRemoteMp4ToCacheIfNeededAsync streams an http(s) file into clip_<id>.mp4, with the id
 * passed through SanitizeClipIdForFileName and the target checked by IsPathUnderClipCache, and
 * gives back the full path or null. FileLooksLikeIsoMp4 and IsExpectedClipFileForId let callers
 * check a file before use, and SafeDeleteIfInCache removes one. CleanupStaleOnStartup and
 * DeleteAllOnShutdown sweep clip_*.mp4 files at either end of a run. GetCacheRoot creates the
 * folder on every call, so each path check also makes sure it exists.
 */
using System.IO;

namespace MidaBex.Services;

public static class ClipTempCache
{
    /// <summary>
    /// Size cap of 100 MiB (104,857,600 bytes). It is applied both to the advertised Content-Length
    /// and to the bytes actually streamed.
    /// </summary>
    public const long MaxClipFileBytes = 100L * 1024 * 1024;

    /// <summary>
    /// Age limit for the startup sweep: a clip last written more than 20 minutes before the sweep
    /// is deleted.
    /// </summary>
    public static readonly TimeSpan StaleClipMaxAge = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Compares four ASCII bytes at offset i. The i + 3 &lt; b.Length test returns false instead of
    /// reading past the end, so a tag cut off at the buffer's end never matches.
    /// </summary>
    internal static bool StartsWithMp4Signature(ReadOnlySpan<byte> b, int i, char a0, char a1, char a2, char a3) =>
        i + 3 < b.Length && b[i] == (byte)a0 && b[i + 1] == (byte)a1 && b[i + 2] == (byte)a2 && b[i + 3] == (byte)a3;

    public static string GetCacheRoot()
    {
        var root = LocalRuntimePaths.ClipTempCacheRoot;
        Directory.CreateDirectory(root);
        return Path.GetFullPath(root);
    }

    /// <summary>
    /// Keeps only ASCII letters, digits, '-' and '_' from the trimmed id, capped at 80 characters;
    /// for example " ab/c.d " gives "abcd". Null, blank or fully stripped ids become "unknown".
    /// </summary>
    public static string SanitizeClipIdForFileName(string? clipId)
    {
        if (string.IsNullOrWhiteSpace(clipId))
            return "unknown";
        var chars = clipId.Trim()
            .Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            .Take(80)
            .ToArray();
        return chars.Length == 0 ? "unknown" : new string(chars);
    }

    public static string ExpectedClipFileName(string raidClipId) =>
        $"clip_{SanitizeClipIdForFileName(raidClipId)}.mp4";

    public static bool IsPathUnderClipCache(string? fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath))
            return false;
        try
        {
            // A trailing separator is forced onto the root so that a sibling folder whose name
            // merely begins with the root's name fails the prefix test. The comparison ignores
            // case, and any path error yields false.
            var root = Path.GetFullPath(GetCacheRoot().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar);
            return Path.GetFullPath(fullPath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public static bool IsExpectedClipFileForId(string? fullPath, string raidClipId)
    {
        // Both conditions must hold: the path lies in the cache, and its file name equals
        // clip_<sanitized id>.mp4, ignoring case.
        if (string.IsNullOrWhiteSpace(fullPath) || !IsPathUnderClipCache(fullPath))
            return false;
        try
        {
            return string.Equals(
                Path.GetFileName(fullPath),
                ExpectedClipFileName(raidClipId),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public static bool FileLooksLikeIsoMp4(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;
        try
        {
            var fi = new FileInfo(path);
            if (fi.Length < 8)
                return false;
            // Reads at most the first 16 KiB: a 5,000-byte file is read whole, while a 1 MB file
            // is read only to 16,384 bytes.
            var n = (int)Math.Min(16384L, fi.Length);
            var buf = new byte[n];
            using var fs = File.OpenRead(path);
            var read = fs.Read(buf, 0, n);
            if (read < 8)
                return false;
            var sniff = buf;
            // A first byte of '<', '[' or '{' marks a text body such as markup or JSON, so the
            // file is rejected.
            if (sniff[0] is (byte)'<' or (byte)'[' or (byte)'{')
                return false;
            // Stopping at read - 3 keeps every four-byte window inside the bytes actually read
            // rather than the zero-filled tail of the buffer.
            for (var i = 0; i < read - 3; i++)
            {
                if (StartsWithMp4Signature(sniff, i, 'f', 't', 'y', 'p') ||
                    StartsWithMp4Signature(sniff, i, 'm', 'd', 'a', 't') ||
                    StartsWithMp4Signature(sniff, i, 'm', 'o', 'o', 'v') ||
                    StartsWithMp4Signature(sniff, i, 'm', 'o', 'o', 'f') ||
                    StartsWithMp4Signature(sniff, i, 's', 't', 'y', 'p'))
                    return true;
            }
            // With no known box tag found, the file still counts as MP4 if at least 1,024 bytes
            // were read.
            return read >= 1024;
        }
        catch
        {
            return false;
        }
    }

    public static void SafeDeleteIfInCache(string? fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath) || !IsPathUnderClipCache(fullPath))
            return;
        try
        {
            var name = Path.GetFileName(fullPath);
            // Only files named clip_*.mp4 are deleted, matching the sweep pattern.
            if (!name.StartsWith("clip_", StringComparison.OrdinalIgnoreCase) ||
                !name.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
                return;
            File.Delete(fullPath);
        }
        catch
        {
            // ignore
        }
    }

    public static void CleanupStaleOnStartup(Action<string>? log = null)
    {
        log?.Invoke("Clip cleanup: removing stale files on startup");
        try
        {
            var root = GetCacheRoot();
            if (!Directory.Exists(root))
                return;
            // At 12:30 UTC the cutoff is 12:10, so a clip written at 12:05 is removed and one from
            // 12:15 is kept. A file that fails is skipped without stopping the loop.
            var cutoff = DateTime.UtcNow - StaleClipMaxAge;
            foreach (var path in Directory.EnumerateFiles(root, "clip_*.mp4"))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(path) < cutoff)
                        File.Delete(path);
                }
                catch
                {
                    // ignore
                }
            }
        }
        catch
        {
            // ignore
        }
    }

    public static void DeleteAllOnShutdown(Action<string>? log = null)
    {
        try
        {
            var root = GetCacheRoot();
            if (!Directory.Exists(root))
                return;
            foreach (var path in Directory.EnumerateFiles(root, "clip_*.mp4"))
            {
                try
                {
                    File.Delete(path);
                }
                catch
                {
                    // ignore
                }
            }
        }
        catch
        {
            // ignore
        }
        finally
        {
            // Placed in finally so the completion line is logged even after an early return or a
            // swallowed error.
            log?.Invoke("Clip cleanup: shutdown cleanup complete");
        }
    }

    public static async Task<string?> DownloadRemoteMp4ToCacheIfNeededAsync(
        string remoteUrl,
        Action<string, string, bool> logClip,
        bool hasEmbed,
        string raidClipId,
        CancellationToken cancellationToken = default)
    {
        // Non-http(s) URLs return null without logging anything.
        if (!remoteUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
            !remoteUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return null;

        logClip("Clip download: started", SanitizeUrlForLog(remoteUrl), hasEmbed);

        var file = ExpectedClipFileName(raidClipId);
        // Each failed gate from here on logs a short reason tag and returns null.
        if (file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            logClip("Clip fallback: download failed", "invalid_target_name", hasEmbed);
            return null;
        }

        var target = Path.GetFullPath(Path.Combine(GetCacheRoot(), file));
        if (!IsPathUnderClipCache(target))
        {
            logClip("Clip fallback: download failed", "path_traversal", hasEmbed);
            return null;
        }
        try
        {
            // An old file with the same name is removed first, because the FileStream below opens
            // with CreateNew, which fails if the file exists.
            if (File.Exists(target))
                File.Delete(target);
        }
        catch (Exception ex)
        {
            logClip("Clip fallback: download failed", "unlink: " + ex.Message, hasEmbed);
            return null;
        }

        var clipHandler = new HttpClientHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 8 };
        using var http = new HttpClient(clipHandler)
        {
            Timeout = TimeSpan.FromSeconds(90)
        };
        using var resp = await http.GetAsync(remoteUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // A non-success status throws HttpRequestException to the caller instead of returning
        // null.
        resp.EnsureSuccessStatusCode();
        // A declared length over the cap stops the download before any bytes are written. When the
        // header is absent, the running total in the loop enforces the same cap.
        if (resp.Content.Headers.ContentLength is { } len && len > MaxClipFileBytes)
        {
            logClip("Clip fallback: download failed", "content_length", hasEmbed);
            return null;
        }

        await using var s = await resp.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var fs = new FileStream(
            target,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 32768,
            useAsync: true);
        var buffer = new byte[65536];
        long total = 0;
        int read;
        while ((read = await s.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += read;
            // The check runs before the write, so the file never grows past the cap. A chunk that
            // would bring the total to 104,857,601 bytes is discarded, and the partial file is
            // deleted.
            if (total > MaxClipFileBytes)
            {
                // The write stream shares nothing, so it is closed before the delete.
                await fs.DisposeAsync().ConfigureAwait(false);
                try { File.Delete(target); }
                catch
                {
                    // ignore
                }
                logClip("Clip fallback: download failed", "max_size", hasEmbed);
                return null;
            }
            await fs.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }

        logClip("Clip download: completed", SanitizeUrlForLog(remoteUrl), hasEmbed);
        return target;
    }

    /// <summary>
    /// Logs only the host and path, leaving out the scheme and any query string. An unparsable URL
    /// logs as "url".
    /// </summary>
    private static string SanitizeUrlForLog(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host + u.AbsolutePath : "url";
}
