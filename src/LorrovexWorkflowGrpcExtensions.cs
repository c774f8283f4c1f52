/*
 * Registers gRPC server support, the activity worker services and the management gRPC service,
 * then maps both gRPC services onto the endpoint routes. AddLorrovexWorkflowGrpc has to run during
 * service registration so that MapLorrovexWorkflowGrpc can resolve the services it maps.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

using BriveRel.Activities.Grpc;

namespace BriveRel.AspNetCore;

public static class LorrovexWorkflowGrpcExtensions
{
    public static IServiceCollection AddLorrovexWorkflowGrpc(
        this IServiceCollection services,
        Action<Grpc.AspNetCore.Server.GrpcServiceOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The optional callback adjusts the gRPC server options; passing null leaves the defaults.
        services.AddGrpc(options =>
        {
            configure?.Invoke(options);
        });

        services.AddLorrovexGrpcActivityWorker();
        services.TryAddSingleton<WorkflowManagementGrpcService>();

        return services;
    }

    public static IEndpointRouteBuilder MapLorrovexWorkflowGrpc(this IEndpointRouteBuilder endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);

        endpoints.MapGrpcService<ActivityWorkerGrpcService>();
        endpoints.MapGrpcService<WorkflowManagementGrpcService>();
        return endpoints;
    }
}
