/*
 * IClockPort backed by the system wall clock, in UTC.
 */
namespace BriveRel.Runtime;

public sealed class SystemClockPort : IClockPort
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
