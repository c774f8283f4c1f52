using Velreza.Result;

namespace BriveRel.Persistence;

public interface IAdminAuditStore
{
    Task<Result> AppendAsync(AdminAuditEvent auditEvent, CancellationToken cancellationToken);

    /// <summary>The tenant's entries, newest first, at most limit of them.</summary>
    Task<Result<IReadOnlyList<AdminAuditEvent>>> ListAsync(TenantId tenantId, int limit, CancellationToken cancellationToken);
}
