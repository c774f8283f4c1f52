using BriveRel.Runtime.Internal;

namespace BriveRel.Runtime;

/// <summary>Fires each scheduled timer once its due time has passed by the clock.</summary>
public sealed class WorkflowTimerService : DueWorkService<TimerScheduled>
{
    private readonly WorkflowEngine _engine;

    public WorkflowTimerService(WorkflowEngine engine, IClockPort clock)
        : base(clock)
    {
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
    }

    protected override IDisposable Subscribe() =>
        _engine.Observables.TimerScheduled.Subscribe(new ActionObserver<TimerScheduled>(timer => Schedule(timer.DueAt, timer)));

    // An instance canceled in the meantime answers MWF_INSTANCE_NOT_RUNNING, and its timer is dropped.
    protected override Task RunAsync(TimerScheduled item, CancellationToken cancellationToken) =>
        _engine.FireTimerAsync(item.TenantId, item.InstanceId, cancellationToken);
}
