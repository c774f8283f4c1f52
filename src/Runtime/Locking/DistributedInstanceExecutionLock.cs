/*
 * Instance lock kept in an IInstanceLockStore: acquiring polls the store until it grants a lease,
 * and disposing the returned handle releases that lease.
 */
namespace BriveRel.Runtime.Locking;

public sealed class DistributedInstanceExecutionLock(IInstanceLockStore store) : IInstanceExecutionLock
{
    public async Task<IAsyncDisposable> AcquireAsync(TenantId tenantId, WorkflowInstanceId instanceId, CancellationToken cancellationToken)
    {
        // The key joins the tenant and instance ids, for example "t1/abc". The owner is a fresh
        // 32-hex-digit id for each acquisition and is passed again on release.
        var (key, owner) = ($"{tenantId.Value}/{instanceId.Value}", Guid.NewGuid().ToString("N"));
        while (true)
        {
            // Each attempt asks for a lease ending 30 seconds after that attempt. A store error
            // ends the wait with an InvalidOperationException.
            var taken = await store.TryAcquireAsync(key, owner, DateTimeOffset.UtcNow.AddSeconds(30), cancellationToken).ConfigureAwait(false);
            if (taken.IsError(out var error))
            {
                throw new InvalidOperationException($"{error.Code}: {error.Message}");
            }

            if (taken.GetValue())
            {
                // Release uses CancellationToken.None, so the caller's cancellation cannot stop
                // it.
                return new LockRelease(async () => await store.ReleaseAsync(key, owner, CancellationToken.None).ConfigureAwait(false));
            }

            // Retries every 20 ms; cancellation ends the wait by throwing.
            await Task.Delay(20, cancellationToken).ConfigureAwait(false);
        }
    }
}
