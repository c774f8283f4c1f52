using System.Threading.Channels;
using BriveRel.Persistence;
using Microsoft.Extensions.Hosting;

namespace BriveRel.Runtime;

/// <summary>Saves each instance state the engine projects to the instance store, in order.</summary>
public sealed class ProjectionWriterService : BackgroundService
{
    private readonly ChannelReader<ProjectionWrite> _reader;
    private readonly IInstanceStore _instances;

    public ProjectionWriterService(ChannelReader<ProjectionWrite> reader, IInstanceStore instances)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(instances);
        _reader = reader;
        _instances = instances;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var write in _reader.ReadAllAsync(stoppingToken).ConfigureAwait(false))
        {
            await _instances.SaveAsync(write.Instance, stoppingToken).ConfigureAwait(false);
        }
    }
}
