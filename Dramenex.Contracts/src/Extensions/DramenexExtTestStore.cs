/*
 * Wraps a store made by DramenexExtBuild.CreateStore, exposing its sub-stores as properties and
 * adding separate state for projects, files, grants and recorded invocations. Projects are cloned
 * from Doctor.Projects, so tests can edit them without changing the doctor store. Run passes this
 * instance to DramenexExtTest.Run.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Extensions;

public sealed class DramenexExtTestStore
{
    public string Storage { get; }
    public DramenexExtBuildStore Build { get; }
    public DramenexExtCliStore Cli { get; }
    public DramenexExtNewStore Wizard { get; }
    public DramenexExtTemplateStore Templates { get; }
    public DramenexExtRustSdkStore Rust { get; }
    public DramenexExtPythonPreviewStore Python { get; }
    public DramenexExtGoSupportStore Go { get; }
    public DramenexExtDoctorCheckStore Doctor { get; }
    public Dictionary<string, DoctorProject> Projects { get; }
    public Dictionary<string, string> Files { get; }
    public Dictionary<string, List<string>> Grants { get; }
    public List<(string Commands, bool Handled, string Stdout, int InvocationCount, bool Active)> Invocations { get; } = [];

    public DramenexExtTestStore(string? storage = null)
    {
        // A null storage falls back to "brokered-memory", which is then passed to CreateStore.
        Storage = storage ?? "brokered-memory";
        Build = DramenexExtBuild.CreateStore(Storage);
        Cli = Build.Cli;
        Wizard = Build.Wizard;
        Templates = Build.Templates;
        Rust = Build.Rust;
        Python = Build.Python;
        Go = Build.Go;
        Doctor = Build.Doctor;
        Projects = new(StringComparer.Ordinal);
        foreach (var entry in Doctor.Projects)
        {
            Projects[entry.Key] = DramenexExtTest.CloneProject(entry.Value);
        }

        Files = new(StringComparer.Ordinal);
        // Grants start with one entry giving "dev.example.rust" the "tools.probe" grant. All three
        // dictionaries use ordinal, case-sensitive keys.
        Grants = new(StringComparer.Ordinal)
        {
            ["dev.example.rust"] = ["tools.probe"]
        };
    }

    /// <summary>
    /// Reads and writes go straight through to Cli, so this class keeps no copy of the flag.
    /// </summary>
    public bool TelemetryOptIn { get => Cli.TelemetryOptIn; set => Cli.TelemetryOptIn = value; }

    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
        => DramenexExtTest.Run(this, argv, cancelled, contractVersion);
}
