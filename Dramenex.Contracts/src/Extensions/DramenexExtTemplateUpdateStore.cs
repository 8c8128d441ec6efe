/*
 * Groups the CLI, template, build and compat stores under one storage name, with an in-memory file
 * map, a list of recorded invocations and an optional compose snapshot. The constructor seeds a
 * default project, and Run hands this store to DramenexExtTemplateUpdate.Run.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Extensions;

public sealed class DramenexExtTemplateUpdateComposeSnapshot
{
    public DramenexExtCliResult New { get; init; } = null!;
    public DramenexExtCliResult Inspect { get; init; } = null!;
    public DramenexExtCliResult Profile { get; init; } = null!;
    public DramenexExtCliResult TemplateHelp { get; init; } = null!;
    public DramenexExtCliResult TemplateScaffold { get; init; } = null!;
    public DramenexExtCliResult BuildHelp { get; init; } = null!;
    public DramenexExtCliResult CompatPolicy { get; init; } = null!;
}

public sealed class DramenexExtTemplateUpdateStore
{
    public List<(string Command, bool Cancelled, string EntryMode, int ExitCode, bool LazyLoadOptionalModules)> Invocations { get; } = new();

    public DramenexExtTemplateUpdateStore(string? storage = null)
    {
        // A null storage name falls back to "brokered-memory", and that one name is passed to
        // every sub-store.
        Storage = storage ?? "brokered-memory";
        Cli = DramenexExtCli.CreateStore(Storage);
        Templates = DramenexExtTemplates.CreateStore(Storage, true);
        Build = DramenexExtBuild.CreateStore(Storage);
        Compat = DramenexExtCompat.CreateStore(Storage);
        // Ordinal comparison keeps paths that differ only in case as separate entries.
        Files = new Dictionary<string, string>(StringComparer.Ordinal);
        // Seeding runs last because it receives this store after every sub-store and Files exist.
        DramenexExtTemplateUpdate.SeedDefaultProject(this);
    }

    public string Storage { get; }
    public DramenexExtCliStore Cli { get; }
    public DramenexExtTemplateStore Templates { get; }
    public DramenexExtBuildStore Build { get; }
    public DramenexExtCompatStore Compat { get; }
    public Dictionary<string, string> Files { get; }
    public DramenexExtTemplateUpdateComposeSnapshot? ComposeSnapshot { get; set; }
    /// <summary>
    /// Reads and writes go straight to Cli, so both always agree.
    /// </summary>
    public bool TelemetryOptIn { get => Cli.TelemetryOptIn; set => Cli.TelemetryOptIn = value; }

    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
        => DramenexExtTemplateUpdate.Run(this, argv, cancelled, contractVersion);
}
