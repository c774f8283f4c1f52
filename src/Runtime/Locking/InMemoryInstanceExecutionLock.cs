/*
 * In-process instance lock that uses one SemaphoreSlim of count 1 per tenant and instance, created
 * on first request.
 */
using System.Collections.Concurrent;

namespace BriveRel.Runtime.Locking;

public sealed class InMemoryInstanceExecutionLock : IInstanceExecutionLock
{
    private readonly ConcurrentDictionary<(TenantId, WorkflowInstanceId), SemaphoreSlim> _semaphores = new();

    public async Task<IAsyncDisposable> AcquireAsync(TenantId tenantId, WorkflowInstanceId instanceId, CancellationToken cancellationToken)
    {
        var semaphore = _semaphores.GetOrAdd((tenantId, instanceId), _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The lock is not reentrant: acquiring it again from the same flow waits forever. Release
        // goes through LockRelease, so disposing twice releases only once, because a second
        // Release on a full SemaphoreSlim(1,1) would throw.
        return new LockRelease(() =>
        {
            semaphore.Release();
            return ValueTask.CompletedTask;
        });
    }
}
