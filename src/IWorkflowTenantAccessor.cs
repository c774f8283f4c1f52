/*
 * Turns a caller's principal and optional requested tenant into a tenant id or an error.
 */
using System.Security.Claims;

using Velreza.Result;

namespace BriveRel.AspNetCore;

public interface IWorkflowTenantAccessor
{
    Result<TenantId> Resolve(ClaimsPrincipal? principal, string? requestedTenant);
}
