/*
 * Human task store held in process memory and lost when the process ends.
 */
namespace BriveRel.Persistence;

public sealed class InMemoryTaskStore() : DocumentTaskStore(new InMemoryDocumentCollection<HumanTask>());
