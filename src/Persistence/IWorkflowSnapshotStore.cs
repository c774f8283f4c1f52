/*
 * Saves one snapshot per instance; loading returns a possibly null instance state inside the
 * Result.
 */
using Velreza.Result;

namespace BriveRel.Persistence;

public interface IWorkflowSnapshotStore
{
    Task<Result> SaveAsync(WorkflowInstance instance, CancellationToken cancellationToken);

    Task<Result<WorkflowInstance?>> LoadAsync(TenantId tenantId, WorkflowInstanceId instanceId, CancellationToken cancellationToken);
}
