using Grpc.Core;

namespace BriveRel.Activities.Grpc;

public sealed class ActivityWorkerGrpcService : ActivityWorker.ActivityWorkerBase
{
    private readonly GrpcActivityWorkerService _worker;

    public ActivityWorkerGrpcService(GrpcActivityWorkerService worker)
    {
        ArgumentNullException.ThrowIfNull(worker);
        _worker = worker;
    }

    public override Task<GrpcActivityExecuteResponse> ExecuteActivity(GrpcActivityExecuteRequest request, ServerCallContext context) =>
        _worker.ExecuteActivityAsync(request, context.CancellationToken);

    public override Task<GrpcHealthCheckResponse> HealthCheck(GrpcHealthCheckRequest request, ServerCallContext context) =>
        _worker.HealthCheckAsync(context.CancellationToken);
}
