using System.Net.Http.Json;
using BriveRel.Activities;
using BriveRel.Activities.Grpc;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using static BriveRel.AspNetCore.Tests.TestHosts;

namespace BriveRel.AspNetCore.Tests;

public class GrpcTests
{
    [Fact]
    public async Task The_activity_worker_runs_registered_activities_over_grpc_and_json()
    {
        await using var app = await StartAsync();
        app.Get<LocalActivityHost>().Register("echo", (input, _) => Task.FromResult("echo:" + input));
        var client = new ActivityWorker.ActivityWorkerClient(Channel(app));
        var http = app.GetTestClient();

        var executed = await client.ExecuteActivityAsync(new GrpcActivityExecuteRequest { ActivityName = "echo", InputJson = "1" });
        var unknown = await client.ExecuteActivityAsync(new GrpcActivityExecuteRequest { ActivityName = "nope" });
        var health = await client.HealthCheckAsync(new GrpcHealthCheckRequest());
        Assert.Equal((true, "echo:1"), (executed.Succeeded, executed.OutputJson));
        Assert.Equal((false, true), (unknown.Succeeded, unknown.Error.StartsWith("MWF_ACTIVITY_NOT_FOUND")));
        Assert.Equal(("SERVING", "echo"), (health.Status, Assert.Single(health.Activities)));

        foreach (var path in new[] { "/mwf/v1/activities/execute", "/mwf/activities/execute" })
        {
            var response = await http.PostAsJsonAsync(path, new GrpcActivityExecuteRequest { ActivityName = "echo", InputJson = "2" });
            Assert.Equal("echo:2", (await response.Content.ReadFromJsonAsync<GrpcActivityExecuteResponse>())!.OutputJson);
        }

        Assert.Equal("SERVING", (await http.GetFromJsonAsync<GrpcHealthCheckResponse>("/mwf/v1/health"))!.Status);
    }

    [Fact]
    public async Task The_management_service_lists_signals_and_cancels_for_the_callers_tenant()
    {
        await using var app = await StartAsync();
        var client = new WorkflowManagement.WorkflowManagementClient(Channel(app));
        var id = await app.StartAsync(Step(WorkflowStepKind.Signal, "go"), Step(WorkflowStepKind.Signal, "again"));
        var operatorCall = Caller("WorkflowOperator");

        var listed = Assert.Single((await client.ListInstancesAsync(new ListInstancesRequest(), Caller("WorkflowReader"))).Instances);
        Assert.Equal((id.Value, "Running"), (listed.InstanceId, listed.Status));
        await client.SignalInstanceAsync(new SignalInstanceRequest { InstanceId = id.Value, SignalName = "go", PayloadJson = "{\"a\":1}" }, operatorCall);
        await client.CancelInstanceAsync(new CancelInstanceRequest { InstanceId = id.Value }, operatorCall);
        await app.WaitForAsync(id, instance => instance.Status == WorkflowInstanceStatus.Canceled && instance.DataJson == "{\"a\":1}");
        var audit = (await app.Get<BriveRel.Persistence.IAdminAuditStore>().ListAsync(Acme, 10, default)).GetValue();
        Assert.Equal(["CancelInstance", "SignalInstance"], audit.Select(entry => entry.Action));

        await AssertStatusAsync(StatusCode.NotFound, client.CancelInstanceAsync(new CancelInstanceRequest { InstanceId = "unknown" }, operatorCall));
        await AssertStatusAsync(StatusCode.PermissionDenied, client.ListInstancesAsync(new ListInstancesRequest { Tenant = "beta" }, operatorCall));
        await AssertStatusAsync(StatusCode.InvalidArgument, client.SignalInstanceAsync(new SignalInstanceRequest { InstanceId = id.Value, SignalName = "again" }, operatorCall));
        await AssertStatusAsync(StatusCode.PermissionDenied, client.CancelInstanceAsync(new CancelInstanceRequest { InstanceId = id.Value }, Caller("WorkflowReader")));
    }

    private static async Task AssertStatusAsync<T>(StatusCode status, AsyncUnaryCall<T> call) =>
        Assert.Equal(status, (await Assert.ThrowsAsync<RpcException>(() => call.ResponseAsync)).StatusCode);

    private static GrpcChannel Channel(WebApplication app) =>
        GrpcChannel.ForAddress(app.GetTestServer().BaseAddress, new GrpcChannelOptions { HttpHandler = app.GetTestServer().CreateHandler() });

    private static CallOptions Caller(string roles) => new(new Metadata { { "X-Roles", roles }, { "X-Tenant", "acme" } });
}
