using System.Globalization;

namespace Dramenex.CodeAgent.Cli;

/// <summary>
/// Per-provider request defaults for OpenAI-compatible servers (Ollama's numCtx, numPredict and
/// keepAlive credential fields).
/// </summary>
public sealed record OpenAiCompatibleRequestDefaults(int? NumCtx, int? NumPredict, string? KeepAlive)
{
    /// <summary>Reads numCtx, numPredict and keepAlive; null when none is set.</summary>
    public static OpenAiCompatibleRequestDefaults? FromSecrets(IReadOnlyDictionary<string, string>? secrets)
    {
        if (secrets is null) return null;
        int? numCtx = ReadInt(secrets, "numCtx");
        int? numPredict = ReadInt(secrets, "numPredict");
        string? keepAlive = secrets.TryGetValue("keepAlive", out var k) && !string.IsNullOrWhiteSpace(k) ? k.Trim() : null;
        return numCtx is null && numPredict is null && keepAlive is null
            ? null
            : new OpenAiCompatibleRequestDefaults(numCtx, numPredict, keepAlive);
    }

    private static int? ReadInt(IReadOnlyDictionary<string, string> secrets, string key) =>
        secrets.TryGetValue(key, out var value) &&
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed > 0
            ? parsed
            : null;
}
