/*
 * Builds the payloads the desktop sends over the runtime WebSocket: delivery acks for tracked
 * event types, v2 execution acks, queue-status reports and the auth message. DeliveryAckDecision
 * holds the outcome of handling one event; AckFromDecision turns it into the wire ack, and its
 * Execute flag tells the caller whether to run the event. Delivery-ack reasons are limited to the
 * AckReasons set. The auth message repeats its capability fields both at the top level and inside
 * a capabilities object.
 */
using System;
using System.Collections.Generic;
using MidaBex.Models;

namespace MidaBex.Services;

/// <summary>
/// Duplicate acks with the same "queued" status as a first delivery but sets Execute false, so the
/// server sees a consistent answer while the desktop skips running the event twice.
/// </summary>
public readonly record struct DeliveryAckDecision(string Status, string? Reason, bool Execute)
{
    public static DeliveryAckDecision Queued() => new("queued", null, true);
    public static DeliveryAckDecision Duplicate() => new("queued", null, false);
    /// <summary>
    /// Execute defaults to false, so a failure normally means the event is not run.
    /// </summary>
    public static DeliveryAckDecision Failed(string reason, bool execute = false) => new("failed", reason, execute);
}

public static class RuntimeDeliveryProtocol
{
    public const string DeliveryAckType = "delivery_ack";
    public const string ExecutionAckType = "execution_ack";
    public const string ExecutionQueueStatusType = "execution_queue_status";

    /// <summary>
    /// Uses ordinal comparison, so membership is case-sensitive: "Control" is not tracked.
    /// </summary>
    public static readonly HashSet<string> TrackedTypes = new(StringComparer.Ordinal)
    {
        "control",
        "overlay",
        "event_alert",
    };

    public static readonly HashSet<string> AckReasons = new(StringComparer.Ordinal)
    {
        "queue_rejected",
        "asset_unavailable",
        "playback_init_failed",
        "chaos_disabled",
        "unsupported",
    };

    /// <summary>Protocol v2 execution stages the desktop will honestly report.</summary>
    public static readonly string[] V2AckStages =
    {
        "queued", "started", "progress", "completed", "failed", "canceled",
    };

    /// <summary>
    /// Null, empty or whitespace types are never tracked.
    /// </summary>
    public static bool IsTrackedType(string? type)
        => !string.IsNullOrWhiteSpace(type) && TrackedTypes.Contains(type);

    public static object QueuedAck(string eventId) => new { type = DeliveryAckType, event_id = eventId, status = "queued" };

    public static object FailedAck(string eventId, string reason)
    {
        // Any reason outside AckReasons is sent as "unsupported"; for example, "timeout" becomes
        // "unsupported".
        var safe = AckReasons.Contains(reason) ? reason : "unsupported";
        return new { type = DeliveryAckType, event_id = eventId, status = "failed", reason = safe };
    }

    public static object AckFromDecision(string eventId, DeliveryAckDecision decision)
    {
        if (decision.Status == "failed")
        {
            // A null reason becomes "unsupported". Any status other than "failed", including
            // Duplicate's "queued", produces a queued ack.
            return FailedAck(eventId, decision.Reason ?? "unsupported");
        }

        return QueuedAck(eventId);
    }

