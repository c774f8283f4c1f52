namespace BriveRel.Runtime;

// Phase: Created, Claimed, Completed or Escalated.
public sealed record HumanTaskLifecycle(TenantId TenantId, WorkflowInstanceId InstanceId, string TaskId, string Phase, DateTimeOffset? DueAt);
