/*
 * Adapts LocalActivityHost to gRPC messages: a success carries the output JSON, and a failure
 * flattens the error to "code: message", e.g. "MWF_ACTIVITY_NOT_FOUND: Activity 'x' is not
 * registered.". A health check always answers SERVING with the sorted names of the registered
 * activities.
 */
namespace BriveRel.Activities.Grpc;

public sealed class GrpcActivityWorkerService(LocalActivityHost host)
{
    public async Task<GrpcActivityExecuteResponse> ExecuteActivityAsync(GrpcActivityExecuteRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var executed = await host.ExecuteActivityAsync(request.ActivityName, request.InputJson, cancellationToken).ConfigureAwait(false);
        return executed.IsError(out var error)
            ? new GrpcActivityExecuteResponse { Succeeded = false, Error = $"{error.Code}: {error.Message}" }
            : new GrpcActivityExecuteResponse { Succeeded = true, OutputJson = executed.GetValue() };
    }

    public Task<GrpcHealthCheckResponse> HealthCheckAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new GrpcHealthCheckResponse { Status = "SERVING", Activities = { host.ActivityNames } });
}
