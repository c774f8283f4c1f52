/*
 * Saved state of one instance: status, current step index, data JSON and sequence number.
 */
namespace BriveRel;

public sealed record WorkflowInstance(
    TenantId TenantId,
    WorkflowInstanceId InstanceId,
    WorkflowId WorkflowId,
    int Version,
    WorkflowInstanceStatus Status,
    int StepIndex,
    string DataJson,
    long Sequence,
    DateTimeOffset UpdatedAt);
