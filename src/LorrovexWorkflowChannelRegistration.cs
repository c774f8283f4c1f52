/*
 * Registers one shared bounded channel per element type, with its writer and reader resolved from
 * that same channel instance, so producers and consumers share a single queue. Because TryAdd is
 * used, repeat calls for the same type change nothing.
 */
using System.Threading.Channels;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

using BriveRel.Runtime;

namespace BriveRel.AspNetCore;

internal static class LorrovexWorkflowChannelRegistration
{
    internal static void AddBoundedChannel<T>(IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.TryAddSingleton<Channel<T>>(_ => WorkflowChannelFactory.CreateBounded<T>());
        services.TryAddSingleton(sp => sp.GetRequiredService<Channel<T>>().Writer);
        services.TryAddSingleton(sp => sp.GetRequiredService<Channel<T>>().Reader);
    }
}
