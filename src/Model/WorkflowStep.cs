namespace BriveRel;

// Duration is a Timer's delay and a HumanTask's SLA.
public sealed record WorkflowStep(string Id, WorkflowStepKind Kind, string Name, TimeSpan? Duration = null);
