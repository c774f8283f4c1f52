/*
 * Builds and drives the in-process hosts that every test runs against. StartAsync wires a test
 * server, a ManualClock as the clock port, the workflow services, authorization and gRPC. It also
 * adds a middleware that builds the caller's claims from request headers and maps the management,
 * activity worker and gRPC routes. A configure callback, when given, replaces the default
 * AddLorrovexWorkflow call. The other helpers build definitions, start instances for Acme and poll
 * the stores until a condition holds.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Logging;

namespace BriveRel.AspNetCore.Tests;

internal static class TestHosts
{
    internal static readonly TenantId Acme = new("acme");

    internal static async Task<WebApplication> StartAsync(Action<IServiceCollection>? configure = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Logging.ClearProviders();
        // Advance casts the resolved IClockPort to ManualClock, so an IClockPort added later in
        // configure would be resolved instead and break that cast.
        builder.Services.AddSingleton<IClockPort>(new ManualClock());
        (configure ?? (services => services.AddLorrovexWorkflow()))(builder.Services);
        builder.Services.AddLorrovexWorkflowAuthorization().AddLorrovexWorkflowGrpc();
        var app = builder.Build();
        // Stands in for the host's authentication.
        app.Use((context, next) =>
        {
            // Missing headers give empty strings, so a request with no X-Roles gets one role claim
            // with an empty value and an empty tenant claim.
            var headers = context.Request.Headers;
            context.User = new ClaimsPrincipal(new ClaimsIdentity(
                headers["X-Roles"].ToString().Split(',').Select(role => new Claim(ClaimTypes.Role, role)).Append(new Claim("tenant", headers["X-Tenant"].ToString())),
                "Test"));
            return next(context);
        });
        // Runs after the claims middleware, so authorization sees the claims built from the
        // headers.
        app.UseAuthorization();
        app.MapLorrovexWorkflowManagementEndpoints().MapGrpcActivityWorkerEndpoints().MapLorrovexWorkflowGrpc();
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// Each call makes a new client with its own default headers, so clients for different roles or
    /// tenants don't affect each other.
    /// </summary>
    internal static HttpClient Client(this WebApplication app, string roles, string tenant = "acme")
    {
        var client = app.GetTestClient();
        client.DefaultRequestHeaders.Add("X-Roles", roles);
        client.DefaultRequestHeaders.Add("X-Tenant", tenant);
        return client;
    }

    internal static T Get<T>(this WebApplication app)
        where T : notnull => app.Services.GetRequiredService<T>();

    /// <summary>
    /// Moves the shared clock forward; the runtime sees the new time only when it next reads
    /// UtcNow.
    /// </summary>
    internal static void Advance(this WebApplication app, TimeSpan time) => ((ManualClock)app.Get<IClockPort>()).UtcNow += time;

    /// <summary>
    /// Every definition is workflow 'order' version 1 for Acme, which is the id and version
    /// StartAsync starts.
    /// </summary>
    internal static WorkflowDefinition Definition(params WorkflowStep[] steps) => new(new(new("order"), 1, Acme), steps);

    /// <summary>
    /// Passes name as both the first and third argument. As the tests use it, Step(Signal, "go")
    /// waits for the signal 'go' and Step(Activity, "wrap") runs the activity 'wrap'.
    /// </summary>
    internal static WorkflowStep Step(WorkflowStepKind kind, string name, TimeSpan? duration = null) => new(name, kind, name, duration);

    internal static async Task<WorkflowInstanceId> StartAsync(this WebApplication app, params WorkflowStep[] steps)
    {
        // A failed save fails this assertion before any start is tried; the instance starts with
        // data '{}'.
        Assert.Null(Code(await app.Get<IWorkflowDefinitionStore>().SaveAsync(Acme, Definition(steps), default)));
        return (await app.Get<IWorkflowRuntime>().StartAsync(Acme, new("order"), 1, "{}", default)).GetValue();
    }

    /// <summary>
    /// Each try lists Acme's instances afresh and returns the first one with this id for which done
    /// holds.
    /// </summary>
    internal static Task<WorkflowInstance> WaitForAsync(this WebApplication app, WorkflowInstanceId id, Func<WorkflowInstance, bool> done) =>
        EventuallyAsync(async () => (await app.Get<IInstanceStore>().ListAsync(Acme, default)).GetValue().FirstOrDefault(i => i.InstanceId == id && done(i)));

    internal static Task<HumanTask> WaitForTaskAsync(this WebApplication app, Func<HumanTask, bool> done) =>
        EventuallyAsync(async () => (await app.Get<ITaskStore>().ListAsync(Acme, default)).GetValue().FirstOrDefault(done));

    /// <summary>
    /// Claims the task as 'ann' at its current version, completes it with '{}', and waits for the
    /// instance to complete. It returns the task as first found, before the claim.
    /// </summary>
    internal static async Task<HumanTask> RunTaskWorkflowAsync(this WebApplication app)
    {
        var id = await app.StartAsync(Step(WorkflowStepKind.HumanTask, "review"));
        var task = await app.WaitForTaskAsync(t => t.InstanceId == id);
        var runtime = app.Get<IWorkflowRuntime>();
        Assert.Null(Code(await runtime.ClaimHumanTaskAsync(Acme, task.TaskId, "ann", task.Version, default)));
        Assert.Null(Code(await runtime.CompleteHumanTaskAsync(Acme, task.TaskId, "{}", default)));
        await app.WaitForAsync(id, instance => instance.Status == WorkflowInstanceStatus.Completed);
        return task;
    }

    /// <summary>
    /// Returns null on success, so tests can write Assert.Null(Code(...)) or compare with an
    /// expected code.
    /// </summary>
    internal static string? Code(Velreza.Result.Result result) => result.IsError(out var error) ? error.Code : null;

    /// <summary>
    /// Calls probe up to 200 times, 50 ms apart, which is about ten seconds plus probe time. It
    /// returns the first non-null value or throws a TimeoutException.
    /// </summary>
    internal static async Task<T> EventuallyAsync<T>(Func<Task<T?>> probe)
    {
        for (var attempt = 0; attempt < 200; attempt++)
        {
            if (await probe() is { } value)
            {
                return value;
            }

            await Task.Delay(50);
        }

        throw new TimeoutException("The expected state was not reached.");
    }
}
