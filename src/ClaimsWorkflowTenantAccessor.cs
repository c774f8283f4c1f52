/*
 * Works out which tenant a request acts for from the caller's principal and an optional requested
 * tenant. Anonymous callers get the requested tenant or the default one. Authenticated callers
 * must carry the configured tenant claim, and any requested tenant must match that claim exactly;
 * otherwise an MWF_FORBIDDEN error is returned.
 */
using System.Security.Claims;

using Microsoft.Extensions.Options;

using Velreza.Result;
using Velreza.Result.Errors;

namespace BriveRel.AspNetCore;

public sealed class ClaimsWorkflowTenantAccessor : IWorkflowTenantAccessor
{
    private readonly LorrovexWorkflowTenantOptions _options;

    public ClaimsWorkflowTenantAccessor(IOptions<LorrovexWorkflowTenantOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);

        _options = options.Value;
    }

    public Result<TenantId> Resolve(ClaimsPrincipal? principal, string? requestedTenant)
    {
        // A null or unauthenticated principal is not checked at all: a blank requested tenant
        // falls back to TenantId.Default, and "acme" yields TenantId("acme").
        if (principal?.Identity?.IsAuthenticated != true)
        {
            return Result.Success(string.IsNullOrWhiteSpace(requestedTenant) ? TenantId.Default : new TenantId(requestedTenant));
        }

        var claimValue = principal.FindFirst(_options.ClaimType)?.Value;
        if (string.IsNullOrWhiteSpace(claimValue))
        {
            return Result.Error<TenantId>(new SimpleError(
                $"Authenticated principal is missing claim '{_options.ClaimType}'.",
                "MWF_FORBIDDEN"));
        }

        var tenantId = new TenantId(claimValue);
        // The comparison is ordinal, so a request for "Acme" against a claim of "acme" is
        // rejected; a blank requested tenant is ignored and the claim wins.
        if (!string.IsNullOrWhiteSpace(requestedTenant)
            && !string.Equals(requestedTenant, tenantId.Value, StringComparison.Ordinal))
        {
            return Result.Error<TenantId>(new SimpleError(
                "Requested tenant does not match the authenticated tenant claim.",
                "MWF_FORBIDDEN"));
        }

        return Result.Success(tenantId);
    }
}
