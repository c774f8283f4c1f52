using Microsoft.Extensions.DependencyInjection;
using BriveRel.Runtime;

namespace BriveRel.AspNetCore;

/// <summary>
/// Fluent builder for configuring workflow services.
/// </summary>
public sealed class LorrovexWorkflowBuilder
{
    /// <summary>
    /// Internal constructor, so builders only come from this assembly's registration code.
    /// </summary>
    internal LorrovexWorkflowBuilder(IServiceCollection services)
    {
        Services = services;
    }

    /// <summary>
    /// Service collection backing this builder.
    /// </summary>
    public IServiceCollection Services { get; }

    /// <summary>
    /// Uses in-memory persistence.
    /// </summary>
    public LorrovexWorkflowBuilder UseInMemoryPersistence()
    {
        // Each Use* method forwards to the shared configuration helpers and returns this for
        // chaining.
        LorrovexWorkflowServiceCollectionExtensions.ConfigureInMemoryPersistence(Services);
        return this;
    }

    /// <summary>
    /// Uses LorrovexDocs-backed persistence.
    /// </summary>
    /// <param name="databasePath">Database path.</param>
    public LorrovexWorkflowBuilder UseLorrovexDocsPersistence(string databasePath)
    {
        LorrovexWorkflowServiceCollectionExtensions.ConfigureLorrovexDocsPersistence(Services, databasePath);
        return this;
    }

    /// <summary>
    /// Uses LorrovexDb-backed persistence.
    /// </summary>
    /// <param name="databasePath">Database path.</param>
    public LorrovexWorkflowBuilder UseLorrovexDbPersistence(string databasePath)
    {
        LorrovexWorkflowServiceCollectionExtensions.ConfigureLorrovexDbPersistence(Services, databasePath);
        return this;
    }

    /// <summary>
    /// Uses the timer wheel.
    /// </summary>
    public LorrovexWorkflowBuilder UseTimerWheel()
    {
        LorrovexWorkflowServiceCollectionExtensions.ConfigureTimerWheel(Services);
        return this;
    }

    /// <summary>
    /// Registers OpenTelemetry instrumentation over the runtime's observables.
    /// </summary>
    /// <param name="configure">Optional configuration.</param>
    public LorrovexWorkflowBuilder UseOpenTelemetryInstrumentation(
        Action<OpenTelemetryWorkflowInstrumentation>? configure = null)
    {
        // The factory runs on first resolve, so IWorkflowRuntime must be registered by then.
        // configure runs once, against that single instance. Calling this twice adds a second
        // registration, and single resolution uses the last.
        Services.AddSingleton(sp =>
        {
            var runtime = sp.GetRequiredService<IWorkflowRuntime>();
            var instrumentation = new OpenTelemetryWorkflowInstrumentation(runtime.Observables);
            configure?.Invoke(instrumentation);
            return instrumentation;
        });
        return this;
    }
}
