/*
 * Runs workflow instances through the ordered steps of their definition and keeps each instance's
 * state as events. RecordAsync raises the sequence, appends the event, saves a snapshot every
 * snapshotInterval events, queues a projection write and publishes the status. EnterStepAsync
 * starts a step and returns without waiting. An Activity goes out on the dispatch channel and is
 * finished by CompleteActivityAsync. A HumanTask is saved to the task store. A Timer is published
 * for WorkflowTimerService, which calls FireTimerAsync, and a Signal waits for SignalAsync.
 * ChangeAsync and ChangeTaskAsync take the lock, and ApplyAsync loads the current state.
 */
using System.Threading.Channels;
using BriveRel.Activities;
using BriveRel.Persistence;
using BriveRel.Runtime.Internal;
using BriveRel.Runtime.Locking;
using Velreza.Result;
using Velreza.Result.Errors;

namespace BriveRel.Runtime;

// Every change holds the instance's lock and appends one event, which carries the new state.
public sealed class WorkflowEngine(
    IEventStore events,
    IWorkflowDefinitionStore definitions,
    IInstanceStore instances,
    IClockPort clock,
    ChannelWriter<ActivityDispatchRequest> dispatch,
    ITaskStore? tasks,
    IWorkflowSnapshotStore? snapshots,
    int snapshotInterval,
    IInstanceExecutionLock executionLock,
    ChannelWriter<ProjectionWrite> projections) : IWorkflowRuntime
{
    /// <summary>
    /// Created once per engine. WorkflowTimerService and the OpenTelemetry instrumentation
    /// subscribe here, and every publish runs synchronously inside engine calls while the instance
    /// lock is held.
    /// </summary>
    public WorkflowObservables Observables { get; } = new();

    public async Task<Result<WorkflowInstanceId>> StartAsync(TenantId tenantId, WorkflowId workflowId, int version, string? inputJson, CancellationToken cancellationToken)
    {
        // An unknown definition or version fails before any instance is created or saved.
        var definition = await definitions.LoadAsync(tenantId, workflowId, version, cancellationToken).ConfigureAwait(false);
        if (definition.IsError(out var error))
        {
            return Result.Error<WorkflowInstanceId>(error);
        }

        // The new instance gets a fresh 32-hex-digit id, status Running and data defaulting to
        // "{}". Its two zero counters mean the first step and sequence 0; the Started event raises
        // the sequence to 1.
        var instance = new WorkflowInstance(tenantId, new WorkflowInstanceId(Guid.NewGuid().ToString("N")), workflowId, version,
            WorkflowInstanceStatus.Running, 0, inputJson ?? "{}", 0, clock.UtcNow);
        // The id is new, but the lock is held so that any change triggered by entering the first
        // step, such as an activity result, waits until the start's writes are done.
        await using (await executionLock.AcquireAsync(tenantId, instance.InstanceId, cancellationToken).ConfigureAwait(false))
        {
            // Saved at once, so the instance is listed before its first projection lands.
            var saved = await instances.SaveAsync(instance, cancellationToken).ConfigureAwait(false);
            if (saved.IsError(out error))
            {
                return Result.Error<WorkflowInstanceId>(error);
            }

            // With zero steps, EnterStepAsync records Completed right away, so a freshly started
            // instance can already be Completed when this returns.
            var started = await RecordAsync(instance, "Started", null, cancellationToken).ConfigureAwait(false);
            // If Started or the first step fails, the error is returned, although the instance has
            // already been saved.
            if (started.IsError(out error) || (await EnterStepAsync(definition.GetValue(), started.GetValue(), cancellationToken).ConfigureAwait(false)).IsError(out error))
            {
                return Result.Error<WorkflowInstanceId>(error);
            }
        }

        return Result.Success(instance.InstanceId);
    }

    /// <summary>
    /// Records Canceled with the reason in the event type, for example "Canceled: operator-cancel".
    /// The step index and data stay as they were, and a second cancel fails with
    /// MWF_INSTANCE_NOT_RUNNING from ApplyAsync.
    /// </summary>
    public Task<Result> CancelAsync(TenantId tenantId, WorkflowInstanceId instanceId, string reason, CancellationToken cancellationToken) =>
        ChangeAsync(tenantId, instanceId, async (_, instance) => await RecordAsync(
            instance with { Status = WorkflowInstanceStatus.Canceled }, $"Canceled: {reason}", null, cancellationToken).ConfigureAwait(false), cancellationToken);

    /// <summary>
    /// Accepted only while the current step is a Signal whose Name matches, and the payload
    /// replaces the instance data. Example: if step 2 is the Signal "approved", signaling
    /// "approved" with {"ok":true} records StepCompleted at index 3 with that data, then enters
    /// step 3.
    /// </summary>
    public Task<Result> SignalAsync(TenantId tenantId, WorkflowInstanceId instanceId, string signalName, string payloadJson, CancellationToken cancellationToken) =>
        ChangeAsync(tenantId, instanceId, (definition, instance) =>
            definition.Steps[instance.StepIndex] is { Kind: WorkflowStepKind.Signal } step && step.Name == signalName
                ? CompleteStepAsync(definition, instance, payloadJson, cancellationToken)
                : Fail($"Instance '{instanceId.Value}' does not wait for signal '{signalName}'.", "MWF_SIGNAL_NOT_EXPECTED"), cancellationToken);

    /// <summary>
    /// Optimistic claim: the caller passes the version it saw, and status is checked before
    /// version. An Open task at version 0 claimed with 0 becomes Claimed at version 1; a second
    /// claim with 0 then fails with MWF_TASK_NOT_OPEN.
    /// </summary>
    public Task<Result<HumanTask>> ClaimHumanTaskAsync(TenantId tenantId, string taskId, string assignee, long expectedVersion, CancellationToken cancellationToken) =>
        ChangeTaskAsync(tenantId, taskId, task =>
            task.Status != HumanTaskStatus.Open ? Fail<HumanTask>($"Task '{taskId}' is {task.Status}.", "MWF_TASK_NOT_OPEN")
            : task.Version != expectedVersion ? Fail<HumanTask>($"Task '{taskId}' is at version {task.Version}.", "MWF_TASK_VERSION_CONFLICT")
            : SaveTaskAsync(task with { Status = HumanTaskStatus.Claimed, Assignee = assignee, Version = task.Version + 1 }, "Claimed", cancellationToken),
            cancellationToken);

    /// <summary>
    /// Only a Claimed task can complete. The change runs through ApplyAsync rather than ChangeAsync
    /// because ChangeTaskAsync already holds this instance's lock, and taking it again would wait
    /// on itself.
    /// </summary>
    public async Task<Result> CompleteHumanTaskAsync(TenantId tenantId, string taskId, string resultJson, CancellationToken cancellationToken) =>
        await ChangeTaskAsync(tenantId, taskId, async task =>
        {
            if (task.Status != HumanTaskStatus.Claimed)
            {
                return await Fail<HumanTask>($"Task '{taskId}' is {task.Status}.", "MWF_TASK_NOT_CLAIMED").ConfigureAwait(false);
            }

            var completed = task with { Status = HumanTaskStatus.Completed, ResultJson = resultJson };
            // ApplyAsync also requires a Running instance, so a task whose instance was canceled
            // or failed cannot complete.
            var applied = await ApplyAsync(tenantId, task.InstanceId, async (definition, instance) =>
            {
                // The task is saved before the step advances, and its result JSON becomes the
                // instance data.
                var saved = await SaveTaskAsync(completed, "Completed", cancellationToken).ConfigureAwait(false);
                return saved.IsError(out _) ? saved : await CompleteStepAsync(definition, instance, resultJson, cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
            return applied.IsError(out var error) ? Result.Error<HumanTask>(error) : Result.Success(completed);
        }, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// An error outcome marks the instance Failed, with an event tagged with stepId. A success
    /// outcome becomes the data and advances the current step, whose own id tags that event.
    /// </summary>
    internal Task<Result> CompleteActivityAsync(TenantId tenantId, WorkflowInstanceId instanceId, string stepId, Result<string> outcome, CancellationToken cancellationToken) =>
        ChangeAsync(tenantId, instanceId, async (definition, instance) => outcome.IsError(out _)
            ? await RecordAsync(instance with { Status = WorkflowInstanceStatus.Failed }, "Failed", stepId, cancellationToken).ConfigureAwait(false)
            : await CompleteStepAsync(definition, instance, outcome.GetValue(), cancellationToken).ConfigureAwait(false), cancellationToken);

    /// <summary>
    /// Passes no output, so the data carries over unchanged into the next step.
    /// </summary>
    internal Task<Result> FireTimerAsync(TenantId tenantId, WorkflowInstanceId instanceId, CancellationToken cancellationToken) =>
        ChangeAsync(tenantId, instanceId, (definition, instance) => CompleteStepAsync(definition, instance, null, cancellationToken), cancellationToken);

    /// <summary>
    /// Idempotent: a completed or already escalated task is returned unchanged, with no save and no
    /// Escalated lifecycle event.
    /// </summary>
    internal Task<Result<HumanTask>> EscalateHumanTaskAsync(TenantId tenantId, string taskId, CancellationToken cancellationToken) =>
        ChangeTaskAsync(tenantId, taskId, task => task.Status == HumanTaskStatus.Completed || task.Escalated
            ? Task.FromResult(Result.Success(task))
            : SaveTaskAsync(task with { Escalated = true }, "Escalated", cancellationToken), cancellationToken);

    private static Task<Result> Fail(string message, string code) => Task.FromResult(Result.Error(new SimpleError(message, code)));

    private static Task<Result<T>> Fail<T>(string message, string code) => Task.FromResult(Result.Error<T>(new SimpleError(message, code)));

    /// <summary>
    /// The task store is optional. Without it, every human-task read or write fails with
    /// MWF_TASK_STORE_MISSING, including entering a HumanTask step.
    /// </summary>
    private static Task<Result<HumanTask>> NoTaskStore() => Fail<HumanTask>("Human tasks need a task store.", "MWF_TASK_STORE_MISSING");

    private async Task<Result> ChangeAsync(TenantId tenantId, WorkflowInstanceId instanceId, Func<WorkflowDefinition, WorkflowInstance, Task<Result>> change, CancellationToken cancellationToken)
    {
        // await using releases the lock on every exit, including a thrown exception.
        await using (await executionLock.AcquireAsync(tenantId, instanceId, cancellationToken).ConfigureAwait(false))
        {
            return await ApplyAsync(tenantId, instanceId, change, cancellationToken).ConfigureAwait(false);
        }
    }

    // The caller holds the instance's lock.
    private async Task<Result> ApplyAsync(TenantId tenantId, WorkflowInstanceId instanceId, Func<WorkflowDefinition, WorkflowInstance, Task<Result>> change, CancellationToken cancellationToken)
    {
        var loaded = await LoadInstanceAsync(tenantId, instanceId, cancellationToken).ConfigureAwait(false);
        if (loaded.IsError(out var error))
        {
            return Result.Error(error);
        }

        var instance = loaded.GetValue();
        // Completed, Failed and Canceled instances all stop here, so late activity results, timers
        // and signals for them return MWF_INSTANCE_NOT_RUNNING.
        if (instance.Status != WorkflowInstanceStatus.Running)
        {
            return await Fail($"Instance '{instanceId.Value}' is {instance.Status}.", "MWF_INSTANCE_NOT_RUNNING").ConfigureAwait(false);
        }

        // The definition is loaded at the instance's own version, so a running instance keeps the
        // version it started with.
        var definition = await definitions.LoadAsync(tenantId, instance.WorkflowId, instance.Version, cancellationToken).ConfigureAwait(false);
        return definition.IsError(out error) ? Result.Error(error) : await change(definition.GetValue(), instance).ConfigureAwait(false);
    }

    // The task is read again under its instance's lock, so two changes of it cannot both pass.
    private async Task<Result<HumanTask>> ChangeTaskAsync(TenantId tenantId, string taskId, Func<HumanTask, Task<Result<HumanTask>>> change, CancellationToken cancellationToken)
    {
        // This first read only finds the instance id that the lock needs.
        var loaded = await LoadTaskAsync(tenantId, taskId, cancellationToken).ConfigureAwait(false);
        if (loaded.IsError(out _))
        {
            return loaded;
        }

        await using (await executionLock.AcquireAsync(tenantId, loaded.GetValue().InstanceId, cancellationToken).ConfigureAwait(false))
        {
            loaded = await LoadTaskAsync(tenantId, taskId, cancellationToken).ConfigureAwait(false);
            return loaded.IsError(out _) ? loaded : await change(loaded.GetValue()).ConfigureAwait(false);
        }
    }

    // The last event after the latest snapshot is the state.
    private async Task<Result<WorkflowInstance>> LoadInstanceAsync(TenantId tenantId, WorkflowInstanceId instanceId, CancellationToken cancellationToken)
    {
        // Without a snapshot store, events are read from sequence 0. A failed snapshot load fails
        // the whole load.
        var snapshot = snapshots is null ? null : await snapshots.LoadAsync(tenantId, instanceId, cancellationToken).ConfigureAwait(false);
        if (snapshot is not null && snapshot.IsError(out var error))
        {
            return Result.Error<WorkflowInstance>(error);
        }

        var state = snapshot?.GetValue();
        var read = await events.ReadAsync(tenantId, instanceId, state?.Sequence ?? 0, cancellationToken).ConfigureAwait(false);
        if (read.IsError(out error))
        {
            return Result.Error<WorkflowInstance>(error);
        }

        // If no events follow the snapshot, the snapshot is the state; with neither, the instance
        // is not found. Example: a snapshot at 10 with events up to 12 gives the state carried by
        // event 12.
        state = read.GetValue().LastOrDefault()?.Instance ?? state;
        return state is null
            ? Result.Error<WorkflowInstance>(new SimpleError($"Instance '{instanceId.Value}' was not found.", "MWF_INSTANCE_NOT_FOUND"))
            : Result.Success(state);
    }

    /// <summary>
    /// Every state change ends here and returns the recorded state. Callers pass that state on, so
    /// later steps build on the raised sequence.
    /// </summary>
    private async Task<Result<WorkflowInstance>> RecordAsync(WorkflowInstance instance, string type, string? stepId, CancellationToken cancellationToken)
    {
        var now = clock.UtcNow;
        // Example: an instance at sequence 4 is written as sequence 5, stamped with one clock
        // reading that the event shares.
        var next = instance with { Sequence = instance.Sequence + 1, UpdatedAt = now };
        var written = await events.AppendAsync(new WorkflowEvent(next, type, stepId, now), cancellationToken).ConfigureAwait(false);
        // With a snapshot store, snapshotInterval must be positive, since % by zero throws. With
        // an interval of 10, sequences 10, 20 and so on are snapshotted, and a failed snapshot is
        // returned as the error.
        if (!written.IsError(out _) && snapshots is not null && next.Sequence % snapshotInterval == 0)
        {
            written = await snapshots.SaveAsync(next, cancellationToken).ConfigureAwait(false);
        }

        // Projection writes never wait. A full or completed channel returns MWF_CHANNEL_FULL even
        // though the event, and any snapshot, is already stored.
        if (written.IsError(out var error) || BoundedChannelWrite.WriteObserved(projections, new ProjectionWrite(next)).IsError(out error))
        {
            return Result.Error<WorkflowInstance>(error);
        }

        // Published only after every write has succeeded, on this thread and under the instance
        // lock.
        Observables.InstanceStates.Publish(new InstanceStateChanged(next.TenantId, next.InstanceId, next.Status));
        return Result.Success(next);
    }

    private async Task<Result> CompleteStepAsync(WorkflowDefinition definition, WorkflowInstance instance, string? outputJson, CancellationToken cancellationToken)
    {
        // Records the next step index with the output as data, or keeps the old data when the
        // output is null. The event is tagged with the id of the step just finished.
        var completed = await RecordAsync(
            instance with { StepIndex = instance.StepIndex + 1, DataJson = outputJson ?? instance.DataJson },
            "StepCompleted",
            definition.Steps[instance.StepIndex].Id,
            cancellationToken).ConfigureAwait(false);
        // Example: finishing index 1 of 3 steps records index 2, then enters step 2.
        return completed.IsError(out var error)
            ? Result.Error(error)
            : await EnterStepAsync(definition, completed.GetValue(), cancellationToken).ConfigureAwait(false);
    }

    private async Task<Result> EnterStepAsync(WorkflowDefinition definition, WorkflowInstance instance, CancellationToken cancellationToken)
    {
        // Past the last step, the instance is recorded Completed; for example, after finishing
        // index 2 of 3 steps the index is 3.
        if (instance.StepIndex >= definition.Steps.Count)
        {
            return await RecordAsync(instance with { Status = WorkflowInstanceStatus.Completed }, "Completed", null, cancellationToken).ConfigureAwait(false);
        }

        var step = definition.Steps[instance.StepIndex];
        var now = clock.UtcNow;
        switch (step.Kind)
        {
            // The request carries the current data as the activity's input. The step then waits,
            // and only CompleteActivityAsync advances or fails it.
            case WorkflowStepKind.Activity:
                return BoundedChannelWrite.WriteObserved(
                    dispatch, new ActivityDispatchRequest(instance.TenantId, instance.InstanceId, step.Id, step.Name, instance.DataJson));
            case WorkflowStepKind.HumanTask:
                // Creates a new Open task at version 0, unassigned and not escalated. DueAt is now
                // plus the step Duration, for example 2 hours ahead, and is null when Duration is
                // null.
                return await SaveTaskAsync(
                    new HumanTask(instance.TenantId, Guid.NewGuid().ToString("N"), instance.InstanceId, step.Id, step.Name,
                        HumanTaskStatus.Open, null, 0, now + step.Duration, false, null),
                    "Created",
                    cancellationToken).ConfigureAwait(false);
            case WorkflowStepKind.Timer:
                // A timer without a Duration is due now and fires on the timer service's next
                // tick.
                Observables.Timers.Publish(new TimerScheduled(instance.TenantId, instance.InstanceId, step.Id, now + (step.Duration ?? TimeSpan.Zero)));
                return Result.Success();
            default:
                // A Signal step waits for SignalAsync.
                return Result.Success();
        }
    }

    private async Task<Result<HumanTask>> LoadTaskAsync(TenantId tenantId, string taskId, CancellationToken cancellationToken) =>
        tasks is null
            ? await NoTaskStore().ConfigureAwait(false)
            : await tasks.LoadAsync(tenantId, taskId, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The lifecycle event, with a phase label such as Created or Claimed, is published only after
    /// the store accepts the task.
    /// </summary>
    private async Task<Result<HumanTask>> SaveTaskAsync(HumanTask task, string phase, CancellationToken cancellationToken)
    {
        if (tasks is null)
        {
            return await NoTaskStore().ConfigureAwait(false);
        }

        var saved = await tasks.SaveAsync(task, cancellationToken).ConfigureAwait(false);
        if (saved.IsError(out var error))
        {
            return Result.Error<HumanTask>(error);
        }

        Observables.HumanTasks.Publish(new HumanTaskLifecycle(task.TenantId, task.InstanceId, task.TaskId, phase, task.DueAt));
        return Result.Success(task);
    }
}
