/*
 * Saves each instance's current state and lists all of a tenant's instances.
 */
using Velreza.Result;

namespace BriveRel.Persistence;

public interface IInstanceStore
{
    Task<Result> SaveAsync(WorkflowInstance instance, CancellationToken cancellationToken);

    Task<Result<IReadOnlyList<WorkflowInstance>>> ListAsync(TenantId tenantId, CancellationToken cancellationToken);
}
