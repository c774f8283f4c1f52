/*
 * Holds one snapshot per instance under a tenant/instance key, replaced on each save; loading an
 * absent snapshot succeeds with null instead of returning an error.
 */
using Velreza.Result;

namespace BriveRel.Persistence;

public abstract class DocumentSnapshotStore(IDocumentCollection<WorkflowInstance> snapshots) : IWorkflowSnapshotStore
{
    public Task<Result> SaveAsync(WorkflowInstance instance, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(instance);
        snapshots.Upsert($"{instance.TenantId.Value}/{instance.InstanceId.Value}", instance);
        return Task.FromResult(Result.Success());
    }

    public Task<Result<WorkflowInstance?>> LoadAsync(TenantId tenantId, WorkflowInstanceId instanceId, CancellationToken cancellationToken) =>
        Task.FromResult(Result.Success(snapshots.Find($"{tenantId.Value}/{instanceId.Value}")));
}
