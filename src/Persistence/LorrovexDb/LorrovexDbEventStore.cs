/*
 * Event store kept in the LorrovexDb database's WorkflowEvent collection.
 */
using LorrovexDb;

namespace BriveRel.Persistence.LorrovexDb;

public sealed class LorrovexDbEventStore(LorrovexLiveDatabase database) : DocumentEventStore(new LiteDocumentCollection<WorkflowEvent>(database, "WorkflowEvent"));
