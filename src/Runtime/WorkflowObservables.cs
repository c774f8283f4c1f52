/*
 * Groups the engine's three event streams. The engine publishes through the internal
 * ObservableStream properties, while other assemblies get only the IObservable views, so they can
 * subscribe but not publish.
 */
using BriveRel.Runtime.Internal;

namespace BriveRel.Runtime;

public sealed class WorkflowObservables
{
    internal ObservableStream<InstanceStateChanged> InstanceStates { get; } = new();

    internal ObservableStream<HumanTaskLifecycle> HumanTasks { get; } = new();

    internal ObservableStream<TimerScheduled> Timers { get; } = new();

    public IObservable<InstanceStateChanged> InstanceStateChanged => InstanceStates;

    public IObservable<HumanTaskLifecycle> HumanTaskLifecycle => HumanTasks;

    public IObservable<TimerScheduled> TimerScheduled => Timers;
}
