/*
 * A versioned workflow, made of its identifying metadata and its list of steps.
 */
namespace BriveRel;

public sealed record WorkflowDefinition(WorkflowMetadata Metadata, IReadOnlyList<WorkflowStep> Steps);
