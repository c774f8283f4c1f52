/*
 * Operations that hosts call on the workflow runtime: starting, cancelling and signalling
 * instances and claiming or completing human tasks, each scoped to a tenant and returning a
 * Result, plus its observable streams.
 */
using BriveRel.Persistence;
using Velreza.Result;

namespace BriveRel.Runtime;

public interface IWorkflowRuntime
{
    WorkflowObservables Observables { get; }

    /// <summary>
    /// inputJson may be null when there is no input.
    /// </summary>
    Task<Result<WorkflowInstanceId>> StartAsync(TenantId tenantId, WorkflowId workflowId, int version, string? inputJson, CancellationToken cancellationToken);

    Task<Result> CancelAsync(TenantId tenantId, WorkflowInstanceId instanceId, string reason, CancellationToken cancellationToken);

    Task<Result> SignalAsync(TenantId tenantId, WorkflowInstanceId instanceId, string signalName, string payloadJson, CancellationToken cancellationToken);

    Task<Result<HumanTask>> ClaimHumanTaskAsync(TenantId tenantId, string taskId, string assignee, long expectedVersion, CancellationToken cancellationToken);

    Task<Result> CompleteHumanTaskAsync(TenantId tenantId, string taskId, string resultJson, CancellationToken cancellationToken);
}
