/*
 * Registers the tenant options, the claims-based tenant accessor, the JSON forbidden-result
 * handler and four role-based policies. The policies nest so that higher roles are accepted by
 * lower policies: WorkflowAdmin passes all four, and WorkflowOperator passes every policy except
 * WorkflowAdmin.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BriveRel.AspNetCore;

public static class LorrovexWorkflowAuthorizationExtensions
{
    public static IServiceCollection AddLorrovexWorkflowAuthorization(
        this IServiceCollection services,
        Action<LorrovexWorkflowTenantOptions>? configureTenant = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddOptions<LorrovexWorkflowTenantOptions>();
        if (configureTenant is not null)
        {
            services.Configure(configureTenant);
        }

        // TryAdd keeps a tenant accessor registered earlier, while the result handler below is
        // added unconditionally.
        services.TryAddSingleton<IWorkflowTenantAccessor, ClaimsWorkflowTenantAccessor>();
        services.AddSingleton<IAuthorizationMiddlewareResultHandler, LorrovexWorkflowForbiddenAuthorizationHandler>();

        // TaskAssignee also admits operators and admins, but a caller with only the WorkflowReader
        // role does not satisfy it.
        services.AddAuthorizationBuilder()
            .AddPolicy("WorkflowReader", policy => policy.RequireRole(
                "WorkflowReader",
                "WorkflowOperator",
                "WorkflowAdmin"))
            .AddPolicy("WorkflowOperator", policy => policy.RequireRole(
                "WorkflowOperator",
                "WorkflowAdmin"))
            .AddPolicy("WorkflowAdmin", policy => policy.RequireRole("WorkflowAdmin"))
            .AddPolicy("TaskAssignee", policy => policy.RequireRole(
                "TaskAssignee",
                "WorkflowOperator",
                "WorkflowAdmin"));

        return services;
    }
}
