// Stand-in for the Velreza.Result library: the error contract.
namespace Velreza.Result.Errors;

public interface IError
{
    string Message { get; }

    string Code { get; }
}
