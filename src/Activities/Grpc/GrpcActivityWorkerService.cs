namespace BriveRel.Activities.Grpc;

/// <summary>The activity worker transport's logic, shared by the gRPC service and the JSON endpoints.</summary>
public sealed class GrpcActivityWorkerService
{
    private readonly LocalActivityHost _host;

    public GrpcActivityWorkerService(LocalActivityHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
    }

    public async Task<GrpcActivityExecuteResponse> ExecuteActivityAsync(GrpcActivityExecuteRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var executed = await _host.ExecuteActivityAsync(request.ActivityName, request.InputJson, cancellationToken).ConfigureAwait(false);
        return executed.IsError(out var error)
            ? new GrpcActivityExecuteResponse { Succeeded = false, Error = $"{error.Code}: {error.Message}" }
            : new GrpcActivityExecuteResponse { Succeeded = true, OutputJson = executed.GetValue() };
    }

    public Task<GrpcHealthCheckResponse> HealthCheckAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new GrpcHealthCheckResponse { Status = "SERVING", Activities = { _host.ActivityNames } });
    }
}
