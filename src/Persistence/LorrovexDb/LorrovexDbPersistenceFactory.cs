using LiteDB;
using LorrovexDb;
using Velreza.Result;
using Velreza.Result.Errors;

namespace BriveRel.Persistence.LorrovexDb;

public static class LorrovexDbPersistenceFactory
{
    public static Result<(LorrovexLiveDatabase, LorrovexDbEventStore, LorrovexDbDefinitionStore, LorrovexDbInstanceStore, LorrovexDbTaskStore, LorrovexDbWorkflowSnapshotStore)> TryOpenOrCreate(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        try
        {
            var database = new LorrovexLiveDatabase(path);
            return Result.Success((database, new LorrovexDbEventStore(database), new LorrovexDbDefinitionStore(database),
                new LorrovexDbInstanceStore(database), new LorrovexDbTaskStore(database), new LorrovexDbWorkflowSnapshotStore(database)));
        }
        catch (Exception ex) when (ex is IOException or LiteException or UnauthorizedAccessException)
        {
            return Result.Error<(LorrovexLiveDatabase, LorrovexDbEventStore, LorrovexDbDefinitionStore, LorrovexDbInstanceStore, LorrovexDbTaskStore, LorrovexDbWorkflowSnapshotStore)>(
                new SimpleError($"Could not open the LorrovexDb database at '{path}': {ex.Message}", "MWF_STORE_OPEN_FAILED"));
        }
    }
}
