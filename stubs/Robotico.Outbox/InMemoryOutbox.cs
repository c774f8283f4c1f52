// Stand-in for the Robotico.Outbox library: keeps committed messages in memory.
namespace Robotico.Outbox.InMemory;

public sealed class InMemoryOutbox() : OutboxBase(null)
{
    private readonly List<OutboxEntry> _messages = [];

    public IReadOnlyList<OutboxEntry> Messages
    {
        get
        {
            lock (_messages)
            {
                return [.. _messages];
            }
        }
    }

    protected override void Write(IReadOnlyList<OutboxEntry> entries)
    {
        lock (_messages)
        {
            _messages.AddRange(entries);
        }
    }
}
