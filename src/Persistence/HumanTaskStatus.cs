/*
 * The three states a stored human task can be in.
 */
namespace BriveRel.Persistence;

public enum HumanTaskStatus
{
    Open,
    Claimed,
    Completed,
}
