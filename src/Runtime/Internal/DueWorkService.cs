using Microsoft.Extensions.Hosting;

namespace BriveRel.Runtime.Internal;

/// <summary>Holds work scheduled for a time and, on a short tick, runs what is due by the clock.</summary>
public abstract class DueWorkService<T> : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(100);
    private readonly IClockPort _clock;
    private readonly List<(DateTimeOffset DueAt, T Item)> _pending = new();
    private IDisposable? _subscription;

    protected DueWorkService(IClockPort clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        _clock = clock;
    }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        // Subscribed before the loop starts, so nothing scheduled from here on is missed.
        _subscription = Subscribe();
        return base.StartAsync(cancellationToken);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _subscription?.Dispose();
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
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
        using var timer = new PeriodicTimer(Tick);
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            List<(DateTimeOffset DueAt, T Item)> due;
            var now = _clock.UtcNow;
            lock (_pending)
            {
                due = _pending.FindAll(entry => entry.DueAt <= now);
                _pending.RemoveAll(entry => entry.DueAt <= now);
            }

            foreach (var entry in due)
            {
                await RunAsync(entry.Item, stoppingToken).ConfigureAwait(false);
            }
        }
    }
}
