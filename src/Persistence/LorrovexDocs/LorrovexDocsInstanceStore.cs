/*
 * Instance store kept in the LorrovexDocs database's mwf_instances collection.
 */
using LorrovexDocs;

namespace BriveRel.Persistence.LorrovexDocs;

public sealed class LorrovexDocsInstanceStore(ILorrovexDatabase database) : DocumentInstanceStore(new LiteDocumentCollection<WorkflowInstance>(database, "mwf_instances"));
