/*
 * Event store kept in the LorrovexDocs database's mwf_events collection.
 */
using LorrovexDocs;

namespace BriveRel.Persistence.LorrovexDocs;

public sealed class LorrovexDocsEventStore(ILorrovexDatabase database) : DocumentEventStore(new LiteDocumentCollection<WorkflowEvent>(database, "mwf_events"));
