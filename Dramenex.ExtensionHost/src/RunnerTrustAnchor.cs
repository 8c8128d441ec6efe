namespace Dramenex.ExtensionHost;
using System.Text.Json;

/// <summary>One embedded runner artifact digest.</summary>
public sealed record RunnerPin(string Rid, string Sha256);

/// <summary>Production trust providers for prepared runner binaries.
/// <see cref="Pinned"/> is the only provider that proves artifact integrity:
/// its embedded map must contain the exact manifest RID and its bytes must
/// match that pin before the host can publish successful startup.
/// <see cref="DevelopmentLayout"/> is for attached tests/dev layouts; it still
/// runs manifest/path/size/file-hash checks but makes no pin claim.
/// Beware: this accepts any runner produced into the layout out of band.
/// <see cref="None"/> rejects every runner and is the fail-safe result when
/// no pins are embedded.</summary>
public enum RunnerTrustKind { None, Pinned, DevelopmentLayout }

/// <summary>
/// Instances come only from the static members and factories, and Kind is fixed at construction.
/// </summary>
public sealed class RunnerTrustAnchor
{
    /// <summary>Environment variable that, when set to
    /// <see cref="DevelopmentLayoutValue"/> and no pins are embedded, selects
    /// the development layout anchor.</summary>
    public const string DevelopmentLayoutEnvironment =
        "DRAMENEX_EXTENSION_HOST_TRUST";
    public const string DevelopmentLayoutValue = "development-layout";
    public const string EmbeddedPinsResource = "dramenex.runner-pins.json";
    /// <summary>
    /// None and DevelopmentLayout use empty pin maps, so PinFor returns null for both.
    /// </summary>
    public static RunnerTrustAnchor None { get; } = new(
        RunnerTrustKind.None,
        new Dictionary<string, string>());
    /// <summary>Attached tests/dev layouts use this explicit caller selection.
    /// It still verifies manifest, size, and file hashes.</summary>
    public static RunnerTrustAnchor DevelopmentLayout { get; } = new(
        RunnerTrustKind.DevelopmentLayout,
        new Dictionary<string, string>());

    private readonly IReadOnlyDictionary<string, string> _pins;

    private RunnerTrustAnchor(
        RunnerTrustKind kind,
        IReadOnlyDictionary<string, string> pins)
    {
        Kind = kind;
        _pins = pins;
    }

    public RunnerTrustKind Kind { get; }

    /// <summary>The embedded pin for an exact canonical RID, when the
    /// anchor is explicitly Pinned.</summary>
    public string? PinFor(string rid)
    {
        return _pins.TryGetValue(rid, out string? sha256) ? sha256 : null;
    }

    public bool AllowsDevelopmentLayoutProbe => Kind == RunnerTrustKind.DevelopmentLayout;

    public static RunnerTrustAnchor FromPins(IEnumerable<RunnerPin> pins)
    {
        ArgumentNullException.ThrowIfNull(pins);
        // RID keys are case-insensitive, and when a RID repeats the last pin wins. Hashes are
        // lower-cased so they match Sha256File output.
        var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (RunnerPin pin in pins)
        {
            dictionary[pin.Rid] = pin.Sha256.ToLowerInvariant();
        }

        // Zero usable pins gives None, never a Pinned anchor with an empty map.
        return dictionary.Count == 0
            ? None
            : new RunnerTrustAnchor(RunnerTrustKind.Pinned, dictionary);
    }

    /// <summary>Reads the embedded pin resource. A build without the resource
    /// cannot create a Pinned anchor by mistake.</summary>
    public static RunnerTrustAnchor Embedded()
    {
        using Stream? stream = typeof(RunnerTrustAnchor).Assembly
            .GetManifestResourceStream(EmbeddedPinsResource);
        if (stream is null)
        {
            return None;
        }

        using StreamReader reader = new(stream);
        return FromPinsJson(reader.ReadToEnd());
    }

    public static RunnerTrustAnchor FromPinsJson(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // Invalid JSON throws from Parse. A missing or non-array "runners" yields zero pins and
        // therefore None.
        using var document = JsonDocument.Parse(json);
        var pins = new List<RunnerPin>();
        if (document.RootElement.TryGetProperty("runners", out JsonElement runners) &&
            runners.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in runners.EnumerateArray())
            {
                // Entries with no rid, an empty rid or no sha256 are skipped without error.
                if (!item.TryGetProperty("rid", out JsonElement ridElement))
                {
                    continue;
                }

                string? rid = ridElement.GetString();
                if (string.IsNullOrEmpty(rid) ||
                    !item.TryGetProperty("sha256", out JsonElement hashElement))
                {
                    continue;
                }

                string? sha256 = hashElement.GetString();
                // Only the length is checked: 64 characters, the hex length of a SHA-256 digest.
                // Null or other lengths drop the entry.
                if (sha256 is { Length: 64 })
                {
                    pins.Add(new RunnerPin(rid, sha256));
                }
            }
        }

        return FromPins(pins);
    }

    /// <summary>Ordinary startup prefers the embedded Pinned anchor and permits
    /// DevelopmentLayout only when the environment variable opts in.</summary>
    public static RunnerTrustAnchor Ambient()
    {
        // Once pins are embedded, the environment variable has no effect.
        RunnerTrustAnchor embedded = Embedded();
        if (embedded.Kind == RunnerTrustKind.Pinned)
        {
            return embedded;
        }

        // Compared case-insensitively; an unset variable or any other value gives None.
        return string.Equals(
                   Environment.GetEnvironmentVariable(DevelopmentLayoutEnvironment),
                   DevelopmentLayoutValue,
                   StringComparison.OrdinalIgnoreCase)
            ? DevelopmentLayout
            : None;
    }

    /// <summary>Pinned compares against this runtime's embedded pin.
    /// DevelopmentLayout deliberately verifies no integrity digest.</summary>
    public void Verify(VerifiedRunnerArtifact artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        switch (Kind)
        {
            case RunnerTrustKind.None:
                throw new InvalidOperationException("runner-trust-anchor-missing");
            // Returns without reading the file or comparing any digest.
            case RunnerTrustKind.DevelopmentLayout:
                return;
            case RunnerTrustKind.Pinned:
                string rid = artifact.Runner.Rid ?? RunnerArtifactResolver.CurrentRid;
                if (!_pins.TryGetValue(rid, out string? expected))
                {
                    throw new InvalidOperationException("runner-not-pinned:" + rid);
                }

                // The file is hashed again here rather than reusing the digest from VerifyFile.
                string actual = RunnerArtifactResolver.Sha256File(artifact.ExecutablePath);
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("runner-pin-mismatch:" + rid);
                }

                return;
            default:
                return;
        }
    }
}
