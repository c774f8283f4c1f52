/*
 * A clock port whose time changes only when a test sets it.
 */
namespace BriveRel.AspNetCore.Tests;

internal sealed class ManualClock : IClockPort
{
    public DateTimeOffset UtcNow { get; set; }
}
