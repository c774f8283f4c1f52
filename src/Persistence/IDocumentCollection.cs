namespace BriveRel.Persistence;

// List is in ordinal key order.
public interface IDocumentCollection<T>
{
    T? Find(string key);

    IReadOnlyList<T> List(string keyPrefix);

    void Upsert(string key, T document);
}
