/*
 * Checks a module manifest's requirements against what a host offers. HostOffer holds the host's
 * service keys and capability ids, and ForDevHost supplies a fixed service set with no
 * capabilities. Validate splits each requirement at its first dot into a root and a suffix.
 * Capability roots are granted by suffix when the host offers that id; other roots are mapped
 * through RequirementRoots, where singular aliases fold to plural keys, and checked against the
 * offered services. Blank, forbidden shared-database, unknown and unprovided requirements each add
 * a diagnostic, and Ok is true only when there are none.
 */
namespace Dramenex.ServiceCatalog;

/// <summary>Services and capabilities a host offers to modules.</summary>
public sealed record HostOffer(
    IReadOnlySet<string> Services,
    IReadOnlySet<string> Capabilities)
{
    /// <summary>
    /// Both sets ignore case. The capability set is empty, so every capability requirement fails
    /// against the dev host.
    /// </summary>
    public static HostOffer ForDevHost()
        => new(
            Services: new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "logging",
                "health",
                "storage",
                "relationalDb",
                "config",
                "secrets",
                "notifications",
                "jobs",
                "ui",
                "workers",
                "events"
            },
            Capabilities: new HashSet<string>(StringComparer.OrdinalIgnoreCase));
}

public sealed record ModuleHandshakeResult(
    bool Ok,
    IReadOnlyList<ManifestValidationError> Diagnostics,
    IReadOnlyList<string> GrantedCapabilities);

public sealed class ModuleHandshakeValidator
{
    /// <summary>Maps manifest requirement roots to service keys used in <see cref="HostOffer.Services"/>.</summary>
    private static readonly Dictionary<string, string> RequirementRoots = new(StringComparer.OrdinalIgnoreCase)
    {
        ["logging"] = "logging",
        ["health"] = "health",
        ["storage"] = "storage",
        ["relationalDb"] = "relationalDb",
        ["config"] = "config",
        ["secrets"] = "secrets",
        ["secret"] = "secrets",
        ["notifications"] = "notifications",
        ["notification"] = "notifications",
        ["jobs"] = "jobs",
        ["job"] = "jobs",
        ["ui"] = "ui",
        ["workers"] = "workers",
        ["worker"] = "workers",
        ["capabilities"] = "capabilities",
        ["capability"] = "capabilities",
        ["events"] = "events",
        ["event"] = "events"
    };

    /// <summary>
    /// Diagnostics accumulate across all requirements instead of stopping at the first failure.
    /// </summary>
    public ModuleHandshakeResult Validate(ModuleManifest manifest, HostOffer host)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(host);

        var diagnostics = new List<ManifestValidationError>();
        var granted = new List<string>();

        foreach (var req in manifest.Requires)
        {
            if (string.IsNullOrWhiteSpace(req))
            {
                diagnostics.Add(new ManifestValidationError("requires", "Empty requirement."));
                continue;
            }

            // This check runs before root parsing, so a forbidden requirement gets its own message
            // instead of being reported as an unknown service.
            if (ModuleManifestValidator.IsForbiddenSharedDbRequirement(req))
            {
                diagnostics.Add(new ManifestValidationError(
                    "requires:" + req,
                    "Shared SQL / read-model access is not part of the public module SDK. Use 'relationalDb.module' + events + capabilities."));
                continue;
            }

            // Only the first dot splits: "relationalDb.module" gives root "relationalDb", and
            // "storage" gives root "storage" with an empty suffix. Service suffixes play no
            // further part.
            var dot = req.IndexOf('.');
            var root = dot < 0 ? req : req.Substring(0, dot);
            var suffix = dot < 0 ? string.Empty : req.Substring(dot + 1);
            // Only the roots "capability" and "capabilities", in any case, grant anything. Both are
            // checked against the host capabilities here.
            if (string.Equals(root, "capability", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(root, "capabilities", StringComparison.OrdinalIgnoreCase))
            {
                if (suffix.Length == 0)
                {
                    diagnostics.Add(new ManifestValidationError("requires:" + req, "Empty capability id."));
                    continue;
                }

                // The suffix keeps any further dots, so "capability.fs.read" asks for "fs.read";
                // case handling follows the host set's comparer.
                if (!host.Capabilities.Contains(suffix))
                    diagnostics.Add(new ManifestValidationError(
                        "requires:" + req,
                        $"Host cannot grant capability '{suffix}'."));
                else
                    granted.Add(suffix);
                continue;
            }

            // The lookup ignores case, so "Logging" and "log" are treated differently: the first
            // maps to "logging", and the second is unknown.
            if (!RequirementRoots.TryGetValue(root, out var serviceKey))
            {
                diagnostics.Add(new ManifestValidationError(
                    "requires:" + req,
                    $"Unknown platform service '{root}'."));
                continue;
            }

            // A root mapped to the capabilities key is exempt because it is not a host service.
            if (!string.Equals(serviceKey, "capabilities", StringComparison.Ordinal) &&
                !host.Services.Contains(serviceKey))
                diagnostics.Add(new ManifestValidationError(
                    "requires:" + req,
                    $"Host does not provide service '{serviceKey}'."));
        }

        // Granted capabilities are returned even when Ok is false, and duplicate requirements
        // produce duplicate entries.
        return new ModuleHandshakeResult(
            Ok: diagnostics.Count == 0,
            Diagnostics: diagnostics,
            GrantedCapabilities: granted);
    }
}
