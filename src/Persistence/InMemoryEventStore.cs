/*
 * Event store held in process memory and lost when the process ends.
 */
namespace BriveRel.Persistence;

public sealed class InMemoryEventStore() : DocumentEventStore(new InMemoryDocumentCollection<WorkflowEvent>());
