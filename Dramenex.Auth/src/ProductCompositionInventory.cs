using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Cell.Db;

namespace Dramenex.Auth;

public sealed record ProductCompositionPresence(
    string ApplicationId,
    string? ProductVersion,
    string? ShellProtocol,
    string? PlatformProtocol,
    bool Compatible);

public static class ProductCompositionInventory
{
    public const string InstalledApplicationsEnv = "DRAMENEX_INSTALLED_APPLICATIONS";

    public static IReadOnlyList<string> DiscoverPresentApplicationIds(string homeDirectory, bool allowDevelopmentInventory = false)
        => DiscoverCompositions(homeDirectory, allowDevelopmentInventory).Select(static item => item.ApplicationId).ToArray();

    /// <summary>
    /// Returns an empty list unless development inventory is explicitly allowed or suite
    /// development mode is on. inventory.json is parsed separately by ReadProductVersion, by
    /// ReadProtocolCompatibility and again below.
    /// </summary>
    public static IReadOnlyList<ProductCompositionPresence> DiscoverCompositions(string homeDirectory, bool allowDevelopmentInventory = false)
    {
        if (!allowDevelopmentInventory && !SuiteDevelopmentMode.IsEnabled)
            return [];
        // Later sources overwrite earlier ones for the same id, so a composition file wins over
        // the inventory, which wins over the environment variable.
        var present = new Dictionary<string, ProductCompositionPresence>(StringComparer.Ordinal);
        var productVersion = ReadProductVersion(homeDirectory);
        var compatibility = ReadProtocolCompatibility(homeDirectory);
        foreach (var item in ParseEnv(Environment.GetEnvironmentVariable(InstalledApplicationsEnv)))
            TryAddComposition(present, item, productVersion, compatibility.shellProtocol, compatibility.platformProtocol);

        var suite = Path.Combine(homeDirectory, "suite");
        var inventory = Path.Combine(suite, "inventory.json");
        if (File.Exists(inventory) && TryRead(inventory, out var document))
        {
            using (document)
            {
                if (document.RootElement.TryGetProperty("applications", out var applications) && applications.ValueKind == JsonValueKind.Array)
                    foreach (var item in applications.EnumerateArray())
                    {
                        // A plain string entry takes the top-level version and protocols. An
                        // object entry may override them, but a productVersion property replaces
                        // the top-level version whenever it is present, while blank protocol
                        // values fall back to the top-level ones.
                        if (item.ValueKind == JsonValueKind.String)
                            TryAddComposition(present, item.GetString(), productVersion, compatibility.shellProtocol, compatibility.platformProtocol);
                        else if (item.ValueKind == JsonValueKind.Object)
                        {
                            var applicationId = item.TryGetProperty("applicationId", out var app) ? app.GetString() : null;
                            var version = item.TryGetProperty("productVersion", out var v) ? v.GetString() : productVersion;
                            var shell = item.TryGetProperty("shellProtocol", out var se) && !string.IsNullOrWhiteSpace(se.GetString()) ? se.GetString() : compatibility.shellProtocol;
                            var platform = item.TryGetProperty("platformProtocol", out var pe) && !string.IsNullOrWhiteSpace(pe.GetString()) ? pe.GetString() : compatibility.platformProtocol;
                            TryAddComposition(present, applicationId, version, shell, platform);
                        }
                    }
            }
        }

        var compositions = Path.Combine(suite, "compositions");
        if (Directory.Exists(compositions))
            foreach (var file in Directory.EnumerateFiles(compositions, "*.json"))
            {
                if (!TryRead(file, out var doc))
                    continue;
                using (doc)
                {
                    var root = doc.RootElement;
                    // Only files declaring contractKind app-composition are used, and each always
                    // takes the top-level protocols. Unreadable or unparsable files are skipped.
                    if (!root.TryGetProperty("contractKind", out var kind) || !string.Equals(kind.GetString(), "app-composition", StringComparison.Ordinal))
                        continue;
                    if (!TryValidateComposition(root))
                        continue;
                    var applicationId = root.TryGetProperty("applicationId", out var app) ? app.GetString() : null;
                    var version = root.TryGetProperty("productVersion", out var v) ? v.GetString() : productVersion;
                    TryAddComposition(present, applicationId, version, compatibility.shellProtocol, compatibility.platformProtocol);
                }
            }

        // Sorting by ordinal id makes the result independent of source and directory enumeration
        // order.
        return present.Values.OrderBy(static item => item.ApplicationId, StringComparer.Ordinal).ToArray();
    }

    public static string? ReadProductVersion(string homeDirectory)
    {
        var inventory = Path.Combine(homeDirectory, "suite", "inventory.json");
        if (!File.Exists(inventory) || !TryRead(inventory, out var document)) return null;
        using (document) return document.RootElement.TryGetProperty("productVersion", out var version) ? version.GetString() : null;
    }

    /// <summary>
    /// Falls back to suite.shell.v1 and platform.protocol.v1 when the file or a property is missing
    /// or blank.
    /// </summary>
    public static (string shellProtocol, string platformProtocol) ReadProtocolCompatibility(string homeDirectory)
    {
        var inventory = Path.Combine(homeDirectory, "suite", "inventory.json");
        var shell = "suite.shell.v1";
        var platform = "platform.protocol.v1";
        if (File.Exists(inventory) && TryRead(inventory, out var document))
        {
            using (document)
            {
                if (document.RootElement.TryGetProperty("shellProtocol", out var shellProperty) && !string.IsNullOrWhiteSpace(shellProperty.GetString()))
                    shell = shellProperty.GetString()!;
                if (document.RootElement.TryGetProperty("platformProtocol", out var platformProperty) && !string.IsNullOrWhiteSpace(platformProperty.GetString()))
                    platform = platformProperty.GetString()!;
            }
        }
        return (shell, platform);
    }

