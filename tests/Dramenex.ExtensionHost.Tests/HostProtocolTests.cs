using Dramenex.ExtensionHost;
using Xunit;

namespace Dramenex.ExtensionHost.Tests;

public sealed class HostProtocolTests
{
    [Fact]
    public async Task A_frame_round_trips_and_an_oversized_frame_is_refused_before_any_byte_is_written()
    {
        using var stream = new MemoryStream();
        var sent = HostMessage.Llm("id-1", "describe", "{\"a\":1}");
        await HostProtocol.WriteAsync(stream, sent, HostProtocol.DefaultMaxFrame, CancellationToken.None);

        var bytes = stream.ToArray();
        // A frame is a 4-byte big-endian length followed by the body; the length counts the body
        // only.
        Assert.Equal(bytes.Length - 4, (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3]);
        stream.Position = 0;
        var read = await HostProtocol.ReadAsync(stream, HostProtocol.DefaultMaxFrame, CancellationToken.None);
        Assert.Equal(("llm", "id-1", "describe", "{\"a\":1}"), (read!.Type, read.Id, read.Operation, read.Payload));

        using var small = new MemoryStream();
        // An 8-byte limit is below this frame's size. The stream staying empty shows the check
        // runs before any write.
        await Assert.ThrowsAsync<InvalidOperationException>(() => HostProtocol.WriteAsync(small, sent, 8, CancellationToken.None));
        Assert.Equal(0, small.Length);
    }
}
