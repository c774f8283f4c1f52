/*
 * Saves human tasks, loads one by tenant and id, and lists a tenant's tasks.
 */
using Velreza.Result;

namespace BriveRel.Persistence;

public interface ITaskStore
{
    Task<Result> SaveAsync(HumanTask task, CancellationToken cancellationToken);

    Task<Result<HumanTask>> LoadAsync(TenantId tenantId, string taskId, CancellationToken cancellationToken);

    Task<Result<IReadOnlyList<HumanTask>>> ListAsync(TenantId tenantId, CancellationToken cancellationToken);
}
