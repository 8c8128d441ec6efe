/*
 * Exception pairing a machine-readable error code with its message.
 */
namespace Dramenex.CodeAgent.Integrations.Ci;

public sealed class CiRunOperationException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
