namespace BriveRel.Runtime.Locking;

/// <summary>Runs its release once, on the first dispose.</summary>
internal sealed class LockRelease(Func<ValueTask> release) : IAsyncDisposable
{
    private int _released;

    public ValueTask DisposeAsync() =>
        Interlocked.Exchange(ref _released, 1) == 0 ? release() : ValueTask.CompletedTask;
}
