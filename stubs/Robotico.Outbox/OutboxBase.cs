// Stand-in for the Robotico.Outbox library: holds enqueued messages until commit writes them.
using System.Text.Json;

namespace Robotico.Outbox;

public abstract class OutboxBase(JsonSerializerOptions? options) : IOutbox
{
    private readonly List<OutboxEntry> _pending = [];

    public Task EnqueueAsync<TMessage>(TMessage message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);
        cancellationToken.ThrowIfCancellationRequested();
        var type = message.GetType();
        var entry = new OutboxEntry(type.FullName ?? type.Name, JsonSerializer.Serialize(message, type, options));
        lock (_pending)
        {
            _pending.Add(entry);
        }

        return Task.CompletedTask;
    }

    public Task CommitAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_pending)
        {
            // Cleared only after a successful write, so a failed commit can be retried.
            Write(_pending);
            _pending.Clear();
        }

        return Task.CompletedTask;
    }

    protected abstract void Write(IReadOnlyList<OutboxEntry> entries);
}