    /// <summary>
    /// A client→server execution_ack correlated to a server redemption_id. Execution-path only
    /// (restore is packet-free). Fields beyond type/stage/correlation_id are optional per the v2
    /// contract: redemption_id, reason, desktop_instance_id, queue_position, estimated_wait_ms.
    /// </summary>
    public static object ExecutionAck(string correlationId, string stage, string? redemptionId = null,
        string? reason = null, string? desktopInstanceId = null, int? queuePosition = null,
        int? estimatedWaitMs = null, object? result = null, int? claimGeneration = null,
        string? dispatchAttemptId = null)
    {
        // Only negative terminal stages carry a status, and "timed_out" is reported with status
        // "failed". Stages such as queued, started, progress and completed send no status key.
        var status = stage switch
        {
            "rejected" => "rejected",
            "failed" => "failed",
            "canceled" => "canceled",
            "timed_out" => "failed",
            _ => null,
        };

        // Legacy-shaped v1 fields + v2 fields where they don't duplicate a v1 name incompatibly.
        // "correlation_id" is the v1 field name; v2 adds "execution_id"/"execution_correlation_id".
        var payload = new Dictionary<string, object?>
        {
            ["type"] = ExecutionAckType,
            ["protocol_version"] = 2,
            ["execution_id"] = correlationId,
            ["execution_correlation_id"] = correlationId,
            ["correlation_id"] = correlationId,
            ["stage"] = stage,
        };

        if (status != null)
        {
            payload["status"] = status;
        }

        // Optional fields are added only when present (non-blank strings, nullable ints with a
        // value), so absent values are missing keys rather than JSON nulls.
        if (!string.IsNullOrWhiteSpace(redemptionId))
        {
            payload["redemption_id"] = redemptionId;
        }

        if (!string.IsNullOrWhiteSpace(reason))
        {
            payload["reason"] = reason;
        }

        if (!string.IsNullOrWhiteSpace(desktopInstanceId))
        {
            payload["desktop_instance_id"] = desktopInstanceId;
        }

        if (queuePosition.HasValue)
        {
            payload["queue_position"] = queuePosition.Value;
        }

        if (estimatedWaitMs.HasValue)
        {
            payload["estimated_wait_ms"] = estimatedWaitMs.Value;
        }

        // Stage timestamps are UTC at build time in the round-trip "o" format, and only queued,
        // started and completed get one.
        if (stage == "queued")
        {
            payload["queued_at"] = DateTime.UtcNow.ToString("o");
        }

        if (stage == "started")
        {
            payload["started_at"] = DateTime.UtcNow.ToString("o");
        }

        if (stage == "completed")
        {
            payload["completed_at"] = DateTime.UtcNow.ToString("o");
        }

        if (result != null)
        {
            payload["result"] = result;
        }

        if (claimGeneration.HasValue)
        {
            payload["claim_generation"] = claimGeneration.Value;
        }

        if (!string.IsNullOrWhiteSpace(dispatchAttemptId))
        {
            payload["dispatch_attempt_id"] = dispatchAttemptId;
        }

        return payload;
    }

    public static object AuthCapabilities(string desktopVersion)
        => new
        {
            execution_ack_version = 2,
            execution_stages = V2AckStages,
            queue_status = true,
            completion_semantics = "after_full_execution",
            desktop_version = desktopVersion,
        };

    /// <summary>
    /// The client auth message, carrying v2 execution-ack capability flags so the server can tell a
    /// v2 desktop from a legacy one before scheduling real /timeout (no-v2-evidence fail-closed).
    /// </summary>
    public static object AuthMessage(string authKey, string desktopInstanceId, string desktopVersion)
    {
        // The same capability values appear twice: flattened at the top level and nested under
        // capabilities.
        var caps = AuthCapabilities(desktopVersion);
        return new
        {
            type = "auth",
            auth_key = authKey,
            desktop_instance_id = desktopInstanceId,
            desktop_version = desktopVersion,
            execution_ack_version = 2,
            execution_stages = V2AckStages,
            queue_status = true,
            completion_semantics = "after_full_execution",
            capabilities = caps,
        };
    }

    /// <summary>
    /// The executions list goes out as given, stamped with the UTC time the payload was built.
    /// </summary>
    public static object ExecutionQueueStatus(string desktopInstanceId, IReadOnlyList<object> executions)
        => new
        {
            type = ExecutionQueueStatusType,
            protocol_version = 2,
            desktop_instance_id = desktopInstanceId,
            reported_at = DateTime.UtcNow.ToString("o"),
            executions,
        };
}
