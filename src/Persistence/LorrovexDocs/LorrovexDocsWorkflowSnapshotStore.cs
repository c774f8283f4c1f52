/*
 * Snapshot store kept in the LorrovexDocs database's mwf_snapshots collection.
 */
using LorrovexDocs;

namespace BriveRel.Persistence.LorrovexDocs;

public sealed class LorrovexDocsWorkflowSnapshotStore(ILorrovexDatabase database) : DocumentSnapshotStore(new LiteDocumentCollection<WorkflowInstance>(database, "mwf_snapshots"));
