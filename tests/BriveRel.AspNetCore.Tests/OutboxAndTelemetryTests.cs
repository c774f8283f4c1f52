using System.Diagnostics.Metrics;
using System.Threading.Channels;
using BriveRel.Runtime;
using LiteDB;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Robotico.Outbox;
using Robotico.Outbox.InMemory;
using static BriveRel.AspNetCore.Tests.TestHosts;

namespace BriveRel.AspNetCore.Tests;

public class OutboxAndTelemetryTests
{
    [Fact]
    public async Task The_lifecycle_outbox_carries_created_tasks_and_completed_instances_and_ends_on_stop()
    {
        await using var app = await StartAsync(services => services.AddLorrovexWorkflow().AddLorrovexWorkflowLifecycleOutbox());
        var reader = app.Get<ChannelReader<LorrovexWorkflowOutboxMessage>>();

        var task = await app.RunTaskWorkflowAsync();

        var (created, completed) = (await reader.ReadAsync(), await reader.ReadAsync());
        Assert.Equal(("HumanTaskCreated", task.InstanceId.Value, task.TaskId), (created.EventType, created.InstanceId, created.Payload));
        Assert.Equal(("WorkflowCompleted", task.InstanceId.Value, "{}"), (completed.EventType, completed.InstanceId, completed.Payload));
        Assert.False(reader.TryRead(out _));
        // A stop token that is already canceled still unsubscribes and ends the stream.
        await app.Get<IEnumerable<IHostedService>>().OfType<LorrovexWorkflowLifecycleOutboxService>().Single().StopAsync(new CancellationToken(true));
        await reader.Completion.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Theory]
    [InlineData(null, null, true)]
    [InlineData("LorrovexDb", "OutboxMessage", true)]
    [InlineData("LorrovexDb", "OutboxMessage", false)]
    [InlineData("LorrovexDocs", "mwf_outbox", true)]
    public async Task The_robotico_outbox_commits_each_event_to_memory_or_the_persistence_file(string? backend, string? collection, bool outboxFirst)
    {
        var path = Path.Combine(Path.GetTempPath(), $"mwf-{Guid.NewGuid():N}.db");
        await using (var app = await StartAsync(services =>
        {
            _ = outboxFirst ? services.AddLorrovexWorkflowRoboticoOutbox() : services;
            services.AddLorrovexWorkflow(workflow => _ = backend switch
            {
                "LorrovexDb" => workflow.UseLorrovexDbPersistence(path),
                "LorrovexDocs" => workflow.UseLorrovexDocsPersistence(path),
                _ => workflow,
            });
            _ = outboxFirst ? services : services.AddLorrovexWorkflowRoboticoOutbox();
        }))
        {
            await app.RunTaskWorkflowAsync();
            if (backend is null)
            {
                var outbox = Assert.IsType<InMemoryOutbox>(app.Get<IOutbox>());
                await EventuallyAsync(() => Task.FromResult(outbox.Messages.Count == 2 ? outbox : null));
                return;
            }
        }

        using var database = new LiteDatabase(path);
        Assert.Equal(2, database.GetCollection(collection).Count());
    }

    [Fact]
    public async Task Instrumentation_counts_state_changes_by_status_and_task_events_by_phase()
    {
        var seen = new List<(string Instrument, object? Tag)>();
        using var listener = new MeterListener();
        listener.InstrumentPublished = (instrument, l) =>
        {
            if (instrument.Meter.Name == OpenTelemetryWorkflowInstrumentation.MeterName)
            {
                l.EnableMeasurementEvents(instrument);
            }
        };
        listener.SetMeasurementEventCallback<long>((instrument, _, tags, _) =>
        {
            lock (seen)
            {
                seen.Add((instrument.Name, tags[0].Value));
            }
        });
        listener.Start();
        await using var app = await StartAsync(services => services.AddLorrovexWorkflow(workflow => workflow.UseOpenTelemetryInstrumentation()));
        app.Get<OpenTelemetryWorkflowInstrumentation>();

        await app.RunTaskWorkflowAsync();

        lock (seen)
        {
            Assert.Contains(("mwf.instance.state_changes", (object?)"Completed"), seen);
            Assert.Equal(["Created", "Claimed", "Completed"], seen.Where(entry => entry.Instrument == "mwf.human_task.lifecycle").Select(entry => entry.Tag));
        }
    }
}
