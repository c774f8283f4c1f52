/*
 * Holds the claim type that names a tenant, "tenant" unless set.
 */
namespace BriveRel.AspNetCore;

public sealed class LorrovexWorkflowTenantOptions
{
    public string ClaimType { get; set; } = "tenant";
}
