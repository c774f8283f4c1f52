/*
 * Maps the /mwf management API onto an endpoint builder. It covers instance listing, cancel and
 * signal, definition deploy and audit listing, each behind a named authorization policy, and pulls
 * in BPMN and task routes mapped elsewhere. Every handler first resolves the tenant from the
 * principal and an optional tenant query value, and it maps any error through
 * ManagementErrorMapper before touching a store or the runtime. Mutating handlers write an audit
 * entry only after the operation succeeds. A failed audit therefore returns an error even though
 * the change has already been made.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using BriveRel.Persistence;
using BriveRel.Runtime;

namespace BriveRel.AspNetCore;

public static class LorrovexWorkflowManagementEndpoints
{
    /// <summary>
    /// Returns the same builder so callers can chain further mappings.
    /// </summary>
    public static IEndpointRouteBuilder MapLorrovexWorkflowManagementEndpoints(this IEndpointRouteBuilder endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);

        // The policies are graded: WorkflowReader for listing, WorkflowOperator for cancel and
        // signal, and WorkflowAdmin for deploy and audit.
        endpoints.MapGet("/mwf/instances", ListInstancesAsync).RequireAuthorization("WorkflowReader");
        endpoints.MapPost("/mwf/instances/{id}/cancel", CancelInstanceAsync).RequireAuthorization("WorkflowOperator");
        endpoints.MapPost("/mwf/instances/{id}/signal", SignalInstanceAsync).RequireAuthorization("WorkflowOperator");
        endpoints.MapPost("/mwf/definitions/deploy", DeployDefinitionAsync).RequireAuthorization("WorkflowAdmin");
        LorrovexWorkflowBpmnEndpoints.Map(endpoints);
        endpoints.MapGet("/mwf/audit", ListAuditAsync).RequireAuthorization("WorkflowAdmin");
        LorrovexWorkflowTaskEndpoints.Map(endpoints);

        return endpoints;
    }

    private static async Task<IResult> ListInstancesAsync(
        IInstanceStore instanceStore,
        IWorkflowTenantAccessor tenantAccessor,
        ClaimsPrincipal user,
        string? tenant,
        CancellationToken cancellationToken)
    {
        // The resolver gets both the authenticated principal and the optional requested tenant.
        // Any error returns before the store is queried.
        var tenantResult = tenantAccessor.Resolve(user, tenant);
        if (tenantResult.IsError(out var tenantError))
        {
            return ManagementErrorMapper.ToHttp(tenantError);
        }

        var listed = await instanceStore.ListAsync(tenantResult.GetValue(), cancellationToken).ConfigureAwait(false);
        if (listed.IsError(out var error))
        {
            return ManagementErrorMapper.ToHttp(error);
        }

        return Results.Ok(listed.GetValue());
    }

    private static async Task<IResult> CancelInstanceAsync(
        string id,
        IWorkflowRuntime runtime,
        IAdminAuditStore auditStore,
        IWorkflowTenantAccessor tenantAccessor,
        ClaimsPrincipal user,
        string? tenant,
        string? reason,
        CancellationToken cancellationToken)
    {
        var tenantResult = tenantAccessor.Resolve(user, tenant);
        if (tenantResult.IsError(out var tenantError))
        {
            return ManagementErrorMapper.ToHttp(tenantError);
        }

        var tenantId = tenantResult.GetValue();
        // The route id is wrapped without checks here, so an unknown or malformed id is reported
        // by the runtime's result.
        var instanceId = new WorkflowInstanceId(id);
        // A null reason defaults to "operator-cancel". The same default is passed to the audit
        // entry, so the runtime and the audit record the same reason.
        var canceled = await runtime.CancelAsync(tenantId, instanceId, reason ?? "operator-cancel", cancellationToken).ConfigureAwait(false);
        if (canceled.IsError(out var error))
        {
            return ManagementErrorMapper.ToHttp(error);
        }

        // This runs only after the cancel succeeded. If the audit fails, the instance stays
        // canceled but the caller receives the audit error.
        var audited = await ManagementAuditAppender.AppendAsync(
            auditStore,
            tenantId,
            "CancelInstance",
            user,
            id,
            reason ?? "operator-cancel",
            cancellationToken).ConfigureAwait(false);
        if (audited.IsError(out var auditError))
        {
            return ManagementErrorMapper.ToHttp(auditError);
        }

        return Results.Ok(new { instanceId = id, status = "canceled" });
    }

    private static async Task<IResult> SignalInstanceAsync(
        string id,
        IWorkflowRuntime runtime,
        IAdminAuditStore auditStore,
        IWorkflowTenantAccessor tenantAccessor,
        ClaimsPrincipal user,
        SignalRequest request,
        string? tenant,
        CancellationToken cancellationToken)
    {
        var tenantResult = tenantAccessor.Resolve(user, tenant);
        if (tenantResult.IsError(out var tenantError))
        {
            return ManagementErrorMapper.ToHttp(tenantError);
        }

        var tenantId = tenantResult.GetValue();
        var instanceId = new WorkflowInstanceId(id);
        // A null PayloadJson is sent to the runtime as "{}". SignalName is passed as received.
        var signaled = await runtime.SignalAsync(
            tenantId,
            instanceId,
            request.SignalName,
            request.PayloadJson ?? "{}",
            cancellationToken).ConfigureAwait(false);
        if (signaled.IsError(out var error))
        {
            return ManagementErrorMapper.ToHttp(error);
        }

        // The audit detail is the serialized request as received, so a null PayloadJson is
        // recorded as null, not as the "{}" that was sent.
        var audited = await ManagementAuditAppender.AppendAsync(
            auditStore,
            tenantId,
            "SignalInstance",
            user,
            id,
            JsonSerializer.Serialize(request),
            cancellationToken).ConfigureAwait(false);
        if (audited.IsError(out var auditError))
        {
            return ManagementErrorMapper.ToHttp(auditError);
        }

        return Results.Ok(new { instanceId = id, status = "signaled" });
    }

    private static async Task<IResult> DeployDefinitionAsync(
        IWorkflowDefinitionStore definitionStore,
        IAdminAuditStore auditStore,
        IWorkflowTenantAccessor tenantAccessor,
        ClaimsPrincipal user,
        DeployDefinitionRequest request,
        string? tenant,
        CancellationToken cancellationToken)
    {
        // This check runs before tenant resolution, so a missing definition yields 400 with code
        // MWF_INVALID_DEFINITION whatever the tenant state.
        if (request.Definition is null)
        {
            return Results.BadRequest(new { error = "Definition is required.", code = "MWF_INVALID_DEFINITION" });
        }

        var tenantResult = tenantAccessor.Resolve(user, tenant);
        if (tenantResult.IsError(out var tenantError))
        {
            return ManagementErrorMapper.ToHttp(tenantError);
        }

        var tenantId = tenantResult.GetValue();
        // The non-destructive `with` copies replace the metadata's TenantId with the resolved
        // tenant. The saved definition therefore carries that tenant whatever the body held.
        var definition = request.Definition with
        {
            Metadata = request.Definition.Metadata with { TenantId = tenantId },
        };

        var saved = await definitionStore.SaveAsync(tenantId, definition, cancellationToken).ConfigureAwait(false);
        if (saved.IsError(out var error))
        {
            return ManagementErrorMapper.ToHttp(error);
        }

        // The audit records the workflow id as its target and only the id and version as its
        // detail, not the whole definition.
        var audited = await ManagementAuditAppender.AppendAsync(
            auditStore,
            tenantId,
            "DeployDefinition",
            user,
            definition.Metadata.WorkflowId.Value,
            JsonSerializer.Serialize(new { definition.Metadata.WorkflowId, definition.Metadata.Version }),
            cancellationToken).ConfigureAwait(false);
        if (audited.IsError(out var auditError))
        {
            return ManagementErrorMapper.ToHttp(auditError);
        }

        return Results.Ok(new
        {
            workflowId = definition.Metadata.WorkflowId.Value,
            version = definition.Metadata.Version,
        });
    }

    private static async Task<IResult> ListAuditAsync(
        IAdminAuditStore auditStore,
        IWorkflowTenantAccessor tenantAccessor,
        ClaimsPrincipal user,
        string? tenant,
        int? limit,
        CancellationToken cancellationToken)
    {
        var tenantResult = tenantAccessor.Resolve(user, tenant);
        if (tenantResult.IsError(out var tenantError))
        {
            return ManagementErrorMapper.ToHttp(tenantError);
        }

        // The limit defaults to 100 when absent. Any supplied value, including zero or a negative
        // number, is passed on unchanged.
        var listed = await auditStore.ListAsync(tenantResult.GetValue(), limit ?? 100, cancellationToken).ConfigureAwait(false);
        if (listed.IsError(out var error))
        {
            return ManagementErrorMapper.ToHttp(error);
        }

        return Results.Ok(listed.GetValue());
    }
}
