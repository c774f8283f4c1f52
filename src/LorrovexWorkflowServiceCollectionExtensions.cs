/*
 * Registers the workflow engine, its stores, bounded channels, execution lock and background
 * hosted services in a dependency-injection container. It can also register optional outbox and
 * gRPC activity-worker pieces. Persistence starts in memory, and the builder can then switch it to
 * a LorrovexDb or LorrovexDocs file. Each persistence method first removes the stores, bundles and
 * locks set up before it, so the last one called wins. A durable backend registers a bundle
 * singleton that opens one database lazily and hands out all of its stores. The durable outbox and
 * the instance lock store reuse that same database, and the container closes it when it disposes
 * the bundle.
 */
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using LorrovexDb;
using BriveRel.Activities;
using BriveRel.Persistence;
using BriveRel.Persistence.LorrovexDb;
using BriveRel.Persistence.LorrovexDocs;
using BriveRel.Runtime;
using BriveRel.Runtime.Locking;
using BriveRel.Activities.Grpc;
using Robotico.Outbox;
using Robotico.Outbox.InMemory;

namespace BriveRel.AspNetCore;

/// <summary>
/// Extension entry points plus internal helpers that the workflow builder is expected to call when
/// a persistence or timer option is chosen.
/// </summary>
public static class LorrovexWorkflowServiceCollectionExtensions
{
    /// <summary>
    /// The order inside matters: channels and in-memory defaults are registered first, then the
    /// caller's configure runs and may replace persistence, and only then are the engine and
    /// services added, so they resolve whichever stores were registered last.
    /// </summary>
    public static IServiceCollection AddLorrovexWorkflow(
        this IServiceCollection services,
        Action<LorrovexWorkflowBuilder>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // TryAdd keeps any clock or activity host the caller registered before this call.
        services.TryAddSingleton<IClockPort, SystemClockPort>();
        services.TryAddSingleton<LocalActivityHost>();

        // The engine factory below resolves ChannelWriter<ActivityDispatchRequest> and
        // ChannelWriter<ProjectionWrite>, so both channels must be registered here or engine
        // resolution fails.
        LorrovexWorkflowChannelRegistration.AddBoundedChannel<ActivityDispatchRequest>(services);
        LorrovexWorkflowChannelRegistration.AddBoundedChannel<ProjectionWrite>(services);

        var builder = new LorrovexWorkflowBuilder(services);
        // In-memory persistence is the baseline, so an empty or null configure still yields a
        // complete set of stores and an execution lock.
        builder.UseInMemoryPersistence();
        configure?.Invoke(builder);

        // The task store and snapshot store are fetched with GetService and may be null. The other
        // stores, the clock, the lock and both channel writers are required and throw if absent.
        services.TryAddSingleton(sp => new WorkflowEngine(
            sp.GetRequiredService<IEventStore>(),
            sp.GetRequiredService<IWorkflowDefinitionStore>(),
            sp.GetRequiredService<IInstanceStore>(),
            sp.GetRequiredService<IClockPort>(),
            sp.GetRequiredService<ChannelWriter<ActivityDispatchRequest>>(),
            sp.GetService<ITaskStore>(),
            sp.GetService<IWorkflowSnapshotStore>(),
            256,
            sp.GetRequiredService<IInstanceExecutionLock>(),
            sp.GetRequiredService<ChannelWriter<ProjectionWrite>>()));
        // Forwarding to the WorkflowEngine registration means both service types resolve to one
        // engine instance rather than two.
        services.TryAddSingleton<IWorkflowRuntime>(sp => sp.GetRequiredService<WorkflowEngine>());
        services.AddOptions<LorrovexWorkflowTenantOptions>();
        services.TryAddSingleton<IWorkflowTenantAccessor, ClaimsWorkflowTenantAccessor>();
        services.TryAddSingleton<IAdminAuditStore, InMemoryAdminAuditStore>();
        // Registered as a singleton and then exposed as a hosted service through a factory, so the
        // instance the host runs is the same one injected elsewhere.
        services.TryAddSingleton<HumanTaskSlaEscalationService>();

        services.AddHostedService<ProjectionWriterService>();
        services.AddHostedService(sp => sp.GetRequiredService<HumanTaskSlaEscalationService>());
        // The same forwarding pattern keeps the hosted LocalActivityHost identical to the
        // singleton registered above.
        services.AddHostedService(sp => sp.GetRequiredService<LocalActivityHost>());

        return services;
    }

