// Stand-in for the Velreza.Result library: a value or an error.
using Velreza.Result.Errors;

namespace Velreza.Result;

public sealed class Result<T> : Result
{
    private readonly T? _value;

    internal Result(T? value, IError? error)
        : base(error)
    {
        _value = value;
    }

    public T GetValue() => IsError(out var error)
        ? throw new InvalidOperationException($"{error.Code}: {error.Message}")
        : _value!;
}
