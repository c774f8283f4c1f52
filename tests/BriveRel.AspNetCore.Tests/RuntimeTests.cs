/*
 * Tests the workflow runtime end to end in a host from TestHosts.StartAsync. The cases are every
 * step kind driven through the HTTP routes with the timer wheel on, a snapshot at 256 events, a
 * human task escalated after its SLA, and the error codes for calls that don't fit an instance's
 * state. Time moves only when a test calls Advance on the ManualClock, so timers and SLAs come due
 * on demand. State is checked by polling the stores through WaitForAsync and WaitForTaskAsync.
 */
using BriveRel.Runtime.Internal;

namespace BriveRel.AspNetCore.Tests;

public class RuntimeTests
{
    [Fact]
    public async Task An_instance_runs_every_step_kind_to_completion_through_the_routes()
    {
        await using var app = await StartAsync(services => services.AddLorrovexWorkflow(workflow => workflow.UseTimerWheel()));
        // 'wrap' puts its input in brackets. It is the last step, so its output becomes the
        // instance's final data.
        app.Get<LocalActivityHost>().Register("wrap", (input, _) => Task.FromResult($"[{input}]"));
        var http = app.Client("WorkflowAdmin");
        var definition = Definition(
            Step(WorkflowStepKind.HumanTask, "review"),
            Step(WorkflowStepKind.Signal, "go"),
            Step(WorkflowStepKind.Timer, "wait", TimeSpan.FromMinutes(5)),
            Step(WorkflowStepKind.Activity, "wrap"));
        (await http.PostAsJsonAsync("/mwf/definitions/deploy", new DeployDefinitionRequest(definition))).EnsureSuccessStatusCode();
        // Started with data '{}'; the first step creates the single human task listed next.
        var id = (await app.Get<IWorkflowRuntime>().StartAsync(Acme, new("order"), 1, "{}", default)).GetValue();

        // Claiming needs the task's current Version. Completing the task moves the instance to
        // step 1, the signal.
        var task = Assert.Single((await http.GetFromJsonAsync<HumanTask[]>("/mwf/tasks"))!);
        (await http.PostAsJsonAsync($"/mwf/tasks/{task.TaskId}/claim", new ClaimHumanTaskRequest("ann", task.Version))).EnsureSuccessStatusCode();
        (await http.PostAsJsonAsync($"/mwf/tasks/{task.TaskId}/complete", new CompleteHumanTaskRequest("{}"))).EnsureSuccessStatusCode();
        await app.WaitForAsync(id, instance => instance.StepIndex == 1);
        (await http.PostAsJsonAsync($"/mwf/instances/{id.Value}/signal", new SignalRequest("go", "{\"go\":2}"))).EnsureSuccessStatusCode();
        // The pause gives the runtime time to act, so the check below shows that the timer has not
        // fired before the clock moves.
        await Task.Delay(300);
        await app.WaitForAsync(id, instance => instance.StepIndex == 2 && instance.Status == WorkflowInstanceStatus.Running);
        // Six minutes passes the five-minute timer. The activity then runs and the instance
        // completes.
        app.Advance(TimeSpan.FromMinutes(6));
        await app.WaitForAsync(id, instance => instance.Status == WorkflowInstanceStatus.Completed);

        var listed = Assert.Single((await http.GetFromJsonAsync<WorkflowInstance[]>("/mwf/instances"))!);
        // The signal payload {"go":2} became the data, and 'wrap' bracketed it, giving [{"go":2}].
        Assert.Equal((WorkflowInstanceStatus.Completed, "[{\"go\":2}]"), (listed.Status, listed.DataJson));
        var events = (await app.Get<IEventStore>().ReadAsync(Acme, id, 0, default)).GetValue();
        // Reading from sequence 0 gives the whole log: Started, one StepCompleted for each of the
        // four steps, then Completed.
        Assert.Equal(["Started", "StepCompleted", "StepCompleted", "StepCompleted", "StepCompleted", "Completed"], events.Select(e => e.Type));
    }

