/*
 * Instance lock store using the LorrovexDocs database's mwf_locks collection.
 */
using LorrovexDocs;

namespace BriveRel.Persistence.LorrovexDocs;

public sealed class LorrovexDocsInstanceLockStore(ILorrovexDatabase database) : LiteInstanceLockStore(database, "mwf_locks");
