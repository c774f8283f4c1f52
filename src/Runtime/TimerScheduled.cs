/*
 * A timer step's due instant, published by the engine for WorkflowTimerService.
 */
namespace BriveRel.Runtime;

public sealed record TimerScheduled(TenantId TenantId, WorkflowInstanceId InstanceId, string StepId, DateTimeOffset DueAt);
