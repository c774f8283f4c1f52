using Velreza.Result;

namespace BriveRel.Persistence;

public interface IEventStore
{
    Task<Result> AppendAsync(WorkflowEvent workflowEvent, CancellationToken cancellationToken);

    /// <summary>The instance's events with a sequence above afterSequence, in order.</summary>
    Task<Result<IReadOnlyList<WorkflowEvent>>> ReadAsync(TenantId tenantId, WorkflowInstanceId instanceId, long afterSequence, CancellationToken cancellationToken);
}
