/*
 * Admin audit store kept in the LorrovexDocs database's mwf_audit collection.
 */
using LorrovexDocs;

namespace BriveRel.Persistence.LorrovexDocs;

public sealed class LorrovexDocsAdminAuditStore(ILorrovexDatabase database) : DocumentAdminAuditStore(new LiteDocumentCollection<AdminAuditEvent>(database, "mwf_audit"));
