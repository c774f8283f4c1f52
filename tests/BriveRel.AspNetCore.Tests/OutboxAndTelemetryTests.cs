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
        listener.InstrumentPublished = (instrument, l) =>
        {
            if (instrument.Meter.Name == OpenTelemetryWorkflowInstrumentation.MeterName)
            {
                l.EnableMeasurementEvents(instrument);
            }
        };
        listener.SetMeasurementEventCallback<long>((instrument, _, tags, _) => seen.Add((instrument.Name, tags[0].Value)));
        listener.Start();
        await using var app = await StartAsync(services => services
            .AddLorrovexWorkflow(workflow => workflow.UseOpenTelemetryInstrumentation()).AddLorrovexWorkflowLifecycleOutbox());
        app.Get<OpenTelemetryWorkflowInstrumentation>();
        var reader = app.Get<ChannelReader<LorrovexWorkflowOutboxMessage>>();

        var task = await app.RunTaskWorkflowAsync();

        var (created, completed) = (await reader.ReadAsync(), await reader.ReadAsync());
        Assert.Equal(("HumanTaskCreated", task.InstanceId.Value, task.TaskId), (created.EventType, created.InstanceId, created.Payload));
        Assert.Equal(("WorkflowCompleted", task.InstanceId.Value, "{}"), (completed.EventType, completed.InstanceId, completed.Payload));
        Assert.Contains(("mwf.instance.state_changes", "Completed"), seen);
        Assert.Equal(["Created", "Claimed", "Completed"], seen.Where(entry => entry.Item1 == "mwf.human_task.lifecycle").Select(entry => entry.Item2));

        // A stop token that is already canceled still ends the stream.
        await app.Get<IEnumerable<IHostedService>>().OfType<LorrovexWorkflowLifecycleOutboxService>().Single().StopAsync(new(true));
        await reader.Completion.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData("OutboxMessage", true)]
    [InlineData("OutboxMessage", false)]
    [InlineData("mwf_outbox", true)]
    public async Task The_robotico_outbox_commits_each_event_to_memory_or_the_persistence_file(string? collection, bool outboxFirst)
    {
        var path = Path.GetTempFileName();
        await using (var app = await StartAsync(services =>
        {
            _ = outboxFirst ? services.AddLorrovexWorkflowRoboticoOutbox() : services;
            services.AddLorrovexWorkflow(workflow => _ = collection switch
            {
                "OutboxMessage" => workflow.UseLorrovexDbPersistence(path),
                "mwf_outbox" => workflow.UseLorrovexDocsPersistence(path),
                _ => workflow,
            });
            _ = outboxFirst ? services : services.AddLorrovexWorkflowRoboticoOutbox();
        }))
        {
            await app.RunTaskWorkflowAsync();
            if (collection is null)
            {
                var outbox = Assert.IsType<InMemoryOutbox>(app.Get<IOutbox>());
                await EventuallyAsync(() => Task.FromResult(outbox.Messages.Count == 2 ? outbox : null));
                return;
            }
        }

        using var database = new LiteDatabase(path);
        Assert.Equal(2, database.GetCollection(collection).Count());
    }
}
