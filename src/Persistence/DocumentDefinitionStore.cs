/*
 * Keeps workflow definitions in a document collection under tenant/workflowId/version keys; saving
 * the same key replaces the old definition, and loading a missing one yields
 * MWF_DEFINITION_NOT_FOUND.
 */
using Velreza.Result;
using Velreza.Result.Errors;

namespace BriveRel.Persistence;

public abstract class DocumentDefinitionStore(IDocumentCollection<WorkflowDefinition> definitions) : IWorkflowDefinitionStore
{
    public Task<Result> SaveAsync(TenantId tenantId, WorkflowDefinition definition, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Tenant acme, workflow order and version 3 give the key acme/order/3; the tenant argument
        // is used, not the metadata's own TenantId.
        definitions.Upsert($"{tenantId.Value}/{definition.Metadata.WorkflowId.Value}/{definition.Metadata.Version}", definition);
        return Task.FromResult(Result.Success());
    }

    public Task<Result<WorkflowDefinition>> LoadAsync(TenantId tenantId, WorkflowId workflowId, int version, CancellationToken cancellationToken) =>
        Task.FromResult(definitions.Find($"{tenantId.Value}/{workflowId.Value}/{version}") is { } definition
            ? Result.Success(definition)
            : Result.Error<WorkflowDefinition>(new SimpleError($"Workflow '{workflowId.Value}' version {version} was not found.", "MWF_DEFINITION_NOT_FOUND")));
}
