// Stand-in for the Robotico.Outbox library: messages enqueued in a unit of work and written on commit.
namespace Robotico.Outbox;

public interface IOutbox
{
    Task EnqueueAsync<TMessage>(TMessage message, CancellationToken cancellationToken);

    Task CommitAsync(CancellationToken cancellationToken);
}
