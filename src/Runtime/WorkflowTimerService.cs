/*
 * Turns each TimerScheduled that the engine publishes into a pending item due at its DueAt. Once
 * the item is due, it calls FireTimerAsync to move the instance past its timer step.
 */
using BriveRel.Runtime.Internal;

namespace BriveRel.Runtime;

public sealed class WorkflowTimerService(WorkflowEngine engine, IClockPort clock) : DueWorkService<TimerScheduled>(clock)
{
    protected override IDisposable Subscribe() =>
        engine.Observables.TimerScheduled.Subscribe(new ActionObserver<TimerScheduled>(timer => Schedule(timer.DueAt, timer)));

    // An instance canceled meanwhile answers MWF_INSTANCE_NOT_RUNNING, and its timer is dropped.
    protected override Task RunAsync(TimerScheduled item, CancellationToken cancellationToken) =>
        engine.FireTimerAsync(item.TenantId, item.InstanceId, cancellationToken);
}
