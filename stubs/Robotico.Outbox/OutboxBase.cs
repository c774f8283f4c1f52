// Stand-in for the Robotico.Outbox library: holds enqueued messages until commit writes them.
using System.Text.Json;

namespace Robotico.Outbox;

public abstract class OutboxBase(JsonSerializerOptions? options) : IOutbox
{
    private readonly List<OutboxEntry> _pending = [];

    public Task EnqueueAsync<TMessage>(TMessage message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);
        var entry = new OutboxEntry(message.GetType().FullName!, JsonSerializer.Serialize(message, message.GetType(), options));
        lock (_pending)
        {
            _pending.Add(entry);
        }

        return Task.CompletedTask;
    }

    public Task CommitAsync(CancellationToken cancellationToken)
    {
        lock (_pending)
        {
            Write(_pending);
            _pending.Clear();
        }

        return Task.CompletedTask;
    }

    protected abstract void Write(IReadOnlyList<OutboxEntry> entries);
}
