/*
 * Builds an admin audit event stamped with the current UTC time and the caller's identity name,
 * then hands it to the audit store and returns the store's result.
 */
using System.Security.Claims;

using BriveRel.Persistence;

using Velreza.Result;

namespace BriveRel.AspNetCore;

internal static class ManagementAuditAppender
{
    internal static async Task<Result> AppendAsync(
        IAdminAuditStore auditStore,
        TenantId tenantId,
        string action,
        ClaimsPrincipal user,
        string targetId,
        string? payloadJson,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(auditStore);
        ArgumentNullException.ThrowIfNull(user);
        ArgumentException.ThrowIfNullOrWhiteSpace(action);

        // A principal with no identity, or with an identity that has no name, is recorded as
        // "anonymous".
        var actor = user.Identity?.Name ?? "anonymous";
        var evt = new AdminAuditEvent(tenantId, action, actor, targetId, payloadJson, DateTimeOffset.UtcNow);
        return await auditStore.AppendAsync(evt, cancellationToken).ConfigureAwait(false);
    }
}
