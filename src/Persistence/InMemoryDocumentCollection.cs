/*
 * Thread-safe in-memory document collection with ordinal string keys; Find returns default for a
 * missing key.
 */
using System.Collections.Concurrent;

namespace BriveRel.Persistence;

public sealed class InMemoryDocumentCollection<T> : IDocumentCollection<T>
{
    private readonly ConcurrentDictionary<string, T> _documents = new(StringComparer.Ordinal);

    public T? Find(string key) => _documents.TryGetValue(key, out var document) ? document : default;

    public IReadOnlyList<T> List(string keyPrefix) =>
        [.. _documents.Where(p => p.Key.StartsWith(keyPrefix, StringComparison.Ordinal)).OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value)];

    public void Upsert(string key, T document) => _documents[key] = document;
}
