namespace Dramenex.Code.Server;

/// <summary>
/// Controlled read-grant failure carrying a protocol-specific code.
/// </summary>
public sealed class ProjectIntelligenceReadGrantException(string code, string message) : Exception(message)
{
    /// <summary>
    /// The protocol-specific failure code, kept separate from the human-readable message.
    /// </summary>
    public string Code { get; } = code;
}
