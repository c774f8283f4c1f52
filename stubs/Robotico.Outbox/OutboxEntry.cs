// Stand-in for the Robotico.Outbox library: one message, its type name and its JSON.
namespace Robotico.Outbox;

public sealed record OutboxEntry(string Type, string Json);
