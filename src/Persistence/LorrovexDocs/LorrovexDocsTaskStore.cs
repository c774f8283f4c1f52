/*
 * Human task store kept in the LorrovexDocs database's mwf_tasks collection.
 */
using LorrovexDocs;

namespace BriveRel.Persistence.LorrovexDocs;

public sealed class LorrovexDocsTaskStore(ILorrovexDatabase database) : DocumentTaskStore(new LiteDocumentCollection<HumanTask>(database, "mwf_tasks"));
