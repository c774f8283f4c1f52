/*
 * Snapshot store held in process memory and lost when the process ends.
 */
namespace BriveRel.Persistence;

public sealed class InMemoryWorkflowSnapshotStore() : DocumentSnapshotStore(new InMemoryDocumentCollection<WorkflowInstance>());
