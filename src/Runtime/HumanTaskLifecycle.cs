namespace BriveRel.Runtime;

/// <summary>Phase is "Created", "Claimed", "Completed" or "Escalated".</summary>
public sealed record HumanTaskLifecycle(TenantId TenantId, WorkflowInstanceId InstanceId, string TaskId, string Phase, DateTimeOffset? DueAt);
