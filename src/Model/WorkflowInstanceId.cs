/*
 * Typed wrapper around an instance's string identifier, compared by value.
 */
namespace BriveRel;

public readonly record struct WorkflowInstanceId(string Value);
