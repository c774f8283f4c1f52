/*
 * Runs named activities in process: callers register delegates by name, and ExecuteActivityAsync
 * looks one up and wraps its output or failure in a Result. As a background service it also reads
 * dispatch requests from the channel one at a time, runs each activity and reports the outcome to
 * the engine for that tenant, instance and step.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using BriveRel.Runtime;
using Microsoft.Extensions.Hosting;
using Velreza.Result;
using Velreza.Result.Errors;

namespace BriveRel.Activities;

public sealed class LocalActivityHost(ChannelReader<ActivityDispatchRequest> dispatch, WorkflowEngine engine) : BackgroundService
{
    private readonly ConcurrentDictionary<string, Func<string, CancellationToken, Task<string>>> _activities = new();

    public IReadOnlyCollection<string> ActivityNames => [.. _activities.Keys.Order()];

    public void Register(string name, Func<string, CancellationToken, Task<string>> activity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(activity);
        // Registering a name that already exists replaces its delegate.
        _activities[name] = activity;
    }

    public async Task<Result<string>> ExecuteActivityAsync(string name, string inputJson, CancellationToken cancellationToken)
    {
        if (!_activities.TryGetValue(name, out var activity))
        {
            return Result.Error<string>(new SimpleError($"Activity '{name}' is not registered.", "MWF_ACTIVITY_NOT_FOUND"));
        }

        try
        {
            return Result.Success(await activity(inputJson, cancellationToken).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Result.Error<string>(new SimpleError($"Activity '{name}' failed: {ex.Message}", "MWF_ACTIVITY_FAILED"));
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var request in dispatch.ReadAllAsync(stoppingToken).ConfigureAwait(false))
        {
            var outcome = await ExecuteActivityAsync(request.ActivityName, request.InputJson, stoppingToken).ConfigureAwait(false);
            await engine.CompleteActivityAsync(request.TenantId, request.InstanceId, request.StepId, outcome, stoppingToken).ConfigureAwait(false);
        }
    }
}
