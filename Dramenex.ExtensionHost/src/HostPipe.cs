/*
 * Opens a bidirectional stream to a named endpoint, choosing the transport from the operating
 * system. On Windows it connects a named pipe with the pipe's own timeout. Elsewhere it treats the
 * name as a Unix domain socket path and retries the connect every 20 ms until the timeout elapses.
 * The caller owns the returned stream.
 */
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Broker;
using Dramenex.ExtensionHost;

namespace Dramenex.ExtensionHost;

public static class HostPipe
{
    /// <summary>
    /// Connects to the host's rendezvous endpoint. macOS/Linux uses a Unix domain
    /// socket; Windows uses a named pipe.
    /// </summary>
    public static Stream Connect(string name, TimeSpan timeout)
    {
        if (OperatingSystem.IsWindows())
        {
            var windowsPipe = new System.IO.Pipes.NamedPipeClientStream(
                ".", name, System.IO.Pipes.PipeDirection.InOut,
                System.IO.Pipes.PipeOptions.Asynchronous);
            // Throws if the pipe is not connected within the timeout.
            windowsPipe.Connect(timeout);
            return windowsPipe;
        }
        var unixSocketEndpoint = new System.Net.Sockets.UnixDomainSocketEndPoint(name);
        var unixSocket = new System.Net.Sockets.Socket(
            System.Net.Sockets.AddressFamily.Unix,
            System.Net.Sockets.SocketType.Stream,
            System.Net.Sockets.ProtocolType.IP);
        // Once the elapsed time reaches the timeout, the catch filter is false and the last
        // connect exception reaches the caller.
        var retryStart = DateTime.UtcNow;
        while (true)
        {
            try
            {
                unixSocket.Connect(unixSocketEndpoint);
                // ownsSocket makes disposing the stream also close the socket.
                return new System.Net.Sockets.NetworkStream(unixSocket, ownsSocket: true);
            }
            catch when (DateTime.UtcNow - retryStart < timeout)
            {
                // A socket whose connect failed is discarded and replaced rather than reused.
                unixSocket.Dispose();
                unixSocket = new System.Net.Sockets.Socket(
                    System.Net.Sockets.AddressFamily.Unix,
                    System.Net.Sockets.SocketType.Stream,
                    System.Net.Sockets.ProtocolType.IP);
                Thread.Sleep(20);
            }
        }
    }
}