    /// <summary>
    /// Adds the lifecycle outbox message channel and its hosted service. It does not register the
    /// engine, so it relies on AddLorrovexWorkflow for everything else.
    /// </summary>
    public static IServiceCollection AddLorrovexWorkflowLifecycleOutbox(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        LorrovexWorkflowChannelRegistration.AddBoundedChannel<LorrovexWorkflowOutboxMessage>(services);
        services.AddHostedService<LorrovexWorkflowLifecycleOutboxService>();
        return services;
    }

    /// <summary>Registers <c>Robotico.Outbox.IOutbox</c> (in-memory bridge) and drains it in the background.</summary>
    public static IServiceCollection AddLorrovexWorkflowRoboticoOutbox(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // TryAdd leaves an earlier IOutbox, such as a durable one, untouched. InMemoryOutbox and
        // IOutbox then resolve to one instance only if neither was registered before.
        services.TryAddSingleton<InMemoryOutbox>();
        services.TryAddSingleton<IOutbox>(sp => sp.GetRequiredService<InMemoryOutbox>());
        services.AddHostedService<LorrovexWorkflowRoboticoOutboxService>();
        return services;
    }

    /// <summary>
    /// Registers both gRPC types as singletons only. No hosted service is added here.
    /// </summary>
    public static IServiceCollection AddLorrovexGrpcActivityWorker(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddSingleton<GrpcActivityWorkerService>();
        services.TryAddSingleton<ActivityWorkerGrpcService>();
        return services;
    }

    /// <summary>
    /// The timer service follows the singleton-plus-forwarding pattern, so there is one instance
    /// shared between the host and any consumer.
    /// </summary>
    internal static void ConfigureTimerWheel(IServiceCollection services)
    {
        services.TryAddSingleton<WorkflowTimerService>();
        services.AddHostedService(sp => sp.GetRequiredService<WorkflowTimerService>());
    }

    /// <summary>
    /// Plain AddSingleton is used after RemoveAll because the removals have already cleared every
    /// earlier registration, so no duplicates can build up when persistence is switched back to
    /// memory.
    /// </summary>
    internal static void ConfigureInMemoryPersistence(IServiceCollection services)
    {
        services.RemoveAll<IEventStore>();
        services.RemoveAll<IWorkflowDefinitionStore>();
        services.RemoveAll<IInstanceStore>();
        services.RemoveAll<ITaskStore>();
        services.RemoveAll<IWorkflowSnapshotStore>();
        services.RemoveAll<IAdminAuditStore>();
        // A durable outbox needs the bundle removed below, so the in-memory bridge takes its place.
        if (services.Any(d => d.ServiceType == typeof(LorrovexDbPersistenceBundle) || d.ServiceType == typeof(LorrovexDocsPersistenceBundle)))
        {
            // The check above must run before the bundles are removed at the end of this method;
            // otherwise it would always be false and a durable IOutbox pointing at a removed
            // bundle would remain. Replace swaps out the first IOutbox descriptor.
            services.TryAddSingleton<InMemoryOutbox>();
            services.Replace(ServiceDescriptor.Singleton<IOutbox>(sp => sp.GetRequiredService<InMemoryOutbox>()));
        }

        services.RemoveAll<LorrovexDocsPersistenceBundle>();
        services.RemoveAll<LorrovexDbPersistenceBundle>();
        // Removing the lock store too ensures no IInstanceLockStore bound to a removed database
        // survives alongside the in-memory lock.
        RemoveExecutionLock(services);
        // No other IOutbox is registered here. An outbox, if one is used, comes from
        // AddLorrovexWorkflowRoboticoOutbox.
        services.AddSingleton<IEventStore, InMemoryEventStore>();
        services.AddSingleton<IWorkflowDefinitionStore, InMemoryDefinitionStore>();
        services.AddSingleton<IInstanceStore, InMemoryInstanceStore>();
        services.AddSingleton<ITaskStore, InMemoryTaskStore>();
        services.AddSingleton<IWorkflowSnapshotStore, InMemoryWorkflowSnapshotStore>();
        services.AddSingleton<IAdminAuditStore, InMemoryAdminAuditStore>();
        services.AddSingleton<IInstanceExecutionLock, InMemoryInstanceExecutionLock>();
    }

