/*
 * Snapshot store kept in the LorrovexDb database's WorkflowSnapshot collection.
 */
using LorrovexDb;

namespace BriveRel.Persistence.LorrovexDb;

public sealed class LorrovexDbWorkflowSnapshotStore(LorrovexLiveDatabase database) : DocumentSnapshotStore(new LiteDocumentCollection<WorkflowInstance>(database, "WorkflowSnapshot"));
