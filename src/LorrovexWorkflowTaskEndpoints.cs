/*
 * Maps three tenant-scoped human task routes under /mwf/tasks, each gated by the TaskAssignee
 * policy. Every handler first resolves the tenant from the caller's principal and the optional
 * tenant query value, and returns the mapped error if that fails. It then calls the task store or
 * the runtime and turns the Result into 200 or a mapped error.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using BriveRel.Persistence;
using BriveRel.Runtime;

namespace BriveRel.AspNetCore;

internal static class LorrovexWorkflowTaskEndpoints
{
    internal static void Map(IEndpointRouteBuilder endpoints)
    {
        // Listing reads the task store directly, while claim and complete go through the runtime.
        endpoints.MapGet("/mwf/tasks", ListTasksAsync).RequireAuthorization("TaskAssignee");
        endpoints.MapPost("/mwf/tasks/{taskId}/claim", ClaimTaskAsync).RequireAuthorization("TaskAssignee");
        endpoints.MapPost("/mwf/tasks/{taskId}/complete", CompleteTaskAsync).RequireAuthorization("TaskAssignee");
    }

    private static async Task<IResult> ListTasksAsync(
        ITaskStore taskStore,
        IWorkflowTenantAccessor tenantAccessor,
        ClaimsPrincipal user,
        string? tenant,
        CancellationToken cancellationToken)
    {
        var tenantResult = tenantAccessor.Resolve(user, tenant);
        if (tenantResult.IsError(out var tenantError))
        {
            return ManagementErrorMapper.ToHttp(tenantError);
        }

        // Returns all of the tenant's tasks in the order the store gives, with no status filter or
        // paging.
        var listed = await taskStore.ListAsync(tenantResult.GetValue(), cancellationToken).ConfigureAwait(false);
        return listed.IsError(out var error) ? ManagementErrorMapper.ToHttp(error) : Results.Ok(listed.GetValue());
    }

    /// <summary>
    /// The request body supplies the assignee and the expected version, and both are passed
    /// unchanged to the runtime.
    /// </summary>
    private static async Task<IResult> ClaimTaskAsync(
        string taskId,
        IWorkflowRuntime runtime,
        IWorkflowTenantAccessor tenantAccessor,
        ClaimsPrincipal user,
        ClaimHumanTaskRequest request,
        string? tenant,
        CancellationToken cancellationToken)
    {
        var tenantResult = tenantAccessor.Resolve(user, tenant);
        if (tenantResult.IsError(out var tenantError))
        {
            return ManagementErrorMapper.ToHttp(tenantError);
        }

        var claimed = await runtime.ClaimHumanTaskAsync(
            tenantResult.GetValue(), taskId, request.Assignee, request.ExpectedVersion, cancellationToken).ConfigureAwait(false);
        return claimed.IsError(out var error) ? ManagementErrorMapper.ToHttp(error) : Results.Ok(claimed.GetValue());
    }

    private static async Task<IResult> CompleteTaskAsync(
        string taskId,
        IWorkflowRuntime runtime,
        IWorkflowTenantAccessor tenantAccessor,
        ClaimsPrincipal user,
        CompleteHumanTaskRequest request,
        string? tenant,
        CancellationToken cancellationToken)
    {
        var tenantResult = tenantAccessor.Resolve(user, tenant);
        if (tenantResult.IsError(out var tenantError))
        {
            return ManagementErrorMapper.ToHttp(tenantError);
        }

        var completed = await runtime.CompleteHumanTaskAsync(
            tenantResult.GetValue(), taskId, request.ResultJson, cancellationToken).ConfigureAwait(false);
        // A success echoes the route taskId with status "completed" rather than returning the
        // stored task.
        return completed.IsError(out var error)
            ? ManagementErrorMapper.ToHttp(error)
            : Results.Ok(new { taskId, status = "completed" });
    }
}
