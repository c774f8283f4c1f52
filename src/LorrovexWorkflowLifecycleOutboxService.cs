/*
 * Subscribes at start to the runtime's instance-state and human-task observables and turns
 * completed instances and created human tasks into outbox messages written to the injected
 * channel, which consumers read through Reader. StopAsync and Dispose both unsubscribe and then
 * complete the writer. TryComplete returns false instead of throwing, so calling both, or either
 * one twice, is harmless. A failed write is not returned to anyone: it is rethrown as
 * InvalidOperationException from inside the observer callback.
 */
#pragma warning disable CA1812 // DI instantiates this hosted service internally.

using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using BriveRel.Runtime;
using BriveRel.Runtime.Internal;

namespace BriveRel.AspNetCore;

/// <summary>Projects workflow lifecycle observables into a bounded in-process outbox channel for host adapters.</summary>
public sealed class LorrovexWorkflowLifecycleOutboxService : IHostedService, IDisposable
{
    private readonly IWorkflowRuntime _runtime;
    private readonly Channel<LorrovexWorkflowOutboxMessage> _channel;
    /// <summary>
    /// Holds the handles that Subscribe returns in StartAsync. Unsubscribe disposes and clears
    /// them, so a later stop or dispose finds an empty list and disposes nothing twice.
    /// </summary>
    private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

    public LorrovexWorkflowLifecycleOutboxService(IWorkflowRuntime runtime, Channel<LorrovexWorkflowOutboxMessage> channel)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(channel);
        _runtime = runtime;
        _channel = channel;
    }

    /// <summary>
    /// Once the writer is completed, a reader still receives the messages that remain and then sees
    /// the channel end.
    /// </summary>
    public ChannelReader<LorrovexWorkflowOutboxMessage> Reader => _channel.Reader;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _subscriptions.Add(
            _runtime.Observables.InstanceStateChanged.Subscribe(
                new ActionObserver<InstanceStateChanged>(OnInstanceStateChanged)));
        _subscriptions.Add(
            _runtime.Observables.HumanTaskLifecycle.Subscribe(
                new ActionObserver<HumanTaskLifecycle>(OnHumanTaskLifecycle)));

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Unsubscribe();
        // Unsubscribing first stops new events from arriving before the writer is completed.
        _channel.Writer.TryComplete();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        Unsubscribe();
        _channel.Writer.TryComplete();
    }

    private void Unsubscribe()
    {
        foreach (IDisposable disposable in _subscriptions)
        {
            disposable.Dispose();
        }

        _subscriptions.Clear();
    }

    private void OnInstanceStateChanged(InstanceStateChanged state)
    {
        // Only the Completed status produces a message, and its payload is the fixed string "{}".
        // Every other status is ignored.
        if (state.Status == WorkflowInstanceStatus.Completed)
        {
            var write = BoundedChannelWrite.WriteObserved(
                _channel.Writer,
                new LorrovexWorkflowOutboxMessage(
                    "WorkflowCompleted",
                    state.InstanceId.Value,
                    "{}",
                    DateTimeOffset.UtcNow));
            // The write error becomes an exception thrown out of the callback rather than a
            // dropped message.
            if (write.IsError(out var error))
            {
                throw new InvalidOperationException(error.Message);
            }
        }
    }

    private void OnHumanTaskLifecycle(HumanTaskLifecycle task)
    {
        // The phase is compared case-sensitively with ==, so only the exact string "Created"
        // produces a message. The task id is carried as the payload.
        if (task.Phase == "Created")
        {
            var write = BoundedChannelWrite.WriteObserved(
                _channel.Writer,
                new LorrovexWorkflowOutboxMessage(
                    "HumanTaskCreated",
                    task.InstanceId.Value,
                    task.TaskId,
                    DateTimeOffset.UtcNow));
            if (write.IsError(out var error))
            {
                throw new InvalidOperationException(error.Message);
            }
        }
    }
}
