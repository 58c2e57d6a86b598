/*
 * Immutable message shapes: a control payload that carries a list of actions, an overlay media
 * payload, and an execution ownership reply. As records they compare by value, and their trailing
 * parameters are optional.
 */
using System.Collections.Generic;

namespace MidaBex.Models;

public sealed record ControlAction(
    string Kind,
    string Key,
    string MouseButton,
    int DurationMs,
    bool ChordWithPrevious = false);

/// <summary>
/// Only the first three values are required; the correlation fields default to null and
/// SuppressExecutionAck to false.
/// </summary>
public sealed record ControlPayload(
    string ProfileId,
    string ControlId,
    IReadOnlyList<ControlAction> Actions,
    string? EventId = null,
    string? ExecutionCorrelationId = null,
    string? RedemptionId = null,
    bool SuppressExecutionAck = false);

/// <summary>
/// VolumePercent falls back to 100 when a caller omits it.
/// </summary>
public sealed record OverlayPayload(
    string OverlayId,
    string AssetUrl,
    string SoundAssetUrl,
    string MediaKind,
    int DurationMs,
    int RepeatCount,
    bool PlaySound,
    string AppHost,
    int VolumePercent = 100,
    string? EventId = null,
    string? ExecutionCorrelationId = null,
    string? RedemptionId = null,
    bool SuppressExecutionAck = false);

/// <summary>
/// ClaimGeneration starts at 1 unless given, and both lease fields may be null.
/// </summary>
public sealed record ExecutionOwnershipPayload(
    string ExecutionId,
    bool Accepted,
    string Code,
    bool CancelLocalCopy,
    string? OwnerDesktopLabel = null,
    int ClaimGeneration = 1,
    string? DispatchAttemptId = null,
    int? LeaseRemainingMs = null,
    string? LeaseExpiresAt = null);
