/*
 * Per-instance event log: events are appended, then read back when their sequence is above a given
 * value.
 */
using Velreza.Result;

namespace BriveRel.Persistence;

public interface IEventStore
{
    Task<Result> AppendAsync(WorkflowEvent workflowEvent, CancellationToken cancellationToken);

    Task<Result<IReadOnlyList<WorkflowEvent>>> ReadAsync(TenantId tenantId, WorkflowInstanceId instanceId, long afterSequence, CancellationToken cancellationToken);
}
