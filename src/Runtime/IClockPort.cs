/*
 * Source of the current UTC time, injected where code needs the present moment.
 */
namespace BriveRel.Runtime;

public interface IClockPort
{
    DateTimeOffset UtcNow { get; }
}
