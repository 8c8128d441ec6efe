using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>A license exception recorded for one package version and digest.</summary>
public sealed class DramenexExtComplianceMetaExceptionRecord
{
    public string? Digest { get; set; }
    public string? License { get; set; }
    public string? PackageId { get; set; }
    public string? Version { get; set; }
    public bool Versioned { get; set; }
}

/// <summary>
/// State of compliance-meta: the package's compliance metadata (seeded complete for the default
/// package), the license policy and its exceptions. Finalize and CLI state are the catalog
/// finalize store's.
/// </summary>
public sealed class DramenexExtComplianceMetaStore
{
    public DramenexExtComplianceMetaStore(string? storage = null)
    {
        // Null falls back to "brokered-memory", which the finalize store shares.
        Storage = storage ?? "brokered-memory";
        Finalize = DramenexExtCatalogFinalize.CreateStore(Storage);
        DramenexExtComplianceMeta.RaiseNestedRateLimits(this);
    }

    public string Storage { get; }
    public DramenexExtCatalogFinalizeStore Finalize { get; }
    public DramenexExtCliStore Cli => Finalize.Cli;
    /// <summary>Ordinal keys, so paths differing only in case are separate entries.</summary>
    public Dictionary<string, string> Files { get; } = new(StringComparer.Ordinal);

    public string PackageId { get; set; } = DramenexExtComplianceMeta.DefaultPackage;
    public string Version { get; set; } = DramenexExtComplianceMeta.DefaultVersion;
    public string Digest { get; set; } = DramenexExtComplianceMeta.DefaultDigest;
    public string Channel { get; set; } = DramenexExtComplianceMeta.DefaultChannel;
    public string LicenseExpression { get; set; } = DramenexExtComplianceMeta.DefaultLicense;
    public List<string> LicenseFiles { get; } = ["LICENSE"];
    public string Notices { get; set; } = "THIRD-PARTY-NOTICES";
    public bool HasSbom { get; set; } = true;
    public bool HasDependencies { get; set; } = true;
    public string Source { get; set; } = DramenexExtComplianceMeta.DefaultSource;
    public string Homepage { get; set; } = DramenexExtComplianceMeta.DefaultHomepage;
    public string SupportStatus { get; set; } = "supported";
    public string AgePolicy { get; set; } = "all-ages";
    public string ContentPolicy { get; set; } = "standard";

    public int PolicyVersion { get; set; } = DramenexExtComplianceMeta.DefaultPolicyVersion;
    public List<string> ApprovedLicenses { get; } = [.. DramenexExtComplianceMeta.ApprovedLicenses];
    public List<DramenexExtComplianceMetaExceptionRecord> Exceptions { get; } = [];
    public DramenexExtComplianceMetaExceptionRecord? LastException { get; set; }
    public bool Validated { get; set; }
    public bool Declared { get; set; }
    public bool ExceptionRecorded { get; set; }
    internal DramenexExtComplianceMeta.ComplianceMetaPrepared? Prepared { get; set; }
    public List<JsonObject> Audit { get; } = [];
    public int RateLimit { get; set; } = DramenexExtComplianceMeta.RateLimit;
    public int MutatingCount { get; set; }
    public List<(string Command, bool Ok, string Code, int ExitCode, bool JsonMode)> Invocations { get; } = [];
    /// <summary>No state of its own; reads and writes go to the Cli store.</summary>
    public bool TelemetryOptIn { get => Cli.TelemetryOptIn; set => Cli.TelemetryOptIn = value; }

    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
        => DramenexExtComplianceMeta.Run(this, argv, cancelled, contractVersion);
}
