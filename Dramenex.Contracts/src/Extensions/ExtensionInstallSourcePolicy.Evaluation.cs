/*
 * Evaluates one JSON request about an extension install source and returns either a blocked
 * result, carrying an error code, a JSON pointer and a message, or a success result that holds a
 * snapshot of the store. Apply runs the evaluation on a clone of the store's state and commits
 * that clone only when the result is Ok. EvaluateAgainst works in a fixed order: it scans the
 * shape and any forbidden keys, parses the command and clock, optionally loads a store from the
 * request and scans for secrets. It then reads each section into typed specs and merges top-level
 * channel, network, trust root and runtime into the first source and the package. PolicyGate and
 * SourceGate judge the whole request before one command handler changes the working installs,
 * audit or composition. Succeeded builds the reply and limits the audit and installs lists to the
 * caller's account.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Fail-closed extension install-source policy for Dramenex: production registry/catalog packages,
/// locally signed packages on disk, managed deployments, and labeled local development mode.
///
/// Pure validation and state transforms only. No network, git, registry fetch, filesystem,
/// extension execution, package extraction, installer or updater. Secret material is refused
/// anywhere in a policy document.
///
/// Development mode is explicit and labeled. It cannot publish, cannot use a production update
/// channel or network, must stay local to its machine/account, and must never contribute catalog
/// eligibility or production authority. JSON files, environment variables, ambient installed-
/// application inventory, and filesystem package state are refused as production authority.
/// </summary>
public static class ExtensionInstallSourcePolicy
{
    /// <summary>
    /// Any string value anywhere in a request that contains this exact text is refused as secret
    /// material by FindSecretMaterial, on top of the SecretShape patterns.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex2018canaryNEVER";

    /// <summary>
    /// First character is a lowercase letter or digit, followed by 1 to 127 lowercase letters,
    /// digits, dots or hyphens, so ids run from 2 to 128 characters. "a" alone fails and "demo.ext"
    /// passes.
    /// </summary>
    private static readonly Regex PackageIdPattern =
        new(@"^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled);

    /// <summary>
    /// Same shape as package ids, except that underscores are allowed after the first character. It
    /// checks caller, composition, source, package and target account ids.
    /// </summary>
    private static readonly Regex AccountIdPattern =
        new(@"^[a-z0-9][a-z0-9._-]{1,127}$", RegexOptions.Compiled);

    /// <summary>
    /// Machine ids for caller, composition, source and target use the package-id shape, so they may
    /// not contain underscores or colons.
    /// </summary>
    private static readonly Regex LocalIdPattern =
        new(@"^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled);

    /// <summary>
    /// Exactly "sha256:" followed by 64 lowercase hex digits. A digest written in uppercase hex is
    /// refused.
    /// </summary>
    private static readonly Regex DigestPattern =
        new(@"^sha256:[0-9a-f]{64}$", RegexOptions.Compiled);

    /// <summary>
    /// Actor ids may also contain underscores and colons. So "svc:deploy" passes here, and
    /// TryReadActor still screens it with UnsafeText afterwards.
    /// </summary>
    private static readonly Regex ActorIdPattern =
        new(@"^[a-z0-9][a-z0-9._:-]{1,127}$", RegexOptions.Compiled);

    /// <summary>
    /// The pattern is anchored only at the start, so any text that begins with three dot-separated
    /// numbers passes. "1.2.3", "1.2.3-rc.1" and "10.0.0+build" all match; "1.2" does not.
    /// </summary>
    private static readonly Regex VersionPattern =
        new(@"^(\d+)\.(\d+)\.(\d+)", RegexOptions.Compiled);

    /// <summary>
    /// Needs the "ed25519:" prefix and at least 64 base64 characters after it. No upper length is
    /// set.
    /// </summary>
    private static readonly Regex SignaturePattern =
        new(@"^ed25519:[A-Za-z0-9+/=]{64,}$", RegexOptions.Compiled);

    /// <summary>
    /// Deployment ids share the actor-id shape. A malformed deployment id is reported under the
    /// missing_deployment code.
    /// </summary>
    private static readonly Regex DeploymentIdPattern =
        new(@"^[a-z0-9][a-z0-9._:-]{1,127}$", RegexOptions.Compiled);

    /// <summary>
    /// Case-insensitive patterns for common token and private-key shapes. FindSecretMaterial tests
    /// every string value against them, so a value such as "Bearer abc" or a PEM private-key header
    /// anywhere in the request blocks the whole request.
    /// </summary>
    private static readonly Regex SecretShape =
        new(
            @"sk_live_[A-Za-z0-9]+|ghp_[A-Za-z0-9]+|github_pat_[A-Za-z0-9_]+|gho_[A-Za-z0-9]+|xox[baprs]-|-----BEGIN [A-Z ]+PRIVATE KEY-----|bearer\s+[A-Za-z0-9._\-]+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matched anywhere in a label, actor or reason. A single angle bracket is enough, so "a&lt;b"
    /// is refused, as are script and HTML data URLs.
    /// </summary>
    private static readonly Regex UnsafeText =
        new(@"[<>]|javascript:|data:text/html|<script", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Case-insensitive prefix test on update channels. "latest", "*", and file, git+, http(s) and
    /// ssh locations count as mutable, and SourceGate refuses them for every mode.
    /// </summary>
    private static readonly Regex MutableChannel =
        new(@"^(latest|\*|file:|git\+|https?:|ssh:)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// The only accepted values of "command". When command is absent or not a string, the request
    /// is treated as "inspect".
    /// </summary>
    private static readonly HashSet<string> Commands =
        new(StringComparer.Ordinal)
        {
            "compose",
            "install",
            "update",
            "publish",
            "inspect",
            "activate",
        };

    /// <summary>
    /// Every command except "inspect". PolicyGate demands an actor, a reason and a caller account
    /// for these, which is why the handlers can dereference Caller.AccountId with "!".
    /// </summary>
    private static readonly HashSet<string> Mutating =
        new(StringComparer.Ordinal)
        {
            "compose",
            "install",
            "update",
            "publish",
            "activate",
        };

    /// <summary>
    /// Values accepted for composition.kind. Any other value is reported as unknown_field at
    /// /composition/kind.
    /// </summary>
    private static readonly HashSet<string> CompositionKinds =
        new(StringComparer.Ordinal) { "production", "development" };

    /// <summary>
    /// Root keys that carry test-vector metadata. They are allowed at the top level, and the
    /// root-level passes of FindForbidden and FindSecretMaterial skip them and their contents.
    /// </summary>
    private static readonly HashSet<string> VectorKeys =
        new(StringComparer.Ordinal) { "kind", "expected" };

    /// <summary>
    /// The only keys allowed inside "environment". EnvValue reads their values as text whatever
    /// their JSON kind.
    /// </summary>
    private static readonly HashSet<string> AmbientEnvKeys =
        new(StringComparer.Ordinal)
        {
            "DRAMENEX_INSTALLED_APPLICATIONS",
            "DRAMENEX_SUITE_DEVELOPMENT_MODE",
        };

    /// <summary>
    /// Allowed top-level keys. A root key outside this set and VectorKeys is refused as
    /// fetch_forbidden, execute_forbidden or unknown_field, depending on which list contains it.
    /// </summary>
    private static readonly HashSet<string> RequestKeys =
        new(StringComparer.Ordinal)
        {
            "command", "composition", "development", "source", "sources", "package", "caller",
            "actor", "reason", "environment", "inventory", "target", "store", "now",
            "channel", "network", "trustRoot", "runtime",
        };

    /// <summary>
    /// Keys allowed in "composition". Any other key is reported at /composition/&lt;key&gt;.
    /// </summary>
    private static readonly HashSet<string> CompositionKeys =
        new(StringComparer.Ordinal) { "kind", "label", "machineId", "accountId" };

    /// <summary>
    /// Keys allowed in "development". Its values are merged with the composition object in
    /// TryReadComposition.
    /// </summary>
    private static readonly HashSet<string> DevelopmentKeys =
        new(StringComparer.Ordinal) { "enabled", "label", "machineId", "accountId" };

    /// <summary>
    /// Keys allowed in each source object. TryReadSource reports the first other key, and reports
    /// it as fetch_forbidden when it is a fetch name.
    /// </summary>
    private static readonly HashSet<string> SourceKeys =
        new(StringComparer.Ordinal)
        {
            "mode", "digest", "signature", "published", "packaged", "mutable", "sourceDirectory",
            "packagePath", "workspaceRoot", "channel", "trustRoot", "network", "deploymentId",
            "machineId", "accountId",
        };

    /// <summary>
    /// Keys allowed in "package". packageId is the only one that must be present.
    /// </summary>
    private static readonly HashSet<string> PackageKeys =
        new(StringComparer.Ordinal)
        {
            "packageId", "version", "digest", "runtime", "published", "accountId",
        };

    /// <summary>
    /// Keys allowed in "caller". Actor and reason here serve only as fallbacks for the top-level
    /// fields.
    /// </summary>
    private static readonly HashSet<string> CallerKeys =
        new(StringComparer.Ordinal)
        {
            "accountId", "actor", "reason", "machineId", "applicationId",
        };

    /// <summary>
    /// Keys allowed in "inventory". In a production composition, FindAmbient treats any non-empty
    /// use of them as refused ambient authority.
    /// </summary>
    private static readonly HashSet<string> InventoryKeys =
        new(StringComparer.Ordinal) { "files", "applications", "json" };

    /// <summary>
    /// Keys allowed in "target". Its account id takes part in the cross-account check in
    /// PolicyGate.
    /// </summary>
    private static readonly HashSet<string> TargetKeys =
        new(StringComparer.Ordinal) { "accountId", "machineId" };

    /// <summary>
    /// Keys allowed in a request-supplied store. Unknown keys block the request before the store
    /// replaces the working state.
    /// </summary>
    private static readonly HashSet<string> StoreKeys =
        new(StringComparer.Ordinal) { "installs", "audit", "composition" };

    /// <summary>
    /// Property names read as a request to fetch content. FindForbidden blocks them at any depth,
    /// including inside sources, packages and store entries.
    /// </summary>
    private static readonly HashSet<string> FetchKeys =
        new(StringComparer.Ordinal)
        {
            "url", "git", "registry", "tarball", "href", "fetch", "download",
        };

    /// <summary>
    /// Property names read as a request to run code. They are blocked at the root by the key loop
    /// in EvaluateAgainst and below the root by FindForbidden, even when they hold ordinary data.
    /// </summary>
    private static readonly HashSet<string> ExecuteKeys =
        new(StringComparer.Ordinal)
        {
            "execute", "eval", "code", "wasm", "entry", "module", "spawn",
        };

    /// <summary>
    /// Compared ordinally, so casings other than these and IsTruthyEnv's extra "True" are not
    /// truthy. "Yes", "on" and "0" all read as false.
    /// </summary>
    private static readonly HashSet<string> TruthyEnv =
        new(StringComparer.Ordinal) { "1", "true", "TRUE", "yes", "YES" };

    /// <summary>
    /// The fixed expectations for one source mode: the only trust root, update channel and network
    /// it may declare, the policy label reported in results and install records, and which of
    /// digest, signature and deployment id SourceGate requires.
    /// </summary>
    private sealed record ModePolicy(
        string TrustRoot,
        string UpdateChannel,
        string Network,
        string Policy,
        bool RequiresDigest,
        bool RequiresSignature,
        bool RequiresDeployment);

    /// <summary>
    /// Keyed by the source "mode" string. TryReadSource refuses any mode missing from this table.
    /// All three non-development modes require both a digest and a signature; only
    /// managed-deployment also requires a deployment id.
    /// </summary>
    private static readonly Dictionary<string, ModePolicy> Modes =
        new(StringComparer.Ordinal)
        {
            ["marketplace"] = new(
                "marketplace-catalog",
                "immutable-release",
                "catalog-https",
                "production",
                RequiresDigest: true,
                RequiresSignature: true,
                RequiresDeployment: false),
            ["local-signed-package"] = new(
                "local-publisher-key",
                "pinned-digest",
                "offline",
                "production-local",
                RequiresDigest: true,
                RequiresSignature: true,
                RequiresDeployment: false),
            ["managed-deployment"] = new(
                "managed-fleet",
                "managed-channel",
                "managed-control-plane",
                "production-managed",
                RequiresDigest: true,
                RequiresSignature: true,
                RequiresDeployment: true),
            ["development"] = new(
                "developer-machine",
                "none",
                "loopback-only",
                "development",
                RequiresDigest: false,
                RequiresSignature: false,
                RequiresDeployment: false),
        };

    /// <summary>
    /// Returned in successful results for the resolved source mode. A null or unknown mode yields
    /// no warnings.
    /// </summary>
    private static readonly Dictionary<string, string[]> Warnings =
        new(StringComparer.Ordinal)
        {
            ["marketplace"] = Array.Empty<string>(),
            ["local-signed-package"] =
                new[] { "Local signed package is not a marketplace update channel." },
            ["managed-deployment"] =
                new[] { "Managed deployment uses the fleet trust root, not the public marketplace catalog." },
            ["development"] = new[]
            {
                "DEVELOPMENT MODE — locally scoped, cannot publish, not production authority.",
            },
        };

    /// <summary>
    /// The merged view of the request's development and composition objects, or of the stored
    /// composition when the request declares neither. Kind is always "production" or "development".
    /// </summary>
    private sealed record CompositionSpec(
        string Kind,
        string? Label,
        string? MachineId,
        string? AccountId);

    /// <summary>
    /// Caller identity. Account and machine ids are pattern-checked when read. Actor and Reason are
    /// used only when the top-level fields are absent.
    /// </summary>
    private sealed record CallerSpec(
        string? AccountId,
        string? Actor,
        string? Reason,
        string? MachineId,
        string? ApplicationId);

    /// <summary>
    /// A class rather than a record because Channel, Network and TrustRoot must be settable.
    /// EvaluateAgainst fills them on the first source from the top-level request.
    /// </summary>
    private sealed class SourceSpec
    {
        public SourceSpec(
            string mode,
            string? digest,
            string? signature,
            bool? published,
            bool? packaged,
            bool mutable,
            string? sourceDirectory,
            string? packagePath,
            string? workspaceRoot,
            string? channel,
            string? trustRoot,
            string? network,
            string? deploymentId,
            string? machineId,
            string? accountId)
        {
            Mode = mode;
            Digest = digest;
            Signature = signature;
            Published = published;
            Packaged = packaged;
            Mutable = mutable;
            SourceDirectory = sourceDirectory;
            PackagePath = packagePath;
            WorkspaceRoot = workspaceRoot;
            Channel = channel;
            TrustRoot = trustRoot;
            Network = network;
            DeploymentId = deploymentId;
            MachineId = machineId;
            AccountId = accountId;
        }

        public string Mode { get; }

        public string? Digest { get; }

        public string? Signature { get; }

        public bool? Published { get; }

        public bool? Packaged { get; }

        public bool Mutable { get; }

        public string? SourceDirectory { get; }

        public string? PackagePath { get; }

        public string? WorkspaceRoot { get; }

        /// <summary>
        /// Set by EvaluateAgainst from the top-level channel when the first source leaves it null.
        /// </summary>
        public string? Channel { get; set; }

        public string? TrustRoot { get; set; }

        public string? Network { get; set; }

        public string? DeploymentId { get; }

        public string? MachineId { get; }

        public string? AccountId { get; }
    }

    /// <summary>
    /// Package fields as read and validated by TryReadPackage. Runtime is settable so that a
    /// top-level runtime can fill it.
    /// </summary>
    private sealed class PackageSpec
    {
        public PackageSpec(
            string packageId,
            string? version,
            string? digest,
            string? runtime,
            bool? published,
            string? accountId)
        {
            PackageId = packageId;
            Version = version;
            Digest = digest;
            Runtime = runtime;
            Published = published;
            AccountId = accountId;
        }

        public string PackageId { get; }

        public string? Version { get; }

        public string? Digest { get; }

        /// <summary>
        /// Filled from the top-level runtime only when the package declares none.
        /// </summary>
        public string? Runtime { get; set; }

        public bool? Published { get; }

        public string? AccountId { get; }
    }

    /// <summary>
    /// Both values are text produced by EnvValue, so JSON true, numbers and strings all reach the
    /// checks as strings.
    /// </summary>
    private sealed record EnvironmentSpec(
        string? InstalledApplications,
        string? SuiteDevelopmentMode);

    /// <summary>
    /// Only string entries are kept in Files and Applications. HasJson records that a non-null json
    /// value was present but does not keep the value.
    /// </summary>
    private sealed record InventorySpec(
        List<string> Files,
        List<string> Applications,
        bool HasJson);

    private sealed record TargetSpec(string? AccountId, string? MachineId);

    /// <summary>
    /// Everything the gates and handlers need for one request. Source is the first entry of
    /// Sources, and Store is the working state the handlers mutate. SourceModeOverride is set only
    /// by Inspect, so that Succeeded reports the mode of the inspected or inferred source.
    /// </summary>
    private sealed record Context(
        string Command,
        int Now,
        CompositionSpec Composition,
        List<SourceSpec> Sources,
        SourceSpec? Source,
        PackageSpec? Package,
        CallerSpec Caller,
        string? Actor,
        string? Reason,
        EnvironmentSpec Environment,
        InventorySpec? Inventory,
        TargetSpec? Target,
        string? Channel,
        string? Network,
        string? TrustRoot,
        string? Runtime,
        InstallSourcePolicyStoreState Store,
        string? SourceModeOverride = null);

    /// <summary>
    /// A new empty store is used on each call, so nothing persists between calls. Earlier state can
    /// come only from the request's own "store" field.
    /// </summary>
    public static ExtensionInstallSourcePolicyResult Evaluate(JsonElement document) =>
        Apply(new ExtensionInstallSourcePolicyStore(), document);

    public static ExtensionInstallSourcePolicyResult Apply(
        ExtensionInstallSourcePolicyStore store, JsonElement document)
    {
        // Every early return from EvaluateAgainst leaves store.State as it was, including returns
        // after a request store was loaded or after a handler started mutating.
        InstallSourcePolicyStoreState working = store.State.Clone();
        ExtensionInstallSourcePolicyResult result = EvaluateAgainst(document, working);
        if (result.Ok)
        {
            // Only an Ok result commits the working state, and that includes a store supplied
            // inside the request.
            store.State.Replace(working);
        }

        return result;
    }

    /// <summary>
    /// Joins the parts with "|", hashes the UTF-8 bytes with SHA-256 and appends the first 16
    /// lowercase hex characters (64 bits) to the prefix. For example, ScopeId("ins_", "team-a",
    /// "demo.ext", d) hashes "team-a|demo.ext|" followed by d and returns "ins_" plus 16 hex
    /// digits. The same inputs always give the same id.
    /// </summary>
    public static string ScopeId(string prefix, params string[] parts)
    {
        string canonical = string.Join("|", parts);
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        string hex = Convert.ToHexString(digest).ToLowerInvariant();
        return prefix + hex[..16];
    }

    private static ExtensionInstallSourcePolicyResult EvaluateAgainst(
        JsonElement document, InstallSourcePolicyStoreState state)
    {
        // The root is checked first because every later step enumerates its properties.
        if (document.ValueKind != JsonValueKind.Object)
        {
            return Blocked("not_object", "/", "Install-source policy request must be an object.");
        }

        // The forbidden-key scan runs before any parsing. A fetch key at any depth, or an execute
        // key below the root, therefore wins over every other error.
        ExtensionInstallSourcePolicyResult? forbidden = FindForbidden(document, string.Empty);
        if (forbidden is not null)
        {
            return forbidden.Value;
        }

        // Root keys are checked in document order, and the first disallowed key decides the error.
        // Execute names at the root are caught here, because FindForbidden checks them only below
        // the root.
        foreach (JsonProperty property in document.EnumerateObject())
        {
            if (VectorKeys.Contains(property.Name) || RequestKeys.Contains(property.Name))
            {
                continue;
            }

            if (FetchKeys.Contains(property.Name))
            {
                return Blocked(
                    "fetch_forbidden",
                    "/" + property.Name,
                    "Install-source policy cannot fetch package content.");
            }

            if (ExecuteKeys.Contains(property.Name))
            {
                return Blocked(
                    "execute_forbidden",
                    "/" + property.Name,
                    "Install-source policy cannot execute package code.");
            }

            return Blocked(
                "unknown_field",
                "/" + property.Name,
                $"Unknown field {property.Name}.");
        }

        // A non-string command is read as absent and becomes "inspect".
        string command = Str(document, "command") ?? "inspect";
        if (!Commands.Contains(command))
        {
            return Blocked("unknown_command", "/command", $"Unknown install-source command {command}.");
        }

        // An absent or null "now" gives 0. A fractional, negative or larger-than-Int32 value is
        // refused, so 1700 passes while 1.5 and -1 are blocked.
        int now = 0;
        if (document.TryGetProperty("now", out JsonElement nowEl)
            && nowEl.ValueKind != JsonValueKind.Null
            && nowEl.ValueKind != JsonValueKind.Undefined)
        {
            if (nowEl.ValueKind != JsonValueKind.Number || !nowEl.TryGetInt32(out now) || now < 0)
            {
                return Blocked("unknown_field", "/now", "now must be a non-negative integer.");
            }
        }

        // A request-supplied store replaces the whole working state rather than being merged into
        // it. If the request succeeds, Apply commits that store.
        if (document.TryGetProperty("store", out JsonElement storeEl)
            && storeEl.ValueKind != JsonValueKind.Null
            && storeEl.ValueKind != JsonValueKind.Undefined)
        {
            if (!TryReadStore(storeEl, out InstallSourcePolicyStoreState? st, out ExtensionInstallSourcePolicyResult error))
            {
                return error;
            }

            state.Replace(st!);
        }

        // The secret scan comes after the store is loaded and covers the whole document, including
        // the supplied store's installs and audit entries.
        ExtensionInstallSourcePolicyResult? secret = FindSecretMaterial(document, string.Empty);
        if (secret is not null)
        {
            return secret.Value;
        }

        // Composition is read with the state so that a request declaring neither composition nor
        // development can fall back to the stored composition, which may have just come from the
        // request's own store.
        if (!TryReadComposition(document, state, out CompositionSpec composition, out ExtensionInstallSourcePolicyResult compositionError))
        {
            return compositionError;
        }

        // The readers run in this fixed order, and each returns on its first error. When a request
        // has several problems, the reported error comes from the earliest section.
        if (!TryReadCaller(document, out CallerSpec caller, out ExtensionInstallSourcePolicyResult callerError))
        {
            return callerError;
        }

        if (!TryReadSources(document, out List<SourceSpec> sources, out ExtensionInstallSourcePolicyResult sourcesError))
        {
            return sourcesError;
        }

        if (!TryReadPackage(document, out PackageSpec? pkg, out ExtensionInstallSourcePolicyResult pkgError))
        {
            return pkgError;
        }

        if (!TryReadEnvironment(document, out EnvironmentSpec environment, out ExtensionInstallSourcePolicyResult envError))
        {
            return envError;
        }

        if (!TryReadInventory(document, out InventorySpec? inventory, out ExtensionInstallSourcePolicyResult invError))
        {
            return invError;
        }

        if (!TryReadTarget(document, out TargetSpec? target, out ExtensionInstallSourcePolicyResult targetError))
        {
            return targetError;
        }

        // Actor and reason are read after the caller because they fall back to caller.actor and
        // caller.reason.
        if (!TryReadActor(document, caller, out string? actor, out ExtensionInstallSourcePolicyResult actorError))
        {
            return actorError;
        }

        if (!TryReadReason(document, caller, out string? reason, out ExtensionInstallSourcePolicyResult reasonError))
        {
            return reasonError;
        }

        // Source is the first source read. That is the first "sources" entry when the array is
        // non-empty; otherwise it is the "source" object, which TryReadSources appends last.
        SourceSpec? source = sources.Count > 0 ? sources[0] : null;
        string? channel = Str(document, "channel");
        string? network = Str(document, "network");
        string? trustRoot = Str(document, "trustRoot");
        // A top-level runtime takes precedence over the package's own runtime.
        string? runtime = Str(document, "runtime") ?? pkg?.Runtime;

        // Top-level channel, network and trustRoot fill only the fields that the first source
        // leaves null. Other sources keep their nulls, and SourceGate falls back to the context
        // values for them.
        if (source is not null)
        {
            source.Channel ??= channel;
            source.Network ??= network;
            source.TrustRoot ??= trustRoot;
        }

        // The package receives the top-level runtime only when it declared none, so
        // Context.Runtime and Package.Runtime then agree.
        if (pkg is not null && runtime is not null)
        {
            pkg.Runtime ??= runtime;
        }

        var context = new Context(
            Command: command,
            Now: now,
            Composition: composition,
            Sources: sources,
            Source: source,
            Package: pkg,
            Caller: caller,
            Actor: actor,
            Reason: reason,
            Environment: environment,
            Inventory: inventory,
            Target: target,
            Channel: channel,
            Network: network,
            TrustRoot: trustRoot,
            Runtime: runtime,
            Store: state);

        // Every command, inspect included, must pass PolicyGate before its handler runs.
        ExtensionInstallSourcePolicyResult? gated = PolicyGate(context);
        if (gated is not null)
        {
            return gated.Value;
        }

        return command switch
        {
            "inspect" => Inspect(state, context),
            "compose" => Compose(state, context),
            "install" => Install(state, context),
            "update" => Update(state, context),
            "publish" => Publish(state, context),
            "activate" => Activate(state, context),
            _ => Blocked("unknown_command", "/command", $"Unknown install-source command {command}."),
        };
    }

    private static ExtensionInstallSourcePolicyResult? PolicyGate(Context ctx)
    {
        // Mutating commands must have an actor, a reason and a caller account before anything else
        // is judged. Inspect needs none of them.
        if (Mutating.Contains(ctx.Command))
        {
            if (ctx.Actor is null)
            {
                return Blocked("missing_actor", "/actor", "Mutating install-source commands require an actor.");
            }

            if (ctx.Reason is null)
            {
                return Blocked("missing_reason", "/reason", "Mutating install-source commands require a reason.");
            }

            if (ctx.Caller.AccountId is null)
            {
                return Blocked(
                    "invalid_account_id",
                    "/caller/accountId",
                    "Caller account id is required.");
            }
        }

        // When a caller account is known, each of the listed account ids must either be absent or
        // equal to it. For example, caller "team-a" with package.accountId "team-b" is blocked at
        // /package/accountId, and both ids are included in the error.
        if (ctx.Caller.AccountId is { } accountId)
        {
            foreach ((string pointer, string? value) in new[]
            {
                ("/target/accountId", ctx.Target?.AccountId),
                ("/source/accountId", ctx.Source?.AccountId),
                ("/package/accountId", ctx.Package?.AccountId),
                ("/composition/accountId", ctx.Composition.AccountId),
            })
            {
                if (value is not null && value != accountId)
                {
                    return Blocked(
                        "cross_account_apply",
                        pointer,
                        $"Install-source policy cannot silently apply {accountId} authority to {value}.",
                        new JsonObject { ["accountId"] = accountId, ["targetAccountId"] = value });
                }
            }
        }

        // Only development compositions may carry a truthy DRAMENEX_SUITE_DEVELOPMENT_MODE. "1",
        // "true", "True", "TRUE", "yes" and "YES" are truthy. Because EnvValue converts booleans
        // and numbers to text, JSON true and 1 also count.
        if (IsTruthyEnv(ctx.Environment.SuiteDevelopmentMode)
            && ctx.Composition.Kind != "development")
        {
            return Blocked(
                "unlabeled_development",
                "/environment/DRAMENEX_SUITE_DEVELOPMENT_MODE",
                "DRAMENEX_SUITE_DEVELOPMENT_MODE is not production authority; declare a labeled development composition.");
        }

        // Ambient sources are tolerated only in development compositions: the
        // installed-applications variable, inventory files, inventory applications or inventory
        // json. The returned pointer names the first one found.
        string? ambient = FindAmbient(ctx.Environment, ctx.Inventory);
        if (ambient is not null && ctx.Composition.Kind != "development")
        {
            return Blocked(
                "ambient_inventory_forbidden",
                ambient,
                "JSON files and DRAMENEX_INSTALLED_APPLICATIONS are not production authority.");
        }

        // A development composition must be labeled and pinned to one machine and account. Its
        // machine id must be present and equal the caller's, its account must equal the caller's,
        // and a first-source machine id, when given, must match as well. For example, composition
        // "dev-box-1" with caller "dev-box-2" is blocked at /caller/machineId.
        if (ctx.Composition.Kind == "development")
        {
            ExtensionInstallSourcePolicyResult? labeled = DevelopmentLabeled(ctx.Composition);
            if (labeled is not null)
            {
                return labeled;
            }

            if (ctx.Composition.MachineId is null)
            {
                return Blocked(
                    "development_not_local",
                    "/composition/machineId",
                    "Development mode requires a local machine id.");
            }

            if (ctx.Caller.MachineId is null
                || ctx.Caller.MachineId != ctx.Composition.MachineId)
            {
                return Blocked(
                    "development_not_local",
                    "/caller/machineId",
                    "Development mode is scoped to the local machine and cannot silently move.");
            }

            if (ctx.Composition.AccountId is null
                || ctx.Caller.AccountId is null
                || ctx.Caller.AccountId != ctx.Composition.AccountId)
            {
                return Blocked(
                    "development_not_local",
                    "/composition/accountId",
                    "Development mode is scoped to the local account.");
            }

            if (ctx.Source?.MachineId is { } sourceMachine
                && sourceMachine != ctx.Composition.MachineId)
            {
                return Blocked(
                    "development_not_local",
                    "/source/machineId",
                    "Development source is scoped to the local machine.");
            }
        }

        // The effective runtime "local-process", from top level or package, is refused outside
        // development. The pointer names /package/runtime when the package holds a runtime.
        if (ctx.Runtime == "local-process" && ctx.Composition.Kind != "development")
        {
            return Blocked(
                "local_process_not_for_production",
                ctx.Package?.Runtime is not null ? "/package/runtime" : "/runtime",
                "local-process is local-development only.");
        }

        // Sources are gated in list order, and the first failure is returned. A lone source is
        // reported as /source; otherwise sources are named by their index in the combined list.
        for (int index = 0; index < ctx.Sources.Count; index++)
        {
            string pointer = ctx.Sources.Count == 1 && ctx.Source is not null
                ? "/source"
                : $"/sources/{index}";
            ExtensionInstallSourcePolicyResult? sourceResult =
                SourceGate(ctx.Sources[index], ctx, pointer);
            if (sourceResult is not null)
            {
                return sourceResult;
            }
        }

        // Publish is refused here, before its handler runs, for a development composition or a
        // development first source.
        if (ctx.Command == "publish")
        {
            if (ctx.Composition.Kind == "development" || ctx.Source?.Mode == "development")
            {
                return Blocked("publish_forbidden", "/source/mode", "Development sources cannot publish.");
            }
        }

        // A production composition refuses a store that already holds development inventory,
        // meaning an install whose sourceMode is development or whose catalogEligible is
        // explicitly false. A missing catalogEligible does not trigger this.
        if (ctx.Composition.Kind == "production")
        {
            for (int index = 0; index < ctx.Store.Installs.Count; index++)
            {
                JsonObject item = ctx.Store.Installs[index];
                string? mode = Str(item, "sourceMode");
                if (mode == "development" || IsFalse(item, "catalogEligible"))
                {
                    return Blocked(
                        "development_inventory_forbidden",
                        $"/store/installs/{index}",
                        "Production composition rejects development inventory.",
                        new JsonObject
                        {
                            ["packageId"] = Str(item, "packageId"),
                            ["sourceMode"] = mode,
                        });
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Checks one source against its ModePolicy and builds error pointers from the given prefix.
    /// The order of the checks decides which error is reported when several apply.
    /// </summary>
    private static ExtensionInstallSourcePolicyResult? SourceGate(
        SourceSpec src,
        Context ctx,
        string pointer)
    {
        if (!Modes.TryGetValue(src.Mode, out ModePolicy? modePolicy))
        {
            return Blocked("unknown_source_mode", pointer + "/mode", $"Unknown install source mode {src.Mode}.");
        }

        // A development-mode source in a production composition is refused before any of its
        // fields are examined.
        if (src.Mode == "development" && ctx.Composition.Kind != "development")
        {
            return Blocked(
                "development_inventory_forbidden",
                pointer + "/mode",
                "Production composition rejects development sources.");
        }

        // A declared trust root must be exactly the mode's own. For example, a marketplace source
        // declaring "local-publisher-key" is blocked.
        if (src.TrustRoot is not null && src.TrustRoot != modePolicy.TrustRoot)
        {
            return Blocked(
                "trust_root_mismatch",
                pointer + "/trustRoot",
                $"Source mode {src.Mode} requires trust root {modePolicy.TrustRoot}, not {src.TrustRoot}.");
        }

        if (ctx.TrustRoot is not null
            && ReferenceEquals(src, ctx.Source)
            && ctx.TrustRoot != modePolicy.TrustRoot
            && src.TrustRoot is null)
        {
            return Blocked(
                "trust_root_mismatch",
                "/trustRoot",
                $"Source mode {src.Mode} requires trust root {modePolicy.TrustRoot}, not {ctx.TrustRoot}.");
        }

        // Uses the source's own channel, else the top-level one. The channel must both avoid the
        // mutable prefixes and equal the mode's channel. A marketplace source passes with
        // "immutable-release" and is blocked with "latest" or "managed-channel". A null channel
        // passes.
        string? channel = src.Channel ?? ctx.Channel;
        if (channel is not null)
        {
            if (MutableChannel.IsMatch(channel) || channel != modePolicy.UpdateChannel)
            {
                return Blocked(
                    "update_channel_forbidden",
                    pointer + "/channel",
                    $"Source mode {src.Mode} cannot use update channel {channel}.");
            }
        }

        // The network must equal the mode's network exactly, for example "offline" for
        // local-signed-package. A null network passes.
        string? network = src.Network ?? ctx.Network;
        if (network is not null && network != modePolicy.Network)
        {
            return Blocked(
                "network_forbidden",
                pointer + "/network",
                $"Source mode {src.Mode} cannot use network {network}.");
        }

        // Production only: a mutable flag, a source directory or a workspace root each refuses the
        // source. The pointer names sourceDirectory when that field is set, and mutable otherwise.
        if (ctx.Composition.Kind == "production")
        {
            if (src.Mutable

                || src.SourceDirectory is not null
                || src.WorkspaceRoot is not null)
            {
                return Blocked(
                    "mutable_source_forbidden",
                    src.SourceDirectory is not null ? pointer + "/sourceDirectory" : pointer + "/mutable",
                    "Production composition rejects mutable source directories.");
            }

            // A package path under a source, staging or .git directory, or ending in a slash,
            // counts as a mutable location.
            if (LooksMutable(src.PackagePath))
            {
                return Blocked(
                    "mutable_source_forbidden",
                    pointer + "/packagePath",
                    "Production composition rejects mutable source directories.");
            }

            // Only an explicit false counts; absent flags pass. In production, the package's
            // published flag is checked for every source.
            if (src.Published == false || src.Packaged == false || ctx.Package?.Published == false)
            {
                return Blocked(
                    "unpublished_package_forbidden",
                    src.Published == false ? pointer + "/published" : "/package/published",
                    "Production composition rejects unpublished local packages.");
            }
        }

        if (src.Mode != "development")
        {
            // The digest comes from the source or, when the source has none, from the package.
            // Every non-development mode requires one.
            string? digest = src.Digest ?? ctx.Package?.Digest;
            if (modePolicy.RequiresDigest && digest is null)
            {
                return Blocked(
                    "missing_digest",
                    ctx.Package is not null ? "/package/digest" : pointer + "/digest",
                    "Production sources require an immutable sha256 digest.");
            }

            if (digest is not null && !DigestPattern.IsMatch(digest))
            {
                return Blocked(
                    "invalid_digest",
                    src.Digest is not null ? pointer + "/digest" : "/package/digest",
                    "Digest must be sha256:<64 hex>.");
            }

            // The signature is taken only from the source, never from the package.
            if (modePolicy.RequiresSignature && src.Signature is null)
            {
                return Blocked(
                    "missing_signature",
                    pointer + "/signature",
                    $"Source mode {src.Mode} requires a signature.");
            }

            // A badly formed signature is also reported under the missing_signature code.
            if (src.Signature is not null && !SignaturePattern.IsMatch(src.Signature))
            {
                return Blocked(
                    "missing_signature",
                    pointer + "/signature",
                    "Signature must be an ed25519 signature token.");
            }

            // Only managed-deployment requires a deployment id. Its shape was already checked when
            // the source was read.
            if (modePolicy.RequiresDeployment && src.DeploymentId is null)
            {
                return Blocked(
                    "missing_deployment",
                    pointer + "/deploymentId",
                    "Managed deployment requires a deployment id.");
            }
        }

        // A development source in a development composition may declare only the loopback-only
        // network and only the "none" channel. The error messages here name those development
        // limits.
        if (src.Mode == "development" && ctx.Composition.Kind == "development")
        {
            string? devNetwork = src.Network ?? ctx.Network;
            if (devNetwork is not null && devNetwork != "loopback-only")
            {
                return Blocked(
                    "network_forbidden",
                    pointer + "/network",
                    "Development mode may only use loopback networking.");
            }

            string? devChannel = src.Channel ?? ctx.Channel;
            if (devChannel is not null && devChannel != "none")
            {
                return Blocked(
                    "update_channel_forbidden",
                    pointer + "/channel",
                    "Development mode has no production update channel.");
            }
        }

        return null;
    }

    /// <summary>
    /// The label must be non-blank, at most 80 characters long, and free of UnsafeText. "DEV local
    /// build" passes; "&lt;b&gt;dev&lt;/b&gt;" is refused as unsafe_label.
    /// </summary>
    private static ExtensionInstallSourcePolicyResult? DevelopmentLabeled(CompositionSpec composition)
    {
        if (string.IsNullOrWhiteSpace(composition.Label))
        {
            return Blocked(
                "unlabeled_development",
                "/composition/label",
                "Development mode must be visibly labeled.");
        }

        if (composition.Label!.Length > 80 || UnsafeText.IsMatch(composition.Label))
        {
            return Blocked(
                "unsafe_label",
                "/composition/label",
                "Development label must be a short plain-text banner.");
        }

        return null;
    }

    /// <summary>
    /// Read-only: it writes no audit entry and leaves the state unchanged. The source comes from
    /// the request or is inferred from the store. The composition comes from the stored composition
    /// when one exists, otherwise from the request. SourceModeOverride makes Succeeded report the
    /// inferred mode.
    /// </summary>
    private static ExtensionInstallSourcePolicyResult Inspect(
        InstallSourcePolicyStoreState state, Context ctx)
    {
        SourceSpec? source = ctx.Source ?? InferSource(state);
        CompositionSpec composition = state.Composition is not null
            ? CompositionFrom(state.Composition)
            : ctx.Composition;
        return Succeeded(
            "inspected",
            state,
            ctx with { Source = source ?? ctx.Source, Composition = composition, SourceModeOverride = source?.Mode });
    }

    /// <summary>
    /// Overwrites the stored composition with the request's merged composition, storing null fields
    /// as JSON null, and audits the change. Later requests without composition or development read
    /// it back through TryReadComposition.
    /// </summary>
    private static ExtensionInstallSourcePolicyResult Compose(
        InstallSourcePolicyStoreState state, Context ctx)
    {
        state.Composition = new JsonObject
        {
            ["kind"] = ctx.Composition.Kind,
            ["label"] = ctx.Composition.Label,
            ["machineId"] = ctx.Composition.MachineId,
            ["accountId"] = ctx.Composition.AccountId,
        };

        AppendAudit(state, ctx, "composed");
        return Succeeded("composed", state, ctx);
    }

    /// <summary>
    /// Needs a package with a version and a declared source. The install record is upserted by
    /// caller account and package id, so installing the same package again for the same account
    /// replaces the earlier record in place.
    /// </summary>
    private static ExtensionInstallSourcePolicyResult Install(
        InstallSourcePolicyStoreState state, Context ctx)
    {
        if (!RequirePackage(ctx, out PackageSpec? pkg, out ExtensionInstallSourcePolicyResult error))
        {
            return error;
        }

        if (ctx.Source is null)
        {
            return Blocked("unknown_source_mode", "/source", "Install requires a declared source mode.");
        }

        JsonObject record = InstallRecord(ctx, pkg!);
        UpsertInstall(state, record);
        AppendAudit(state, ctx, "installed");
        return Succeeded("installed", state, ctx);
    }

    /// <summary>
    /// Needs an existing install for the caller account and package. The record is rebuilt from the
    /// request but keeps the stored installId, which would otherwise change whenever the digest
    /// changes, because the digest is part of its hash.
    /// </summary>
    private static ExtensionInstallSourcePolicyResult Update(
        InstallSourcePolicyStoreState state, Context ctx)
    {
        if (!RequirePackage(ctx, out PackageSpec? pkg, out ExtensionInstallSourcePolicyResult error))
        {
            return error;
        }

        if (ctx.Source is null)
        {
            return Blocked("unknown_source_mode", "/source", "Update requires a declared source mode.");
        }

        JsonObject? existing = FindInstall(state, ctx.Caller.AccountId!, pkg!.PackageId);
        if (existing is null)
        {
            return Blocked(
                "package_not_installed",
                "/package",
                $"Package {pkg.PackageId} is not installed.");
        }

        JsonObject record = InstallRecord(ctx, pkg);
        record["installId"] = Str(existing, "installId");
        UpsertInstall(state, record);
        AppendAudit(state, ctx, "updated");
        return Succeeded("updated", state, ctx);
    }

    /// <summary>
    /// Changes no install. After the development check, it only appends an audit entry.
    /// </summary>
    private static ExtensionInstallSourcePolicyResult Publish(
        InstallSourcePolicyStoreState state, Context ctx)
    {
        if (!RequirePackage(ctx, out PackageSpec? pkg, out ExtensionInstallSourcePolicyResult error))
        {
            return error;
        }

        if (ctx.Source is null)
        {
            return Blocked("unknown_source_mode", "/source", "Publish requires a declared source mode.");
        }

        if (ctx.Source.Mode == "development" || ctx.Composition.Kind == "development")
        {
            return Blocked("publish_forbidden", "/source/mode", "Development sources cannot publish.");
        }

        AppendAudit(state, ctx, "published");
        return Succeeded("published", state, ctx);
    }

    /// <summary>
    /// No source is needed, because activation is judged against the stored install record. In
    /// production, a record stored as development or as explicitly not catalog-eligible is refused.
    /// When both the stored and the requested digest exist, they must match exactly.
    /// </summary>
    private static ExtensionInstallSourcePolicyResult Activate(
        InstallSourcePolicyStoreState state, Context ctx)
    {
        if (!RequirePackage(ctx, out PackageSpec? pkg, out ExtensionInstallSourcePolicyResult error))
        {
            return error;
        }

        JsonObject? installed = FindInstall(state, ctx.Caller.AccountId!, pkg!.PackageId);
        if (installed is null)
        {
            return Blocked("package_not_installed", "/package", $"Package {pkg.PackageId} is not installed.");
        }

        string? mode = Str(installed, "sourceMode");
        if (ctx.Composition.Kind == "production"
            && (mode == "development" || IsFalse(installed, "catalogEligible")))
        {
            return Blocked(
                "development_inventory_forbidden",
                "/store/installs",
                "Production composition cannot activate development inventory.",
                new JsonObject { ["packageId"] = pkg.PackageId, ["sourceMode"] = mode });
        }

        if (Str(installed, "digest") is { } installedDigest
            && pkg.Digest is not null
            && installedDigest != pkg.Digest)
        {
            return Blocked(
                "invalid_digest",
                "/package/digest",
                $"Activation digest {pkg.Digest} does not match installed {installedDigest}.");
        }

        AppendAudit(state, ctx, "activated");
        return Succeeded("activated", state, ctx);
    }

    /// <summary>
    /// Checks only that a package and a version are present; TryReadPackage already checked the
    /// package id. The out pkg is set even when the check fails.
    /// </summary>
    private static bool RequirePackage(
        Context ctx, out PackageSpec? pkg, out ExtensionInstallSourcePolicyResult error)
    {
        pkg = ctx.Package;
        error = default;
        if (ctx.Package is null)
        {
            error = Blocked("invalid_package_id", "/package", "Package is required.");
            return false;
        }

        if (ctx.Package.Version is null)
        {
            error = Blocked("missing_version", "/package/version", "Package version is required.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds the stored install entry. The trust root always comes from the mode table, while
    /// channel and network fall back to the table when the source leaves them null. Because
    /// TryReadSource accepts only modes in the table, the Modes lookup here always succeeds.
    /// </summary>
    private static JsonObject InstallRecord(Context ctx, PackageSpec pkg)
    {
        string sourceMode = ctx.Source!.Mode;
        ModePolicy modePolicy = Modes[sourceMode];
        string? digest = ctx.Source.Digest ?? pkg.Digest;
        // A production composition with a marketplace source gives true. A development composition
        // with a local-signed-package source gives false.
        bool catalogEligible = ctx.Composition.Kind == "production" && sourceMode != "development";

        // installId hashes the caller account, the package id and the digest. Without a digest it
        // uses "dev:" plus the composition machine id instead, so one package on one account and
        // machine keeps a single id.
        var record = new JsonObject
        {
            ["installId"] = ScopeId(
                "ins_",
                ctx.Caller.AccountId!,
                pkg.PackageId,
                digest ?? ("dev:" + ctx.Composition.MachineId)),
            ["packageId"] = pkg.PackageId,
            ["version"] = pkg.Version,
            ["digest"] = digest,
            ["runtime"] = ctx.Runtime ?? pkg.Runtime,
            ["sourceMode"] = sourceMode,
            ["trustRoot"] = modePolicy.TrustRoot,
            ["updateChannel"] = ctx.Source.Channel ?? modePolicy.UpdateChannel,
            ["network"] = ctx.Source.Network ?? modePolicy.Network,
            ["policy"] = modePolicy.Policy,
            ["catalogEligible"] = catalogEligible,
            ["published"] = sourceMode != "development" && ctx.Source.Published != false,
            ["mutable"] = ctx.Composition.Kind == "development"
                && (ctx.Source.SourceDirectory is not null || ctx.Source.WorkspaceRoot is not null || ctx.Source.Mutable),
            ["accountId"] = ctx.Caller.AccountId,
            ["machineId"] = ctx.Caller.MachineId ?? ctx.Composition.MachineId,
            ["compositionKind"] = ctx.Composition.Kind,
            ["label"] = ctx.Composition.Label,
            ["signature"] = ctx.Source.Signature,
            ["deploymentId"] = ctx.Source.DeploymentId,
            ["createdAt"] = ctx.Now,
        };

        return record;
    }

    /// <summary>
    /// Appends exactly one entry and never removes or merges entries. auditId hashes account,
    /// package, command, now, mode and composition kind. Two identical requests with the same now,
    /// or both without now (so 0), therefore get equal ids. The mode comes from the request's
    /// source, else from InferSource.
    /// </summary>
    private static void AppendAudit(InstallSourcePolicyStoreState state, Context ctx, string outcome)
    {
        string? mode = ctx.Source?.Mode ?? InferSource(state)?.Mode;
        state.Audit.Add(new JsonObject
        {
            ["auditId"] = ScopeId(
                "aud_",
                ctx.Caller.AccountId ?? string.Empty,
                ctx.Package?.PackageId ?? string.Empty,
                ctx.Command,
                ctx.Now.ToString(),
                mode ?? string.Empty,
                ctx.Composition.Kind),
            ["at"] = ctx.Now,
            ["actor"] = ctx.Actor,
            ["reason"] = ctx.Reason,
            ["command"] = ctx.Command,
            ["version"] = ctx.Package?.Version,
            ["digest"] = ctx.Source?.Digest ?? ctx.Package?.Digest,
            ["accountId"] = ctx.Caller.AccountId ?? ctx.Composition.AccountId,
            ["packageId"] = ctx.Package?.PackageId,
            ["sourceMode"] = mode,
            ["compositionKind"] = ctx.Composition.Kind,
            ["machineId"] = ctx.Caller.MachineId ?? ctx.Composition.MachineId,
            ["labeled"] = ctx.Composition.Kind == "development" && !string.IsNullOrEmpty(ctx.Composition.Label),
            ["outcome"] = outcome,
        });
    }

    /// <summary>
    /// The resolved mode selects the ModePolicy whose trust root, channel, network and policy label
    /// are reported. With no known mode, a development composition reports the development policy
    /// and any other reports marketplace. DevelopmentDetected is also true for local-signed-package
    /// sources.
    /// </summary>
    private static ExtensionInstallSourcePolicyResult Succeeded(
        string status, InstallSourcePolicyStoreState state, Context ctx)
    {
        SourceSpec? source = ctx.Source ?? InferSource(state);
        string? mode = ctx.SourceModeOverride ?? source?.Mode;
        CompositionSpec composition = ctx.Composition;
        ModePolicy modePolicy = SourceModePolicy(mode, composition.Kind);

        bool devLabeled = composition.Kind == "development" && !string.IsNullOrEmpty(composition.Label);
        bool devDetected = composition.Kind == "development"
            || mode == "local-signed-package"
            || mode == "development";

        bool catalogEligible = composition.Kind == "production"
            && mode is not null
            && mode != "development";

        // The clone keeps the returned JSON from sharing nodes with the working state that Apply
        // commits.
        InstallSourcePolicyStoreState snapshot = state.Clone();
        string? accountId = ctx.Caller.AccountId;
        // Audit and Installs contain only entries whose accountId equals the caller's. Store
        // contains the whole unfiltered snapshot. Without a caller account, nothing is filtered.
        List<JsonObject> audit = accountId is null
            ? snapshot.Audit
            : snapshot.Audit.Where(item => Str(item, "accountId") == accountId).ToList();
        List<JsonObject> installs = accountId is null
            ? snapshot.Installs
            : snapshot.Installs.Where(item => Str(item, "accountId") == accountId).ToList();

        return new ExtensionInstallSourcePolicyResult(
            Ok: true,
            Status: status,
            SourceMode: mode,
            CompositionKind: composition.Kind,
            DevelopmentLabeled: devLabeled,
            DevelopmentDetected: devDetected,
            CatalogEligible: catalogEligible,
            Warnings: El(Arr(WarningsFor(mode))),
            TrustRoot: modePolicy.TrustRoot,
            UpdateChannel: modePolicy.UpdateChannel,
            Network: modePolicy.Network,
            Policy: modePolicy.Policy,
            Audit: El(Arr(audit)),
            Installs: El(Arr(installs)),
            Store: El(StoreNode(snapshot)));
    }

    private static ExtensionInstallSourcePolicyResult Blocked(
        string code, string pointer, string message, JsonObject? extra = null)
    {
        // When extra is given, it becomes the error body and gains code, pointer and message,
        // overwriting any keys of the same name.
        JsonObject error = extra ?? new JsonObject();
        error["code"] = code;
        error["pointer"] = pointer;
        error["message"] = message;
        return new ExtensionInstallSourcePolicyResult(
            Ok: false,
            Status: "blocked",
            Code: code,
            Pointer: pointer,
            Message: message,
            Error: El(error));
    }

    private static string[] WarningsFor(string? sourceMode) =>
        sourceMode is not null && Warnings.TryGetValue(sourceMode, out string[]? w)
            ? w
            : Array.Empty<string>();

    /// <summary>
    /// Falls back by composition when the mode is null or not in the table, so a success result
    /// always has a policy to report.
    /// </summary>
    private static ModePolicy SourceModePolicy(string? sourceMode, string compositionKind)
    {
        if (sourceMode is not null && Modes.TryGetValue(sourceMode, out ModePolicy? policy))
        {
            return policy;
        }

        return compositionKind == "development" ? Modes["development"] : Modes["marketplace"];
    }

    /// <summary>
    /// Infers a source only when the answer is unambiguous. Exactly one stored install gives that
    /// install's mode, channel, trust root and network. Otherwise a stored development composition
    /// gives a bare development source. Any other case gives null.
    /// </summary>
    private static SourceSpec? InferSource(InstallSourcePolicyStoreState state)
    {
        if (state.Installs.Count == 1)
        {
            JsonObject item = state.Installs[0];
            return new SourceSpec(
                mode: Str(item, "sourceMode") ?? string.Empty,
                digest: null,
                signature: null,
                published: null,
                packaged: null,
                mutable: false,
                sourceDirectory: null,
                packagePath: null,
                workspaceRoot: null,
                channel: Str(item, "updateChannel"),
                trustRoot: Str(item, "trustRoot"),
                network: Str(item, "network"),
                deploymentId: null,
                machineId: null,
                accountId: null);
        }

        if (Str(state.Composition, "kind") == "development")
        {
            return new SourceSpec(
                mode: "development",
                digest: null,
                signature: null,
                published: null,
                packaged: null,
                mutable: false,
                sourceDirectory: null,
                packagePath: null,
                workspaceRoot: null,
                channel: null,
                trustRoot: null,
                network: null,
                deploymentId: null,
                machineId: null,
                accountId: null);
        }

        return null;
    }

    /// <summary>
    /// A stored composition without a kind is read as production.
    /// </summary>
    private static CompositionSpec CompositionFrom(JsonObject raw) =>
        new(
            Kind: Str(raw, "kind") ?? "production",
            Label: Str(raw, "label"),
            MachineId: Str(raw, "machineId"),
            AccountId: Str(raw, "accountId"));

    /// <summary>
    /// Reads the development object first and the composition object second. Each composition field
    /// that is set replaces the development value. For example, development {enabled:true,
    /// label:"dev"} with composition {kind:"production"} gives kind production with label "dev".
    /// Ids are validated after the merge, so their errors point at /composition even when the value
    /// came from development.
    /// </summary>
    private static bool TryReadComposition(
        JsonElement document,
        InstallSourcePolicyStoreState state,
        out CompositionSpec composition,
        out ExtensionInstallSourcePolicyResult error)
    {
        composition = new CompositionSpec("production", null, null, null);
        error = default!;
        string kind = "production";
        string? label = null;
        string? machineId = null;
        string? accountId = null;

        bool hasDevelopment = document.TryGetProperty("development", out JsonElement devEl)
            && devEl.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined;
        bool hasComposition = document.TryGetProperty("composition", out JsonElement compEl)
            && compEl.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined;

        if (hasDevelopment)
        {
            if (devEl.ValueKind != JsonValueKind.Object)
            {
                error = Blocked("not_object", "/development", "Development declaration must be an object.");
                return false;
            }

            if (Unknown(devEl, DevelopmentKeys) is { } unknownDev)
            {
                error = Blocked(
                    "unknown_field",
                    "/development/" + unknownDev,
                    $"Unknown field {unknownDev}.");
                return false;
            }

            // A missing "enabled" leaves kind as production, so a development object without it
            // does not switch modes. A non-boolean value is refused.
            if (devEl.TryGetProperty("enabled", out JsonElement enabled))
            {
                if (enabled.ValueKind == JsonValueKind.True)
                {
                    kind = "development";
                }
                else if (enabled.ValueKind == JsonValueKind.False)
                {
                    kind = "production";
                }
                else
                {
                    error = Blocked(
                        "unknown_field",
                        "/development/enabled",
                        "development.enabled must be a boolean.");
                    return false;
                }
            }

            label = Str(devEl, "label") ?? label;
            machineId = Str(devEl, "machineId") ?? machineId;
            accountId = Str(devEl, "accountId") ?? accountId;
        }

        if (hasComposition)
        {
            if (compEl.ValueKind != JsonValueKind.Object)
            {
                error = Blocked("not_object", "/composition", "Composition must be an object.");
                return false;
            }

            if (Unknown(compEl, CompositionKeys) is { } unknownComp)
            {
                error = Blocked(
                    "unknown_field",
                    "/composition/" + unknownComp,
                    $"Unknown field {unknownComp}.");
                return false;
            }

            string? compKind = Str(compEl, "kind");
            if (compKind is not null)
            {
                if (!CompositionKinds.Contains(compKind))
                {
                    error = Blocked(
                        "unknown_field",
                        "/composition/kind",
                        $"Unknown composition kind {compKind}.");
                    return false;
                }

                kind = compKind;
            }

            label = Str(compEl, "label") ?? label;
            machineId = Str(compEl, "machineId") ?? machineId;
            accountId = Str(compEl, "accountId") ?? accountId;
        }

        // The stored composition is used only when the request declares neither object, in which
        // case kind is still the default production.
        if (kind == "production" && !hasComposition && !hasDevelopment && state.Composition is not null)
        {
            composition = CompositionFrom(state.Composition);
            return true;
        }

        if (machineId is not null && !LocalIdPattern.IsMatch(machineId))
        {
            error = Blocked(
                "invalid_machine_id",
                "/composition/machineId",
                "Machine id must be a lowercase identifier.");
            return false;
        }

        if (accountId is not null && !AccountIdPattern.IsMatch(accountId))
        {
            error = Blocked(
                "invalid_account_id",
                "/composition/accountId",
                "Account id must be a lowercase identifier.");
            return false;
        }

        composition = new CompositionSpec(kind, label, machineId, accountId);
        return true;
    }

    private static bool TryReadCaller(
        JsonElement document, out CallerSpec caller, out ExtensionInstallSourcePolicyResult error)
    {
        caller = new CallerSpec(null, null, null, null, null);
        error = default!;
        // An absent or null caller gives an all-null caller. That is enough for inspect, but
        // PolicyGate then fails every mutating command.
        if (!document.TryGetProperty("caller", out JsonElement callerEl)
            || callerEl.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return true;
        }

        if (callerEl.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", "/caller", "Caller must be an object.");
            return false;
        }

        if (Unknown(callerEl, CallerKeys) is { } unknown)
        {
            error = Blocked("unknown_field", "/caller/" + unknown, $"Unknown field {unknown}.");
            return false;
        }

        // Only account and machine ids are checked here. Actor and reason are checked later in
        // TryReadActor and TryReadReason.
        string? accountId = Str(callerEl, "accountId");
        if (accountId is not null && !AccountIdPattern.IsMatch(accountId))
        {
            error = Blocked(
                "invalid_account_id",
                "/caller/accountId",
                "Caller account id must be a lowercase identifier.");
            return false;
        }

        string? machineId = Str(callerEl, "machineId");
        if (machineId is not null && !LocalIdPattern.IsMatch(machineId))
        {
            error = Blocked(
                "invalid_machine_id",
                "/caller/machineId",
                "Caller machine id must be a lowercase identifier.");
            return false;
        }

        caller = new CallerSpec(
            AccountId: accountId,
            Actor: Str(callerEl, "actor"),
            Reason: Str(callerEl, "reason"),
            MachineId: machineId,
            ApplicationId: Str(callerEl, "applicationId"));
        return true;
    }

    private static bool TryReadSources(
        JsonElement document,
        out List<SourceSpec> sources,
        out ExtensionInstallSourcePolicyResult error)
    {
        sources = new List<SourceSpec>();
        error = default!;
        // A null sources value is treated as absent, while any other non-array value is refused.
        // Entries are read in order, and the first bad entry stops the read.
        if (document.TryGetProperty("sources", out JsonElement sourcesEl)
            && sourcesEl.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
        {
            if (sourcesEl.ValueKind != JsonValueKind.Array)
            {
                error = Blocked("not_object", "/sources", "sources must be an array.");
                return false;
            }

            int index = 0;
            foreach (JsonElement entry in sourcesEl.EnumerateArray())
            {
                if (!TryReadSource(entry, $"/sources/{index}", out SourceSpec? source, out error))
                {
                    return false;
                }

                sources.Add(source!);
                index++;
            }
        }

        // The single "source" object is appended after any array entries.
        if (document.TryGetProperty("source", out JsonElement sourceEl)
            && sourceEl.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
        {
            if (!TryReadSource(sourceEl, "/source", out SourceSpec? source, out error))
            {
                return false;
            }

            sources.Add(source!);
        }

        return true;
    }

    private static bool TryReadSource(
        JsonElement raw,
        string pointer,
        out SourceSpec? source,
        out ExtensionInstallSourcePolicyResult error)
    {
        source = null;
        error = default!;
        if (raw.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", pointer, "Source must be an object.");
            return false;
        }

        if (Unknown(raw, SourceKeys) is { } unknown)
        {
            if (FetchKeys.Contains(unknown))
            {
                error = Blocked(
                    "fetch_forbidden",
                    pointer + "/" + unknown,
                    "Install-source policy cannot fetch package content.");
                return false;
            }

            error = Blocked("unknown_field", pointer + "/" + unknown, $"Unknown field {unknown}.");
            return false;
        }

        // A mode must be present and be one of the four keys in the Modes table.
        string? mode = Str(raw, "mode");
        if (mode is null || !Modes.ContainsKey(mode))
        {
            error = Blocked(
                "unknown_source_mode",
                pointer + "/mode",
                $"Unknown install source mode {mode ?? "(missing)"}.");
            return false;
        }

        string? digest = Str(raw, "digest");
        if (digest is not null && !DigestPattern.IsMatch(digest))
        {
            error = Blocked("invalid_digest", pointer + "/digest", "Digest must be sha256:<64 hex>.");
            return false;
        }

        string? accountId = Str(raw, "accountId");
        if (accountId is not null && !AccountIdPattern.IsMatch(accountId))
        {
            error = Blocked(
                "invalid_account_id",
                pointer + "/accountId",
                "Source account id must be a lowercase identifier.");
            return false;
        }

        string? machineId = Str(raw, "machineId");
        if (machineId is not null && !LocalIdPattern.IsMatch(machineId))
        {
            error = Blocked(
                "invalid_machine_id",
                pointer + "/machineId",
                "Source machine id must be a lowercase identifier.");
            return false;
        }

        string? deploymentId = Str(raw, "deploymentId");
        if (deploymentId is not null && !DeploymentIdPattern.IsMatch(deploymentId))
        {
            error = Blocked(
                "missing_deployment",
                pointer + "/deploymentId",
                "Deployment id must be a lowercase identifier.");
            return false;
        }

        // A string such as "true" is refused, so Bool later returns only true, false or null for
        // these flags.
        if (raw.TryGetProperty("mutable", out JsonElement mutEl)
            && mutEl.ValueKind is not JsonValueKind.True and not JsonValueKind.False and not JsonValueKind.Null)
        {
            error = Blocked("unknown_field", pointer + "/mutable", "mutable must be a boolean.");
            return false;
        }

        if (raw.TryGetProperty("published", out JsonElement pubEl)
            && pubEl.ValueKind is not JsonValueKind.True and not JsonValueKind.False and not JsonValueKind.Null)
        {
            error = Blocked("unknown_field", pointer + "/published", "published must be a boolean.");
            return false;
        }

        if (raw.TryGetProperty("packaged", out JsonElement pkgdEl)
            && pkgdEl.ValueKind is not JsonValueKind.True and not JsonValueKind.False and not JsonValueKind.Null)
        {
            error = Blocked("unknown_field", pointer + "/packaged", "packaged must be a boolean.");
            return false;
        }

        // Only an explicit true makes the source mutable; a null or missing flag reads as false.
        source = new SourceSpec(
            mode: mode,
            digest: digest,
            signature: Str(raw, "signature"),
            published: Bool(raw, "published"),
            packaged: Bool(raw, "packaged"),
            mutable: Bool(raw, "mutable") == true,
            sourceDirectory: Str(raw, "sourceDirectory"),
            packagePath: Str(raw, "packagePath"),
            workspaceRoot: Str(raw, "workspaceRoot"),
            channel: Str(raw, "channel"),
            trustRoot: Str(raw, "trustRoot"),
            network: Str(raw, "network"),
            deploymentId: deploymentId,
            machineId: machineId,
            accountId: accountId);
        return true;
    }

    private static bool TryReadPackage(
        JsonElement document, out PackageSpec? pkg, out ExtensionInstallSourcePolicyResult error)
    {
        pkg = null;
        error = default!;
        // packageId is required whenever a package object is present, even for inspect.
        if (!document.TryGetProperty("package", out JsonElement pkgEl)
            || pkgEl.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return true;
        }

        if (pkgEl.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", "/package", "Package must be an object.");
            return false;
        }

        if (Unknown(pkgEl, PackageKeys) is { } unknown)
        {
            error = Blocked("unknown_field", "/package/" + unknown, $"Unknown field {unknown}.");
            return false;
        }

        string? packageId = Str(pkgEl, "packageId");
        if (packageId is null || !PackageIdPattern.IsMatch(packageId))
        {
            error = Blocked(
                "invalid_package_id",
                "/package/packageId",
                "Package id must be a lowercase dotted identifier.");
            return false;
        }

        // Version is optional here. RequirePackage demands it only for the commands that use a
        // package.
        string? version = Str(pkgEl, "version");
        if (version is not null && !VersionPattern.IsMatch(version))
        {
            error = Blocked("invalid_version", "/package/version", "Package version must be SemVer.");
            return false;
        }

        string? digest = Str(pkgEl, "digest");
        if (digest is not null && !DigestPattern.IsMatch(digest))
        {
            error = Blocked("invalid_digest", "/package/digest", "Digest must be sha256:<64 hex>.");
            return false;
        }

        string? accountId = Str(pkgEl, "accountId");
        if (accountId is not null && !AccountIdPattern.IsMatch(accountId))
        {
            error = Blocked(
                "invalid_account_id",
                "/package/accountId",
                "Package account id must be a lowercase identifier.");
            return false;
        }

        pkg = new PackageSpec(
            packageId: packageId,
            version: version,
            digest: digest,
            runtime: Str(pkgEl, "runtime"),
            published: Bool(pkgEl, "published"),
            accountId: accountId);
        return true;
    }

    private static bool TryReadEnvironment(
        JsonElement document, out EnvironmentSpec environment, out ExtensionInstallSourcePolicyResult error)
    {
        environment = new EnvironmentSpec(null, null);
        error = default!;
        if (!document.TryGetProperty("environment", out JsonElement envEl)
            || envEl.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return true;
        }

        if (envEl.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", "/environment", "Environment must be an object.");
            return false;
        }

        if (Unknown(envEl, AmbientEnvKeys) is { } unknown)
        {
            error = Blocked("unknown_field", "/environment/" + unknown, $"Unknown field {unknown}.");
            return false;
        }

        // Values of any JSON kind are accepted and turned into text, so true, 1 and "yes" all
        // reach IsTruthyEnv as strings.
        environment = new EnvironmentSpec(
            InstalledApplications: EnvValue(envEl, "DRAMENEX_INSTALLED_APPLICATIONS"),
            SuiteDevelopmentMode: EnvValue(envEl, "DRAMENEX_SUITE_DEVELOPMENT_MODE"));
        return true;
    }

    private static bool TryReadInventory(
        JsonElement document, out InventorySpec? inventory, out ExtensionInstallSourcePolicyResult error)
    {
        inventory = null;
        error = default!;
        if (!document.TryGetProperty("inventory", out JsonElement invEl)
            || invEl.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return true;
        }

        if (invEl.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", "/inventory", "Inventory must be an object.");
            return false;
        }

        if (Unknown(invEl, InventoryKeys) is { } unknown)
        {
            error = Blocked("unknown_field", "/inventory/" + unknown, $"Unknown field {unknown}.");
            return false;
        }

        // Non-string entries in files and applications are dropped, so ["", 5] keeps only "", and
        // that still counts as a non-empty list in FindAmbient.
        inventory = new InventorySpec(
            Files: StringList(invEl, "files"),
            Applications: StringList(invEl, "applications"),
            HasJson: invEl.TryGetProperty("json", out JsonElement jsonEl)
                && jsonEl.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined);
        return true;
    }

    private static bool TryReadTarget(
        JsonElement document, out TargetSpec? target, out ExtensionInstallSourcePolicyResult error)
    {
        target = null;
        error = default!;
        if (!document.TryGetProperty("target", out JsonElement targetEl)
            || targetEl.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return true;
        }

        if (targetEl.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", "/target", "Target must be an object.");
            return false;
        }

        if (Unknown(targetEl, TargetKeys) is { } unknown)
        {
            error = Blocked("unknown_field", "/target/" + unknown, $"Unknown field {unknown}.");
            return false;
        }

        // Target ids are only pattern-checked here. The target account then takes part in the
        // cross-account check in PolicyGate.
        string? accountId = Str(targetEl, "accountId");
        if (accountId is not null && !AccountIdPattern.IsMatch(accountId))
        {
            error = Blocked(
                "invalid_account_id",
                "/target/accountId",
                "Target account id must be a lowercase identifier.");
            return false;
        }

        string? machineId = Str(targetEl, "machineId");
        if (machineId is not null && !LocalIdPattern.IsMatch(machineId))
        {
            error = Blocked(
                "invalid_machine_id",
                "/target/machineId",
                "Target machine id must be a lowercase identifier.");
            return false;
        }

        target = new TargetSpec(accountId, machineId);
        return true;
    }

    private static bool TryReadStore(
        JsonElement raw, out InstallSourcePolicyStoreState? store, out ExtensionInstallSourcePolicyResult error)
    {
        // Builds a fresh state from the supplied object instead of adding to the current one.
        store = new InstallSourcePolicyStoreState();
        error = default!;
        if (raw.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", "/store", "Store must be an object.");
            return false;
        }

        if (Unknown(raw, StoreKeys) is { } unknown)
        {
            error = Blocked("unknown_field", "/store/" + unknown, $"Unknown field {unknown}.");
            return false;
        }

        // Missing or non-array installs and audit values become empty lists, and non-object
        // entries are dropped. Each kept entry is reparsed into an independent JsonObject.
        store.Installs = Objects(raw, "installs");
        store.Audit = Objects(raw, "audit");
        // A composition that is not an object is ignored, so the loaded state has no composition.
        if (raw.TryGetProperty("composition", out JsonElement comp)
            && comp.ValueKind == JsonValueKind.Object)
        {
            store.Composition = JsonNode.Parse(comp.GetRawText())!.AsObject();
        }

        return true;
    }

    private static bool TryReadActor(
        JsonElement document, CallerSpec caller, out string? actor, out ExtensionInstallSourcePolicyResult error)
    {
        // A top-level actor overrides caller.actor. The value must match the actor pattern and
        // then avoid UnsafeText, so "javascript:run" passes the pattern but is refused as
        // unsafe_label.
        actor = Str(document, "actor") ?? caller.Actor;
        error = default!;
        if (actor is null)
        {
            return true;
        }

        if (!ActorIdPattern.IsMatch(actor))
        {
            error = Blocked("invalid_actor", "/actor", "Actor must be a lowercase identifier.");
            return false;
        }

        if (UnsafeText.IsMatch(actor))
        {
            error = Blocked("unsafe_label", "/actor", "Actor must be plain text.");
            return false;
        }

        return true;
    }

    private static bool TryReadReason(
        JsonElement document, CallerSpec caller, out string? reason, out ExtensionInstallSourcePolicyResult error)
    {
        // A top-level reason overrides caller.reason. An empty or whitespace reason is refused
        // rather than treated as absent.
        reason = Str(document, "reason") ?? caller.Reason;
        error = default!;
        if (reason is null)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(reason))
        {
            error = Blocked("missing_reason", "/reason", "Reason must be a non-empty string.");
            return false;
        }

        if (UnsafeText.IsMatch(reason))
        {
            error = Blocked("unsafe_label", "/reason", "Reason must be plain text without HTML.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns a pointer to the first ambient source found, checking the installed-applications
    /// variable, then files, applications and json. Returns null when there is none.
    /// </summary>
    private static string? FindAmbient(EnvironmentSpec environment, InventorySpec? inventory)
    {
        // A whitespace-only DRAMENEX_INSTALLED_APPLICATIONS is not ambient. Empty files and
        // applications lists are not ambient either, but any non-null json value is, even {} or
        // false.
        if (environment.InstalledApplications is not null
            && environment.InstalledApplications.Trim() != string.Empty)
        {
            return "/environment/DRAMENEX_INSTALLED_APPLICATIONS";
        }

        if (inventory is null)
        {
            return null;
        }

        if (inventory.Files.Count > 0)
        {
            return "/inventory/files";
        }

        if (inventory.Applications.Count > 0)
        {
            return "/inventory/applications";
        }

        if (inventory.HasJson)
        {
            return "/inventory/json";
        }

        return null;
    }

    private static bool LooksMutable(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // Backslashes become slashes and the text is lowercased before matching.
        // "C:\work\Source\pkg.zip" becomes "c:/work/source/pkg.zip", which contains "/source/", so
        // it is mutable. "dist/" ends with a slash and is mutable. "/opt/pkgs/ext.pkg" is not.
        string lower = path.Replace('\\', '/').ToLowerInvariant();
        return lower.Contains("/source/", StringComparison.Ordinal)
            || lower.Contains("/staging/", StringComparison.Ordinal)
            || lower.Contains("/catalog/staging", StringComparison.Ordinal)
            || lower.Contains("/.git/", StringComparison.Ordinal)
            || lower.EndsWith("/source", StringComparison.Ordinal)
            || lower.EndsWith("/staging", StringComparison.Ordinal)
            || lower.EndsWith('/');
    }

    private static bool IsTruthyEnv(string? value) =>
        value is not null && (value == "True" || TruthyEnv.Contains(value));

    /// <summary>
    /// Matches account and package id with exact ordinal comparison and returns the first match or
    /// null.
    /// </summary>
    private static JsonObject? FindInstall(
        InstallSourcePolicyStoreState state, string accountId, string packageId) =>
        state.Installs.FirstOrDefault(item =>
            Str(item, "accountId") == accountId
            && Str(item, "packageId") == packageId);

    /// <summary>
    /// A replaced record keeps its position in the list, and a new package is added at the end. At
    /// most one record per account and package is written by this method.
    /// </summary>
    private static void UpsertInstall(InstallSourcePolicyStoreState state, JsonObject record)
    {
        int index = state.Installs.FindIndex(item =>
            Str(item, "accountId") == Str(record, "accountId")
            && Str(item, "packageId") == Str(record, "packageId"));
        if (index >= 0)
        {
            state.Installs[index] = record;
            return;
        }

        state.Installs.Add(record);
    }

    /// <summary>
    /// Walks the values depth-first and blocks on the first string that contains the canary or
    /// matches SecretShape. Property names, numbers and booleans are not examined.
    /// </summary>
    private static ExtensionInstallSourcePolicyResult? FindSecretMaterial(
        JsonElement value, string pointer)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
            {
                string text = value.GetString() ?? string.Empty;
                if (text.Contains(SecretCanary) || SecretShape.IsMatch(text))
                {
                    return Blocked(
                        "secret_in_policy",
                        string.IsNullOrEmpty(pointer) ? "/" : pointer,
                        "Secret material cannot appear in install-source policy documents.");
                }

                return null;
            }

            case JsonValueKind.Array:
            {
                int index = 0;
                foreach (JsonElement entry in value.EnumerateArray())
                {
                    ExtensionInstallSourcePolicyResult? result =
                        FindSecretMaterial(entry, $"{pointer}/{index}");
                    if (result is not null)
                    {
                        return result;
                    }

                    index++;
                }

                return null;
            }

            case JsonValueKind.Object:
            {
                foreach (JsonProperty property in value.EnumerateObject())
                {
                    // Only at the root are the test-vector keys skipped. Nested keys with the same
                    // names are still scanned.
                    if (VectorKeys.Contains(property.Name) && pointer == string.Empty)
                    {
                        continue;
                    }

                    string childPointer = pointer == string.Empty
                        ? "/" + property.Name
                        : pointer + "/" + property.Name;
                    ExtensionInstallSourcePolicyResult? result =
                        FindSecretMaterial(property.Value, childPointer);
                    if (result is not null)
                    {
                        return result;
                    }
                }

                return null;
            }

            default:
                return null;
        }
    }

    /// <summary>
    /// Walks property names, not values, depth-first and returns the first fetch or execute name
    /// with its pointer. Scalar values end the walk.
    /// </summary>
    private static ExtensionInstallSourcePolicyResult? FindForbidden(
        JsonElement value, string pointer)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (JsonProperty property in value.EnumerateObject())
                {
                    // Only at the root are the test-vector keys skipped, together with everything
                    // under them.
                    if (VectorKeys.Contains(property.Name) && pointer == string.Empty)
                    {
                        continue;
                    }

                    string childPointer = pointer == string.Empty
                        ? "/" + property.Name
                        : pointer + "/" + property.Name;
                    if (FetchKeys.Contains(property.Name))
                    {
                        return Blocked(
                            "fetch_forbidden",
                            childPointer,
                            "Install-source policy cannot fetch package content.");
                    }

                    // Execute names are checked here only below the root, because
                    // EvaluateAgainst's own key loop handles root keys.
                    if (ExecuteKeys.Contains(property.Name) && pointer != string.Empty)
                    {
                        return Blocked(
                            "execute_forbidden",
                            childPointer,
                            "Install-source policy cannot execute package code.");
                    }

                    ExtensionInstallSourcePolicyResult? result = FindForbidden(property.Value, childPointer);
                    if (result is not null)
                    {
                        return result;
                    }
                }

                break;
            case JsonValueKind.Array:
            {
                int index = 0;
                foreach (JsonElement entry in value.EnumerateArray())
                {
                    ExtensionInstallSourcePolicyResult? result =
                        FindForbidden(entry, $"{pointer}/{index}");
                    if (result is not null)
                    {
                        return result;
                    }

                    index++;
                }

                break;
            }
        }

        return null;
    }

    /// <summary>
    /// The stored composition is copied through its JSON text so the snapshot never shares a node
    /// with the state.
    /// </summary>
    private static JsonObject StoreNode(InstallSourcePolicyStoreState store) =>
        new()
        {
            ["installs"] = Arr(store.Installs),
            ["audit"] = Arr(store.Audit),
            ["composition"] = store.Composition is null
                ? null
                : JsonNode.Parse(store.Composition.ToJsonString())!,
        };

    private static JsonArray Arr(IEnumerable<JsonObject> items)
    {
        var array = new JsonArray();
        foreach (JsonObject item in items)
        {
            // Each item is reparsed because a JsonNode can belong to only one parent. Adding the
            // state's own objects would fail or tie the result to the state.
            array.Add(JsonNode.Parse(item.ToJsonString())!);
        }

        return array;
    }

    private static JsonArray Arr(IEnumerable<string> items)
    {
        var array = new JsonArray();
        foreach (string item in items)
        {
            array.Add(item);
        }

        return array;
    }

    private static JsonElement El(JsonNode node)
    {
        using JsonDocument document = JsonDocument.Parse(node.ToJsonString());
        // Clone is needed so the element stays valid after the JsonDocument is disposed at the end
        // of the method.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Returns independent copies of the object entries in the named array. A missing or non-array
    /// property gives an empty list.
    /// </summary>
    private static List<JsonObject> Objects(JsonElement obj, string name)
    {
        var result = new List<JsonObject>();
        if (!obj.TryGetProperty(name, out JsonElement el) || el.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (JsonElement entry in el.EnumerateArray())
        {
            if (entry.ValueKind == JsonValueKind.Object)
            {
                result.Add(JsonNode.Parse(entry.GetRawText())!.AsObject());
            }
        }

        return result;
    }

    /// <summary>
    /// Keeps only string entries. A missing or non-array property gives an empty list.
    /// </summary>
    private static List<string> StringList(JsonElement obj, string name)
    {
        var result = new List<string>();
        if (!obj.TryGetProperty(name, out JsonElement el) || el.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (JsonElement entry in el.EnumerateArray())
        {
            if (entry.ValueKind == JsonValueKind.String)
            {
                result.Add(entry.GetString()!);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the first property name, in document order, that is not in the allowed set, or null
    /// when every name is allowed.
    /// </summary>
    private static string? Unknown(JsonElement obj, HashSet<string> allowed)
    {
        foreach (JsonProperty property in obj.EnumerateObject())
        {
            if (!allowed.Contains(property.Name))
            {
                return property.Name;
            }
        }

        return null;
    }

    /// <summary>
    /// Only JSON strings are returned, so a number or boolean reads as absent.
    /// </summary>
    private static string? Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;

    /// <summary>
    /// Returns the text only when the node is a JSON value that holds a string. A missing node, a
    /// null object or another kind gives null.
    /// </summary>
    private static string? Str(JsonObject? obj, string name) =>
        obj is not null
        && obj.TryGetPropertyValue(name, out JsonNode? node)
        && node is JsonValue value
        && value.TryGetValue(out string? text)
            ? text
            : null;

    /// <summary>
    /// Returns true or false for JSON booleans and null for everything else.
    /// </summary>
    private static bool? Bool(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out JsonElement el)
            || el.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return null;
        }

        return el.ValueKind == JsonValueKind.True
            ? true
            : el.ValueKind == JsonValueKind.False
                ? false
                : null;
    }

    /// <summary>
    /// True only for an explicit boolean false. A missing property, null or a non-boolean value
    /// gives false.
    /// </summary>
    private static bool IsFalse(JsonObject obj, string name) =>
        obj.TryGetPropertyValue(name, out JsonNode? node)
        && node is JsonValue value
        && value.TryGetValue(out bool flag)
        && !flag;

    private static string? EnvValue(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out JsonElement el)
            || el.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return null;
        }

        // Strings are returned as they are, and booleans become "true" or "false". A number keeps
        // its JSON text, so 1 gives "1" (truthy) and 1.0 gives "1.0" (not truthy). Arrays and
        // objects yield their raw JSON.
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Number => el.ToString(),
            _ => el.GetRawText(),
        };
    }
}
