/*
 * Minimal IObservable whose observer list is an immutable list, swapped atomically on each
 * subscribe and unsubscribe.
 */
using System.Collections.Immutable;

namespace BriveRel.Runtime.Internal;

// Observers run on the publisher's thread.
internal sealed class ObservableStream<T> : IObservable<T>
{
    private ImmutableList<IObserver<T>> _observers = ImmutableList<IObserver<T>>.Empty;

    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentNullException.ThrowIfNull(observer);
        ImmutableInterlocked.Update(ref _observers, list => list.Add(observer));
        return new Subscription(() => ImmutableInterlocked.Update(ref _observers, list => list.Remove(observer)));
    }

    internal void Publish(T value)
    {
        // Publish walks the list as it was read at that moment, so an observer added or removed
        // during a publish only affects later values. An exception from one observer skips the
        // remaining observers and reaches the publisher.
        foreach (var observer in _observers)
        {
            observer.OnNext(value);
        }
    }

    private sealed class Subscription(Action unsubscribe) : IDisposable
    {
        public void Dispose() => unsubscribe();
    }
}
