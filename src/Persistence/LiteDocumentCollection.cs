/*
 * Stores each document in a LiteDB collection as a BSON row that holds the key as _id and the
 * document's System.Text.Json text; reads deserialize that text back.
 */
using LiteDB;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace BriveRel.Persistence;

public sealed class LiteDocumentCollection<T>(ILiteDatabase database, string name) : IDocumentCollection<T>
{
    private readonly ILiteCollection<BsonDocument> _collection = database.GetCollection(name);

    public T? Find(string key) => _collection.FindById(key) is { } document ? Read(document) : default;

    // StartsWith is a LIKE, where '_' and '%' are wildcards.
    public IReadOnlyList<T> List(string keyPrefix) =>
        [.. _collection.Find(Query.StartsWith("_id", keyPrefix))
            .Where(document => document["_id"].AsString.StartsWith(keyPrefix, StringComparison.Ordinal))
            .OrderBy(document => document["_id"].AsString, StringComparer.Ordinal)
            .Select(Read)];

    public void Upsert(string key, T document) =>
        _collection.Upsert(new BsonDocument { ["_id"] = key, ["json"] = JsonSerializer.Serialize(document) });

    private static T Read(BsonDocument document) => JsonSerializer.Deserialize<T>(document["json"].AsString)!;
}
