/*
 * Typed wrapper around a workflow's string identifier, compared by value.
 */
namespace BriveRel;

public readonly record struct WorkflowId(string Value);
