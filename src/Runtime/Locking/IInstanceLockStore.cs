/*
 * Lease storage behind DistributedInstanceExecutionLock; TryAcquire answers whether the key was
 * granted to the owner until expiresAt.
 */
using Velreza.Result;

namespace BriveRel.Runtime.Locking;

public interface IInstanceLockStore
{
    Task<Result<bool>> TryAcquireAsync(string key, string owner, DateTimeOffset expiresAt, CancellationToken cancellationToken);

    Task<Result> ReleaseAsync(string key, string owner, CancellationToken cancellationToken);
}
