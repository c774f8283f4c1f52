/*
 * Wraps a tenant's string key; Default is the tenant named "default".
 */
namespace BriveRel;

public readonly record struct TenantId(string Value)
{
    public static TenantId Default { get; } = new("default");
}
