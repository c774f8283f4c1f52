/*
 * Keeps the current state of each instance under a tenant/instance key, where each save replaces
 * the last; listing returns a tenant's instances ordered by instance id, not by time.
 */
using Velreza.Result;

namespace BriveRel.Persistence;

public abstract class DocumentInstanceStore(IDocumentCollection<WorkflowInstance> instances) : IInstanceStore
{
    public Task<Result> SaveAsync(WorkflowInstance instance, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(instance);
        instances.Upsert($"{instance.TenantId.Value}/{instance.InstanceId.Value}", instance);
        return Task.FromResult(Result.Success());
    }

    public Task<Result<IReadOnlyList<WorkflowInstance>>> ListAsync(TenantId tenantId, CancellationToken cancellationToken) =>
        Task.FromResult(Result.Success(instances.List($"{tenantId.Value}/")));
}