    /// <summary>
    /// The path is validated before anything is removed, so a null or blank path throws and leaves
    /// the collection as it was.
    /// </summary>
    internal static void ConfigureLorrovexDbPersistence(IServiceCollection services, string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        services.RemoveAll<IEventStore>();
        services.RemoveAll<IWorkflowDefinitionStore>();
        services.RemoveAll<IInstanceStore>();
        services.RemoveAll<ITaskStore>();
        services.RemoveAll<IWorkflowSnapshotStore>();
        services.RemoveAll<IAdminAuditStore>();
        services.RemoveAll<LorrovexDocsPersistenceBundle>();
        services.RemoveAll<LorrovexDbPersistenceBundle>();
        RemoveExecutionLock(services);

        // The factory runs on first resolution, not at registration, so a bad path or open failure
        // surfaces only when a store, lock or outbox is first requested.
        services.AddSingleton(_ => LorrovexDbPersistenceBundle.OpenOrCreate(databasePath));
        // Every store is taken from the one bundle singleton, so all of them share the database it
        // opened.
        services.AddSingleton<IEventStore>(sp => sp.GetRequiredService<LorrovexDbPersistenceBundle>().EventStore);
        services.AddSingleton<IWorkflowDefinitionStore>(sp => sp.GetRequiredService<LorrovexDbPersistenceBundle>().DefinitionStore);
        services.AddSingleton<IInstanceStore>(sp => sp.GetRequiredService<LorrovexDbPersistenceBundle>().InstanceStore);
        services.AddSingleton<ITaskStore>(sp => sp.GetRequiredService<LorrovexDbPersistenceBundle>().TaskStore);
        services.AddSingleton<IWorkflowSnapshotStore>(sp => sp.GetRequiredService<LorrovexDbPersistenceBundle>().SnapshotStore);
        services.AddSingleton<IAdminAuditStore>(sp => new LorrovexDbAdminAuditStore(sp.GetRequiredService<LorrovexDbPersistenceBundle>().Database));
        services.AddSingleton<IInstanceLockStore>(sp => new LorrovexDbInstanceLockStore(sp.GetRequiredService<LorrovexDbPersistenceBundle>().Database));
        // The distributed lock persists its state through the lock store built over the bundle's
        // database.
        services.AddSingleton<IInstanceExecutionLock>(sp => new DistributedInstanceExecutionLock(sp.GetRequiredService<IInstanceLockStore>()));
        // The outbox is configured last so it replaces any IOutbox left from earlier calls.
        ConfigureDurableOutboxForLorrovexDb(services);
    }

