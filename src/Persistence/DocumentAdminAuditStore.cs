/*
 * Stores audit events in a document collection under tenant/ticks/guid keys, and lists a tenant's
 * events newest first, up to a limit.
 */
using Velreza.Result;

namespace BriveRel.Persistence;

// The time is zero-padded so that keys sort oldest first.
public abstract class DocumentAdminAuditStore(IDocumentCollection<AdminAuditEvent> audit) : IAdminAuditStore
{
    public Task<Result> AppendAsync(AdminAuditEvent auditEvent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(auditEvent);
        // The random suffix keeps two events recorded in the same tick from overwriting each
        // other.
        audit.Upsert($"{auditEvent.TenantId.Value}/{auditEvent.RecordedAt.UtcTicks:D19}/{Guid.NewGuid():N}", auditEvent);
        return Task.FromResult(Result.Success());
    }

    public Task<Result<IReadOnlyList<AdminAuditEvent>>> ListAsync(TenantId tenantId, int limit, CancellationToken cancellationToken) =>
        Task.FromResult(Result.Success<IReadOnlyList<AdminAuditEvent>>([.. audit.List($"{tenantId.Value}/").Reverse().Take(limit)]));
}
