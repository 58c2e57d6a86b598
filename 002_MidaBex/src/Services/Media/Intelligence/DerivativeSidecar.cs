/*
 * Records how one derivative was made from a source file: the source and derivative paths and
 * SHA-256 hashes, profile, status, sizes, conversion time and the inspection reports of both
 * files. System.Text.Json serializes the settable properties. DerivativeKey is derived from them
 * and left out of the JSON.
 */
using System.Text.Json.Serialization;

namespace MidaBex.Services.Media.Intelligence;

/// <summary>Persisted under AppData/MidaBexCSharp/media-intelligence/sidecars/{source-hash}/</summary>
public sealed class DerivativeSidecar
{
    public string SchemaVersion { get; set; } = "1";
    public string SourcePath { get; set; } = string.Empty;
    public string SourceSha256 { get; set; } = string.Empty;
    public string ProfileId { get; set; } = string.Empty;
    public int ProfileVersion { get; set; }
    public string DerivativePath { get; set; } = string.Empty;
    public string DerivativeSha256 { get; set; } = string.Empty;
    /// <summary>
    /// Starts as "pending" until something assigns another status.
    /// </summary>
    public string Status { get; set; } = "pending";
    public string? FailureReason { get; set; }
    public bool PreferredForPlayback { get; set; }
    public bool ExperimentOnly { get; set; }
    public MediaOwnershipClass Ownership { get; set; }
    public bool AlphaProvenInDerivative { get; set; }
    public long SourceSizeBytes { get; set; }
    public long DerivativeSizeBytes { get; set; }
    public double ConvertElapsedMs { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public MediaInspectionReport? SourceInspection { get; set; }
    public MediaInspectionReport? DerivativeInspection { get; set; }

    /// <summary>
    /// Not stored, because it is rebuilt from three stored fields. For example, hash "ab12",
    /// profile "p" and version 3 give "ab12:p:v3".
    /// </summary>
    [JsonIgnore]
    public string DerivativeKey => $"{SourceSha256}:{ProfileId}:v{ProfileVersion}";
}
