/*
 * Drains the projection channel that the engine writes to. It saves each carried instance through
 * IInstanceStore one at a time, in channel order, until the channel completes or the host stops.
 */
using System.Threading.Channels;
using BriveRel.Persistence;
using Microsoft.Extensions.Hosting;

namespace BriveRel.Runtime;

public sealed class ProjectionWriterService(ChannelReader<ProjectionWrite> reader, IInstanceStore instances) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var write in reader.ReadAllAsync(stoppingToken).ConfigureAwait(false))
        {
            await instances.SaveAsync(write.Instance, stoppingToken).ConfigureAwait(false);
        }
    }
}
