using System.Net.Http.Json;
using System.Text.Json;
using BriveRel.Activities;
using BriveRel.Persistence;
using BriveRel.Runtime;
using BriveRel.Runtime.Internal;
using Microsoft.Extensions.DependencyInjection;
using static BriveRel.AspNetCore.Tests.TestHosts;

namespace BriveRel.AspNetCore.Tests;

public class RuntimeTests
{
    [Fact]
    public async Task An_instance_runs_every_step_kind_to_completion_through_the_routes()
    {
        await using var app = await StartAsync(services => services.AddLorrovexWorkflow(workflow => workflow.UseTimerWheel()));
        app.Get<LocalActivityHost>().Register("wrap", (input, _) => Task.FromResult($"[{input}]"));
        var http = app.Client("WorkflowAdmin");
        var definition = Definition(
            Step(WorkflowStepKind.HumanTask, "review"),
            Step(WorkflowStepKind.Signal, "go"),
            Step(WorkflowStepKind.Timer, "wait", TimeSpan.FromMinutes(5)),
            Step(WorkflowStepKind.Activity, "wrap"));
        (await http.PostAsJsonAsync("/mwf/definitions/deploy", new DeployDefinitionRequest(definition))).EnsureSuccessStatusCode();
        var id = (await app.Get<IWorkflowRuntime>().StartAsync(Acme, new WorkflowId("order"), 1, "{}", default)).GetValue();

        var task = Assert.Single((await http.GetFromJsonAsync<HumanTask[]>("/mwf/tasks"))!);
        (await http.PostAsJsonAsync($"/mwf/tasks/{task.TaskId}/claim", new ClaimHumanTaskRequest("ann", task.Version))).EnsureSuccessStatusCode();
        (await http.PostAsJsonAsync($"/mwf/tasks/{task.TaskId}/complete", new CompleteHumanTaskRequest("{\"ok\":1}"))).EnsureSuccessStatusCode();
        await app.WaitForAsync(id, instance => instance.StepIndex == 1 && instance.DataJson == "{\"ok\":1}");
        (await http.PostAsJsonAsync($"/mwf/instances/{id.Value}/signal", new SignalRequest("go", "{\"go\":2}"))).EnsureSuccessStatusCode();
        await Task.Delay(300);
        await app.WaitForAsync(id, instance => instance.StepIndex == 2 && instance.Status == WorkflowInstanceStatus.Running);
        ((ManualClock)app.Get<IClockPort>()).UtcNow += TimeSpan.FromMinutes(6);
        await app.WaitForAsync(id, instance => instance.Status == WorkflowInstanceStatus.Completed);

        var listed = Assert.Single((await http.GetFromJsonAsync<JsonElement[]>("/mwf/instances"))!);
        Assert.Equal(("Completed", "[{\"go\":2}]"), (listed.GetProperty("status").GetString(), listed.GetProperty("dataJson").GetString()));
        var events = (await app.Get<IEventStore>().ReadAsync(Acme, id, 0, default)).GetValue();
        Assert.Equal(["Started", "StepCompleted", "StepCompleted", "StepCompleted", "StepCompleted", "Completed"], events.Select(e => e.Type));
        Assert.Equal([1L, 2, 3, 4, 5, 6], events.Select(e => e.Instance.Sequence));
    }

    [Fact]
    public async Task A_timer_waits_without_the_timer_wheel()
    {
        await using var app = await StartAsync();
        var id = await app.StartAsync(Step(WorkflowStepKind.Timer, "wait", TimeSpan.FromSeconds(1)));
        ((ManualClock)app.Get<IClockPort>()).UtcNow += TimeSpan.FromMinutes(1);
        await Task.Delay(300);

        await app.WaitForAsync(id, instance => instance.Status == WorkflowInstanceStatus.Running);
    }

    [Fact]
    public async Task A_snapshot_is_taken_every_256_events_and_the_state_goes_on_from_it()
    {
        await using var app = await StartAsync();
        var runtime = app.Get<IWorkflowRuntime>();
        var id = await app.StartAsync(Enumerable.Repeat(Step(WorkflowStepKind.Signal, "next"), 256).ToArray());
        for (var i = 0; i < 255; i++)
        {
            Assert.Null(Code(await runtime.SignalAsync(Acme, id, "next", "{}", default)));
        }

        var snapshot = (await app.Get<IWorkflowSnapshotStore>().LoadAsync(Acme, id, default)).GetValue();
        Assert.Equal((256L, 255), (snapshot!.Sequence, snapshot.StepIndex));
        Assert.Null(Code(await runtime.SignalAsync(Acme, id, "next", "{}", default)));
        await app.WaitForAsync(id, instance => instance.Status == WorkflowInstanceStatus.Completed);
    }

    [Fact]
    public async Task A_task_open_past_its_sla_is_escalated_once()
    {
        await using var app = await StartAsync();
        var phases = new List<string>();
        using var subscription = app.Get<IWorkflowRuntime>().Observables.HumanTaskLifecycle.Subscribe(
            new ActionObserver<HumanTaskLifecycle>(task => phases.Add(task.Phase)));
        await app.StartAsync(Step(WorkflowStepKind.HumanTask, "review", TimeSpan.FromMinutes(1)));
        await Task.Delay(300);
        Assert.Equal(["Created"], phases);

        ((ManualClock)app.Get<IClockPort>()).UtcNow += TimeSpan.FromMinutes(2);
        await app.WaitForTaskAsync(task => task.Escalated);
        await Task.Delay(300);

        Assert.Equal(["Created", "Escalated"], phases);
    }

    [Fact]
    public async Task Changes_that_do_not_fit_the_instance_are_refused_and_an_unknown_activity_fails_it()
    {
        await using var app = await StartAsync();
        var runtime = app.Get<IWorkflowRuntime>();
        var id = await app.StartAsync(Step(WorkflowStepKind.Signal, "go"), Step(WorkflowStepKind.HumanTask, "review"), Step(WorkflowStepKind.Activity, "missing"));

        Assert.Equal("MWF_INSTANCE_NOT_FOUND", Code(await runtime.SignalAsync(Acme, new WorkflowInstanceId("nope"), "go", "{}", default)));
        Assert.Equal("MWF_SIGNAL_NOT_EXPECTED", Code(await runtime.SignalAsync(Acme, id, "other", "{}", default)));
        Assert.Null(Code(await runtime.SignalAsync(Acme, id, "go", "{}", default)));
        var task = await app.WaitForTaskAsync(t => t.InstanceId == id);
        Assert.Equal("MWF_TASK_VERSION_CONFLICT", Code(await runtime.ClaimHumanTaskAsync(Acme, task.TaskId, "ann", task.Version + 1, default)));
        Assert.Null(Code(await runtime.ClaimHumanTaskAsync(Acme, task.TaskId, "ann", task.Version, default)));
        Assert.Equal("MWF_TASK_NOT_OPEN", Code(await runtime.ClaimHumanTaskAsync(Acme, task.TaskId, "bob", task.Version + 1, default)));
        Assert.Null(Code(await runtime.CompleteHumanTaskAsync(Acme, task.TaskId, "{}", default)));
        await app.WaitForAsync(id, instance => instance.Status == WorkflowInstanceStatus.Failed);
        Assert.Equal("MWF_INSTANCE_NOT_RUNNING", Code(await runtime.CancelAsync(Acme, id, "stop", default)));
    }
}
