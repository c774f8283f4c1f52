/*
 * Per-instance mutual exclusion; the lock is held until the returned handle is disposed.
 */
namespace BriveRel.Runtime.Locking;

public interface IInstanceExecutionLock
{
    Task<IAsyncDisposable> AcquireAsync(TenantId tenantId, WorkflowInstanceId instanceId, CancellationToken cancellationToken);
}
