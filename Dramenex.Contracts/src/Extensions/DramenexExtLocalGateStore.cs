/*
 * Builds one set of per-command stores that all share one storage label, alongside counters, a
 * telemetry flag and an in-memory file map. Callers set state on the instance, then call Run,
 * which passes the whole object to the local gate.
 */
using System.Collections;

namespace Dramenex.Contracts.Extensions;

public sealed class DramenexExtLocalGateStore
{
    /// <summary>
    /// The property cannot be reassigned, but the list it returns can still be changed in place.
    /// </summary>
    public List<(string Method, bool BookmarkJson, string Catalog, int Page, bool BookmarkAdd)> Invocations { get; } = new();

    public DramenexExtLocalGateStore(string? storage = null)
    {
        // Only null falls back to "brokered-memory"; an empty string is kept as given.
        Storage = storage ?? "brokered-memory";
        Cli = DramenexExtCli.CreateStore(Storage);
        Wizard = DramenexExtNew.CreateStore(Storage);
        // Templates is the only store created with an extra true argument.
        Templates = DramenexExtTemplates.CreateStore(Storage, true);
        Rust = DramenexExtRustSdk.CreateStore(Storage);
        Python = DramenexExtPythonPreview.CreateStore(Storage);
        Go = DramenexExtGoSupport.CreateStore(Storage);
        Doctor = DramenexExtDoctorCheck.CreateStore(Storage);
        Build = DramenexExtBuild.CreateStore(Storage);
        Test = DramenexExtTest.CreateStore(Storage);
        Dev = DramenexExtDev.CreateStore(Storage);
        Inspect = DramenexExtInspect.CreateStore(Storage);
        Packages = DramenexExtPackageFormat.CreateStore(Storage);
        Signing = DramenexExtSigning.CreateStore(Storage);
        // Ordinal comparison keeps keys case-sensitive, so "a.txt" and "A.txt" are separate
        // entries.
        Files = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public string Storage { get; }
    public bool TelemetryOptIn { get; set; }
    public Dictionary<string, string> Files { get; }
    public int HttpCalls { get; set; }
    public int RemotePublishAttempts { get; set; }
    public DramenexExtCliStore Cli { get; }
    public DramenexExtNewStore Wizard { get; }
    public DramenexExtTemplateStore Templates { get; }
    public DramenexExtRustSdkStore Rust { get; }
    public DramenexExtPythonPreviewStore Python { get; }
    public DramenexExtGoSupportStore Go { get; }
    public DramenexExtDoctorCheckStore Doctor { get; }
    public DramenexExtBuildStore Build { get; }
    public DramenexExtTestStore Test { get; }
    public DramenexExtDevStore Dev { get; }
    public DramenexExtInspectStore Inspect { get; }
    public DramenexExtPackageFormatStore Packages { get; }
    /// <summary>
    /// Unlike the other stores, Signing can be replaced or set to null after construction.
    /// </summary>
    public DramenexExtSigningStore? Signing { get; set; }

    /// <summary>
    /// Passes this instance itself, so the gate sees every store, counter and file set on it.
    /// </summary>
    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
        => DramenexExtLocalGate.Run(this, argv, cancelled, contractVersion);
}
