/*
 * Registers and unregisters RPC method names on a socket by string.
 */
namespace Dramenex.Daemon.Rpc;

public interface IRpcSocket
{
    void RegisterRpcMethod(string method);
    void UnregisterRpcMethod(string method);
}
