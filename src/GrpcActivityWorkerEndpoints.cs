using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using BriveRel.Activities.Grpc;

namespace BriveRel.AspNetCore;

/// <summary>
/// HTTP endpoints for the activity worker transport using JSON payloads.
/// </summary>
public static class GrpcActivityWorkerEndpoints
{
    /// <summary>
    /// Maps versioned and legacy JSON activity worker endpoints.
    /// </summary>
    /// <param name="endpoints">Endpoint route builder.</param>
    /// <returns>Endpoints for chaining.</returns>
    public static IEndpointRouteBuilder MapGrpcActivityWorkerEndpoints(this IEndpointRouteBuilder endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);

        // The versioned and unversioned routes share one handler, so they always behave alike.
        // Only the versioned path has a health check.
        endpoints.MapPost("/mwf/v1/activities/execute", ExecuteActivityAsync);
        endpoints.MapPost("/mwf/activities/execute", ExecuteActivityAsync);
        endpoints.MapGet("/mwf/v1/health", HealthCheckAsync);

        return endpoints;
    }

    private static async Task<IResult> ExecuteActivityAsync(
        GrpcActivityExecuteRequest request,
        GrpcActivityWorkerService worker,
        CancellationToken cancellationToken)
    {
        var response = await worker.ExecuteActivityAsync(request, cancellationToken).ConfigureAwait(false);
        // Results.Json answers 200 here whatever the worker's response holds, so callers must read
        // the outcome from the body.
        return Results.Json(response);
    }

    private static async Task<IResult> HealthCheckAsync(
        GrpcActivityWorkerService worker,
        CancellationToken cancellationToken)
    {
        var response = await worker.HealthCheckAsync(cancellationToken).ConfigureAwait(false);
        // Health is also answered with 200 and the worker's response serialized as-is.
        return Results.Json(response);
    }
}
