/*
 * Opens or creates the LorrovexDb database at a path and builds the event, definition, instance,
 * task and snapshot stores over it, returning all six as one tuple.
 */
using LiteDB;
using LorrovexDb;
using Velreza.Result;
using Velreza.Result.Errors;
using Opened = (LorrovexDb.LorrovexLiveDatabase, BriveRel.Persistence.LorrovexDb.LorrovexDbEventStore, BriveRel.Persistence.LorrovexDb.LorrovexDbDefinitionStore,
    BriveRel.Persistence.LorrovexDb.LorrovexDbInstanceStore, BriveRel.Persistence.LorrovexDb.LorrovexDbTaskStore, BriveRel.Persistence.LorrovexDb.LorrovexDbWorkflowSnapshotStore);

namespace BriveRel.Persistence.LorrovexDb;

public static class LorrovexDbPersistenceFactory
{
    public static Result<Opened> TryOpenOrCreate(string path)
    {
        // A null or blank path throws instead of giving an error result.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        try
        {
            var database = new LorrovexLiveDatabase(path);
            return Result.Success<Opened>((database, new(database), new(database), new(database), new(database), new(database)));
        }
        catch (Exception ex) when (ex is IOException or LiteException or UnauthorizedAccessException)
        {
            return Result.Error<Opened>(new SimpleError($"Could not open the LorrovexDb database at '{path}': {ex.Message}", "MWF_STORE_OPEN_FAILED"));
        }
    }
}
