/*
 * Keeps human tasks under tenant/taskId keys: saving replaces the task with the same id, loading a
 * missing one yields MWF_TASK_NOT_FOUND, and listing returns all of a tenant's tasks in key order.
 */
using Velreza.Result;
using Velreza.Result.Errors;

namespace BriveRel.Persistence;

public abstract class DocumentTaskStore(IDocumentCollection<HumanTask> tasks) : ITaskStore
{
    public Task<Result> SaveAsync(HumanTask task, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(task);
        // Tenant acme and task t1 give the key acme/t1.
        tasks.Upsert($"{task.TenantId.Value}/{task.TaskId}", task);
        return Task.FromResult(Result.Success());
    }

    public Task<Result<HumanTask>> LoadAsync(TenantId tenantId, string taskId, CancellationToken cancellationToken) =>
        Task.FromResult(tasks.Find($"{tenantId.Value}/{taskId}") is { } task
            ? Result.Success(task)
            : Result.Error<HumanTask>(new SimpleError($"Human task '{taskId}' was not found.", "MWF_TASK_NOT_FOUND")));

    public Task<Result<IReadOnlyList<HumanTask>>> ListAsync(TenantId tenantId, CancellationToken cancellationToken) =>
        Task.FromResult(Result.Success(tasks.List($"{tenantId.Value}/")));
}
