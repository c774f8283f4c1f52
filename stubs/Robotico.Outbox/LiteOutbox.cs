// Stand-in for the Robotico.Outbox library: inserts committed messages into a LiteDB collection.
using System.Text.Json;
using LiteDB;

namespace Robotico.Outbox;

public abstract class LiteOutbox(ILiteDatabase database, JsonSerializerOptions? options, string collectionName) : OutboxBase(options)
{
    protected override void Write(IReadOnlyList<OutboxEntry> entries)
    {
        foreach (var entry in entries)
        {
            database.GetCollection(collectionName).Insert(new BsonDocument { ["type"] = entry.Type, ["json"] = entry.Json });
        }
    }
}
