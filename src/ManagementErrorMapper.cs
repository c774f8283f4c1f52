/*
 * Translates domain error codes into HTTP and gRPC failures using the same mapping. Not-found
 * codes become 404 or NotFound, MWF_FORBIDDEN becomes 403 or PermissionDenied, and any other code
 * becomes 400 or InvalidArgument.
 */
using Grpc.Core;

using Microsoft.AspNetCore.Http;

using Velreza.Result.Errors;

namespace BriveRel.AspNetCore;

internal static class ManagementErrorMapper
{
    internal static IResult ToHttp(IError err)
    {
        ArgumentNullException.ThrowIfNull(err);

        var status = err.Code switch
        {
            "MWF_INSTANCE_NOT_FOUND" or "MWF_DEFINITION_NOT_FOUND" => StatusCodes.Status404NotFound,
            "MWF_FORBIDDEN" => StatusCodes.Status403Forbidden,
            _ => StatusCodes.Status400BadRequest,
        };

        // The HTTP body carries the message and the code as {error, code}.
        return Results.Json(new { error = err.Message, code = err.Code }, statusCode: status);
    }

    internal static RpcException ToRpc(IError err)
    {
        ArgumentNullException.ThrowIfNull(err);

        var code = err.Code switch
        {
            "MWF_INSTANCE_NOT_FOUND" or "MWF_DEFINITION_NOT_FOUND" => StatusCode.NotFound,
            "MWF_FORBIDDEN" => StatusCode.PermissionDenied,
            _ => StatusCode.InvalidArgument,
        };

        // There is no separate body here, so the code is put in front of the message, as in
        // "MWF_FORBIDDEN: ...".
        return new RpcException(new Status(code, $"{err.Code}: {err.Message}"));
    }
}
