/*
 * Subscribes at start to the runtime's instance-state and human-task observables and queues
 * completed-instance and created-task messages in a private bounded channel. ExecuteAsync reads
 * that channel in the background and publishes each message to the injected IOutbox with an
 * enqueue followed by a commit. Stopping unsubscribes, completes the queue, waits for the
 * background loop to end and then drains anything left using the stop token. Publish failures
 * inside the loop are swallowed one message at a time, while failures during the drain propagate
 * to the caller of StopAsync.
 */
#pragma warning disable CA1812 // DI instantiates this hosted service internally.

using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using BriveRel.Runtime;
using BriveRel.Runtime.Internal;
using Robotico.Outbox;

namespace BriveRel.AspNetCore;

/// <summary>Publishes workflow lifecycle events through the canonical Robotico outbox.</summary>
public sealed class LorrovexWorkflowRoboticoOutboxService : BackgroundService
{
    private readonly IWorkflowRuntime _runtime;
    private readonly IOutbox _outbox;
    /// <summary>
    /// WorkflowChannelFactory sets the capacity and full-queue behaviour. A failed write surfaces
    /// as an exception from the observer callbacks.
    /// </summary>
    private readonly Channel<LorrovexWorkflowOutboxMessage> _publishQueue = WorkflowChannelFactory.CreateBounded<LorrovexWorkflowOutboxMessage>();
    private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

    public LorrovexWorkflowRoboticoOutboxService(IWorkflowRuntime runtime, IOutbox outbox)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(outbox);
        _runtime = runtime;
        _outbox = outbox;
    }

    public IOutbox Outbox => _outbox;

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        _subscriptions.Add(
            _runtime.Observables.InstanceStateChanged.Subscribe(
                new ActionObserver<InstanceStateChanged>(OnInstanceStateChanged)));
        _subscriptions.Add(
            _runtime.Observables.HumanTaskLifecycle.Subscribe(
                new ActionObserver<HumanTaskLifecycle>(OnHumanTaskLifecycle)));

        // The subscriptions exist before base.StartAsync launches ExecuteAsync. Events raised
        // before the loop begins reading wait in the queue.
        return base.StartAsync(cancellationToken);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        Unsubscribe();
        // Completing the writer lets ReadAllAsync finish once the queue is empty. base.StopAsync
        // cancels stoppingToken, which can end the loop with items still queued, and DrainAsync
        // handles those.
        _publishQueue.Writer.TryComplete();
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        // The drain uses the caller's token. Once it is cancelled, PublishAsync throws and the
        // remaining messages stay unpublished.
        await DrainAsync(cancellationToken).ConfigureAwait(false);
    }

    public override void Dispose()
    {
        Unsubscribe();
        _publishQueue.Writer.TryComplete();
        base.Dispose();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var item in _publishQueue.Reader.ReadAllAsync(stoppingToken).ConfigureAwait(false))
        {
            // Stopping spares the message in hand, and a failed publish does not end the loop.
            try
            {
                // Passing CancellationToken.None keeps stoppingToken from aborting a publish that
                // is already under way.
                await PublishAsync(item, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }
    }

    private void OnInstanceStateChanged(InstanceStateChanged state)
    {
        if (state.Status != WorkflowInstanceStatus.Completed)
        {
            return;
        }

        var write = BoundedChannelWrite.WriteObserved(
            _publishQueue.Writer,
            new LorrovexWorkflowOutboxMessage(
                "WorkflowCompleted",
                state.InstanceId.Value,
                "{}",
                DateTimeOffset.UtcNow));
        if (write.IsError(out var error))
        {
            throw new InvalidOperationException(error.Message);
        }
    }

    private void OnHumanTaskLifecycle(HumanTaskLifecycle task)
    {
        if (task.Phase != "Created")
        {
            return;
        }

        var write = BoundedChannelWrite.WriteObserved(
            _publishQueue.Writer,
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

    private async Task DrainAsync(CancellationToken cancellationToken)
    {
        // TryRead returns false on an empty queue rather than waiting. The writer is already
        // completed, so no new items can arrive during the drain.
        while (_publishQueue.Reader.TryRead(out var message))
        {
            await PublishAsync(message, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task PublishAsync(LorrovexWorkflowOutboxMessage message, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Each message gets its own enqueue and commit, so every message is committed separately
        // rather than in a batch.
        await _outbox.EnqueueAsync(message, cancellationToken).ConfigureAwait(false);
        await _outbox.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    private void Unsubscribe()
    {
        foreach (IDisposable disposable in _subscriptions)
        {
            disposable.Dispose();
        }

        _subscriptions.Clear();
    }
}
