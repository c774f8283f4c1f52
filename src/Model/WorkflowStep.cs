namespace BriveRel;

/// <summary>Name is the activity, task or signal name; Duration is a Timer's delay and a HumanTask's SLA.</summary>
public sealed record WorkflowStep(string Id, WorkflowStepKind Kind, string Name, TimeSpan? Duration = null);
