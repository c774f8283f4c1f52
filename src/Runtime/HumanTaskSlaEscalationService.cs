using BriveRel.Runtime.Internal;

namespace BriveRel.Runtime;

/// <summary>Escalates each human task that is still not completed when its SLA runs out.</summary>
public sealed class HumanTaskSlaEscalationService : DueWorkService<HumanTaskLifecycle>
{
    private readonly WorkflowEngine _engine;

    public HumanTaskSlaEscalationService(WorkflowEngine engine, IClockPort clock)
        : base(clock)
    {
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
    }

    protected override IDisposable Subscribe() =>
        _engine.Observables.HumanTaskLifecycle.Subscribe(new ActionObserver<HumanTaskLifecycle>(task =>
        {
            if (task.Phase == "Created" && task.DueAt is { } dueAt)
            {
                Schedule(dueAt, task);
            }
        }));

    protected override Task RunAsync(HumanTaskLifecycle item, CancellationToken cancellationToken) =>
        _engine.EscalateHumanTaskAsync(item.TenantId, item.TaskId, cancellationToken);
}
