/*
 * Holds in-memory state for a dev-mode extension workflow: version records, draining and drained
 * lists, failed versions, event logs and recorded invocations. It also exposes sub-stores taken
 * from a test store created for the same storage name. Run passes this store and the arguments to
 * DramenexExtDev.Run.
 */
namespace Dramenex.Contracts.Extensions;

public sealed record DevVersion(string Id, string Status, string PackageId);

public sealed record DevLog(string Event, string Version);

public sealed class DramenexExtDevStore
{
    /// <summary>
    /// Version ids are matched with ordinal, case-sensitive comparison.
    /// </summary>
    public Dictionary<string, DevVersion> Versions {get;} = new(StringComparer.Ordinal);
    public List<string> Draining {get;} = [];
    public List<string> Drained {get;} = [];
    public List<string> FailedVersions {get;} = [];
    public List<DevLog> Logs {get;} = [];
    public List<(string Path, bool Dev, string Version, int EntryCount, bool Restored)> Invocations {get;} = [];

    public DramenexExtDevStore(string? storage = null)
    {
        // A null storage falls back to "brokered-memory", and the same name is passed on to create
        // the test store.
        Storage = storage ?? "brokered-memory";
        Test = DramenexExtTest.CreateStore(Storage);
        // These properties take the test store's sub-stores instead of building new ones.
        Build = Test.Build;
        Cli = Test.Cli;
        Wizard = Test.Wizard;
        Templates = Test.Templates;
        Rust = Test.Rust;
        Python = Test.Python;
        Go = Test.Go;
        Doctor = Test.Doctor;
        Projects = new Dictionary<string, DoctorProject>(StringComparer.Ordinal);
        // Each test project is converted with DramenexExtDev.RemapToDev and stored under its
        // original key.
        foreach (var pair in Test.Projects) Projects[pair.Key] = DramenexExtDev.RemapToDev(pair.Value);
        Files = new(StringComparer.Ordinal);
        // Grants start with one entry that gives "dev.example.skill" the single permission
        // "tools.probe".
        Grants = new(StringComparer.Ordinal) { ["dev.example.skill"] = ["tools.probe"] };
    }
    public string Storage {get;}
    public DramenexExtTestStore Test {get;}
    public DramenexExtBuildStore Build {get;}
    public DramenexExtCliStore Cli {get;}
    public DramenexExtNewStore Wizard {get;}
    public DramenexExtTemplateStore Templates {get;}
    public DramenexExtRustSdkStore Rust {get;}
    public DramenexExtPythonPreviewStore Python {get;}
    public DramenexExtGoSupportStore Go {get;}
    public DramenexExtDoctorCheckStore Doctor {get;}
    public Dictionary<string, DoctorProject> Projects {get;}
    public Dictionary<string, string> Files {get;}
    public Dictionary<string, List<string>> Grants {get;}
    public string? LastRoot {get;set;}
    public string? AuthoritativeVersion {get;set;}
    public int VersionSeq {get;set;}

    // Dev is never given production handles.
    public bool ProductionSecretHandlesInherited => false;
    /// <summary>
    /// Reads and writes the CLI store's flag rather than keeping a separate value here.
    /// </summary>
    public bool TelemetryOptIn {get => Cli.TelemetryOptIn; set => Cli.TelemetryOptIn=value;}

    /// <summary>
    /// The call is not marked cancelled unless cancelled is passed, and contractVersion defaults to
    /// null.
    /// </summary>
    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled=false,object? contractVersion=null)=>DramenexExtDev.Run(this,argv,cancelled,contractVersion);
}
