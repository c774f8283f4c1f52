/*
 * Identifies a definition by its workflow id, its version and its owning tenant.
 */
namespace BriveRel;

public sealed record WorkflowMetadata(WorkflowId WorkflowId, int Version, TenantId TenantId);
