/*
 * Admin audit store held in process memory and lost when the process ends.
 */
namespace BriveRel.Persistence;

public sealed class InMemoryAdminAuditStore() : DocumentAdminAuditStore(new InMemoryDocumentCollection<AdminAuditEvent>());
