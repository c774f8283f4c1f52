/*
 * Instance lock store using the LorrovexDb database's InstanceLock collection.
 */
using LorrovexDb;

namespace BriveRel.Persistence.LorrovexDb;

public sealed class LorrovexDbInstanceLockStore(LorrovexLiveDatabase database) : LiteInstanceLockStore(database, "InstanceLock");
