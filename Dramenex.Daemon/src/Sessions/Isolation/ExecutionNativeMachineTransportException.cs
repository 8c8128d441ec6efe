/*
 * An exception whose message and Code property both hold the same code string.
 */
namespace Dramenex.Daemon.Sessions.Isolation;

internal sealed class ExecutionNativeMachineTransportException(string code) : InvalidOperationException(code)
{
    public string Code { get; } = code;
}
