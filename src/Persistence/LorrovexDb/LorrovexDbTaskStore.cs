/*
 * Human task store kept in the LorrovexDb database's HumanTask collection.
 */
using LorrovexDb;

namespace BriveRel.Persistence.LorrovexDb;

public sealed class LorrovexDbTaskStore(LorrovexLiveDatabase database) : DocumentTaskStore(new LiteDocumentCollection<HumanTask>(database, "HumanTask"));
