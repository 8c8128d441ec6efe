/*
 * Keeps in-memory state for the new route: a CLI store that backs Storage and TelemetryOptIn,
 * ordinal-keyed file and config maps, and a list of invocation records, with Run handing this
 * whole object and its arguments to DramenexExtNew.Run.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using Dramenex.Contracts.Extensions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Host-services root for the DramenexExt new route.
/// </summary>
public sealed class DramenexExtNewStore
{
    public DramenexExtNewStore(string? storage = null)
    {
        this.Cli = DramenexExtCli.CreateStore(storage);
        // Ordinal keys are case-sensitive, so "a.json" and "A.json" are separate entries.
        this.Files = new Dictionary<string, string>(StringComparer.Ordinal);
        this.Configs = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        this.Invocations = [];
    }

    public DramenexExtCliStore Cli { get; }

    public string Storage => this.Cli.Storage;

    public bool TelemetryOptIn
    {
        // Both accessors go straight to Cli, so the two never hold different values.
        get => this.Cli.TelemetryOptIn;
        set => this.Cli.TelemetryOptIn = value;
    }

    public Dictionary<string, string> Files { get; }

    public Dictionary<string, JsonNode?> Configs { get; }

    public List<(string Command, bool Success, string Message, int ExitCode, bool RanTest)> Invocations { get; }

    public DramenexExtCliResult Run(
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null,
        JsonNode? answers = null)
        => DramenexExtNew.Run(this, argv, cancelled, contractVersion, answers);
}
