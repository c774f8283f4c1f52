/*
 * gRPC ActivityWorker endpoint that hands each call to GrpcActivityWorkerService and passes the
 * call's cancellation token, so a client cancel reaches the running activity.
 */
using Grpc.Core;

namespace BriveRel.Activities.Grpc;

public sealed class ActivityWorkerGrpcService(GrpcActivityWorkerService worker) : ActivityWorker.ActivityWorkerBase
{
    public override Task<GrpcActivityExecuteResponse> ExecuteActivity(GrpcActivityExecuteRequest request, ServerCallContext context) =>
        worker.ExecuteActivityAsync(request, context.CancellationToken);

    public override Task<GrpcHealthCheckResponse> HealthCheck(GrpcHealthCheckRequest request, ServerCallContext context) =>
        worker.HealthCheckAsync(context.CancellationToken);
}
