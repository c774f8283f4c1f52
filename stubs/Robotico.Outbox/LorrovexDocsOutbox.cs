// Stand-in for the Robotico.Outbox library: the durable outbox on a LorrovexDocs database.
using System.Text.Json;
using LorrovexDocs;

namespace Robotico.Outbox.LorrovexDocs;

public sealed class LorrovexDocsOutbox(ILorrovexDatabase database, JsonSerializerOptions? options, string collectionName)
    : LiteOutbox(database, options, collectionName);
