/*
 * Admin audit store kept in the LorrovexDb database's AdminAudit collection.
 */
using LorrovexDb;

namespace BriveRel.Persistence.LorrovexDb;

public sealed class LorrovexDbAdminAuditStore(LorrovexLiveDatabase database) : DocumentAdminAuditStore(new LiteDocumentCollection<AdminAuditEvent>(database, "AdminAudit"));
