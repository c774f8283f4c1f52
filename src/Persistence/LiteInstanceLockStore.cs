/*
 * Expiring locks in a LiteDB collection: acquiring inserts a row keyed by the lock key with its
 * owner and expiry ticks, and releasing deletes the row only for the same owner.
 */
using BriveRel.Runtime.Locking;
using LiteDB;
using Velreza.Result;

namespace BriveRel.Persistence;

// One document per held key; the unique key settles a race.
public class LiteInstanceLockStore(ILiteDatabase database, string collectionName) : IInstanceLockStore
{
    private readonly ILiteCollection<BsonDocument> _locks = database.GetCollection(collectionName);

    public Task<Result<bool>> TryAcquireAsync(string key, string owner, DateTimeOffset expiresAt, CancellationToken cancellationToken)
    {
        // An expired row for this key is removed first, so a lapsed holder no longer blocks the
        // insert.
        _locks.DeleteMany(Query.And(Query.EQ("_id", key), Query.LT("expires", DateTimeOffset.UtcNow.UtcTicks)));
        try
        {
            _locks.Insert(new BsonDocument { ["_id"] = key, ["owner"] = owner, ["expires"] = expiresAt.UtcTicks });
            return Task.FromResult(Result.Success(true));
        }
        catch (LiteException ex) when (ex.ErrorCode == LiteException.INDEX_DUPLICATE_KEY)
        {
            return Task.FromResult(Result.Success(false));
        }
    }

    public Task<Result> ReleaseAsync(string key, string owner, CancellationToken cancellationToken)
    {
        _locks.DeleteMany(Query.And(Query.EQ("_id", key), Query.EQ("owner", owner)));
        return Task.FromResult(Result.Success());
    }
}
