// Stand-in for the LorrovexDocs library: an embedded document database file, on LiteDB with ordinal (case-sensitive) string keys.
using System.Globalization;
using LiteDB;

namespace LorrovexDocs;

public sealed class LorrovexDatabase(string path)
    : LiteDatabase(new ConnectionString { Filename = path, Collation = new Collation(CultureInfo.InvariantCulture.LCID, CompareOptions.Ordinal) }), ILorrovexDatabase;
