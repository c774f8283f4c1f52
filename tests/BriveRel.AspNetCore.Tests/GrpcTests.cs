/*
 * Tests the gRPC surface of a host started by TestHosts.StartAsync. It covers an activity worker
 * client that runs activities registered on LocalActivityHost, together with the JSON routes under
 * /mwf/v1 that mirror it. It also covers a workflow management client whose calls carry the
 * caller's roles and tenant as metadata headers. Each test starts its own host and disposes it at
 * the end, so the tests share no state. Channels go through the test server's handler instead of a
 * network socket.
 */
using BriveRel.Activities.Grpc;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;

namespace BriveRel.AspNetCore.Tests;

public class GrpcTests
{
    [Fact]
    public async Task The_activity_worker_runs_registered_activities_over_grpc_and_json()
    {
        await using var app = await StartAsync();
        // The activity is registered after the host has started; the worker then finds 'echo' by
        // name, and the health check lists it as the only activity.
        app.Get<LocalActivityHost>().Register("echo", (input, _) => Task.FromResult("echo:" + input));
        var client = new ActivityWorker.ActivityWorkerClient(Channel(app));
        var http = app.GetTestClient();

        // Input '1' comes back as 'echo:1'. The unknown name 'nope' is expected to give Succeeded
        // false with an error text that starts with the not-found code, not an RPC failure.
        var executed = await client.ExecuteActivityAsync(new() { ActivityName = "echo", InputJson = "1" });
        var unknown = await client.ExecuteActivityAsync(new() { ActivityName = "nope" });
        var health = await client.HealthCheckAsync(new());
        Assert.Equal((true, "echo:1"), (executed.Succeeded, executed.OutputJson));
        Assert.Equal((false, true), (unknown.Succeeded, unknown.Error.StartsWith("MWF_ACTIVITY_NOT_FOUND")));
        Assert.Equal(("SERVING", "echo"), (health.Status, Assert.Single(health.Activities)));
        // The same request shapes are posted as JSON to the HTTP routes, which the test expects to
        // answer like the gRPC calls.
        var response = await http.PostAsJsonAsync("/mwf/v1/activities/execute", new GrpcActivityExecuteRequest { ActivityName = "echo", InputJson = "2" });
        Assert.Equal("echo:2", (await response.Content.ReadFromJsonAsync<GrpcActivityExecuteResponse>())!.OutputJson);
        Assert.Equal("SERVING", (await http.GetFromJsonAsync<GrpcHealthCheckResponse>("/mwf/v1/health"))!.Status);
    }

    [Fact]
    public async Task The_management_service_lists_signals_and_cancels_for_the_callers_tenant()
    {
        await using var app = await StartAsync();
        var client = new WorkflowManagement.WorkflowManagementClient(Channel(app));
        // The instance is started for acme, and Caller also names acme, so the reader's list call
        // sees exactly this one instance.
        var id = await app.StartAsync(Step(WorkflowStepKind.Signal, "go"), Step(WorkflowStepKind.Signal, "again"));
        var operatorCall = Caller("WorkflowOperator");

        var listed = Assert.Single((await client.ListInstancesAsync(new(), Caller("WorkflowReader"))).Instances);
        Assert.Equal((id.Value, "Running"), (listed.InstanceId, listed.Status));
        await client.SignalInstanceAsync(new() { InstanceId = id.Value, SignalName = "go", PayloadJson = "{\"a\":1}" }, operatorCall);
        await client.CancelInstanceAsync(new() { InstanceId = id.Value }, operatorCall);
        await app.WaitForAsync(id, instance => instance.Status == WorkflowInstanceStatus.Canceled && instance.DataJson == "{\"a\":1}");
        // The test expects both the signal and the cancel to leave an admin audit entry for acme,
        // so the count within a limit of 10 is 2.
        Assert.Equal(2, (await app.Get<IAdminAuditStore>().ListAsync(Acme, 10, default)).GetValue().Count);

        // Refusals come back as gRPC status codes. An unknown id gives NotFound, and a tenant
        // other than the caller's gives PermissionDenied.
        await AssertStatusAsync(StatusCode.NotFound, client.CancelInstanceAsync(new() { InstanceId = "unknown" }, operatorCall));
        await AssertStatusAsync(StatusCode.PermissionDenied, client.ListInstancesAsync(new() { Tenant = "beta" }, operatorCall));
        // 'again' is signalled to the instance after it was canceled, and the test expects
        // InvalidArgument; a reader trying to cancel gets PermissionDenied.
        await AssertStatusAsync(StatusCode.InvalidArgument, client.SignalInstanceAsync(new() { InstanceId = id.Value, SignalName = "again" }, operatorCall));
        await AssertStatusAsync(StatusCode.PermissionDenied, client.CancelInstanceAsync(new() { InstanceId = id.Value }, Caller("WorkflowReader")));
    }

    /// <summary>
    /// Awaits the call's response, which must fault with an RpcException, and compares that
    /// exception's status code.
    /// </summary>
    private static async Task AssertStatusAsync<T>(StatusCode status, AsyncUnaryCall<T> call) =>
        Assert.Equal(status, (await Assert.ThrowsAsync<RpcException>(() => call.ResponseAsync)).StatusCode);

    /// <summary>
    /// Uses the test server's in-memory handler, so the gRPC client reaches the host without a
    /// network port.
    /// </summary>
    private static GrpcChannel Channel(WebApplication app) =>
        GrpcChannel.ForAddress(app.GetTestServer().BaseAddress, new() { HttpHandler = app.GetTestServer().CreateHandler() });

    /// <summary>
    /// X-Roles may hold several comma-separated roles. The host middleware turns each one into a
    /// role claim and turns X-Tenant into a 'tenant' claim, which is always acme here.
    /// </summary>
    private static CallOptions Caller(string roles) => new(new Metadata { { "X-Roles", roles }, { "X-Tenant", "acme" } });
}
