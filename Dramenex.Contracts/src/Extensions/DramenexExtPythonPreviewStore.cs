/*
 * Wraps a new-extension wizard store with state for a Python preview run: an in-memory file map,
 * presence flags for Python tooling and a log of command invocations. Storage and telemetry opt-in
 * delegate to the wrapped store, and Run passes this whole store to DramenexExtPythonPreview.Run.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

public sealed class DramenexExtPythonPreviewStore
{
    public DramenexExtNewStore Wizard { get; }
    public string Storage => Wizard.Storage;
    public bool TelemetryOptIn
    {
        // Reads and writes go straight to the wrapped store, so both objects share one setting.
        get => Wizard.TelemetryOptIn;
        set => Wizard.TelemetryOptIn = value;
    }
    /// <summary>
    /// The ordinal comparer makes keys case-sensitive, so "a.py" and "A.py" are separate entries.
    /// </summary>
    public Dictionary<string, string> Files { get; } =
        new(StringComparer.Ordinal);
    public bool PythonPresent { get; set; } = false;
    public bool ComponentizePyPresent { get; set; } = false;
    public List<(string Command, bool Present, string Reason,
        int TimeoutSeconds, bool Timeout)> Invocations { get; } = [];

    public DramenexExtPythonPreviewStore(string? storage = null)
    {
        // A null storage is passed unchanged to CreateStore.
        Wizard = DramenexExtNew.CreateStore(storage);
    }

    public DramenexExtCliResult Run(
        IEnumerable<string> argv, bool cancelled = false,
        object? contractVersion = null, JsonNode? answers = null) =>
        DramenexExtPythonPreview.Run(this, argv, cancelled, contractVersion,
            answers);
}
