using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using BriveRel.Persistence;
using BriveRel.Runtime;
using Velreza.Result;

namespace BriveRel.AspNetCore;

/// <summary>The management routes' list, cancel and signal over gRPC, with the same policies, tenant and audit.</summary>
public sealed class WorkflowManagementGrpcService : WorkflowManagement.WorkflowManagementBase
{
    private readonly IInstanceStore _instanceStore;
    private readonly IWorkflowRuntime _runtime;
    private readonly IAdminAuditStore _auditStore;
    private readonly IWorkflowTenantAccessor _tenantAccessor;

    public WorkflowManagementGrpcService(
        IInstanceStore instanceStore,
        IWorkflowRuntime runtime,
        IAdminAuditStore auditStore,
        IWorkflowTenantAccessor tenantAccessor)
    {
        ArgumentNullException.ThrowIfNull(instanceStore);
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(auditStore);
        ArgumentNullException.ThrowIfNull(tenantAccessor);
        _instanceStore = instanceStore;
        _runtime = runtime;
        _auditStore = auditStore;
        _tenantAccessor = tenantAccessor;
    }

    [Authorize(Policy = "WorkflowReader")]
    public override async Task<ListInstancesResponse> ListInstances(ListInstancesRequest request, ServerCallContext context)
    {
        var tenantId = ResolveTenant(request.Tenant, context);
        var listed = await _instanceStore.ListAsync(tenantId, context.CancellationToken).ConfigureAwait(false);
        ThrowIfError(listed);
        var response = new ListInstancesResponse();
        response.Instances.AddRange(listed.GetValue().Select(instance => new InstanceSummary
        {
            InstanceId = instance.InstanceId.Value,
            WorkflowId = instance.WorkflowId.Value,
            Version = instance.Version,
            Status = instance.Status.ToString(),
            StepIndex = instance.StepIndex,
            DataJson = instance.DataJson,
        }));
        return response;
    }

    [Authorize(Policy = "WorkflowOperator")]
    public override async Task<InstanceActionResponse> CancelInstance(CancelInstanceRequest request, ServerCallContext context)
    {
        var tenantId = ResolveTenant(request.Tenant, context);
        var reason = string.IsNullOrEmpty(request.Reason) ? "operator-cancel" : request.Reason;
        ThrowIfError(await _runtime.CancelAsync(tenantId, new WorkflowInstanceId(request.InstanceId), reason, context.CancellationToken).ConfigureAwait(false));
        ThrowIfError(await ManagementAuditAppender.AppendAsync(
            _auditStore, tenantId, "CancelInstance", context.GetHttpContext().User, request.InstanceId, reason, context.CancellationToken).ConfigureAwait(false));
        return new InstanceActionResponse { InstanceId = request.InstanceId, Status = "canceled" };
    }

    [Authorize(Policy = "WorkflowOperator")]
    public override async Task<InstanceActionResponse> SignalInstance(SignalInstanceRequest request, ServerCallContext context)
    {
        var tenantId = ResolveTenant(request.Tenant, context);
        var signal = new SignalRequest(request.SignalName, string.IsNullOrEmpty(request.PayloadJson) ? null : request.PayloadJson);
        ThrowIfError(await _runtime.SignalAsync(
            tenantId, new WorkflowInstanceId(request.InstanceId), signal.SignalName, signal.PayloadJson ?? "{}", context.CancellationToken).ConfigureAwait(false));
        ThrowIfError(await ManagementAuditAppender.AppendAsync(
            _auditStore, tenantId, "SignalInstance", context.GetHttpContext().User, request.InstanceId,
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

    private TenantId ResolveTenant(string requestedTenant, ServerCallContext context)
    {
        var resolved = _tenantAccessor.Resolve(context.GetHttpContext().User, requestedTenant);
        ThrowIfError(resolved);
        return resolved.GetValue();
    }
}
