/*
 * Channels are bounded at 1024 items. In Wait mode, TryWrite returns false when the channel is
 * full, and BoundedChannelWrite turns that into an error.
 */
using System.Threading.Channels;

namespace BriveRel.Runtime;

public static class WorkflowChannelFactory
{
    public static Channel<T> CreateBounded<T>() =>
        Channel.CreateBounded<T>(new BoundedChannelOptions(1024) { FullMode = BoundedChannelFullMode.Wait });
}
