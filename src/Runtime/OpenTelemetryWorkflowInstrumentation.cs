/*
 * Counts workflow activity with System.Diagnostics.Metrics counters fed from WorkflowObservables.
 * Every instance state change adds 1 to mwf.instance.state_changes, tagged with its status. Every
 * human-task save adds 1 to mwf.human_task.lifecycle, tagged with its phase.
 */
using System.Diagnostics.Metrics;
using BriveRel.Runtime.Internal;

namespace BriveRel.Runtime;

// A host's OpenTelemetry SDK listens to this meter by MeterName.
public sealed class OpenTelemetryWorkflowInstrumentation : IDisposable
{
    public const string MeterName = "BriveRel.Workflow";

    private readonly Meter _meter = new(MeterName);
    private readonly IDisposable[] _subscriptions;

    public OpenTelemetryWorkflowInstrumentation(WorkflowObservables observables)
    {
        ArgumentNullException.ThrowIfNull(observables);
        // Example: a one-timer workflow that starts, fires and finishes adds Running twice (the
        // Started and StepCompleted events) and Completed once.
        var states = _meter.CreateCounter<long>("mwf.instance.state_changes");
        var tasks = _meter.CreateCounter<long>("mwf.human_task.lifecycle");
        // The subscriptions are kept so that Dispose can detach them before it disposes the meter;
        // after that, the engine's publishes no longer reach these counters.
        _subscriptions =
        [
            observables.InstanceStateChanged.Subscribe(new ActionObserver<InstanceStateChanged>(
                state => states.Add(1, new KeyValuePair<string, object?>("status", state.Status.ToString())))),
            observables.HumanTaskLifecycle.Subscribe(new ActionObserver<HumanTaskLifecycle>(
                task => tasks.Add(1, new KeyValuePair<string, object?>("phase", task.Phase)))),
        ];
    }

    public void Dispose()
    {
        Array.ForEach(_subscriptions, subscription => subscription.Dispose());
        _meter.Dispose();
    }
}
