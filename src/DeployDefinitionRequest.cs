/*
 * Request body wrapping a workflow definition to deploy.
 */
namespace BriveRel.AspNetCore;

public sealed record DeployDefinitionRequest(WorkflowDefinition Definition);
