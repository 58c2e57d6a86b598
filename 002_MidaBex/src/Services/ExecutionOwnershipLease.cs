namespace MidaBex.Services;

/// <summary>
/// The ownership claim the back end granted for one execution: its claim generation, dispatch
/// attempt and how long it stays valid.
/// </summary>
public sealed class ExecutionOwnershipLease
{
    public bool Started { get; set; }
    public int ClaimGeneration { get; init; } = 1;
    public string? DispatchAttemptId { get; init; }
    public long ExpiresAtTickCount64 { get; init; }

    public bool IsValidAt(long tickCount64) => tickCount64 < ExpiresAtTickCount64;
}
