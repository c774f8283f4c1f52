// Stand-in for the Velreza.Result library: a success or an error, without exceptions.
using System.Diagnostics.CodeAnalysis;
using Velreza.Result.Errors;

namespace Velreza.Result;

public class Result
{
    private readonly IError? _error;

    protected Result(IError? error)
    {
        _error = error;
    }

    public static Result Success() => new(null);

    public static Result<T> Success<T>(T value) => new(value, null);

    public static Result Error(IError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        return new Result(error);
    }

    public static Result<T> Error<T>(IError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        return new Result<T>(default, error);
    }

    public bool IsError([MaybeNullWhen(false)] out IError error)
    {
        error = _error;
        return error is not null;
    }
}
