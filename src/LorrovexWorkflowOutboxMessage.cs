/*
 * Immutable outbox entry: event type, instance id, payload, recording time.
 */
namespace BriveRel.AspNetCore;

public sealed record LorrovexWorkflowOutboxMessage(
    string EventType,
    string InstanceId,
    string Payload,
    DateTimeOffset RecordedAt);
