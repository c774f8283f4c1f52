// Stand-in for the LorrovexDb library: an embedded database file, on LiteDB with ordinal (case-sensitive) string keys.
using System.Globalization;
using LiteDB;

namespace LorrovexDb;

public sealed class LorrovexLiveDatabase(string path)
    : LiteDatabase(new ConnectionString { Filename = path, Collation = new Collation(CultureInfo.InvariantCulture.LCID, CompareOptions.Ordinal) });
