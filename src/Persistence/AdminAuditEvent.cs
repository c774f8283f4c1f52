/*
 * One administrative action on a tenant: the actor, the action, its target, an optional payload
 * and the time.
 */
namespace BriveRel.Persistence;

public sealed record AdminAuditEvent(TenantId TenantId, string Action, string Actor, string TargetId, string? PayloadJson, DateTimeOffset RecordedAt);
