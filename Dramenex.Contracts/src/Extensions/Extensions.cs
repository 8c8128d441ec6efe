/*
 * Holds the data model for inspecting packages: an envelope with files, checksums, archive entries
 * and JSON manifest and signature, plus project and package records. DramenexExtInspectStore ties
 * one storage name to a CLI store, a doctor-check store and their templates, and seeds default
 * projects and packages. Its Run method hands the store itself to DramenexExtInspect.Run, so every
 * command works against this shared state.
 */
using System.Buffers;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// World has no initializer and stays null unless set; Imports and Exports start as empty lists.
/// </summary>
public sealed class InspectWit
{
    public string World { get; set; }
    public List<string> Imports { get; set; } = new();
    public List<string> Exports { get; set; } = new();
}

public sealed class InspectArchiveEntry
{
    public string Path { get; set; } = "";
    /// <summary>
    /// Unless set, an entry is a file with mode "0644" and the Unix epoch as its time, while
    /// Content, Link and Digest stay null.
    /// </summary>
    public string Kind { get; set; } = "file";
    public string Content { get; set; }
    public string Link { get; set; }
    public string Digest { get; set; }
    public int Size { get; set; }
    public string Mode { get; set; } = "0644";
    public string Mtime { get; set; } = "1970-01-01T00:00:00Z";
}

public sealed class InspectEnvelope
{
    /// <summary>
    /// The ordinal comparer makes keys case-sensitive, so "a.txt" and "A.txt" are two separate
    /// entries.
    /// </summary>
    public Dictionary<string, string> Files { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Checksums { get; set; } = new(StringComparer.Ordinal);
    public List<InspectArchiveEntry> Entries { get; set; } = new();
    public JsonObject Manifest { get; set; } = new();
    public JsonObject Signature { get; set; } = new();
    /// <summary>
    /// Provenance and Sbom start null, unlike Manifest and Signature, which start as empty objects.
    /// </summary>
    public JsonObject Provenance { get; set; }
    public JsonObject Sbom { get; set; }
    public InspectWit Wit { get; set; } = new();
    public string Digest { get; set; } = "";
    public bool ForcedTamper { get; set; }
    public string Version { get; set; } = "1.0.0";
    public string SupportTier { get; set; } = "declarative";
    public string Language { get; set; }
}

public sealed class InspectProject
{
    /// <summary>
    /// The caller's dictionary is kept as it is, not copied, so later changes to it show through
    /// Files.
    /// </summary>
    public InspectProject(string id, string root, string language, string supportTier, InspectWit wit, Dictionary<string, string> files)
    {
        Id = id;
        Root = root;
        Language = language;
        SupportTier = supportTier;
        Wit = wit;
        Files = files;
    }

    public string Id { get; }
    public string Root { get; }
    public string Language { get; }
    public string SupportTier { get; }
    public InspectWit Wit { get; }
    public Dictionary<string, string> Files { get; }
}

public sealed class InspectPackage
{
    public string Id { get; set; } = "";
    public Dictionary<string, string> Files { get; set; } = new(StringComparer.Ordinal);
    public InspectEnvelope Envelope { get; set; }
    /// <summary>
    /// Unlike the envelope, a package's checksums, entries, manifest, signature, Wit and digest
    /// start null.
    /// </summary>
    public Dictionary<string, string> Checksums { get; set; }
    public List<InspectArchiveEntry> Entries { get; set; }
    public JsonObject Manifest { get; set; }
    public JsonObject Signature { get; set; }
    public InspectWit Wit { get; set; }
    public string Digest { get; set; }
    public string SupportTier { get; set; } = "declarative";
    public string Version { get; set; } = "1.0.0";
    public string Language { get; set; }
    public bool ForcedTamper { get; set; }
}

public sealed class DramenexExtInspectStore
{
    public string Storage { get; }
    public DramenexExtCliStore Cli { get; }
    public DramenexExtDoctorCheckStore Doctor { get; }
    public DramenexExtTemplateStore Templates { get; }
    public Dictionary<string, InspectProject> Projects { get; }
    public Dictionary<string, InspectPackage> Packages { get; }
    public Dictionary<string, string> Files { get; }
    public bool Extracted { get; set; }
    public bool Instantiated { get; set; }
    /// <summary>
    /// There is no backing field; reads and writes go straight to the CLI store.
    /// </summary>
    public bool TelemetryOptIn
    {
        get => Cli.TelemetryOptIn;
        set => Cli.TelemetryOptIn = value;
    }
    public List<(string Operation, bool Ok, string Mode, int Size, bool Cancelled)> Invocations { get; } = new();

    public DramenexExtInspectStore(string storage = null)
    {
        // A null storage name becomes "brokered-memory", and that same name goes to both stores.
        Storage = storage ?? "brokered-memory";
        Cli = DramenexExtCli.CreateStore(Storage);
        Doctor = DramenexExtDoctorCheck.CreateStore(Storage);
        // Templates is the doctor store's own instance, so the two share it.
        Templates = Doctor.Templates;
        Projects = DramenexExtInspect.DefaultProjects();
        Packages = DramenexExtInspect.DefaultPackages();
        Files = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// The cancelled flag defaults to false and contractVersion to null, and both are passed
    /// through with argv unchanged.
    /// </summary>
    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object contractVersion = null) => DramenexExtInspect.Run(this, argv, cancelled, contractVersion);
}
