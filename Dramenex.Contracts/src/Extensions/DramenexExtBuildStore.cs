namespace Dramenex.Contracts.Extensions;

public sealed class DramenexExtBuildStore
{
    public DramenexExtBuildStore(string storage = null)
    {
        // A null storage argument falls back to "brokered-memory", and every sub-store below is
        // created with that same value.
        Storage = storage ?? "brokered-memory";
        Cli = DramenexExtCli.CreateStore(Storage);
        Wizard = DramenexExtNew.CreateStore(Storage);
        Templates = DramenexExtTemplates.CreateStore(Storage, true);
        Rust = DramenexExtRustSdk.CreateStore(Storage);
        Python = DramenexExtPythonPreview.CreateStore(Storage);
        Go = DramenexExtGoSupport.CreateStore(Storage);
        Doctor = DramenexExtDoctorCheck.CreateStore(Storage);
        Projects = new Dictionary<string, DoctorProject>(StringComparer.Ordinal);
        // Projects is its own dictionary, filled with what CloneProject returns for each Doctor
        // project, so adding or removing keys here leaves Doctor.Projects unchanged.
        foreach (var entry in Doctor.Projects) Projects[entry.Key] = DramenexExtBuild.CloneProject(entry.Value);
        var inject = DramenexExtBuild.MakeInject();
        // The inject project goes in after the Doctor copies, so it replaces any Doctor project
        // that has the same Id.
        Projects[inject.Id] = inject;
        Files = new Dictionary<string, string>(StringComparer.Ordinal);
        // Pins is a new dictionary copied from PinnedTools, so changing its entries does not
        // change PinnedTools.
        Pins = DramenexExtDoctorCheck.PinnedTools.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
    }

    public string Storage { get; }
    public DramenexExtCliStore Cli { get; }
    public DramenexExtNewStore Wizard { get; }
    public DramenexExtTemplateStore Templates { get; }
    public DramenexExtRustSdkStore Rust { get; }
    public DramenexExtPythonPreviewStore Python { get; }
    public DramenexExtGoSupportStore Go { get; }
    public DramenexExtDoctorCheckStore Doctor { get; }
    public Dictionary<string, DoctorProject> Projects { get; }
    public Dictionary<string, string> Files { get; }
    public Dictionary<string, string> Pins { get; }
    public List<(string Command, bool Json, string Storage, int ExitCode, bool ContractVersion)> Invocations { get; } = [];
    /// <summary>
    /// No value is stored here; reads and writes go straight to Cli.TelemetryOptIn.
    /// </summary>
    public bool TelemetryOptIn { get => Cli.TelemetryOptIn; set => Cli.TelemetryOptIn = value; }

    /// <summary>
    /// Passes this store into DramenexExtBuild.Run, which gets all shared state from it.
    /// </summary>
    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
        => DramenexExtBuild.Run(this, argv, cancelled, contractVersion);
}
