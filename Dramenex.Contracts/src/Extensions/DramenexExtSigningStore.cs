/*
 * Holds the mutable state that one signing CLI session works on. Its CLI store and package-format
 * store are both created from the same optional storage value. It also keeps ordinal-keyed maps of
 * files, key records, secret seeds and CI slots, the current signed and unsigned package with its
 * root and digest, call counters and an invocation log. Run passes the store itself to
 * DramenexExtSigning.Run, so commands read and change this shared state. Storage and
 * TelemetryOptIn forward to Cli and keep no copy of their own.
 */
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// String fields default to empty or fixed words rather than null; only Predecessor and Successor
/// are nullable.
/// </summary>
public sealed class DramenexExtSigningKeyRecord
{
    public string KeyId { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string Status { get; set; } = "active";
    public string Source { get; set; } = "create";
    public string Root { get; set; } = "";
    public string? Predecessor { get; set; }
    public string? Successor { get; set; }
}

public sealed class DramenexExtSigningCiSlot
{
    /// <summary>
    /// A new slot has class "test" and a null Seed until one is assigned.
    /// </summary>
    public string KeyClass { get; set; } = "test";
    public byte[]? Seed { get; set; }
}

public sealed class DramenexExtSigningStore
{
    public DramenexExtSigningStore(string? storage = null)
    {
        Cli = DramenexExtCli.CreateStore(storage);
        Packages = SeedPackages(storage);

        // Keys are compared ordinally, so ids that differ only by case are separate entries.
        Files = new(StringComparer.Ordinal);
        Records = new(StringComparer.Ordinal);
        Secrets = new(StringComparer.Ordinal);
        CiSlots = new(StringComparer.Ordinal);
        Invocations = new();
    }

    public DramenexExtCliStore Cli { get; }

    public DramenexExtPackageFormatStore Packages { get; }

    public string Storage => Cli.Storage;

    /// <summary>
    /// Writing this changes Cli directly, so the two can never disagree.
    /// </summary>
    public bool TelemetryOptIn { get => Cli.TelemetryOptIn; set => Cli.TelemetryOptIn = value; }

    public Dictionary<string, string> Files { get; }

    public Dictionary<string, DramenexExtSigningKeyRecord> Records { get; }

    public Dictionary<string, byte[]> Secrets { get; }

    public Dictionary<string, DramenexExtSigningCiSlot> CiSlots { get; }

    public JsonObject? SignedPackage { get; set; }

    public JsonObject? UnsignedPackage { get; set; }

    public string? PackageRoot { get; set; }

    public string? PackageDigest { get; set; }

    public int RemotePublishAttempts { get; set; }

    public int HttpCalls { get; set; }

    public List<(string Path, bool Remote, string Source, int Code, bool Cancelled)> Invocations { get; }

    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null) =>
        DramenexExtSigning.Run(this, argv, cancelled, contractVersion);

    /// <summary>
    /// Builds a fixed sample package. PackageId and Version match the id and version inside
    /// dramenex.extension.json. Each input, trailing newline included, is used exactly as written.
    /// </summary>
    private static DramenexExtPackageFormatStore SeedPackages(string? storage)
    {
        var packages = DramenexExtPackageFormat.CreateStore(storage);
        packages.PackageId = "dev.example.canonical";
        packages.Version = "1.0.0";
        packages.Inputs["assets/icon.json"] = "{\"kind\":\"icon\",\"title\":\"Canonical\"}\n";
        packages.Inputs["dramenex.extension.json"] = "{\"id\":\"dev.example.canonical\",\"license\":\"MIT\",\"name\":\"Canonical\",\"version\":\"1.0.0\"}\n";
        packages.Inputs["lock.json"] = "{\"contract\":\"dramenex.extensions.cli\",\"contractVersion\":1,\"schemaVersion\":2}\n";
        packages.Inputs["schemas/config.json"] = "{\"type\":\"object\"}\n";
        return packages;
    }
}
