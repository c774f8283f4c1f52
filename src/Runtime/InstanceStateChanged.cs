/*
 * Event data that the engine publishes each time it records an instance's new status.
 */
namespace BriveRel.Runtime;

public sealed record InstanceStateChanged(TenantId TenantId, WorkflowInstanceId InstanceId, WorkflowInstanceStatus Status);
