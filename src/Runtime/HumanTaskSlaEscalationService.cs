/*
 * Watches the engine's human task lifecycle stream and schedules each newly created task that has
 * a due time; when the base service runs that item, it asks the engine to escalate the task.
 */
using BriveRel.Runtime.Internal;

namespace BriveRel.Runtime;

public sealed class HumanTaskSlaEscalationService(WorkflowEngine engine, IClockPort clock) : DueWorkService<HumanTaskLifecycle>(clock)
{
    protected override IDisposable Subscribe() =>
        engine.Observables.HumanTaskLifecycle.Subscribe(new ActionObserver<HumanTaskLifecycle>(task =>
        {
            if (task.Phase == "Created" && task.DueAt is { } dueAt)
            {
                Schedule(dueAt, task);
            }
        }));

    protected override Task RunAsync(HumanTaskLifecycle item, CancellationToken cancellationToken) =>
        engine.EscalateHumanTaskAsync(item.TenantId, item.TaskId, cancellationToken);
}
