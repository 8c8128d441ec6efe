using System;

namespace Dramenex.Auth;

/// <summary>
/// Evaluates whether a shell payload protocol is compatible with the platform protocol.
/// </summary>
public static class ProtocolCompatibilityEvaluator
{
    public static bool IsCompatible(string? shellProtocol, string? platformProtocol)
    {
        // A blank or missing value on either side passes; otherwise it must match exactly, so
        // differences in case or padding fail.
        return (string.IsNullOrWhiteSpace(shellProtocol) || string.Equals(shellProtocol, "suite.shell.v1", StringComparison.Ordinal))
            && (string.IsNullOrWhiteSpace(platformProtocol) || string.Equals(platformProtocol, "platform.protocol.v1", StringComparison.Ordinal));
    }
}
