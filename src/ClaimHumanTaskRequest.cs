/*
 * Request body naming the assignee and the version expected when claiming a human task.
 */
namespace BriveRel.AspNetCore;

public sealed record ClaimHumanTaskRequest(string Assignee, long ExpectedVersion);
