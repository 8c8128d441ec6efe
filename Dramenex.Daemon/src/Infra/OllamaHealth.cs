using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Infra;

/// <summary>Result probing the Ollama service.</summary>
/// <param name="Reachable">Ollama is reachable at the expected port.</param>
/// <param name="ModelLoaded">A model is loaded in VRAM.</param>
/// <param name="Status"><c>ok</c>, <c>error</c> or <c>unreachable</c>.</param>
/// <param name="Reason">Textual explanation of the status.</param>
/// <param name="ModelName">Name of the loaded model when applicable.</param>
public sealed record OllamaHealth(bool Reachable, bool ModelLoaded, string Status, string Reason, string? ModelName)
{
    /// <summary>Ollama is reachable at the expected port.</summary>
    [JsonPropertyName("reachable")]
    public bool Reachable { get; init; } = Reachable;

    /// <summary>A model is loaded in VRAM.</summary>
    [JsonPropertyName("modelLoaded")]
    public bool ModelLoaded { get; init; } = ModelLoaded;

    /// <summary><c>ok</c>, <c>error</c> or <c>unreachable</c>.</summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = Status;

    /// <summary>Textual explanation of the status.</summary>
    [JsonPropertyName("reason")]
    public string Reason { get; init; } = Reason;

    /// <summary>Name of the loaded model when applicable.</summary>
    [JsonPropertyName("modelName")]
    public string? ModelName { get; init; } = ModelName;
}
