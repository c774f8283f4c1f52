namespace BriveRel.Persistence;

/// <summary>List gives the documents whose key starts with keyPrefix, in ordinal key order.</summary>
public interface IDocumentCollection<T>
{
    T? Find(string key);

    IReadOnlyList<T> List(string keyPrefix);

    void Upsert(string key, T document);
}