    /// <summary>
    /// Skips blank ids and ids that are not seedable products, after trimming. The compatibility
    /// flag is computed from the protocols passed in, so an entry's fallbacks affect it.
    /// </summary>
    private static void TryAddComposition(
        Dictionary<string, ProductCompositionPresence> present,
        string? applicationId,
        string? productVersion,
        string? shellProtocol,
        string? platformProtocol)
    {
        if (string.IsNullOrWhiteSpace(applicationId)) return;
        var id = applicationId.Trim();
        if (!RegisteredApplications.IsSeedableProduct(id)) return;
        present[id] = new ProductCompositionPresence(
            id,
            productVersion,
            shellProtocol,
            platformProtocol,
            ProtocolCompatibilityEvaluator.IsCompatible(shellProtocol, platformProtocol));
    }

    /// <summary>
    /// Rejects a composition only when shellProfile and mountMode are both present, both non-null,
    /// and different; missing either property passes.
    /// </summary>
    private static bool TryValidateComposition(System.Text.Json.JsonElement root)
    {
        if (root.TryGetProperty("shellProfile", out var shellProfile) && root.TryGetProperty("mountMode", out var mountMode))
        {
            var profile = shellProfile.GetString();
            var mount = mountMode.GetString();
            if (profile is not null && mount is not null && profile != mount) return false;
        }
        return true;
    }

    /// <summary>
    /// Splits the variable on commas, trimming and dropping empty items, so " app.a, ,app.b" yields
    /// app.a and app.b.
    /// </summary>
    private static IEnumerable<string?> ParseEnv(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) yield break;
        foreach (var item in value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)) yield return item;
    }

    /// <summary>
    /// Only I/O, access and JSON errors become false; any other exception propagates.
    /// </summary>
    private static bool TryRead(string path, out JsonDocument? document)
    {
        document = null;
        try { document = JsonDocument.Parse(File.ReadAllText(path)); return true; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }
}

public static class ProductCompositionLifecycleManager
{
    /// <summary>
    /// The installer always runs, whatever the mode. The file writes below happen only in suite
    /// development mode.
    /// </summary>
    public static async Task ApplyAsync(
        CellDatabaseOptions options,
        string homeDirectory,
        IReadOnlyList<ProductCompositionPresence> wanted,
        IInstalledPackageDigestLookup? digests = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(wanted);
        var installer = new ProductInstallAuthority(options, null, digests);
        await installer.ApplyWantedAsync(homeDirectory, wanted, cancellationToken).ConfigureAwait(false);
        if (!SuiteDevelopmentMode.IsEnabled) return;

        var suite = Path.Combine(homeDirectory, "suite");
        var compositions = Path.Combine(suite, "compositions");
        Directory.CreateDirectory(compositions);
        var applications = new JsonArray();
        foreach (var entry in wanted.Where(static entry => RegisteredApplications.IsSeedableProduct(entry.ApplicationId)))
        {
            // Each seedable entry is recorded in the new inventory array and gets its own
            // composition file. Both profile fields are written as full-shell, so
            // TryValidateComposition accepts the file, and productId drops an app. prefix, as in
            // app.notes becoming notes.
            applications.Add(new JsonObject
            {
                ["applicationId"] = entry.ApplicationId,
                ["productVersion"] = entry.ProductVersion,
                ["shellProtocol"] = entry.ShellProtocol,
                ["platformProtocol"] = entry.PlatformProtocol
            });
            await File.WriteAllTextAsync(Path.Combine(compositions, SafeFileName(entry.ApplicationId) + ".json"), new JsonObject
            {
                ["contractKind"] = "app-composition",
                ["applicationId"] = entry.ApplicationId,
                ["productId"] = entry.ApplicationId.StartsWith("app.", StringComparison.Ordinal) ? entry.ApplicationId[4..] : entry.ApplicationId,
                ["shellProfile"] = "full-shell",
                ["mountMode"] = "full-shell",
                ["productVersion"] = entry.ProductVersion
            }.ToJsonString(new() { WriteIndented = true }), cancellationToken).ConfigureAwait(false);
        }
        // Composition files whose name matches no wanted id are deleted, after the wanted files
        // are written. The comparison uses every wanted entry, seedable or not.
        foreach (var file in Directory.EnumerateFiles(compositions, "*.json"))
        {
            var name = Path.GetFileNameWithoutExtension(file);
            if (wanted.All(item => SafeFileName(item.ApplicationId) != name)) File.Delete(file);
        }
        // The inventory is written last with fixed protocol strings and no top-level
        // productVersion, so ReadProductVersion then returns null and versions come only from each
        // entry.
        await File.WriteAllTextAsync(Path.Combine(suite, "inventory.json"), new JsonObject
        {
            ["applications"] = applications,
            ["shellProtocol"] = "suite.shell.v1",
            ["platformProtocol"] = "platform.protocol.v1"
        }.ToJsonString(new() { WriteIndented = true }), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Dots become dashes, so app.notes is stored as app-notes.json; the deletion step compares
    /// names in this same form.
    /// </summary>
    private static string SafeFileName(string applicationId) => applicationId.Replace('.', '-');
}
