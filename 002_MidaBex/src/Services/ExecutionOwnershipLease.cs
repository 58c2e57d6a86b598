using System;
using System.Globalization;
using MidaBex.Models;

namespace MidaBex.Services;

/// <summary>
/// This desktop's claim on one execution, built from the runtime's ownership reply. The window is
/// kept on Environment.TickCount64 so a wrong wall clock cannot stretch or cut it; a reply that
/// carries no lease grants ownership without a time limit.
/// </summary>
public sealed class ExecutionOwnershipLease
{
    private readonly long? _expiresAtTick;

    public ExecutionOwnershipLease(ExecutionOwnershipPayload payload, long receivedAtTick64)
    {
        Granted = payload.Accepted && !payload.CancelLocalCopy;
        ClaimGeneration = payload.ClaimGeneration;
        DispatchAttemptId = payload.DispatchAttemptId;
        // LeaseRemainingMs is relative and preferred; LeaseExpiresAt (UTC) is turned into one.
        var remainingMs = payload.LeaseRemainingMs;
        if (remainingMs is null
            && DateTimeOffset.TryParse(payload.LeaseExpiresAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var expiresAt))
        {
            remainingMs = (int)Math.Clamp((expiresAt - DateTimeOffset.UtcNow).TotalMilliseconds, 0, int.MaxValue);
        }

        if (remainingMs is not null)
        {
            _expiresAtTick = receivedAtTick64 + remainingMs.Value;
        }
    }

    /// <summary>Accepted for this desktop and not a local copy to cancel.</summary>
    public bool Granted { get; }

    public int ClaimGeneration { get; }

    public string? DispatchAttemptId { get; }

    /// <summary>Set once the execution it covers has begun (input or overlay playback).</summary>
    public bool Started { get; set; }

    public bool IsValidAt(long tickCount64) => Granted && (_expiresAtTick is null || tickCount64 < _expiresAtTick);
}
