/*
 * Immutable value pairing an enabled flag with a count of rejections.
 */
namespace MidaBex.Services;

public readonly record struct ChaosExecutionSnapshot(bool IsEnabled, long RejectedSinceDisable);
