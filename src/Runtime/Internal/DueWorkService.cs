/*
 * Base for hosted services that hold work items until they are due and then run them. A subclass
 * returns its subscription from Subscribe and feeds items in through Schedule; StartAsync takes
 * that subscription and StopAsync disposes it. The loop wakes every 100 ms, takes every item due
 * by the injected clock, and awaits RunAsync on each item in turn.
 */
using Microsoft.Extensions.Hosting;

namespace BriveRel.Runtime.Internal;

public abstract class DueWorkService<T>(IClockPort clock) : BackgroundService
{
    private readonly List<(DateTimeOffset DueAt, T Item)> _pending = [];
    private IDisposable? _subscription;

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        // Subscribed before the loop starts, so nothing scheduled from here on is missed.
        _subscription = Subscribe();
        return base.StartAsync(cancellationToken);
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        _subscription?.Dispose();
        return base.StopAsync(cancellationToken);
    }

    protected abstract IDisposable Subscribe();

    protected abstract Task RunAsync(T item, CancellationToken cancellationToken);

    protected void Schedule(DateTimeOffset dueAt, T item)
    {
        lock (_pending)
        {
            _pending.Add((dueAt, item));
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // An item due at 12:00:00.050 runs on the first tick at or after that instant, so it can
        // run up to about 100 ms late.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            var now = clock.UtcNow;
            T[] due;
            lock (_pending)
            {
                due = [.. _pending.Where(entry => entry.DueAt <= now).Select(entry => entry.Item)];
                // Items run outside the lock, so RunAsync can call Schedule again without waiting
                // on it, as happens when a fired timer leads into another timer step.
                _pending.RemoveAll(entry => entry.DueAt <= now);
            }

            foreach (var item in due)
            {
                await RunAsync(item, stoppingToken).ConfigureAwait(false);
            }
        }
    }
}
