using BriveRel.Runtime;

namespace BriveRel.AspNetCore.Tests;

internal sealed class ManualClock : IClockPort
{
    public DateTimeOffset UtcNow { get; set; } = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
}
