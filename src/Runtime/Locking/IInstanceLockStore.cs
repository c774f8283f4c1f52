using Velreza.Result;

namespace BriveRel.Runtime.Locking;

public interface IInstanceLockStore
{
    /// <summary>True when owner now holds key until expiresAt; false while another owner holds it.</summary>
    Task<Result<bool>> TryAcquireAsync(string key, string owner, DateTimeOffset expiresAt, CancellationToken cancellationToken);

    Task<Result> ReleaseAsync(string key, string owner, CancellationToken cancellationToken);
}
