/*
 * One queued activity call, with its tenant, instance, step and JSON input.
 */
namespace BriveRel.Activities;

public sealed record ActivityDispatchRequest(TenantId TenantId, WorkflowInstanceId InstanceId, string StepId, string ActivityName, string InputJson);
