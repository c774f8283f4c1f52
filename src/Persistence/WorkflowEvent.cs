namespace BriveRel.Persistence;

/// <summary>Instance is the instance as it stands after the event.</summary>
public sealed record WorkflowEvent(WorkflowInstance Instance, string Type, string? StepId, DateTimeOffset RecordedAt);
