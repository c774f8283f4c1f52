// Stand-in for the Robotico.Outbox library: an outbox that inserts committed messages into a LiteDB collection.
using System.Text.Json;
using LiteDB;

namespace Robotico.Outbox;

public abstract class LiteOutbox : OutboxBase
{
    private readonly ILiteCollection<BsonDocument> _collection;

    protected LiteOutbox(ILiteDatabase database, JsonSerializerOptions? options, string collectionName)
        : base(options)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentException.ThrowIfNullOrWhiteSpace(collectionName);
        _collection = database.GetCollection(collectionName);
    }

    protected override void Write(IReadOnlyList<OutboxEntry> entries)
    {
        if (entries.Count == 0)
        {
            return;
        }

        var committedAt = DateTime.UtcNow;
        _collection.InsertBulk(entries.Select(e => new BsonDocument { ["type"] = e.Type, ["json"] = e.Json, ["committedAt"] = committedAt }));
    }
}
