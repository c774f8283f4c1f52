using System.Text.Json.Serialization;

namespace BriveRel.Persistence;

[JsonConverter(typeof(JsonStringEnumConverter<HumanTaskStatus>))]
public enum HumanTaskStatus
{
    Open,
    Claimed,
    Completed,
}
