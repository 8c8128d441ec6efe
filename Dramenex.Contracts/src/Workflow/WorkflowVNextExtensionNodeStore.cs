/*
 * Keeps an in-memory, lock-guarded registry of workflow extension node packages, the graphs whose
 * nodes bind to them, and per-package health state, and answers JSON command documents with an
 * ExtensionNodeDecision. Every public entry point ends in Dispatch while holding _gate. The typed
 * helpers stamp a command name and default identity into the request, and Install reshapes a
 * package into an install document. Dispatch validates the envelope, authorizes the command and
 * routes to one handler. Install and update pass a package through ABI negotiation, dependency
 * resolution and health composition before recording a version keyed by digest; binding pins a
 * node to the digest the palette currently offers, publishing marks a graph so its pins are
 * reported, and invoke resolves the pinned version. The palette and its guest view are rebuilt
 * from _packages on every call rather than cached.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Contracts.Extensions;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Brokered-memory model for the real app-api extension-node boundary.
/// </summary>
public sealed class WorkflowVNextExtensionNodeStore
{
    /// <summary>
    /// Identity and clock defaults: Dispatch uses them whenever a command omits profile,
    /// applicationId, accountId or now, and WithIdentity fills the first three into typed requests.
    /// </summary>
    private readonly string _accountId;
    private readonly string _applicationId;
    private readonly string _profile;
    private readonly long _now;
    /// <summary>
    /// Single monitor serializing all commands. Apply and Install take it, and every handler below
    /// assumes it is held, since the dictionaries, the health catalog, the health store and _seq
    /// are mutated with no further locking.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Installed packages by packageId. Revoked packages stay here with Status "revoked", so pinned
    /// versions and inspect still resolve them. A fresh install replaces the whole record,
    /// including its earlier versions.
    /// </summary>
    private readonly Dictionary<string, NodePackage> _packages = new(StringComparer.Ordinal);
    /// <summary>
    /// Graphs by graphId, created lazily by the first bind that names them.
    /// </summary>
    private readonly Dictionary<string, GraphState> _graphs = new(StringComparer.Ordinal);
    /// <summary>
    /// Health state shared by every ComposeHealth call, so opened subjects and applied reports
    /// accumulate across commands.
    /// </summary>
    private readonly ExtensionHealthStore _health = new();
    /// <summary>
    /// Holds at most one entry per digest (see MergeCatalog); ComposeHealth hands a deep copy of it
    /// to each health command.
    /// </summary>
    private readonly List<JsonObject> _healthCatalog = [];
    /// <summary>
    /// Shared counter for binding and invocation ids, so both kinds draw from one sequence: a first
    /// bind yields "wbind_1" and a following invoke "winv_2".
    /// </summary>
    private int _seq;

    /// <summary>
    /// Seeding installs the demo package through the normal Apply path under a fixed designer
    /// profile and application id, so the seed must pass the same validation as any install. The
    /// returned decision is discarded, so a denied seed leaves no package installed without
    /// raising.
    /// </summary>
    public WorkflowVNextExtensionNodeStore(string accountId, string applicationId, string profile, bool seed, long now)
    {
        _accountId = accountId;
        _applicationId = applicationId;
        _profile = profile;
        _now = now;
        if (seed)
        {
            var demo = WorkflowVNextExtensionNodes.CreateDemoPackage(null);
            Apply(InstallDocument(demo, "workflow-designer", "app.dramenex-workflow-designer", accountId, now));
        }
    }

    /// <summary>
    /// Entry point for raw command documents; the typed helpers below also route through here.
    /// </summary>
    public ExtensionNodeDecision Apply(JsonElement document)
    {
        lock (_gate)
        {
            return Dispatch(document);
        }
    }

    /// <summary>
    /// The given package is used only when it is a JSON object; anything else, including the
    /// default value, installs the demo package. The install document always carries the store's
    /// own profile, application, account and _now. Dispatch is called directly because the lock is
    /// already held.
    /// </summary>
    public ExtensionNodeDecision Install(JsonElement input = default)
    {
        lock (_gate)
        {
            var package = input.ValueKind == JsonValueKind.Object ? input : WorkflowVNextExtensionNodes.CreateDemoPackage(null);
            return Dispatch(InstallDocument(package, _profile, _applicationId, _accountId, _now));
        }
    }

    /// <summary>
    /// Each typed helper only fixes the command name and fills default identity; all validation
    /// happens in Dispatch.
    /// </summary>
    public ExtensionNodeDecision ListPalette(JsonElement request = default) => Apply(WithIdentity("listPalette", request));

    public ExtensionNodeDecision Bind(JsonElement request) => Apply(WithIdentity("bind", request));

    public ExtensionNodeDecision PublishGraph(JsonElement request = default) => Apply(WithIdentity("publishGraph", request));

    public ExtensionNodeDecision Invoke(JsonElement request) => Apply(WithIdentity("invoke", request));

    public ExtensionNodeDecision Inspect(JsonElement request = default) => Apply(WithIdentity("inspect", request));

    /// <summary>
    /// Works on a parsed copy of the request, or on an empty object when the request is not an
    /// object, so the caller's element is untouched. command is always overwritten. profile,
    /// applicationId and accountId are filled only when missing or JSON null, so a caller may name
    /// another identity, which Dispatch then authorizes. For example, passing
    /// {"command":"revoke","nodeId":"n2"} to Invoke still dispatches as invoke for node n2.
    /// </summary>
    private JsonElement WithIdentity(string command, JsonElement request)
    {
        var body = request.ValueKind == JsonValueKind.Object
            ? JsonNode.Parse(request.GetRawText())!.AsObject()
            : new JsonObject();
        body["command"] = command;
        body["profile"] ??= _profile;
        body["applicationId"] ??= _applicationId;
        body["accountId"] ??= _accountId;
        return WorkflowVNextExtensionNodes.El(body);
    }

    /// <summary>
    /// Moves contribution, dependencies and health out of the package object up to the top level of
    /// an install command, where Upsert reads them, and stamps the given identity and time. Each
    /// value is cloned so the lifted node has no parent in the package object. A property that
    /// holds JSON null is dropped rather than forwarded.
    /// </summary>
    private static JsonElement InstallDocument(JsonElement packageValue, string profile, string applicationId, string accountId, long now)
    {
        var pkg = JsonNode.Parse(packageValue.GetRawText())!.AsObject();
        JsonNode? contribution = null;
        if (pkg.TryGetPropertyValue("contribution", out var c))
        {
            contribution = c?.DeepClone();
            pkg.Remove("contribution");
        }

        JsonNode? dependencies = null;
        if (pkg.TryGetPropertyValue("dependencies", out var d))
        {
            dependencies = d?.DeepClone();
            pkg.Remove("dependencies");
        }

        JsonNode? health = null;
        if (pkg.TryGetPropertyValue("health", out var h))
        {
            health = h?.DeepClone();
            pkg.Remove("health");
        }

        var body = new JsonObject
        {
            ["command"] = "install",
            ["profile"] = profile,
            ["applicationId"] = applicationId,
            ["accountId"] = accountId,
            ["now"] = now,
            ["package"] = pkg,
        };
        if (contribution is not null)
        {
            body["contribution"] = contribution;
        }

        if (dependencies is not null)
        {
            body["dependencies"] = dependencies;
        }

        if (health is not null)
        {
            body["health"] = health;
        }

        return WorkflowVNextExtensionNodes.El(body);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: shape, allowed top-level keys, leak
    /// scan, command name, authorization, client-boundary inspection, accountId format, then now. A
    /// request with an unknown key is therefore rejected before any leak scan or authorization, and
    /// authorization sees the effective profile and application after defaults are applied.
    /// </summary>
    private ExtensionNodeDecision Dispatch(JsonElement document)
    {
        if (document.ValueKind != JsonValueKind.Object)
        {
            return WorkflowVNextExtensionNodes.Denied("not_object", "Extension node command must be an object.", "/");
        }

        foreach (var property in document.EnumerateObject())
        {
            // "kind" and "expected" are accepted at the top level in addition to the request keys;
            // any other name fails with a pointer to that property.
            if (property.Name is not ("kind" or "expected") && !WorkflowVNextExtensionNodes.IsRequestKey(property.Name))
            {
                return WorkflowVNextExtensionNodes.Denied("unknown_field", $"Unknown field {property.Name}.", "/" + property.Name);
            }
        }

        if (WorkflowVNextExtensionNodes.TryScanLeak(document, "/", out var leak))
        {
            return leak;
        }

        // "operation" is read only as an alias when "command" is absent.
        var command = WorkflowVNextExtensionNodes.Str(document, "command") ?? WorkflowVNextExtensionNodes.Str(document, "operation");
        if (command is null || !WorkflowVNextExtensionNodes.Commands.Contains(command))
        {
            return WorkflowVNextExtensionNodes.Denied("unknown_command", $"Unknown extension node command {command}.".Trim(), "/command");
        }

        var profile = WorkflowVNextExtensionNodes.Str(document, "profile") ?? _profile;
        var applicationId = WorkflowVNextExtensionNodes.Str(document, "applicationId") ?? _applicationId;
        var accountId = WorkflowVNextExtensionNodes.Str(document, "accountId") ?? _accountId;
        // PrivilegeFor maps the command to the privilege checked here, and any non-null problem is
        // returned as it stands.
        var problem = WorkflowVNextExtensionNodes.Authorize(profile, applicationId, WorkflowVNextExtensionNodes.PrivilegeFor(command));
        if (problem is not null)
        {
            return WorkflowVNextExtensionNodes.Problem(problem);
        }

        var client = WorkflowVNextClient.InspectClientBoundary(document);
        if (client is not null)
        {
            return WorkflowVNextExtensionNodes.Denied(client.Code, client.Message, client.Path);
        }

        // An empty or absent accountId skips the format check; the store default is checked the
        // same way when it is non-empty.
        if (!string.IsNullOrEmpty(accountId) && !AccountOk(accountId))
        {
            return WorkflowVNextExtensionNodes.Denied("invalid_account_id", "accountId is invalid.", "/accountId");
        }

        // now defaults to the construction time. An explicit value must be a JSON integer that
        // fits in a long and is at least zero, so 1.5 or -1 is denied at /now, while null counts
        // as absent.
        var now = _now;
        if (document.TryGetProperty("now", out var nowValue) && nowValue.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
        {
            if (nowValue.ValueKind != JsonValueKind.Number || !nowValue.TryGetInt64(out now) || now < 0)
            {
                return WorkflowVNextExtensionNodes.Denied("unknown_field", "now must be a non-negative integer.", "/now");
            }
        }

        // The last arm catches every other accepted command, so any name in Commands not listed
        // here is handled as inspect.
        return command switch
        {
            "install" or "update" => Upsert(command, document, profile, applicationId, accountId, now),
            "revoke" => Revoke(document, profile),
            "listPalette" => List(document, profile),
            "bind" => BindNode(document, profile),
            "publishGraph" => Publish(document, profile),
            "invoke" => InvokeNode(document, profile),
            _ => InspectNode(document, profile),
        };
    }

    /// <summary>
    /// Accepts 2 to 128 characters: one lowercase letter or digit, then 1 to 127 lowercase letters,
    /// digits, dots, underscores or hyphens. "a" fails and "acct_7" passes.
    /// </summary>
    private static bool AccountOk(string accountId)
        => System.Text.RegularExpressions.Regex.IsMatch(accountId, "^[a-z0-9][a-z0-9._-]{1,127}$");

    /// <summary>
    /// Validates the package identity, reads the contribution, checks its invoke target, negotiates
    /// the ABI, resolves dependencies and composes health, and only then writes _packages. A denial
    /// before that write leaves the package table unchanged, though the health catalog and the
    /// health store may already hold this digest.
    /// </summary>
    private ExtensionNodeDecision Upsert(string command, JsonElement request, string profile, string applicationId, string accountId, long now)
    {
        if (!request.TryGetProperty("package", out var package) || package.ValueKind != JsonValueKind.Object)
        {
            return WorkflowVNextExtensionNodes.Denied("invalid_package", "Package must be an object.", "/package");
        }

        var packageId = WorkflowVNextExtensionNodes.Str(package, "packageId");
        var version = WorkflowVNextExtensionNodes.Str(package, "version");
        var digest = WorkflowVNextExtensionNodes.Str(package, "digest");
        // packageId allows no uppercase letters or underscores and needs at least 2 characters.
        if (packageId is null || !System.Text.RegularExpressions.Regex.IsMatch(packageId, "^[a-z0-9][a-z0-9.-]{1,127}$"))
        {
            return WorkflowVNextExtensionNodes.Denied("invalid_package_id", "packageId is invalid.", "/package/packageId");
        }

        if (version is null || !System.Text.RegularExpressions.Regex.IsMatch(version, @"^(\d+)\.(\d+)\.(\d+)"))
        {
            return WorkflowVNextExtensionNodes.Denied("invalid_version", "version must be semver.", "/package/version");
        }

        // Requires exactly "sha256:" followed by 64 lowercase hex digits; uppercase hex is denied.
        if (digest is null || !System.Text.RegularExpressions.Regex.IsMatch(digest, "^sha256:[0-9a-f]{64}$"))
        {
            return WorkflowVNextExtensionNodes.Denied("invalid_digest", "digest must be sha256:<hex>.", "/package/digest");
        }

        // A top-level contribution is taken whatever its kind and left to TryReadContribution. The
        // copy inside package is used only when the top level has none, and it must then be an
        // object. Documents built by InstallDocument take the top-level route whenever the package
        // carried a contribution.
        if (!request.TryGetProperty("contribution", out var raw) && (!package.TryGetProperty("contribution", out raw) || raw.ValueKind != JsonValueKind.Object))
        {
            return WorkflowVNextExtensionNodes.Denied("malicious_contribution", "Contribution contract must be an object.", "/contribution");
        }

        if (!WorkflowVNextExtensionNodes.TryReadContribution(raw, out var contribution, out var problemContribution))
        {
            return problemContribution!;
        }

        // These null-forgiving reads assume TryReadContribution returned an object whose
        // capabilities is an array of strings and whose spi and sidecarBinding are strings.
        var capabilities = contribution["capabilities"]!.AsArray().Select(item => item!.GetValue<string>()).ToList();
        var spiBinding = contribution["spi"]!.GetValue<string>();
        var sidecar = contribution["sidecarBinding"]!.GetValue<string>();
        // Rejects at install time the SPI, sidecar and capability combinations that InvokeNode
        // checks again at runtime.
        var invokeiguard = WorkflowVNextExtensionNodes.ValidateInvokeTarget(spiBinding, sidecar, capabilities);
        if (invokeiguard is not null)
        {
            return invokeiguard;
        }

        // Fails the install when the host cannot run the package ABI; on success, composed.abi is
        // stored with the version.
        var composed = ComposeAbi(package, contribution, accountId, applicationId, now);
        if (!composed.ok)
        {
            return composed.problem!;
        }

        // Dependencies are resolved only when they are given as an object at the top level;
        // otherwise this check is skipped. When a failed resolution omits fields, they fall back
        // to package_conflict and /dependencies.
        if (request.TryGetProperty("dependencies", out var deps) && deps.ValueKind == JsonValueKind.Object)
        {
            var resolution = ExtensionDependencyResolver.Resolve(deps);
            if (!resolution.Ok)
            {
                return WorkflowVNextExtensionNodes.Denied(resolution.Code ?? "package_conflict", resolution.Message ?? "Dependency graph is blocked.", resolution.Pointer ?? "/dependencies");
            }
        }

        // Health principal for this package under the caller's identity, always using instance
        // "inst.default".
        var principal = new JsonObject
        {
            ["accountId"] = accountId,
            ["applicationId"] = applicationId,
            ["packageId"] = packageId,
            ["contributionId"] = contribution["id"]!.GetValue<string>(),
            ["instanceId"] = "inst.default",
            ["digest"] = digest,
        };
        var healthItem = new JsonObject
        {
            ["packageId"] = packageId,
            ["digest"] = digest,
            ["status"] = "available",
            ["version"] = version,
        };
        // Merged before ComposeHealth so that the catalog copied into the health open already
        // lists this digest as available.
        MergeCatalog(healthItem);
        // Health commands come from the top-level health property. Without it only the open runs,
        // and the quarantine flag comes from the open's result.
        var healthComposition = ComposeHealth(principal, now, request.TryGetProperty("health", out var healthCmd) ? healthCmd : default);
        if (!healthComposition.ok)
        {
            return healthComposition.problem!;
        }
        // Update keeps earlier versions in Versions, so nodes pinned to an older digest go on
        // invoking that digest; only the offered digest changes. Setting Status to installed also
        // returns a revoked package to the palette.
        if (command == "update")
        {
            if (!_packages.TryGetValue(packageId, out var existingPackage))
            {
                return WorkflowVNextExtensionNodes.Denied("missing_package", "Update requires an installed package.", "/package");
            }

            existingPackage.Versions[digest] = new NodeVersion(digest, version, WorkflowVNextExtensionNodes.El(contribution), composed.abi!);
            existingPackage.AvailableDigest = digest;
            existingPackage.AvailableVersion = version;
            existingPackage.ContributionId = contribution["id"]!.GetValue<string>();
            existingPackage.Status = "installed";
            existingPackage.Quarantined = healthComposition.quarantined;
            // pinnedUnchanged is true when any published graph still binds this package. Those
            // pins keep their old digest because this update leaves bound nodes untouched.
            var pins = PublishedPins(packageId);
            return WorkflowVNextExtensionNodes.Ok("updated", new JsonObject
            {
                ["status"] = "updated",
                ["packageId"] = packageId,
                ["digest"] = digest,
                ["version"] = version,
                ["pinnedUnchanged"] = pins.Count > 0,
                ["pins"] = pins,
                ["palette"] = PaletteArray(),
                ["guest"] = GuestPalette(profile),
            });
        }

        // A fresh install replaces any existing record for packageId. Its previous versions are
        // dropped, so nodes pinned to them fail invoke with missing_pin.
        _packages[packageId] = new NodePackage
        {
            PackageId = packageId,
            ContributionId = contribution["id"]!.GetValue<string>(),
            Status = "installed",
            AvailableDigest = digest,
            AvailableVersion = version,
            Quarantined = healthComposition.quarantined,
            Versions = new Dictionary<string, NodeVersion>(StringComparer.Ordinal)
            {
                [digest] = new(digest, version, WorkflowVNextExtensionNodes.El(contribution), composed.abi!),
            },
        };
        return WorkflowVNextExtensionNodes.Ok("installed", new JsonObject
        {
            ["status"] = "installed",
            ["packageId"] = packageId,
            ["digest"] = digest,
            ["quarantined"] = healthComposition.quarantined,
            ["palette"] = PaletteArray(),
            ["guest"] = GuestPalette(profile),
        });
    }

    /// <summary>
    /// Revocation only changes Status. The package and all its versions stay stored, it leaves the
    /// palette, InvokeNode refuses it, and a later update reinstates it. The returned pins list
    /// published nodes still bound to it.
    /// </summary>
    private ExtensionNodeDecision Revoke(JsonElement request, string profile)
    {
        // packageId is read from the top level first, and otherwise from package.packageId.
        var packageId = WorkflowVNextExtensionNodes.Str(request, "packageId")
            ?? (request.TryGetProperty("package", out var pkg) ? WorkflowVNextExtensionNodes.Str(pkg, "packageId") : null);
        if (packageId is null || !System.Text.RegularExpressions.Regex.IsMatch(packageId, "^[a-z0-9][a-z0-9.-]{1,127}$"))
        {
            return WorkflowVNextExtensionNodes.Denied("invalid_package_id", "packageId is required to revoke.", "/packageId");
        }

        if (!_packages.TryGetValue(packageId, out var package))
        {
            return WorkflowVNextExtensionNodes.Denied("missing_package", "Package is not installed.", "/packageId");
        }

        package.Status = "revoked";
        return WorkflowVNextExtensionNodes.Ok("revoked", new JsonObject
        {
            ["status"] = "revoked",
            ["packageId"] = packageId,
            ["pins"] = PublishedPins(packageId),
            ["palette"] = PaletteArray(),
            ["guest"] = GuestPalette(profile),
        });
    }

    /// <summary>
    /// When health is an array or object, those health commands are composed against each palette
    /// entry and its quarantine flag is refreshed before listing, so a newly quarantined entry is
    /// already missing from the returned palette. The health time is the store's _now, not a now in
    /// the request, and the principal uses the request's account and application or the store
    /// defaults.
    /// </summary>
    private ExtensionNodeDecision List(JsonElement request, string profile)
    {
        if (request.TryGetProperty("health", out var healthExtra) && healthExtra.ValueKind is JsonValueKind.Array or JsonValueKind.Object)
        {
            // The entry list is built once before the loop, so changing Quarantined inside the
            // loop does not change which entries are visited.
            foreach (var entry in PaletteEntries())
            {
                var principal = new JsonObject
                {
                    ["accountId"] = WorkflowVNextExtensionNodes.Str(request, "accountId") ?? _accountId,
                    ["applicationId"] = WorkflowVNextExtensionNodes.Str(request, "applicationId") ?? _applicationId,
                    ["packageId"] = entry["packageId"]!.GetValue<string>(),
                    ["contributionId"] = entry["contributionId"]!.GetValue<string>(),
                    ["instanceId"] = "inst.default",
                    ["digest"] = entry["digest"]!.GetValue<string>(),
                };
                var composition = ComposeHealth(principal, _now, healthExtra);
                // The first failing entry stops the listing, and flags already refreshed for
                // earlier entries stay changed.
                if (!composition.ok)
                {
                    return composition.problem!;
                }
                if (_packages.TryGetValue(entry["packageId"]!.GetValue<string>(), out var pkgEntry))
                {
                    pkgEntry.Quarantined = composition.quarantined;
                }
            }
        }

        return WorkflowVNextExtensionNodes.Ok("listed", new JsonObject
        {
            ["status"] = "listed",
            ["recordKind"] = "workflow-extension-palette",
            ["storage"] = "brokered-memory",
            ["entries"] = PaletteArray(),
            ["guest"] = GuestPalette(profile),
        });
    }

    /// <summary>
    /// Binds a graph node to the digest and version the palette currently offers for a package and
    /// contribution, creating the graph on first use. Rebinding an existing nodeId replaces its
    /// binding with a new id and the current digest, even in a published graph.
    /// </summary>
    private ExtensionNodeDecision BindNode(JsonElement request, string profile)
    {
        var packageId = WorkflowVNextExtensionNodes.Str(request, "packageId")
            ?? (request.TryGetProperty("package", out var pkg) ? WorkflowVNextExtensionNodes.Str(pkg, "packageId") : null);
        var contributionId = WorkflowVNextExtensionNodes.Str(request, "contributionId")
            ?? (request.TryGetProperty("contribution", out var contrib) ? WorkflowVNextExtensionNodes.Str(contrib, "id") : null);
        // A missing graphId or nodeId defaults to a demo graph and node "n1"; Publish and
        // InvokeNode use the same defaults.
        var graphId = WorkflowVNextExtensionNodes.Str(request, "graphId") ?? "wgraph_demo";
        var nodeId = WorkflowVNextExtensionNodes.Str(request, "nodeId") ?? "n1";
        if (packageId is null || !System.Text.RegularExpressions.Regex.IsMatch(packageId, "^[a-z0-9][a-z0-9.-]{1,127}$"))
        {
            return WorkflowVNextExtensionNodes.Denied("invalid_package_id", "bind requires a packageId.", "/packageId");
        }

        if (contributionId is null || !System.Text.RegularExpressions.Regex.IsMatch(contributionId, "^[a-z0-9][a-z0-9.-]{1,127}$"))
        {
            return WorkflowVNextExtensionNodes.Denied("invalid_contribution_id", "bind requires a contributionId.", "/contributionId");
        }

        // graphId takes 1 to 128 characters and nodeId 1 to 64. Both start with a letter or digit
        // and may contain upper case, dots, underscores, colons and hyphens. A failure of either
        // is reported at /graphId.
        if (!System.Text.RegularExpressions.Regex.IsMatch(graphId, "^[A-Za-z0-9][A-Za-z0-9._:-]{0,127}$")
            || !System.Text.RegularExpressions.Regex.IsMatch(nodeId, "^[A-Za-z0-9][A-Za-z0-9._:-]{0,63}$"))
        {
            return WorkflowVNextExtensionNodes.Denied("invalid_id", "graphId and nodeId must be bounded identifiers.", "/graphId");
        }

        // Only palette entries qualify, so revoked, quarantined or absent packages cannot be
        // bound, and only the available digest can be pinned.
        var entry = PaletteEntries().FirstOrDefault(item =>
            item["packageId"]!.GetValue<string>() == packageId
            && item["contributionId"]!.GetValue<string>() == contributionId);
        if (entry is null)
        {
            return WorkflowVNextExtensionNodes.Denied("contribution_unavailable", "Contribution is not in the current palette.", "/contributionId");
        }

        if (!_graphs.TryGetValue(graphId, out var graph))
        {
            graph = new GraphState { GraphId = graphId };
            _graphs[graphId] = graph;
        }

        // The prefix increment advances the counter before the id is built, so ids start at 1.
        var binding = "wbind_" + ++_seq;
        graph.Nodes[nodeId] = new BoundNode
        {
            NodeId = nodeId,
            BindingId = binding,
            PackageId = packageId,
            ContributionId = contributionId,
            PinnedDigest = entry["digest"]!.GetValue<string>(),
            PinnedVersion = entry["version"]!.GetValue<string>(),
        };
        return WorkflowVNextExtensionNodes.Ok("bound", new JsonObject
        {
            ["status"] = "bound",
            ["bindingId"] = binding,
            ["graphId"] = graphId,
            ["nodeId"] = nodeId,
            ["digest"] = entry["digest"]!.GetValue<string>(),
            ["version"] = entry["version"]!.GetValue<string>(),
            ["guest"] = GuestPalette(profile),
        });
    }

    /// <summary>
    /// Marks a graph published and returns one pin per bound node, in the order the node dictionary
    /// yields them. This class only ever sets Published to true, so later binds and updates keep
    /// reporting the graph through PublishedPins.
    /// </summary>
    private ExtensionNodeDecision Publish(JsonElement request, string profile)
    {
        var graphId = WorkflowVNextExtensionNodes.Str(request, "graphId") ?? "wgraph_demo";
        // A graph that exists but has no nodes is treated like an absent one.
        if (!_graphs.TryGetValue(graphId, out var graph) || graph.Nodes.Count == 0)
        {
            return WorkflowVNextExtensionNodes.Denied("missing_graph", "Publish requires bound nodes.", "/graphId");
        }

        graph.Published = true;
        var pins = new JsonArray();
        foreach (var bound in graph.Nodes.Values)
        {
            pins.Add(new JsonObject
            {
                ["nodeId"] = bound.NodeId,
                ["packageId"] = bound.PackageId,
                ["contributionId"] = bound.ContributionId,
                ["digest"] = bound.PinnedDigest,
                ["version"] = bound.PinnedVersion,
            });
        }

        return WorkflowVNextExtensionNodes.Ok("published", new JsonObject
        {
            ["status"] = "published",
            ["graphId"] = graphId,
            ["pins"] = pins,
            ["guest"] = GuestPalette(profile),
        });
    }

    /// <summary>
    /// Resolves a bound node to the exact version it was pinned to, not the package's current
    /// offer, then builds the invocation and guest views.
    /// </summary>
    private ExtensionNodeDecision InvokeNode(JsonElement request, string profile)
    {
        var graphId = WorkflowVNextExtensionNodes.Str(request, "graphId") ?? "wgraph_demo";
        var nodeId = WorkflowVNextExtensionNodes.Str(request, "nodeId") ?? "n1";
        if (!_graphs.TryGetValue(graphId, out var graph) || !graph.Nodes.TryGetValue(nodeId, out var bound))
        {
            return WorkflowVNextExtensionNodes.Denied("missing_binding", "Runtime invoke requires a bound published node.", "/nodeId");
        }

        // The pinned digest must still be present in Versions; in this class it disappears only
        // when a fresh install replaces the package record.
        if (!_packages.TryGetValue(bound.PackageId, out var package)
            || !package.Versions.TryGetValue(bound.PinnedDigest, out var version))
        {
            return WorkflowVNextExtensionNodes.Denied("missing_pin", "Pinned contribution digest is not retained.", "/digest");
        }

        // Quarantine takes precedence in the returned code, so a package that is both revoked and
        // quarantined is reported as quarantined.
        if (package.Status == "revoked" || package.Quarantined)
        {
            return WorkflowVNextExtensionNodes.Denied(package.Quarantined ? "quarantined" : "contribution_unavailable", "Package is revoked or quarantined.", "/packageId");
        }

        var contribution = version.Contribution;
        var spi = WorkflowVNextExtensionNodes.Str(contribution, "spi")!;
        var sidecar = WorkflowVNextExtensionNodes.Str(contribution, "sidecarBinding")!;
        var capabilities = contribution.GetProperty("capabilities").EnumerateArray().Select(item => item.GetString()!).ToList();
        // A request may restate spi and sidecarBinding, and a missing half is filled from the
        // pinned contribution. Matching values pass through. Any difference is denied: with the
        // target's own validation problem when the requested target is invalid, otherwise with
        // privilege_injection. For example, sending only a different sidecarBinding compares the
        // pinned spi with the new sidecar and is denied.
        var requestSpi = WorkflowVNextExtensionNodes.Str(request, "spi");
        var requestSidecar = WorkflowVNextExtensionNodes.Str(request, "sidecarBinding");
        if (requestSpi is not null || requestSidecar is not null)
        {
            requestSpi ??= spi;
            requestSidecar ??= sidecar;
            if (requestSpi != spi || requestSidecar != sidecar)
            {
                var validation = WorkflowVNextExtensionNodes.ValidateInvokeTarget(requestSpi, requestSidecar, capabilities);
                if (validation is not null)
                {
                    return validation;
                }

                return WorkflowVNextExtensionNodes.Denied(
                    "privilege_injection",
                    "Runtime cannot retarget SPI or sidecar bindings.",
                    "/spi");
            }
        }

        // The pinned target is checked against the current rules on every invoke, so passing at
        // install time does not by itself let a node run later.
        var capabilityGuard = WorkflowVNextExtensionNodes.ValidateInvokeTarget(spi, sidecar, capabilities);
        if (capabilityGuard is not null)
        {
            return capabilityGuard;
        }

        // Draws from the _seq counter shared with BindNode.
        var invocation = "winv_" + ++_seq;
        var guest = new JsonObject
        {
            ["invocationId"] = invocation,
            ["packageId"] = bound.PackageId,
            ["contributionId"] = bound.ContributionId,
            ["digest"] = bound.PinnedDigest,
            ["spi"] = spi,
            ["sidecarBinding"] = sidecar,
            ["profile"] = profile,
            ["storage"] = "brokered-memory",
        };
        // The guest view is screened before it leaves the store, and the same object is then
        // returned under guest.
        if (WorkflowVNextExtensionNodes.GuestViewExposesSensitiveMaterial(WorkflowVNextExtensionNodes.El(guest)))
        {
            return WorkflowVNextExtensionNodes.Denied("secret_in_palette", "Guest invoke view cannot expose secrets or host paths.", "/invoke");
        }

        return WorkflowVNextExtensionNodes.Ok("invoked", new JsonObject
        {
            ["status"] = "invoked",
            ["invocationId"] = invocation,
            ["digest"] = bound.PinnedDigest,
            ["spi"] = spi,
            ["sidecarBinding"] = sidecar,
            ["guest"] = guest,
        });
    }

    /// <summary>
    /// Picks the named package. When no package is named, or the named one is unknown, it picks the
    /// first package the dictionary yields, which may be revoked. A requested digest that is not
    /// among the retained versions falls back to the available one. Unlike the palette, inspect
    /// reports revoked and quarantined packages together with their flags.
    /// </summary>
    private ExtensionNodeDecision InspectNode(JsonElement request, string profile)
    {
        var packageId = WorkflowVNextExtensionNodes.Str(request, "packageId")
            ?? (request.TryGetProperty("package", out var pkg) ? WorkflowVNextExtensionNodes.Str(pkg, "packageId") : null);
        var package = packageId is not null && _packages.TryGetValue(packageId, out var found)
            ? found
            : _packages.Values.FirstOrDefault();
        if (package is null)
        {
            return WorkflowVNextExtensionNodes.Denied("missing_package", "Package is not installed.", "/packageId");
        }

        var digest = WorkflowVNextExtensionNodes.Str(request, "digest") ?? package.AvailableDigest;
        if (!package.Versions.TryGetValue(digest, out var version))
        {
            // Relies on AvailableDigest having a Versions entry, which install and update both
            // write together.
            version = package.Versions[package.AvailableDigest];
        }

        var guest = GuestEntry(PaletteEntry(package, version), profile);
        if (WorkflowVNextExtensionNodes.GuestViewExposesSensitiveMaterial(WorkflowVNextExtensionNodes.El(guest)))
        {
            return WorkflowVNextExtensionNodes.Denied("secret_in_palette", "Guest inspect cannot expose secrets or host paths.", "/inspect");
        }

        return WorkflowVNextExtensionNodes.Ok("inspected", new JsonObject
        {
            ["status"] = "inspected",
            ["packageId"] = package.PackageId,
            ["digest"] = version.Digest,
            ["quarantined"] = package.Quarantined,
            ["revoked"] = package.Status == "revoked",
            ["guest"] = guest,
        });
    }

    /// <summary>
    /// Builds a negotiate command from the package's fields, filling host defaults for any it
    /// omits, and asks ExtensionAbiCompatibility to validate it for the caller. The declared
    /// contribution list is the package's contributions array when present, otherwise the
    /// contribution's capability strings. The quarantined element of the result is always false.
    /// </summary>
    private (bool ok, bool quarantined, JsonObject? abi, ExtensionNodeDecision? problem) ComposeAbi(
        JsonElement pkg,
        JsonObject contribution,
        string accountId,
        string applicationId,
        long now)
    {
        var surface = contribution["capabilities"]!.AsArray().Select(item => item!.GetValue<string>()).ToArray();
        JsonArray contributions;
        if (pkg.TryGetProperty("contributions", out var explicitContrib) && explicitContrib.ValueKind == JsonValueKind.Array)
        {
            contributions = JsonNode.Parse(explicitContrib.GetRawText())!.AsArray();
        }
        else
        {
            contributions = new JsonArray();
            foreach (var capability in surface)
            {
                contributions.Add(capability);
            }
        }

        var abiInput = new JsonObject
        {
            ["command"] = "negotiate",
        };
        // schemaVersion and runnerProtocol default to 2 and 1 unless given as int32 values, and
        // witWorld defaults to the contribution's spi. os, arch, rids and hostFeatures are copied
        // as given, whatever their JSON kind.
        var packageAbi = new JsonObject
        {
            ["packageId"] = WorkflowVNextExtensionNodes.Str(pkg, "packageId"),
            ["version"] = WorkflowVNextExtensionNodes.Str(pkg, "version"),
            ["digest"] = WorkflowVNextExtensionNodes.Str(pkg, "digest"),
            ["schemaVersion"] = pkg.TryGetProperty("schemaVersion", out var sv) && sv.TryGetInt32(out var svInt) ? svInt : 2,
            ["witWorld"] = WorkflowVNextExtensionNodes.Str(pkg, "witWorld") ?? contribution["spi"]!.GetValue<string>(),
            ["runnerProtocol"] = pkg.TryGetProperty("runnerProtocol", out var rp) && rp.TryGetInt32(out var rpInt) ? rpInt : 1,
            ["wasmtime"] = WorkflowVNextExtensionNodes.Str(pkg, "wasmtime") ?? "=48.0.2",
            ["os"] = pkg.TryGetProperty("os", out var os) ? JsonNode.Parse(os.GetRawText())! : new JsonArray("windows", "linux"),
            ["arch"] = pkg.TryGetProperty("arch", out var arch) ? JsonNode.Parse(arch.GetRawText())! : new JsonArray("x64"),
            ["rids"] = pkg.TryGetProperty("rids", out var rids) ? JsonNode.Parse(rids.GetRawText())! : new JsonArray("win-x64", "linux-x64"),
            ["hostFeatures"] = pkg.TryGetProperty("hostFeatures", out var hf) ? JsonNode.Parse(hf.GetRawText())! : new JsonArray("component-model", "wasi-preview2"),
            ["appApi"] = WorkflowVNextExtensionNodes.Str(pkg, "appApi") ?? ">=1.4.0 <2.0.0",
            ["mode"] = WorkflowVNextExtensionNodes.Str(pkg, "mode") ?? "compat",
            ["contributions"] = JsonNode.Parse(contributions.ToJsonString())!,
        };
        abiInput["package"] = packageAbi;
        abiInput["caller"] = new JsonObject
        {
            ["accountId"] = accountId,
            ["applicationId"] = applicationId,
        };
        abiInput["now"] = now;

        var result = ExtensionAbiCompatibility.Validate(WorkflowVNextExtensionNodes.El(abiInput));
        // The package is denied when the result is not ok, when its outcome is explicitly
        // rejected, or when mayExecute is false. The denial carries the validator's code and
        // outcome as extra fields.
        if (!result.Ok || result.Outcome == "rejected" || !result.MayExecute)
        {
            return (false, false, new JsonObject(), WorkflowVNextExtensionNodes.Denied("abi_rejected", result.Message ?? "Package ABI is not executable on this host.", result.Pointer ?? "/package", new JsonObject { ["abiCode"] = result.Code, ["outcome"] = result.Outcome ?? "rejected" }));
        }

        // The stored ABI record always names the fixed runtime version, whatever wasmtime the
        // package requested. witWorld comes from the validator's guest view, falling back to the
        // package's own witWorld field rather than the spi default used in negotiation.
        var abi = new JsonObject
        {
            ["wasmtime"] = "48.0.2",
            ["wasmtimeRequirement"] = "=48.0.2",
            ["witWorld"] = result.Guest is { } guest && guest.TryGetProperty("witWorld", out var world) ? world.GetString() : WorkflowVNextExtensionNodes.Str(pkg, "witWorld"),
            ["outcome"] = result.Outcome,
            ["mayExecute"] = true,
        };
        return (true, false, abi, null);
    }

    /// <summary>
    /// Opens a health subject for the principal, then applies each extra command in order to the
    /// shared _health store, and reads the quarantine state from the last result. extra may be one
    /// object or an array of objects; anything else means no extra commands. A non-object array
    /// item fails the whole composition.
    /// </summary>
    private (bool ok, bool quarantined, ExtensionNodeDecision? problem) ComposeHealth(JsonObject principal, long now, JsonElement extra)
    {
        // Deep copies are needed because a JsonNode can have only one parent, and the catalog
        // items stay owned by _healthCatalog.
        var catalog = new JsonArray();
        foreach (var item in _healthCatalog)
        {
            catalog.Add(item.DeepClone());
        }

        // The open is performed by the host actor on behalf of the principal's account and
        // package.
        var open = new JsonObject
        {
            ["command"] = "open",
            ["principal"] = principal.DeepClone(),
            ["catalog"] = catalog.DeepClone(),
            ["actor"] = new JsonObject
            {
                ["actorId"] = "host.desktop",
                ["kind"] = "host",
                ["accountId"] = principal["accountId"]!.GetValue<string>(),
                ["packageId"] = principal["packageId"]!.GetValue<string>(),
            },
            ["now"] = now,
        };
        var opened = ExtensionHealth.Apply(_health, WorkflowVNextExtensionNodes.El(open));
        if (!opened.Ok)
        {
            return (false, false, WorkflowVNextExtensionNodes.Denied("health_compose_failed", opened.Message ?? "Health subject could not be opened.", "/health"));
        }

        var composed = opened;
        foreach (var item in extra.ValueKind == JsonValueKind.Array ? (IEnumerable<JsonElement>)extra.EnumerateArray() : extra.ValueKind == JsonValueKind.Object ? new[] { extra } : Array.Empty<JsonElement>())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                return (false, false, WorkflowVNextExtensionNodes.Denied("health_compose_failed", "Health composition requires a 15-06 command object.", "/health"));
            }

            // Each item becomes a full command. Its own principal, catalog and integer now
            // override the defaults; otherwise the open's principal, a catalog copy and this
            // call's now are used.
            var commandName = WorkflowVNextExtensionNodes.Str(item, "command") ?? "report";
            var command = new JsonObject
            {
                ["command"] = commandName,
                ["principal"] = item.TryGetProperty("principal", out var p) ? JsonNode.Parse(p.GetRawText()) : principal.DeepClone(),
                ["catalog"] = item.TryGetProperty("catalog", out var c) ? JsonNode.Parse(c.GetRawText()) : catalog.DeepClone(),
                ["now"] = item.TryGetProperty("now", out var t) && t.TryGetInt64(out var value) ? value : now,
            };
            // An explicit actor wins. Report and open otherwise act as the host. Every other
            // command gets a fixed operator actor and, when it has no reason, the reason "operator
            // " followed by the command name.
            if (item.TryGetProperty("actor", out var actorValue))
            {
                command["actor"] = JsonNode.Parse(actorValue.GetRawText());
            }
            else if (commandName is not ("report" or "open"))
            {
                command["actor"] = new JsonObject { ["actorId"] = "ops.ada", ["kind"] = "operator" };
            }
            else
            {
                command["actor"] = open["actor"]!.DeepClone();
            }

            // Optional fields are forwarded only when Str yields a value for them.
            if (WorkflowVNextExtensionNodes.Str(item, "layer") is { } layer)
            {
                command["layer"] = layer;
            }

            if (WorkflowVNextExtensionNodes.Str(item, "status") is { } status)
            {
                command["status"] = status;
            }

            if (WorkflowVNextExtensionNodes.Str(item, "failureKind") is { } failureKind)
            {
                command["failureKind"] = failureKind;
            }

            if (WorkflowVNextExtensionNodes.Str(item, "event") is { } eventName)
            {
                command["event"] = eventName;
            }

            if (WorkflowVNextExtensionNodes.Str(item, "reason") is { } reason)
            {
                command["reason"] = reason;
            }
            else if (commandName is not ("report" or "open"))
            {
                command["reason"] = "operator " + commandName;
            }

            // Commands already applied stay in _health even if a later one fails.
            composed = ExtensionHealth.Apply(_health, WorkflowVNextExtensionNodes.El(command));
            if (!composed.Ok)
            {
                // A quarantined refusal keeps its own code so callers can tell it apart; every
                // other failure becomes health_compose_failed.
                var code = composed.Code == "quarantined" ? "quarantined" : "health_compose_failed";
                return (false, false, WorkflowVNextExtensionNodes.Denied(code, composed.Message ?? "Health composition failed.", composed.Pointer ?? "/health"));
            }
        }

        // Quarantined only when the last result's guest view has quarantined set to JSON true; a
        // missing guest view counts as not quarantined.
        var quarantined = composed.Guest is { } guest && guest.TryGetProperty("quarantined", out var q) && q.ValueKind == JsonValueKind.True;
        return (true, quarantined, null);
    }

    /// <summary>
    /// Keeps at most one entry per digest: any earlier entry with the same digest is removed and
    /// the new one appended, so reinstalling a digest refreshes its version and status.
    /// </summary>
    private void MergeCatalog(JsonObject item)
    {
        var digest = item["digest"]!.GetValue<string>();
        _healthCatalog.RemoveAll(existing => existing["digest"]!.GetValue<string>() == digest);
        _healthCatalog.Add(item);
    }

    /// <summary>
    /// Entries come fresh from PaletteEntries on each call, so the array can own them without
    /// cloning.
    /// </summary>
    private JsonArray PaletteArray()
    {
        var array = new JsonArray();
        foreach (var entry in PaletteEntries())
        {
            array.Add(entry);
        }

        return array;
    }

    /// <summary>
    /// Offers only installed, non-quarantined packages whose available digest is retained, one
    /// entry per package. Entries are sorted ordinally by id, so their order does not depend on
    /// install order.
    /// </summary>
    private List<JsonObject> PaletteEntries()
    {
        var entries = new List<JsonObject>();
        foreach (var package in _packages.Values)
        {
            if (package.Status != "installed" || package.Quarantined)
            {
                continue;
            }

            if (!package.Versions.TryGetValue(package.AvailableDigest, out var version))
            {
                continue;
            }

            entries.Add(PaletteEntry(package, version));
        }

        return entries.OrderBy(item => item["id"]!.GetValue<string>(), StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The entry id joins a prefix, the packageId and the contribution id: package "tools.pack"
    /// with contribution "fetch" gives "wextn_tools.pack.fetch". Structured fields are re-parsed so
    /// the entry owns its own nodes, and async and stream are true only for JSON true. The abi
    /// record is included here, but GuestEntry leaves it out.
    /// </summary>
    private static JsonObject PaletteEntry(NodePackage pkg, NodeVersion version)
    {
        var c = version.Contribution;
        return new JsonObject
        {
            ["id"] = "wextn_" + pkg.PackageId + "." + WorkflowVNextExtensionNodes.Str(c, "id"),
            ["recordKind"] = "workflow-extension-node",
            ["packageId"] = pkg.PackageId,
            ["contributionId"] = WorkflowVNextExtensionNodes.Str(c, "id"),
            ["kind"] = WorkflowVNextExtensionNodes.Str(c, "kind"),
            ["label"] = WorkflowVNextExtensionNodes.Str(c, "label"),
            ["schema"] = JsonNode.Parse(c.GetProperty("schema").GetRawText()),
            ["ports"] = JsonNode.Parse(c.GetProperty("ports").GetRawText()),
            ["configuration"] = JsonNode.Parse(c.GetProperty("configuration").GetRawText()),
            ["capabilities"] = JsonNode.Parse(c.GetProperty("capabilities").GetRawText()),
            ["docs"] = WorkflowVNextExtensionNodes.Str(c, "docs"),
            ["icon"] = WorkflowVNextExtensionNodes.Str(c, "icon"),
            ["placement"] = WorkflowVNextExtensionNodes.Str(c, "placement"),
            ["async"] = c.TryGetProperty("async", out var a) && a.ValueKind == JsonValueKind.True,
            ["stream"] = c.TryGetProperty("stream", out var s) && s.ValueKind == JsonValueKind.True,
            ["versionConstraint"] = WorkflowVNextExtensionNodes.Str(c, "versionConstraint"),
            ["version"] = version.Version,
            ["digest"] = version.Digest,
            ["spi"] = WorkflowVNextExtensionNodes.Str(c, "spi"),
            ["sidecarBinding"] = WorkflowVNextExtensionNodes.Str(c, "sidecarBinding"),
            ["abi"] = JsonNode.Parse(version.Abi.ToJsonString()),
        };
    }

    /// <summary>
    /// Wraps the palette with contract metadata, host ABI worlds and health layers. The entries are
    /// trimmed GuestEntry copies tagged with the caller's profile.
    /// </summary>
    private JsonObject GuestPalette(string profile)
    {
        var entries = new JsonArray();
        foreach (var entry in PaletteEntries())
        {
            entries.Add(GuestEntry(entry, profile));
        }

        return new JsonObject
        {
            ["recordKind"] = "workflow-extension-palette",
            ["storage"] = "brokered-memory",
            ["profile"] = profile,
            ["contract"] = "dramenex.workflow.vnext.extension-nodes",
            ["contractVersion"] = 1,
            ["abi"] = new JsonObject
            {
                ["wasmtime"] = "48.0.2",
                ["wasmtimeRequirement"] = "=48.0.2",
                ["worlds"] = new JsonArray(ExtensionAbiCompatibility.HostWorlds.Select(item => (JsonNode?)item).ToArray()),
            },
            ["healthLayers"] = new JsonArray(ExtensionHealth.Layers.Select(item => (JsonNode?)item).ToArray()),
            ["entries"] = entries,
        };
    }

    /// <summary>
    /// Copies every field of a palette entry except recordKind and abi, cloning each node because
    /// the source entry still owns it, and adds the profile and storage tags.
    /// </summary>
    private static JsonObject GuestEntry(JsonObject entry, string profile)
    {
        return new JsonObject
        {
            ["id"] = entry["id"]!.DeepClone(),
            ["packageId"] = entry["packageId"]!.DeepClone(),
            ["contributionId"] = entry["contributionId"]!.DeepClone(),
            ["kind"] = entry["kind"]!.DeepClone(),
            ["label"] = entry["label"]!.DeepClone(),
            ["schema"] = entry["schema"]!.DeepClone(),
            ["ports"] = entry["ports"]!.DeepClone(),
            ["configuration"] = entry["configuration"]!.DeepClone(),
            ["capabilities"] = entry["capabilities"]!.DeepClone(),
            ["docs"] = entry["docs"]!.DeepClone(),
            ["icon"] = entry["icon"]!.DeepClone(),
            ["placement"] = entry["placement"]!.DeepClone(),
            ["async"] = entry["async"]!.DeepClone(),
            ["stream"] = entry["stream"]!.DeepClone(),
            ["versionConstraint"] = entry["versionConstraint"]!.DeepClone(),
            ["version"] = entry["version"]!.DeepClone(),
            ["digest"] = entry["digest"]!.DeepClone(),
            ["spi"] = entry["spi"]!.DeepClone(),
            ["sidecarBinding"] = entry["sidecarBinding"]!.DeepClone(),
            ["profile"] = profile,
            ["storage"] = "brokered-memory",
        };
    }

    /// <summary>
    /// Lists each bound node of this package across published graphs only, with the digest and
    /// version it is pinned to. Graphs that have bound nodes but are unpublished are ignored.
    /// </summary>
    private JsonArray PublishedPins(string packageId)
    {
        var pins = new JsonArray();
        foreach (var graph in _graphs.Values)
        {
            if (!graph.Published)
            {
                continue;
            }

            foreach (var bound in graph.Nodes.Values)
            {
                if (bound.PackageId != packageId)
                {
                    continue;
                }

                pins.Add(new JsonObject
                {
                    ["graphId"] = graph.GraphId,
                    ["nodeId"] = bound.NodeId,
                    ["digest"] = bound.PinnedDigest,
                    ["version"] = bound.PinnedVersion,
                });
            }
        }

        return pins;
    }
}
