/*
 * A signal name plus an optional JSON payload; null means no payload was sent.
 */
namespace BriveRel.AspNetCore;

public sealed record SignalRequest(string SignalName, string? PayloadJson);
