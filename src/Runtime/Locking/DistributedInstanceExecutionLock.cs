namespace BriveRel.Runtime.Locking;

/// <summary>Holds an instance through a lease in a shared lock store, retrying until it is free.</summary>
public sealed class DistributedInstanceExecutionLock : IInstanceExecutionLock
{
    private static readonly TimeSpan Lease = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(20);
    private readonly IInstanceLockStore _store;

    public DistributedInstanceExecutionLock(IInstanceLockStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    public async Task<IAsyncDisposable> AcquireAsync(TenantId tenantId, WorkflowInstanceId instanceId, CancellationToken cancellationToken)
    {
        var key = $"{tenantId.Value}/{instanceId.Value}";
        var owner = Guid.NewGuid().ToString("N");
        while (true)
        {
            var taken = await _store.TryAcquireAsync(key, owner, DateTimeOffset.UtcNow + Lease, cancellationToken).ConfigureAwait(false);
            if (taken.IsError(out var error))
            {
                throw new InvalidOperationException($"{error.Code}: {error.Message}");
            }

            if (taken.GetValue())
            {
                return new LockRelease(async () =>
                    await _store.ReleaseAsync(key, owner, CancellationToken.None).ConfigureAwait(false));
            }

            await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(false);
        }
    }
}
