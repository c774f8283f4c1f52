/*
 * Definition store held in process memory and lost when the process ends.
 */
namespace BriveRel.Persistence;

public sealed class InMemoryDefinitionStore() : DocumentDefinitionStore(new InMemoryDocumentCollection<WorkflowDefinition>());
