/*
 * Appends workflow events to a document collection keyed by tenant, instance and padded sequence,
 * and reads back an instance's events in sequence order after a given point.
 */
using Velreza.Result;

namespace BriveRel.Persistence;

// The sequence is zero-padded so that keys sort in order.
public abstract class DocumentEventStore(IDocumentCollection<WorkflowEvent> events) : IEventStore
{
    public Task<Result> AppendAsync(WorkflowEvent workflowEvent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(workflowEvent);
        var instance = workflowEvent.Instance;
        // Sequence 42 becomes 0000000000000000042; an event whose sequence is already stored
        // replaces the earlier one.
        events.Upsert($"{instance.TenantId.Value}/{instance.InstanceId.Value}/{instance.Sequence:D19}", workflowEvent);
        return Task.FromResult(Result.Success());
    }

    public Task<Result<IReadOnlyList<WorkflowEvent>>> ReadAsync(TenantId tenantId, WorkflowInstanceId instanceId, long afterSequence, CancellationToken cancellationToken) =>
        Task.FromResult(Result.Success<IReadOnlyList<WorkflowEvent>>(
            [.. events.List($"{tenantId.Value}/{instanceId.Value}/").Where(e => e.Instance.Sequence > afterSequence)]));
}
