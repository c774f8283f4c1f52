// Stand-in for the Robotico.Outbox library: the durable outbox on a LorrovexDb database.
using System.Text.Json;
using LorrovexDb;

namespace Robotico.Outbox.LorrovexDb;

public sealed class LorrovexDbOutbox(LorrovexLiveDatabase database, JsonSerializerOptions? options, string tableName)
    : LiteOutbox(database, options, tableName);
