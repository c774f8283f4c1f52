/*
 * Runs its release delegate on the first DisposeAsync only; Interlocked.Exchange turns later or
 * concurrent disposes into no-ops.
 */
namespace BriveRel.Runtime.Locking;

internal sealed class LockRelease(Func<ValueTask> release) : IAsyncDisposable
{
    private int _released;

    public ValueTask DisposeAsync() =>
        Interlocked.Exchange(ref _released, 1) == 0 ? release() : ValueTask.CompletedTask;
}
