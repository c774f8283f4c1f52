/*
 * Adapts a delegate to IObserver, so a subscriber only passes a callback; each value goes to that
 * callback, and errors and completion are ignored.
 */
namespace BriveRel.Runtime.Internal;

public sealed class ActionObserver<T> : IObserver<T>
{
    private readonly Action<T> _onNext;

    public ActionObserver(Action<T> onNext)
    {
        ArgumentNullException.ThrowIfNull(onNext);
        _onNext = onNext;
    }

    public void OnNext(T value) => _onNext(value);

    public void OnError(Exception error)
    {
    }

    public void OnCompleted()
    {
    }
}
