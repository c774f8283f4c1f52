/*
 * Definition store kept in the LorrovexDocs database's mwf_definitions collection.
 */
using LorrovexDocs;

namespace BriveRel.Persistence.LorrovexDocs;

public sealed class LorrovexDocsDefinitionStore(ILorrovexDatabase database) : DocumentDefinitionStore(new LiteDocumentCollection<WorkflowDefinition>(database, "mwf_definitions"));
