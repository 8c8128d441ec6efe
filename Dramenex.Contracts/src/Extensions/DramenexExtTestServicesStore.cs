/*
 * Groups test stores for the CLI, package format, signing and test areas, each created from one
 * optional storage path. It also holds fake files seeded under a catalog id, an HTTP call counter
 * and an invocation list. Run passes this instance to DramenexExtTestServices.Run, so that helper
 * works against the shared state held here.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

public sealed class DramenexExtTestServicesStore
{
    public DramenexExtTestServicesStore(string? storage = null)
    {
        Cli = DramenexExtCli.CreateStore(storage);
        Packages = DramenexExtPackageFormat.CreateStore(storage);
        // Seeding needs Packages, so it has to come after that store is created.
        DramenexExtTestServices.SeedPackageInputs(Packages);
        Signing = DramenexExtSigning.CreateStore(storage);
        Test = DramenexExtTest.CreateStore(storage);
        CatalogId = "dev.example.fakes";
        // Files are built from CatalogId, so the id is set first; changing CatalogId later does
        // not reseed Files.
        Files = DramenexExtTestServices.SeedFakeFiles(CatalogId);
    }

    public DramenexExtCliStore Cli { get; }

    public DramenexExtPackageFormatStore Packages { get; }

    public DramenexExtSigningStore Signing { get; }

    public DramenexExtTestStore Test { get; }

    /// <summary>
    /// Storage is read from the CLI store, not taken from the constructor argument.
    /// </summary>
    public string Storage => Cli.Storage;

    public bool TelemetryOptIn
    {
        // Reads and writes go through to the CLI store, so both always agree.
        get => Cli.TelemetryOptIn;
        set => Cli.TelemetryOptIn = value;
    }

    public int HttpCalls { get; set; }

    public string CatalogId { get; set; }

    public Dictionary<string, string> Files { get; }

    public List<(string Method, bool NoNetwork, string RequestId, int TimeoutSeconds, bool Yes)> Invocations { get; } = new();

    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
        => DramenexExtTestServices.Run(this, argv, cancelled, contractVersion);
}
