/*
 * Instance lifecycle states, written to JSON as their names, not as numbers.
 */
using System.Text.Json.Serialization;

namespace BriveRel;

[JsonConverter(typeof(JsonStringEnumConverter<WorkflowInstanceStatus>))]
public enum WorkflowInstanceStatus
{
    Running,
    Completed,
    Canceled,
    Failed,
}
