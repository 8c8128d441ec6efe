/*
 * Groups one sub-store per extension area, each created from the same storage name, with a file
 * map, a compose cache and an invocation log. Run hands this whole instance to
 * DramenexExtEcosystem.Run, so a command works against the state held here.
 */
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

public sealed class DramenexExtEcosystemStore
{
    public DramenexExtEcosystemStore(string? storage = null)
    {
        // A null argument falls back to "brokered-memory", and every sub-store below receives this
        // resolved name.
        Storage = storage ?? "brokered-memory";
        Cli = DramenexExtCli.CreateStore(Storage);
        Dist = DramenexExtDist.CreateStore(Storage);
        New = DramenexExtNew.CreateStore(Storage);
        Build = DramenexExtBuild.CreateStore(Storage);
        Test = DramenexExtTest.CreateStore(Storage);
        Dev = DramenexExtDev.CreateStore(Storage);
        Profile = DramenexExtProfile.CreateStore(Storage);
        Pack = DramenexExtPackageFormat.CreateStore(Storage);
        Update = DramenexExtTemplateUpdate.CreateStore(Storage);
        Migrate = DramenexExtMigrate.CreateStore(Storage);
        Crash = DramenexExtCrash.CreateStore(Storage);
        Ci = DramenexExtCiTemplates.CreateStore(Storage);
        Compat = DramenexExtCompat.CreateStore(Storage);
        Governance = DramenexExtGovernance.CreateStore(Storage);
        Gate = DramenexExtLocalGate.CreateStore(Storage);
        // Ordinal keys are case-sensitive, so "a.txt" and "A.txt" are separate entries.
        Files = new Dictionary<string, string>(StringComparer.Ordinal);
    }
    public string Storage { get; }
    public DramenexExtCliStore Cli { get; }
    public DramenexExtDistStore Dist { get; }
    public DramenexExtNewStore New { get; }
    public DramenexExtBuildStore Build { get; }
    public DramenexExtTestStore Test { get; }
    public DramenexExtDevStore Dev { get; }
    public DramenexExtProfileStore Profile { get; }
    public DramenexExtPackageFormatStore Pack { get; }
    public DramenexExtTemplateUpdateStore Update { get; }
    public DramenexExtMigrateStore Migrate { get; }
    public DramenexExtCrashStore Crash { get; }
    public DramenexExtCiTemplatesStore Ci { get; }
    public DramenexExtCompatStore Compat { get; }
    public DramenexExtGovernanceStore Governance { get; }
    public DramenexExtLocalGateStore Gate { get; }
    public Dictionary<string, string> Files { get; }
    public JsonObject? ComposeCache { get; set; }
    /// <summary>
    /// Has no backing field of its own; reads and writes go straight to the Cli store, so both
    /// views always agree.
    /// </summary>
    public bool TelemetryOptIn { get => Cli.TelemetryOptIn; set => Cli.TelemetryOptIn = value; }
    /// <summary>
    /// Starts empty; nothing in this class adds to it.
    /// </summary>
    public List<(string Command, bool Ok, string Receipt, int Exit, bool Cancelled)> Invocations { get; } = [];
    /// <summary>
    /// Cancelled defaults to false and contractVersion to null when callers omit them.
    /// </summary>
    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null) => DramenexExtEcosystem.Run(this, argv, cancelled, contractVersion);
}
