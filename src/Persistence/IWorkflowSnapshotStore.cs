using Velreza.Result;

namespace BriveRel.Persistence;

public interface IWorkflowSnapshotStore
{
    Task<Result> SaveAsync(WorkflowInstance instance, CancellationToken cancellationToken);

    /// <summary>The latest snapshot, or null when there is none.</summary>
    Task<Result<WorkflowInstance?>> LoadAsync(TenantId tenantId, WorkflowInstanceId instanceId, CancellationToken cancellationToken);
}
