// Stand-in for the Velreza.Result library: a plain error with a message and a code.
namespace Velreza.Result.Errors;

public sealed record SimpleError(string Message, string Code) : IError;
