/*
 * Append-only log of admin actions per tenant, read back up to a limit.
 */
using Velreza.Result;

namespace BriveRel.Persistence;

public interface IAdminAuditStore
{
    Task<Result> AppendAsync(AdminAuditEvent auditEvent, CancellationToken cancellationToken);

    // Newest first.
    Task<Result<IReadOnlyList<AdminAuditEvent>>> ListAsync(TenantId tenantId, int limit, CancellationToken cancellationToken);
}
