/*
 * Holds the state a doctor check runs against: project descriptions with their hazards, plus one
 * store per extension, all built over the same storage name. Run passes this whole object to
 * DramenexExtDoctorCheck.Run, so that call can reach every sub-store and the project map.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Extensions;

public sealed record DoctorHazard(string Kind, string Pointer);

public sealed class DoctorProject(string id, string root, string language, string supportTier, string world, Dictionary<string,string> files, string lockDigest, List<DoctorHazard> hazards)
{
    public string Id { get; } = id;
    public string Root { get; } = root;
    public string Language { get; } = language;
    public string SupportTier { get; } = supportTier;
    public string World { get; } = world;
    public Dictionary<string,string> Files { get; } = files;
    /// <summary>
    /// LockDigest is the only settable property; Files and Hazards keep their instances but their
    /// contents can still change.
    /// </summary>
    public string LockDigest { get; set; } = lockDigest;
    public List<DoctorHazard> Hazards { get; } = hazards;
}

public sealed class DramenexExtDoctorCheckStore
{
    public List<(string ProjectId, bool AutoFix, string ReportHash, int RepairSteps, bool Mutated)> Invocations { get; } = [];

    public DramenexExtDoctorCheckStore(string? storage = null)
    {
        // A null storage falls back to "brokered-memory", and every CreateStore call below gets
        // that same value.
        Storage = storage ?? "brokered-memory";
        Cli = DramenexExtCli.CreateStore(Storage);
        Wizard = DramenexExtNew.CreateStore(Storage);
        Templates = DramenexExtTemplates.CreateStore(Storage, telemetryOptIn: true);
        Rust = DramenexExtRustSdk.CreateStore(Storage);
        Python = DramenexExtPythonPreview.CreateStore(Storage);
        Go = DramenexExtGoSupport.CreateStore(Storage);
        Projects = DramenexExtDoctorCheck.DefaultProjects();
    }

    public string Storage { get; }
    public DramenexExtCliStore Cli { get; }
    public DramenexExtNewStore Wizard { get; }
    public DramenexExtTemplateStore Templates { get; }
    public DramenexExtRustSdkStore Rust { get; }
    public DramenexExtPythonPreviewStore Python { get; }
    public DramenexExtGoSupportStore Go { get; }
    public Dictionary<string,DoctorProject> Projects { get; }
    /// <summary>
    /// Reads and writes only the CLI store's flag; it does not touch the template store, which was
    /// created with opt-in true.
    /// </summary>
    public bool TelemetryOptIn { get => Cli.TelemetryOptIn; set => Cli.TelemetryOptIn = value; }

    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null) =>
        DramenexExtDoctorCheck.Run(this, argv, cancelled, contractVersion);
}
