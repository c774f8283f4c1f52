/*
 * Request body carrying the JSON result used to complete a human task.
 */
namespace BriveRel.AspNetCore;

public sealed record CompleteHumanTaskRequest(string ResultJson);
