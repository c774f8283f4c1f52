/*
 * A human task's stored state, keyed per tenant by TaskId, with its instance step, assignee and
 * due time.
 */
namespace BriveRel.Persistence;

public sealed record HumanTask(
    TenantId TenantId,
    string TaskId,
    WorkflowInstanceId InstanceId,
    string StepId,
    string Name,
    HumanTaskStatus Status,
    string? Assignee,
    long Version,
    DateTimeOffset? DueAt,
    bool Escalated,
    string? ResultJson);
