/*
 * Tests how workflow events leave the runtime. These paths are the lifecycle outbox feeding a
 * channel, the OpenTelemetry meters, and the Robotico outbox that enqueues each event and commits
 * it to memory or to a LiteDB file. Each test adds these services around AddLorrovexWorkflow
 * through the configure callback of TestHosts.StartAsync. It then drives one human-task workflow
 * with RunTaskWorkflowAsync, which yields two events: task created and workflow completed. The
 * last test uses FlakyOutbox to fail a commit and hold a publish while the host stops.
 */
using System.Diagnostics.Metrics;
using System.Threading.Channels;
using LiteDB;
using Microsoft.Extensions.Hosting;
using Robotico.Outbox;
using Robotico.Outbox.InMemory;

namespace BriveRel.AspNetCore.Tests;

public class OutboxAndTelemetryTests
{
    [Fact]
    public async Task The_lifecycle_outbox_and_the_instrumentation_see_created_tasks_and_completed_instances()
    {
        var seen = new List<(string, object?)>();
        using var listener = new MeterListener();
        // Only instruments of the workflow meter are enabled, so measurements from other meters in
        // the process never reach seen.
        listener.InstrumentPublished = (instrument, l) =>
        {
            if (instrument.Meter.Name == OpenTelemetryWorkflowInstrumentation.MeterName)
            {
                l.EnableMeasurementEvents(instrument);
            }
        };
        // Each long measurement is recorded by instrument name with its first tag's value, which
        // the test expects to be the state or phase, such as Completed.
        listener.SetMeasurementEventCallback<long>((instrument, _, tags, _) => seen.Add((instrument.Name, tags[0].Value)));
        listener.Start();
        await using var app = await StartAsync(services => services
            .AddLorrovexWorkflow(workflow => workflow.UseOpenTelemetryInstrumentation()).AddLorrovexWorkflowLifecycleOutbox());
        // Resolving it makes the instrumentation exist before the workflow runs.
        app.Get<OpenTelemetryWorkflowInstrumentation>();
        var reader = app.Get<ChannelReader<LorrovexWorkflowOutboxMessage>>();

        var task = await app.RunTaskWorkflowAsync();

        // The reads come in order: first the created-task event with the task id as payload, then
        // the completion with the instance data '{}'.
        var (created, completed) = (await reader.ReadAsync(), await reader.ReadAsync());
        Assert.Equal(("HumanTaskCreated", task.InstanceId.Value, task.TaskId), (created.EventType, created.InstanceId, created.Payload));
        Assert.Equal(("WorkflowCompleted", task.InstanceId.Value, "{}"), (completed.EventType, completed.InstanceId, completed.Payload));
        Assert.Contains(("mwf.instance.state_changes", "Completed"), seen);
        // The human task goes through Created, Claimed and Completed in that order, matching the
        // claim and complete calls in RunTaskWorkflowAsync.
        Assert.Equal(["Created", "Claimed", "Completed"], seen.Where(entry => entry.Item1 == "mwf.human_task.lifecycle").Select(entry => entry.Item2));

        // A stop token that is already canceled still ends the stream.
        await app.Get<IEnumerable<IHostedService>>().OfType<LorrovexWorkflowLifecycleOutboxService>().Single().StopAsync(new(true));
        // Completion must finish within five seconds, or WaitAsync throws a TimeoutException and
        // the test fails.
        await reader.Completion.WaitAsync(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// null keeps the default setup, OutboxMessage picks LorrovexDb, mwf_outbox picks LorrovexDocs,
    /// and an empty string picks LorrovexDb then in-memory. outboxFirst sets whether the outbox is
    /// registered before or after AddLorrovexWorkflow.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData("OutboxMessage", true)]
    [InlineData("OutboxMessage", false)]
    [InlineData("mwf_outbox", true)]
    [InlineData("", true)]
    public async Task The_robotico_outbox_commits_each_event_to_memory_or_the_persistence_file(string? collection, bool outboxFirst)
    {
        // GetTempFileName creates an empty file. The host's database uses it, and the test opens
        // it again after the host is disposed.
        var path = Path.GetTempFileName();
        await using (var app = await StartAsync(services =>
        {
            _ = outboxFirst ? services.AddLorrovexWorkflowRoboticoOutbox() : services;
            // For the empty string the test expects an InMemoryOutbox, so the later
            // UseInMemoryPersistence call wins over the file.
            services.AddLorrovexWorkflow(workflow => _ = collection switch
            {
                "OutboxMessage" => workflow.UseLorrovexDbPersistence(path),
                "mwf_outbox" => workflow.UseLorrovexDocsPersistence(path),
                "" => workflow.UseLorrovexDbPersistence(path).UseInMemoryPersistence(),
                _ => workflow,
            });
            _ = outboxFirst ? services : services.AddLorrovexWorkflowRoboticoOutbox();
        }))
        {
            await app.RunTaskWorkflowAsync();
            // Only the in-memory cases check the outbox inside the host. EventuallyAsync polls
            // because the commits may land after the workflow has completed.
            if (collection is null or "")
            {
                var outbox = Assert.IsType<InMemoryOutbox>(app.Get<IOutbox>());
                await EventuallyAsync(() => Task.FromResult(outbox.Messages.Count == 2 ? outbox : null));
                return;
            }
        }

        // The host is disposed by now, so the file can be opened again, and both events must be
        // rows in the collection named by the case.
        using var database = new LiteDatabase(path);
        Assert.Equal(2, database.GetCollection(collection).Count());
    }

    [Fact]
    public async Task The_robotico_outbox_outlives_a_failed_commit_and_a_stop_mid_publish()
    {
        var outbox = new FlakyOutbox();
        // FlakyOutbox is registered before AddLorrovexWorkflowRoboticoOutbox, and the test expects
        // the runtime to publish to it.
        await using var app = await StartAsync(services => services.AddSingleton<IOutbox>(outbox).AddLorrovexWorkflow().AddLorrovexWorkflowRoboticoOutbox());
        await app.RunTaskWorkflowAsync();
        // Both events are enqueued by now, and the second enqueue is blocked on Gate.
        await EventuallyAsync(() => Task.FromResult(outbox.Messages.Count == 2 ? outbox : null));

        // The stop begins while the publish is held. Opening Gate lets the enqueue return, and the
        // test expects a commit with both messages before the stop ends.
        var stopping = app.StopAsync();
        outbox.Gate.SetResult();
        await stopping;
        Assert.Equal(2, outbox.Committed);
    }

    // Fails the first commit; holds the second message until Gate opens or the token is canceled.
    private sealed class FlakyOutbox : IOutbox
    {
        /// <summary>
        /// Holds every enqueued message in order; its count decides both the hold and whether a
        /// commit throws.
        /// </summary>
        internal List<object> Messages { get; } = [];

        internal TaskCompletionSource Gate { get; } = new();

        internal int Committed { get; private set; }

        public async Task EnqueueAsync<TMessage>(TMessage message, CancellationToken cancellationToken)
        {
            Messages.Add(message!);
            if (Messages.Count == 2)
            {
                // WaitAsync throws OperationCanceledException if the token is canceled first; the
                // message stays in Messages either way.
                await Gate.Task.WaitAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Throws while only one message is in, so a commit right after the first enqueue fails;
        /// otherwise it records the count, which is 2 at the end.
        /// </summary>
        public Task CommitAsync(CancellationToken cancellationToken) =>
            Messages.Count == 1 ? throw new IOException() : Task.FromResult(Committed = Messages.Count);
    }
}