    internal static void ConfigureDurableOutboxForLorrovexDb(IServiceCollection services)
    {
        // Any IOutbox is removed, including the in-memory bridge, so the durable outbox is the
        // only one. If AddLorrovexWorkflowRoboticoOutbox is called later, its TryAdd for IOutbox
        // leaves this registration in place.
        services.RemoveAll<IOutbox>();
        // Removing the concrete bridge as well stops a stale InMemoryOutbox from being resolved
        // directly.
        services.RemoveAll<InMemoryOutbox>();
        // The outbox reuses the persistence bundle's database. This registration therefore needs
        // the LorrovexDb bundle, and resolution fails without it.
        services.AddSingleton<IOutbox>(sp => new Robotico.Outbox.LorrovexDb.LorrovexDbOutbox(
            sp.GetRequiredService<LorrovexDbPersistenceBundle>().Database, null, "OutboxMessage"));
    }

    /// <summary>
    /// This mirrors the LorrovexDb variant, binding the outbox to the LorrovexDocs bundle's
    /// database instead.
    /// </summary>
    internal static void ConfigureDurableOutboxForLorrovexDocs(IServiceCollection services)
    {
        services.RemoveAll<IOutbox>();
        services.RemoveAll<InMemoryOutbox>();
        // The outbox reuses the persistence bundle's database. This registration therefore needs
        // the LorrovexDocs bundle, and resolution fails without it.
        services.AddSingleton<IOutbox>(sp => new Robotico.Outbox.LorrovexDocs.LorrovexDocsOutbox(
            sp.GetRequiredService<LorrovexDocsPersistenceBundle>().Database, null, "mwf_outbox"));
    }

    /// <summary>
    /// The steps and their order match ConfigureLorrovexDbPersistence. Only the bundle, the audit
    /// store and the lock store types differ.
    /// </summary>
    internal static void ConfigureLorrovexDocsPersistence(IServiceCollection services, string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        services.RemoveAll<IEventStore>();
        services.RemoveAll<IWorkflowDefinitionStore>();
        services.RemoveAll<IInstanceStore>();
        services.RemoveAll<ITaskStore>();
        services.RemoveAll<IWorkflowSnapshotStore>();
        services.RemoveAll<IAdminAuditStore>();
        services.RemoveAll<LorrovexDocsPersistenceBundle>();
        services.RemoveAll<LorrovexDbPersistenceBundle>();
        RemoveExecutionLock(services);

        // The factory's result tuple is passed straight to the bundle constructor. Unlike the
        // LorrovexDb path, this code has no error-result check.
        services.AddSingleton(_ => new LorrovexDocsPersistenceBundle(LorrovexDocsPersistenceFactory.OpenOrCreate(databasePath)));
        services.AddSingleton<IEventStore>(sp => sp.GetRequiredService<LorrovexDocsPersistenceBundle>().EventStore);
        services.AddSingleton<IWorkflowDefinitionStore>(sp => sp.GetRequiredService<LorrovexDocsPersistenceBundle>().DefinitionStore);
        services.AddSingleton<IInstanceStore>(sp => sp.GetRequiredService<LorrovexDocsPersistenceBundle>().InstanceStore);
        services.AddSingleton<ITaskStore>(sp => sp.GetRequiredService<LorrovexDocsPersistenceBundle>().TaskStore);
        services.AddSingleton<IWorkflowSnapshotStore>(sp => sp.GetRequiredService<LorrovexDocsPersistenceBundle>().SnapshotStore);
        services.AddSingleton<IAdminAuditStore>(sp => new LorrovexDocsAdminAuditStore(sp.GetRequiredService<LorrovexDocsPersistenceBundle>().Database));
        services.AddSingleton<IInstanceLockStore>(sp => new LorrovexDocsInstanceLockStore(sp.GetRequiredService<LorrovexDocsPersistenceBundle>().Database));
        services.AddSingleton<IInstanceExecutionLock>(sp => new DistributedInstanceExecutionLock(sp.GetRequiredService<IInstanceLockStore>()));
        ConfigureDurableOutboxForLorrovexDocs(services);
    }

    /// <summary>
    /// Shared by all three persistence setups so that the execution lock and its backing store are
    /// always swapped together.
    /// </summary>
    private static void RemoveExecutionLock(IServiceCollection services)
    {
        services.RemoveAll<IInstanceExecutionLock>();
        services.RemoveAll<IInstanceLockStore>();
    }

