/*
 * Serves the workflow management gRPC calls that list, cancel and signal instances. Each call
 * first resolves the tenant from the HTTP user and the requested tenant. Any Result error along
 * the way is turned by ManagementErrorMapper into an exception thrown to the client. Cancel and
 * signal go through IWorkflowRuntime and then append an admin audit record.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using BriveRel.Persistence;
using BriveRel.Runtime;
using Velreza.Result;

namespace BriveRel.AspNetCore;

public sealed class WorkflowManagementGrpcService(
    IInstanceStore instanceStore,
    IWorkflowRuntime runtime,
    IAdminAuditStore auditStore,
    IWorkflowTenantAccessor tenantAccessor) : WorkflowManagement.WorkflowManagementBase
{
    /// <summary>
    /// Listing needs the WorkflowReader policy, while cancel and signal need WorkflowOperator.
    /// </summary>
    [Authorize(Policy = "WorkflowReader")]
    public override async Task<ListInstancesResponse> ListInstances(ListInstancesRequest request, ServerCallContext context)
    {
        // Tenant resolution throws before the store is read, so an unresolved tenant lists
        // nothing.
        var listed = await instanceStore.ListAsync(ResolveTenant(request.Tenant, context), context.CancellationToken).ConfigureAwait(false);
        ThrowIfError(listed);
        // Each summary carries the instance's full data JSON and its status as the enum name, for
        // example "Running".
        return new ListInstancesResponse
        {
            Instances =
            {
                listed.GetValue().Select(instance => new InstanceSummary
                {
                    InstanceId = instance.InstanceId.Value,
                    WorkflowId = instance.WorkflowId.Value,
                    Status = instance.Status.ToString(),
                    DataJson = instance.DataJson,
                }),
            },
        };
    }

    [Authorize(Policy = "WorkflowOperator")]
    public override async Task<InstanceActionResponse> CancelInstance(CancelInstanceRequest request, ServerCallContext context)
    {
        var tenantId = ResolveTenant(request.Tenant, context);
        // Unset proto3 strings arrive empty, not null, so an empty reason becomes
        // "operator-cancel", and that value is also what gets audited.
        var reason = request.Reason.Length == 0 ? "operator-cancel" : request.Reason;
        // The audit record is appended only after the cancel succeeds. If the audit append fails,
        // the cancel is already recorded and the client still gets an error.
        ThrowIfError(await runtime.CancelAsync(tenantId, new WorkflowInstanceId(request.InstanceId), reason, context.CancellationToken).ConfigureAwait(false));
        ThrowIfError(await ManagementAuditAppender.AppendAsync(
            auditStore, tenantId, "CancelInstance", context.GetHttpContext().User, request.InstanceId, reason, context.CancellationToken).ConfigureAwait(false));
        return new InstanceActionResponse { InstanceId = request.InstanceId, Status = "canceled" };
    }

    [Authorize(Policy = "WorkflowOperator")]
    public override async Task<InstanceActionResponse> SignalInstance(SignalInstanceRequest request, ServerCallContext context)
    {
        var tenantId = ResolveTenant(request.Tenant, context);
        // An empty payload is kept as null in the audit record but is sent to the runtime as "{}".
        var signal = new SignalRequest(request.SignalName, request.PayloadJson.Length == 0 ? null : request.PayloadJson);
        ThrowIfError(await runtime.SignalAsync(
            tenantId, new WorkflowInstanceId(request.InstanceId), signal.SignalName, signal.PayloadJson ?? "{}", context.CancellationToken).ConfigureAwait(false));
        ThrowIfError(await ManagementAuditAppender.AppendAsync(
            auditStore, tenantId, "SignalInstance", context.GetHttpContext().User, request.InstanceId,
            System.Text.Json.JsonSerializer.Serialize(signal), context.CancellationToken).ConfigureAwait(false));
        return new InstanceActionResponse { InstanceId = request.InstanceId, Status = "signaled" };
    }

    private static void ThrowIfError(Result result)
    {
        if (result.IsError(out var error))
        {
            throw ManagementErrorMapper.ToRpc(error);
        }
    }

    /// <summary>
    /// Resolve gets the HTTP user and the requested tenant; an error from it is thrown as an RPC
    /// exception and ends the call.
    /// </summary>
    private TenantId ResolveTenant(string requestedTenant, ServerCallContext context)
    {
        var resolved = tenantAccessor.Resolve(context.GetHttpContext().User, requestedTenant);
        ThrowIfError(resolved);
        return resolved.GetValue();
    }
}
