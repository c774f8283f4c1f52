/*
 * Instance store kept in the LorrovexDb database's WorkflowInstance collection.
 */
using LorrovexDb;

namespace BriveRel.Persistence.LorrovexDb;

public sealed class LorrovexDbInstanceStore(LorrovexLiveDatabase database) : DocumentInstanceStore(new LiteDocumentCollection<WorkflowInstance>(database, "WorkflowInstance"));
