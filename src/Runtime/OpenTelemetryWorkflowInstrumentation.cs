using System.Diagnostics.Metrics;
using BriveRel.Runtime.Internal;

namespace BriveRel.Runtime;

/// <summary>
/// Counts instance state changes and human task lifecycle events on a Meter; a host's
/// OpenTelemetry SDK listens to it by MeterName.
/// </summary>
public sealed class OpenTelemetryWorkflowInstrumentation : IDisposable
{
    public const string MeterName = "BriveRel.Workflow";

    private readonly Meter _meter = new(MeterName);
    private readonly IDisposable[] _subscriptions;

    public OpenTelemetryWorkflowInstrumentation(WorkflowObservables observables)
    {
        ArgumentNullException.ThrowIfNull(observables);
        var stateChanges = _meter.CreateCounter<long>("mwf.instance.state_changes");
        var taskEvents = _meter.CreateCounter<long>("mwf.human_task.lifecycle");
        _subscriptions =
        [
            observables.InstanceStateChanged.Subscribe(new ActionObserver<InstanceStateChanged>(
                state => stateChanges.Add(1, new KeyValuePair<string, object?>("status", state.Status.ToString())))),
            observables.HumanTaskLifecycle.Subscribe(new ActionObserver<HumanTaskLifecycle>(
                task => taskEvents.Add(1, new KeyValuePair<string, object?>("phase", task.Phase)))),
        ];
    }

    public void Dispose()
    {
        foreach (var subscription in _subscriptions)
        {
            subscription.Dispose();
        }

        _meter.Dispose();
    }
}
