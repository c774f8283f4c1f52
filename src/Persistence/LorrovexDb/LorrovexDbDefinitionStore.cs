/*
 * Definition store kept in the LorrovexDb database's WorkflowDefinition collection.
 */
using LorrovexDb;

namespace BriveRel.Persistence.LorrovexDb;

public sealed class LorrovexDbDefinitionStore(LorrovexLiveDatabase database) : DocumentDefinitionStore(new LiteDocumentCollection<WorkflowDefinition>(database, "WorkflowDefinition"));
