/*
 * Holds the state that a package-format CLI run works on. This includes ordinal-keyed file and
 * input maps, archive entries, an optional archive JSON object, package identity fields, optional
 * per-language stores and a log of invocations. Storage and telemetry opt-in are not held here;
 * they pass through to the CLI store built in the constructor. Run hands this instance to
 * DramenexExtPackageFormat.Run.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

public sealed class DramenexExtPackageFormatStore
{
    public DramenexExtPackageFormatStore(string? storage = null)
    {
        Cli = DramenexExtCli.CreateStore(storage);
        // Ordinal keys are case-sensitive and culture-independent, so "a.txt" and "A.txt" are
        // separate entries.
        Files = new Dictionary<string, string>(StringComparer.Ordinal);
        Inputs = new Dictionary<string, string>(StringComparer.Ordinal);
        Entries = new List<DramenexExtPackageArchiveEntry>();
        // Starts at "1.0.0", but the property is nullable and can be cleared.
        Version = "1.0.0";
        Invocations = new List<(string Runtime, bool Stdio, string? ContractVersion, int ExitCode, bool Cancelled)>();
    }

    public DramenexExtCliStore Cli { get; }
    public string Storage => Cli.Storage;
    /// <summary>
    /// Both the getter and setter go straight to Cli.
    /// </summary>
    public bool TelemetryOptIn
    {
        get => Cli.TelemetryOptIn;
        set => Cli.TelemetryOptIn = value;
    }
    public Dictionary<string, string> Files { get; }
    public Dictionary<string, string> Inputs { get; }
    public List<DramenexExtPackageArchiveEntry> Entries { get; }
    public JsonObject? Archive { get; set; }
    public string? PackageId { get; set; }
    public string? Version { get; set; }
    public string? Publisher { get; set; }
    public string? Name { get; set; }
    public DramenexExtTemplateStore? Templates { get; set; }
    public DramenexExtRustSdkStore? Rust { get; set; }
    public DramenexExtPythonPreviewStore? Python { get; set; }
    public DramenexExtGoSupportStore? Go { get; set; }
    public List<(string Runtime, bool Stdio, string? ContractVersion, int ExitCode, bool Cancelled)> Invocations { get; }

    /// <summary>
    /// Passes the arguments through unchanged to the static runner.
    /// </summary>
    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null) =>
        DramenexExtPackageFormat.Run(this, argv, cancelled, contractVersion);
}
