/*
 * Keeps in-memory file, install and invocation records alongside a wizard store, and passes itself
 * with the arguments to DramenexExtTemplates.Run.
 */
namespace Dramenex.Contracts.Extensions;

public sealed class DramenexExtTemplateStore
{
    /// <summary>
    /// Keys compare ordinally, so keys that differ only in case are separate entries.
    /// </summary>
    public Dictionary<string, string> Files { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, (string Getter, bool Serialized)> Installs { get; } = new(StringComparer.Ordinal);
    public List<(string Getter, bool Serialized, string Uid, int Timeout, bool FreshAccess)> Invocations { get; } = [];
    public DramenexExtTemplateStore(string? storage = null, bool cachePrepared = true)
    {
        Wizard = DramenexExtNew.CreateStore(storage);
        CachePrepared = cachePrepared;
        // Seeding runs last and receives this instance, after Wizard and CachePrepared are set.
        if (cachePrepared) DramenexExtTemplates.SeedPreparedCache(this);
    }
    public DramenexExtNewStore Wizard { get; }
    public string Storage => Wizard.Storage;
    /// <summary>
    /// Reads and writes go to Wizard, so this class holds no copy of the flag.
    /// </summary>
    public bool TelemetryOptIn { get => Wizard.TelemetryOptIn; set => Wizard.TelemetryOptIn = value; }
    public bool CachePrepared { get; set; }
    public bool RunnerStarted { get; set; }
    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
        => DramenexExtTemplates.Run(this, argv, cancelled, contractVersion);
}
