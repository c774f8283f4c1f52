/*
 * Tests the file-backed persistence choices in three ways. First, instances, definitions and the
 * admin audit on a LorrovexDocs or LorrovexDb file must survive one host stopping and a second
 * host starting on the same file. Second, an unopenable LorrovexDb path must fail when the event
 * store is resolved. Third, the LorrovexDocs lock store and the distributed execution lock built
 * on it must let only one owner hold a key at a time.
 */
using BriveRel.Persistence.LorrovexDocs;
using BriveRel.Runtime.Locking;
using LorrovexDocs;

namespace BriveRel.AspNetCore.Tests;

public class PersistenceTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task State_outlives_a_host_restart_on_the_same_file(bool docs)
    {
        var path = Path.GetTempFileName();
        // Both hosts share this callback, so the second host opens the same file with the same
        // backend.
        Action<IServiceCollection> configure = services => services.AddLorrovexWorkflow(
            workflow => _ = docs ? workflow.UseLorrovexDocsPersistence(path) : workflow.UseLorrovexDbPersistence(path));
        WorkflowInstanceId id;
        await using (var first = await StartAsync(configure))
        {
            // With file persistence the host is expected to resolve the distributed execution
            // lock.
            Assert.IsType<DistributedInstanceExecutionLock>(first.Get<IInstanceExecutionLock>());
            (await first.Client("WorkflowAdmin").PostAsJsonAsync("/mwf/definitions/deploy", new DeployDefinitionRequest(Definition()))).EnsureSuccessStatusCode();
            id = await first.StartAsync(Step(WorkflowStepKind.Signal, "go"));
            // Waits only until the instance is listed, whatever its status.
            await first.WaitForAsync(id, _ => true);
        }

        // Opening with FileShare.None throws if any handle on the file is still open, so this
        // checks that the first host released it.
        File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        await using var second = await StartAsync(configure);
        // The deploy done through the first host is the single audit entry the second host reads
        // back.
        Assert.Equal("DeployDefinition", Assert.Single((await second.Get<IAdminAuditStore>().ListAsync(Acme, 10, default)).GetValue()).Action);
        // The instance reloads as Running and waiting on 'go'; signalling it then completes it, so
        // the runtime resumes from the stored state.
        await second.WaitForAsync(id, instance => instance.Status == WorkflowInstanceStatus.Running);
        Assert.Null(Code(await second.Get<IWorkflowRuntime>().SignalAsync(Acme, id, "go", "{}", default)));
        await second.WaitForAsync(id, instance => instance.Status == WorkflowInstanceStatus.Completed);
    }

    [Fact]
    public void A_lorrovex_db_that_cannot_open_surfaces_as_invalid_operation()
    {
        // The folder does not exist, so opening the database fails. Building the provider still
        // succeeds, and the failure shows only when IEventStore is resolved.
        using var provider = new ServiceCollection().AddLorrovexWorkflow(workflow => workflow.UseLorrovexDbPersistence("/no-such-folder/x.db")).BuildServiceProvider();

        Assert.Throws<InvalidOperationException>(() => provider.GetRequiredService<IEventStore>());
    }

    [Fact]
    public async Task A_held_lock_is_refused_to_another_owner_until_released_or_expired()
    {
        using var database = new LorrovexDatabase(Path.GetTempFileName());
        var store = new LorrovexDocsInstanceLockStore(database);
        var later = DateTimeOffset.UtcNow.AddMinutes(1);

        // Owner a takes key k for a minute and b is refused while a holds it; after a releases, b
        // acquires with an expiry one second in the past.
        Assert.True((await store.TryAcquireAsync("k", "a", later, default)).GetValue());
        Assert.False((await store.TryAcquireAsync("k", "b", later, default)).GetValue());
        Assert.Null(Code(await store.ReleaseAsync("k", "a", default)));
        Assert.True((await store.TryAcquireAsync("k", "b", DateTimeOffset.UtcNow.AddSeconds(-1), default)).GetValue());

        // A second acquire for the same tenant and instance must still be pending after 200 ms,
        // and it completes once the first handle is disposed.
        var executionLock = new DistributedInstanceExecutionLock(store);
        var held = await executionLock.AcquireAsync(Acme, new("i"), default);
        var waiting = executionLock.AcquireAsync(Acme, new("i"), default);
        await Task.Delay(200);
        Assert.False(waiting.IsCompleted);
        await held.DisposeAsync();
        await (await waiting).DisposeAsync();
    }
}
