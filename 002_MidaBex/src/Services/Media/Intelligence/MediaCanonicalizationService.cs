/*
 * Produces converted copies of media files with ffmpeg and records each attempt in a JSON sidecar,
 * leaving the source file untouched. EnsureDerivativeAsync checks the source against the allowlist
 * and hashes it. It then reuses a valid earlier sidecar, or inspects the source, runs ffmpeg with
 * profile-specific arguments, re-hashes the source and re-inspects the output before deciding
 * status and playback preference. Sidecars and derivatives are both named by source SHA-256,
 * profile id and profile version, so a changed file or profile version gets fresh entries.
 * FindPreferredDerivative and TryLoadSidecar only read sidecars that earlier runs wrote.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace MidaBex.Services.Media.Intelligence;

/// <summary>
/// Optional derivative generation. Originals are never modified.
/// </summary>
public sealed class MediaCanonicalizationService
{
    private readonly MediaInspectionService _inspection;
    private readonly MediaPathAllowlist _allowlist;
    private readonly string _derivativesDir;
    private readonly string _sidecarsDir;
    private readonly string _ffmpegPath;
    private readonly TimeSpan _timeout;

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public MediaCanonicalizationService(
        MediaInspectionService? inspection = null,
        MediaPathAllowlist? allowlist = null,
        string? derivativesDir = null,
        string? sidecarsDir = null,
        string? ffmpegPath = null,
        TimeSpan? timeout = null)
    {
        // A default inspection service is built on this same allowlist instance, so the
        // derivatives root added below is visible to it as well.
        _allowlist = allowlist ?? MediaPathAllowlist.CreateDefault();
        _inspection = inspection ?? new MediaInspectionService(_allowlist);
        _derivativesDir = derivativesDir ?? MediaIntelligencePaths.DerivativesDirectory;
        _sidecarsDir = sidecarsDir ?? MediaIntelligencePaths.SidecarsDirectory;
        // Tries "ffmpeg.exe" first, then "ffmpeg"; if neither is found the path stays null and
        // every conversion ends in a "failed" sidecar instead of an exception.
        _ffmpegPath = ffmpegPath ?? FfmpegProcessRunner.FindOnPath("ffmpeg.exe") ?? FfmpegProcessRunner.FindOnPath("ffmpeg");
        _timeout = timeout ?? TimeSpan.FromMinutes(3);
        Directory.CreateDirectory(_derivativesDir);
        Directory.CreateDirectory(_sidecarsDir);
        // Registered as an allowed root so that derivative files written here can be checked and
        // inspected through the same allowlist as the sources.
        _allowlist.AddRoot(_derivativesDir);
    }

    public string DerivativesDirectory => _derivativesDir;
    public string SidecarsDirectory => _sidecarsDir;

    /// <summary>
    /// Optional canonicalization / verification. Never modifies the original file.
    /// If a derivative is produced, it is written under derivatives directory with a JSON sidecar.
    /// </summary>
    public async Task<DerivativeSidecar> EnsureDerivativeAsync(
        string sourcePath,
        CanonicalMediaProfile profile,
        MediaOwnershipClass? ownershipOverride = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Source files outside the allowlist are rejected here, before any hashing or ffmpeg work.
        var full = _allowlist.RequireAllowed(sourcePath);
        if (!File.Exists(full))
            throw new FileNotFoundException("Source not found", full);

        var sourceSha = await MediaInspectionService.ComputeSha256Async(full, cancellationToken).ConfigureAwait(false);
        var sidecarPath = GetSidecarPath(sourceSha, profile);
        // A sidecar is reused only when it says "ok", its derivative file still exists, and its
        // hash and profile id match. Sidecars that failed, were unreadable or are stale fall
        // through to a full regeneration that overwrites them.
        if (File.Exists(sidecarPath))
        {
            try
            {
                var existingJson = await File.ReadAllTextAsync(sidecarPath, cancellationToken).ConfigureAwait(false);
                var existing = JsonSerializer.Deserialize<DerivativeSidecar>(existingJson, JsonOpts);
                if (existing is not null
                    && string.Equals(existing.Status, "ok", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(existing.DerivativePath)
                    && File.Exists(existing.DerivativePath)
                    && string.Equals(existing.SourceSha256, sourceSha, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(existing.ProfileId, profile.Id, StringComparison.OrdinalIgnoreCase))
                {
                    return existing;
                }
            }
            catch
            {
                // fall through — regenerate
            }
        }

        // The caller's ownership override takes precedence over the ownership the inspection
        // inferred.
        var sourceReport = await _inspection.InspectAsync(full, ownershipOverride, null, cancellationToken).ConfigureAwait(false);
        var ownership = ownershipOverride ?? sourceReport.General.Ownership;

        // For example, source hash abc, profile "audio-v1" version 1 and extension ".mp3" give
        // "abc.audio-v1.v1.mp3".
        var outFileName = $"{sourceSha}.{profile.Id}.v{profile.Version}{profile.ContainerExtension}";
        var outPath = Path.GetFullPath(Path.Combine(_derivativesDir, outFileName));

        // derivative path must stay under derivatives root
        var baseNorm = Path.GetFullPath(_derivativesDir).TrimEnd(Path.DirectorySeparatorChar);
        // The separator is appended so that a sibling folder sharing the prefix (e.g.
        // "derivatives2") does not pass. Ids or extensions that resolve outside the root through
        // ".." are also refused.
        if (!outPath.StartsWith(baseNorm + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Derivative path escaped derivatives directory.");

        // original immutability: if names collide with source, refuse (shouldn't happen for .mp4 etc)
        if (string.Equals(Path.GetFullPath(full), outPath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Refusing to overwrite original source path.");

        // Starts as "pending"; each exit path below sets the final status before writing the
        // sidecar.
        var sidecar = new DerivativeSidecar
        {
            SourcePath = full,
            SourceSha256 = sourceSha,
            Ownership = ownership,
            ProfileId = profile.Id,
            ProfileVersion = profile.Version,
            DerivativePath = outPath,
            SourceSizeBytes = new FileInfo(full).Length,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            SourceInspection = sourceReport,
            ExperimentOnly = profile.ExperimentOnly,
            Status = "pending",
        };

        if (string.IsNullOrWhiteSpace(_ffmpegPath))
        {
            sidecar.Status = "failed";
            sidecar.FailureReason = "ffmpeg not found";
            await WriteSidecarAsync(sidecarPath, sidecar, cancellationToken).ConfigureAwait(false);
            return sidecar;
        }

        // Unknown profile ids throw inside BuildFfmpegArgs, so the exception reaches the caller
        // and no sidecar is written for that attempt.
        var args = BuildFfmpegArgs(profile, full, outPath);
        var sw = Stopwatch.StartNew();
        var run = await FfmpegProcessRunner.RunAsync(_ffmpegPath!, args, _timeout, cancellationToken).ConfigureAwait(false);
        sw.Stop();
        sidecar.ConvertElapsedMs = sw.Elapsed.TotalMilliseconds;

        // A successful exit code alone is not trusted; the output file must also exist. Any
        // partial output is removed so it cannot be picked up later.
        if (!run.Ok || !File.Exists(outPath))
        {
            TryDelete(outPath);
            sidecar.Status = "failed";
            // Stderr longer than 500 characters is cut to its first 500 to keep the sidecar small.
            sidecar.FailureReason = $"ffmpeg failed: {(run.Stderr.Length > 500 ? run.Stderr[..500] : run.Stderr)}";
            sidecar.PreferredForPlayback = false;
            await WriteSidecarAsync(sidecarPath, sidecar, cancellationToken).ConfigureAwait(false);
            return sidecar;
        }

        // verify source hash unchanged after ffmpeg (immutability)
        var sourceShaAfter = await MediaInspectionService.ComputeSha256Async(full, cancellationToken).ConfigureAwait(false);
        if (!string.Equals(sourceShaAfter, sourceSha, StringComparison.OrdinalIgnoreCase))
        {
            sidecar.Status = "failed";
            sidecar.FailureReason = "Source hash changed during conversion — aborting (original immutability violated).";
            sidecar.PreferredForPlayback = false;
            TryDelete(outPath);
            await WriteSidecarAsync(sidecarPath, sidecar, cancellationToken).ConfigureAwait(false);
            return sidecar;
        }

        var derivativeReport = await _inspection.InspectAsync(outPath, ownership, null, cancellationToken).ConfigureAwait(false);
        sidecar.DerivativeInspection = derivativeReport;
        sidecar.DerivativeSha256 = derivativeReport.General.SourceSha256;
        sidecar.DerivativeSizeBytes = new FileInfo(outPath).Length;

        // Profiles that do not require alpha are always alphaOk. An alpha profile passes only when
        // the re-inspection proved alpha in the output.
        var alphaOk = !profile.RequiresAlpha || (derivativeReport.Video?.AlphaProven == true);
        sidecar.AlphaProvenInDerivative = derivativeReport.Video?.AlphaProven == true;

        if (!derivativeReport.Success)
        {
            sidecar.Status = "failed";
            sidecar.FailureReason = $"Derivative re-inspect failed: {derivativeReport.Error}";
            sidecar.PreferredForPlayback = false;
        }
        else if (profile.RequiresAlpha && !alphaOk)
        {
            // The output is kept and marked "ok", but as experiment-only and never preferred.
            // FindPreferredDerivative will therefore skip it.
            sidecar.Status = "ok";
            sidecar.ExperimentOnly = true;
            sidecar.PreferredForPlayback = false;
            sidecar.FailureReason = "Derivative produced but alpha not proven — marked experiment-only; will not prefer for playback.";
        }
        else
        {
            sidecar.Status = "ok";
            // All three must hold: the profile opts into playback preference, is not experimental,
            // and alpha (if needed) is proven.
            sidecar.PreferredForPlayback = profile.PreferForPlaybackWhenValid && !profile.ExperimentOnly && alphaOk;
            sidecar.ExperimentOnly = profile.ExperimentOnly || !alphaOk;
        }

        // keep ownership on derivative too
        if (sidecar.Ownership != ownership)
            sidecar.Ownership = ownership;

        await WriteSidecarAsync(sidecarPath, sidecar, cancellationToken).ConfigureAwait(false);
        return sidecar;
    }

    /// <summary>
    /// Returns null both when no sidecar exists and when it cannot be read or parsed. Callers
    /// cannot tell these cases apart.
    /// </summary>
    public DerivativeSidecar? TryLoadSidecar(string sourceSha256, CanonicalMediaProfile profile)
    {
        var path = GetSidecarPath(sourceSha256, profile);
        if (!File.Exists(path)) return null;
        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<DerivativeSidecar>(json, JsonOpts);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Optional playback preference.
    /// </summary>
    public DerivativeSidecar? FindPreferredDerivative(string sourcePathOrSha)
    {
        string sourceSha;
        // An existing file is hashed synchronously. Any other string is treated as a hash,
        // lower-cased to match the lowercase-or-case-insensitive naming used for sidecars.
        if (File.Exists(sourcePathOrSha))
        {
            sourceSha = MediaInspectionService.ComputeSha256Async(sourcePathOrSha).GetAwaiter().GetResult();
        }
        else
        {
            sourceSha = sourcePathOrSha.Trim().ToLowerInvariant();
        }

        // Profiles are tried in CanonicalMediaProfile.All order, and the first usable preferred
        // sidecar wins.
        foreach (var profile in CanonicalMediaProfile.All)
        {
            var sidecar = TryLoadSidecar(sourceSha, profile);
            if (sidecar is null)
                continue;
            if (string.Equals(sidecar.Status, "ok", StringComparison.OrdinalIgnoreCase)
                && sidecar.PreferredForPlayback
                && !sidecar.ExperimentOnly
                && File.Exists(sidecar.DerivativePath))
            {
                return sidecar;
            }
        }
        return null;
    }

    private string GetSidecarPath(string sourceSha, CanonicalMediaProfile profile) =>
        Path.Combine(_sidecarsDir, $"{sourceSha}.{profile.Id}.v{profile.Version}.json");

    private static async Task WriteSidecarAsync(string path, DerivativeSidecar sidecar, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(sidecar, JsonOpts);
        await File.WriteAllTextAsync(path, json, ct).ConfigureAwait(false);
    }

    private static List<string> BuildFfmpegArgs(CanonicalMediaProfile profile, string input, string output)
    {
        // Every argument list starts with "-y" so ffmpeg overwrites an existing output file at the
        // deterministic path instead of prompting.
        switch (profile.Id)
        {
            case "normal-video-v1":
                return new List<string>
                {
                    "-y", "-i", input,
                    "-c:v", "libx264", "-pix_fmt", "yuv420p", "-preset", "veryfast", "-crf", "20",
                    "-c:a", "aac", "-b:a", "192k", "-ac", "2", "-ar", "48000",
                    "-movflags", "+faststart",
                    output,
                };
            // Remux only: all streams of the input ("-map 0") are copied without re-encoding.
            case "alpha-webm-v1":
                return new List<string>
                {
                    "-y", "-i", input,
                    "-c", "copy",
                    "-map", "0",
                    output,
                };
            case "audio-v1":
                return new List<string>
                {
                    "-y", "-i", input,
                    "-vn",
                    "-c:a", "libmp3lame", "-b:a", "192k", "-ac", "2", "-ar", "44100",
                    output,
                };
            // Encodes VP8 with an alpha-capable pixel format, drops audio, and tags the video
            // stream with alpha_mode=1.
            case "animated-v1":
                return new List<string>
                {
                    "-y", "-i", input,
                    "-c:v", "libvpx", "-pix_fmt", "yuva420p", "-auto-alt-ref", "0", "-b:v", "1M",
                    "-an",
                    "-metadata:s:v:0", "alpha_mode=1",
                    output,
                };
            default:
                throw new InvalidOperationException("Unknown profile: " + profile.Id);
        }
    }

    /// <summary>
    /// Failures are swallowed so that cleanup never hides the status being recorded by the caller.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // best-effort
        }
    }
}
