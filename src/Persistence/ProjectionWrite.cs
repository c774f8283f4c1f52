/*
 * A record that holds a single WorkflowInstance and is compared by value.
 */
namespace BriveRel.Persistence;

public sealed record ProjectionWrite(WorkflowInstance Instance);
