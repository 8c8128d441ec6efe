/*
 * Keeps state for a Go support run: a wizard store built from an optional storage path backs the
 * CLI, storage and telemetry properties, beside a file map and invocation list; Run passes this
 * object to DramenexExtGoSupport.Run.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.Contracts.Extensions;

public sealed class DramenexExtGoSupportStore
{
    public DramenexExtGoSupportStore(string? storage = null)
    {
        Wizard = DramenexExtNew.CreateStore(storage);
        // Ordinal keys are case-sensitive, so "main.go" and "Main.go" are separate entries.
        Files = new(StringComparer.Ordinal);
        Invocations = [];
    }

    public DramenexExtNewStore Wizard { get; }
    public DramenexExtCliStore Cli => Wizard.Cli;
    public string Storage => Wizard.Storage;
    public bool TelemetryOptIn { get => Wizard.TelemetryOptIn; set => Wizard.TelemetryOptIn = value; }
    public Dictionary<string, string> Files { get; }
    public List<(string File, bool Text, string Content, int Code, bool Cancelled)> Invocations { get; }

    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null) =>
        DramenexExtGoSupport.Run(this, argv, cancelled, contractVersion);
}