    [Fact]
    public async Task A_snapshot_is_taken_every_256_events_and_without_the_timer_wheel_a_timer_waits()
    {
        await using var app = await StartAsync();
        var runtime = app.Get<IWorkflowRuntime>();
        // 256 signal steps followed by a timer, so after 256 signals the instance waits at step
        // index 256.
        var id = await app.StartAsync([.. Enumerable.Repeat(Step(WorkflowStepKind.Signal, "next"), 256), Step(WorkflowStepKind.Timer, "wait")]);
        for (var i = 0; i < 256; i++)
        {
            Assert.Null(Code(await runtime.SignalAsync(Acme, id, "next", "{}", default)));
            // Started is event 1 and signal i adds event i+2, so the 255th signal (i = 254) makes
            // event 256 and the snapshot appears there and stays. Before any snapshot the value is
            // null, so ?. gives null and the comparison is false.
            Assert.Equal(i >= 254, (await app.Get<IWorkflowSnapshotStore>().LoadAsync(Acme, id, default)).GetValue()?.Sequence == 256);
        }

        // The timer step has no duration. In the default setup the test expects it still waiting
        // after the clock moves a minute and 300 ms pass.
        app.Advance(TimeSpan.FromMinutes(1));
        await Task.Delay(300);
        await app.WaitForAsync(id, instance => instance.StepIndex == 256 && instance.Status == WorkflowInstanceStatus.Running);
    }

    [Fact]
    public async Task A_task_open_past_its_sla_is_escalated_once()
    {
        await using var app = await StartAsync();
        var phases = new List<string>();
        // Collects the phase of each lifecycle event in the order it arrives.
        using var subscription = app.Get<IWorkflowRuntime>().Observables.HumanTaskLifecycle.Subscribe(new ActionObserver<HumanTaskLifecycle>(t => phases.Add(t.Phase)));
        // The SLA is one minute, so advancing two minutes passes it.
        await app.StartAsync(Step(WorkflowStepKind.HumanTask, "review", TimeSpan.FromMinutes(1)));
        app.Advance(TimeSpan.FromMinutes(2));
        await app.WaitForTaskAsync(task => task.Escalated);
        // The pause lets any repeated escalation arrive before the check, so the list proves the
        // escalation happened once.
        await Task.Delay(300);

        Assert.Equal(["Created", "Escalated"], phases);
    }

    [Fact]
    public async Task Changes_that_do_not_fit_the_instance_are_refused_and_an_unknown_activity_fails_it()
    {
        await using var app = await StartAsync();
        var runtime = app.Get<IWorkflowRuntime>();
        // The steps are signal 'go', then a human task, then an activity that is never registered.
        var id = await app.StartAsync(Step(WorkflowStepKind.Signal, "go"), Step(WorkflowStepKind.HumanTask, "review"), Step(WorkflowStepKind.Activity, "missing"));

        // Refusals come back as error codes, not exceptions: first an unknown instance, then a
        // signal name the current step is not waiting for.
        Assert.Equal("MWF_INSTANCE_NOT_FOUND", Code(await runtime.SignalAsync(Acme, new("nope"), "go", "{}", default)));
        Assert.Equal("MWF_SIGNAL_NOT_EXPECTED", Code(await runtime.SignalAsync(Acme, id, "other", "{}", default)));
        Assert.Null(Code(await runtime.SignalAsync(Acme, id, "go", "{}", default)));
        var task = await app.WaitForTaskAsync(t => t.InstanceId == id);
        // A version one above the current one is a conflict; the current version succeeds.
        Assert.Equal("MWF_TASK_VERSION_CONFLICT", Code(await runtime.ClaimHumanTaskAsync(Acme, task.TaskId, "ann", task.Version + 1, default)));
        Assert.Null(Code(await runtime.ClaimHumanTaskAsync(Acme, task.TaskId, "ann", task.Version, default)));
        Assert.Null(Code(await runtime.CompleteHumanTaskAsync(Acme, task.TaskId, "{}", default)));
        // Completing the task reaches the 'missing' activity, which the test expects to fail the
        // instance, and cancelling a failed instance is refused as not running.
        await app.WaitForAsync(id, instance => instance.Status == WorkflowInstanceStatus.Failed);
        Assert.Equal("MWF_INSTANCE_NOT_RUNNING", Code(await runtime.CancelAsync(Acme, id, "stop", default)));
    }
}
