/*
 * Exposes BPMN 2.0 export and import of workflow definitions over HTTP. Both handlers first
 * resolve the tenant from the user and the optional tenant query value, and they map every failed
 * step through ManagementErrorMapper to a JSON error response. Export loads a stored definition by
 * id and version and returns its XML. Import parses the request body, stamps the resolved tenant
 * onto the definition, saves it, then appends an audit event.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using BriveRel.Persistence;

using BriveRel.Sdk.CSharp;

namespace BriveRel.AspNetCore;

internal static class LorrovexWorkflowBpmnEndpoints
{
    internal static void Map(IEndpointRouteBuilder endpoints)
    {
        // Reading needs WorkflowReader and importing needs WorkflowAdmin; because of the int route
        // constraint, a non-numeric version does not match this route.
        endpoints.MapGet("/mwf/definitions/{workflowId}/{version:int}/bpmn", ExportBpmnAsync)
            .RequireAuthorization("WorkflowReader");
        endpoints.MapPost("/mwf/definitions/bpmn", ImportBpmnAsync)
            .RequireAuthorization("WorkflowAdmin");
    }

    private static async Task<IResult> ExportBpmnAsync(
        string workflowId,
        int version,
        IWorkflowDefinitionStore definitionStore,
        IWorkflowTenantAccessor tenantAccessor,
        ClaimsPrincipal user,
        string? tenant,
        CancellationToken cancellationToken)
    {
        var tenantResult = tenantAccessor.Resolve(user, tenant);
        if (tenantResult.IsError(out var tenantErr))
        {
            return ManagementErrorMapper.ToHttp(tenantErr);
        }

        var loadRes = await definitionStore
            .LoadAsync(tenantResult.GetValue(), new WorkflowId(workflowId), version, cancellationToken)
            .ConfigureAwait(false);
        if (loadRes.IsError(out var loadErr))
        {
            return ManagementErrorMapper.ToHttp(loadErr);
        }

        var xmlRes = Bpmn20WorkflowExporter.Export(loadRes.GetValue());
        if (xmlRes.IsError(out var xmlErr))
        {
            return ManagementErrorMapper.ToHttp(xmlErr);
        }

        return Results.Text(xmlRes.GetValue(), "application/xml");
    }

    private static async Task<IResult> ImportBpmnAsync(
        HttpRequest request,
        IWorkflowDefinitionStore definitionStore,
        IAdminAuditStore auditStore,
        IWorkflowTenantAccessor tenantAccessor,
        ClaimsPrincipal user,
        string? tenant,
        CancellationToken cancellationToken)
    {
        var tenantResult = tenantAccessor.Resolve(user, tenant);
        if (tenantResult.IsError(out var tenantErr))
        {
            return ManagementErrorMapper.ToHttp(tenantErr);
        }

        string xml;
        // Disposing the reader also disposes the request body stream, so the whole body is read
        // into one string before parsing.
        using (var reader = new StreamReader(request.Body))
        {
            xml = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        }

        var importRes = Bpmn20WorkflowImporter.Import(xml);
        if (importRes.IsError(out var importErr))
        {
            return ManagementErrorMapper.ToHttp(importErr);
        }

        var tenantId = tenantResult.GetValue();
        var importedDefinition = importRes.GetValue();
        // The imported tenant is replaced with the resolved one, so the saved metadata matches the
        // tenant passed to SaveAsync; other metadata is kept.
        var definition = importedDefinition with
        {
            Metadata = importedDefinition.Metadata with { TenantId = tenantId },
        };
        var saveRes = await definitionStore.SaveAsync(tenantId, definition, cancellationToken).ConfigureAwait(false);
        if (saveRes.IsError(out var saveErr))
        {
            return ManagementErrorMapper.ToHttp(saveErr);
        }

        // The audit step runs only after a successful save, so an audit failure returns an error
        // even though the definition is already stored; the payload looks like {"version":3}.
        var auditRes = await ManagementAuditAppender
            .AppendAsync(auditStore, tenantId, "ImportBpmn", user, definition.Metadata.WorkflowId.Value,
                $"{{\"version\":{definition.Metadata.Version}}}", cancellationToken)
            .ConfigureAwait(false);
        if (auditRes.IsError(out var auditErr))
        {
            return ManagementErrorMapper.ToHttp(auditErr);
        }

        return Results.Ok(new
        {
            workflowId = definition.Metadata.WorkflowId.Value,
            version = definition.Metadata.Version,
            format = "bpmn",
        });
    }
}
