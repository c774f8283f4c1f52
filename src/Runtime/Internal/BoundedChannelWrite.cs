using System.Threading.Channels;
using Velreza.Result;
using Velreza.Result.Errors;

namespace BriveRel.Runtime.Internal;

public static class BoundedChannelWrite
{
    // A full channel is an error, not a stall on the caller's thread.
    public static Result WriteObserved<T>(ChannelWriter<T> writer, T item)
    {
        ArgumentNullException.ThrowIfNull(writer);
        return writer.TryWrite(item)
            ? Result.Success()
            : Result.Error(new SimpleError($"The {typeof(T).Name} channel is full or completed.", "MWF_CHANNEL_FULL"));
    }
}
