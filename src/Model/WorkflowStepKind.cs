/*
 * The four step kinds, written to JSON as names rather than numbers.
 */
using System.Text.Json.Serialization;

namespace BriveRel;

[JsonConverter(typeof(JsonStringEnumConverter<WorkflowStepKind>))]
public enum WorkflowStepKind
{
    Activity,
    HumanTask,
    Signal,
    Timer,
}