    /// <summary>
    /// Holds one open database together with the stores created over it. The container disposes
    /// this singleton, which closes the database.
    /// </summary>
    internal sealed class LorrovexDbPersistenceBundle : IAsyncDisposable
    {
        internal LorrovexDbPersistenceBundle(
            LorrovexLiveDatabase database,
            LorrovexDbEventStore eventStore,
            LorrovexDbDefinitionStore definitionStore,
            LorrovexDbInstanceStore instanceStore,
            LorrovexDbTaskStore taskStore,
            LorrovexDbWorkflowSnapshotStore snapshotStore)
        {
            Database = database;
            EventStore = eventStore;
            DefinitionStore = definitionStore;
            InstanceStore = instanceStore;
            TaskStore = taskStore;
            SnapshotStore = snapshotStore;
        }

        internal LorrovexLiveDatabase Database { get; }
        internal LorrovexDbEventStore EventStore { get; }
        internal LorrovexDbDefinitionStore DefinitionStore { get; }
        internal LorrovexDbInstanceStore InstanceStore { get; }
        internal LorrovexDbTaskStore TaskStore { get; }
        internal LorrovexDbWorkflowSnapshotStore SnapshotStore { get; }

        /// <summary>
        /// Turns the factory's error result into an InvalidOperationException that carries the
        /// error's message. Because it is called from a singleton factory, the exception reaches
        /// whoever first resolves the bundle.
        /// </summary>
        internal static LorrovexDbPersistenceBundle OpenOrCreate(string path)
        {
            var opened = LorrovexDbPersistenceFactory.TryOpenOrCreate(path);
            if (opened.IsError(out var err))
            {
                throw new InvalidOperationException(err.Message);
            }

            // The tuple is unpacked only after the error branch, so GetValue is reached only on
            // success.
            var (database, eventStore, definitionStore, instanceStore, taskStore, snapshotStore) = opened.GetValue();
            return new LorrovexDbPersistenceBundle(database, eventStore, definitionStore, instanceStore, taskStore, snapshotStore);
        }

        /// <summary>
        /// Closes the database synchronously and reports an already-completed task, because no
        /// asynchronous work is involved.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            Database.Dispose();
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Like the LorrovexDb bundle, the container disposes this singleton on shutdown, which closes
    /// the database so the same path can be opened again.
    /// </summary>
    internal sealed class LorrovexDocsPersistenceBundle : IAsyncDisposable
    {
        /// <summary>
        /// Takes the factory's tuple as a single argument so the registration can pass the opened
        /// result straight through.
        /// </summary>
        internal LorrovexDocsPersistenceBundle((LorrovexDocs.ILorrovexDatabase database, LorrovexDocsEventStore eventStore, LorrovexDocsDefinitionStore definitionStore, LorrovexDocsInstanceStore instanceStore, LorrovexDocsTaskStore taskStore, LorrovexDocsWorkflowSnapshotStore snapshotStore) opened)
        {
            Database = opened.database;
            EventStore = opened.eventStore;
            DefinitionStore = opened.definitionStore;
            InstanceStore = opened.instanceStore;
            TaskStore = opened.taskStore;
            SnapshotStore = opened.snapshotStore;
        }

        internal LorrovexDocs.ILorrovexDatabase Database { get; }
        internal LorrovexDocsEventStore EventStore { get; }
        internal LorrovexDocsDefinitionStore DefinitionStore { get; }
        internal LorrovexDocsInstanceStore InstanceStore { get; }
        internal LorrovexDocsTaskStore TaskStore { get; }
        internal LorrovexDocsWorkflowSnapshotStore SnapshotStore { get; }

        public ValueTask DisposeAsync()
        {
            // Closing the database here happens when the container disposes the bundle on
            // shutdown.
            Database.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
