/*
 * Saves a definition for a tenant and loads one back by workflow id and version.
 */
using Velreza.Result;

namespace BriveRel.Persistence;

public interface IWorkflowDefinitionStore
{
    Task<Result> SaveAsync(TenantId tenantId, WorkflowDefinition definition, CancellationToken cancellationToken);

    Task<Result<WorkflowDefinition>> LoadAsync(TenantId tenantId, WorkflowId workflowId, int version, CancellationToken cancellationToken);
}
