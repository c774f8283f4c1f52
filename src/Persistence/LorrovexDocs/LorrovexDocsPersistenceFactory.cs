/*
 * Opens or creates the LorrovexDocs database at a path and returns it with five stores built over
 * it; unlike the LorrovexDb factory, open failures propagate as exceptions.
 */
using LorrovexDocs;

namespace BriveRel.Persistence.LorrovexDocs;

public static class LorrovexDocsPersistenceFactory
{
    public static (ILorrovexDatabase, LorrovexDocsEventStore, LorrovexDocsDefinitionStore, LorrovexDocsInstanceStore, LorrovexDocsTaskStore, LorrovexDocsWorkflowSnapshotStore) OpenOrCreate(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var database = new LorrovexDatabase(path);
        return (database, new(database), new(database), new(database), new(database), new(database));
    }
}
