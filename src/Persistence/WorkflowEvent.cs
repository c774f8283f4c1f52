namespace BriveRel.Persistence;

// Instance is the state after the event.
public sealed record WorkflowEvent(WorkflowInstance Instance, string Type, string? StepId, DateTimeOffset RecordedAt);
