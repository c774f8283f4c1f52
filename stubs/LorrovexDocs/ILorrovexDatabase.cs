// Stand-in for the LorrovexDocs library: its database contract, the LiteDB one.
namespace LorrovexDocs;

public interface ILorrovexDatabase : LiteDB.ILiteDatabase;
