/*
 * Validates workflow-node contributions supplied by extensions and builds the allow/deny decision
 * records that a node store returns. All state is static tables and compiled patterns; nothing
 * mutable is shared. TryReadContribution runs a raw contribution through a fixed order of checks
 * and stops at the first failure, which it reports as a Denied decision. On success it returns a
 * rebuilt object with defaults filled in. TryScanLeak, ValidateInvokeTarget and Authorize are
 * separate gates for leaked material, invoke targets and profile privileges. Denied and Ok both
 * pass their result through Strip, which redacts canary-bearing strings before a decision leaves
 * this class.
 */
namespace Dramenex.Contracts.Workflow;

using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// WG1.5 collaborator A.3: L25 extension-owned, store-mediated, reverse-DNS `workflow-node`
/// contributions. Sibling of `GuestExtensionNodes.ts` and sibling of extension `.glix` activation -
/// <b>never</b> nested into `GlixManifest` or `ExtensionEntrypoint`. Nodes are the extension <i>API
/// surface</i> for the SPI family in `docs/spi-abi/`; host execution is worker/ABI broker mediated.
///
/// This artifact persists nothing. Descent from `WorkflowVNextExtensionStore` (WG1.4) is limited to
/// profile/application authorization reuse and the shared host-path / secret leak heuristics.
/// <para/>
/// Privilege partition (id 11, normative): `read` = listPalette/inspect, `manage` =
/// install/update/revoke/bind/publishGraph, `lifecycle` = invoke.
/// </summary>
public static class WorkflowVNextExtensionNodes
{
    public const string Contract = "dramenex.workflow.vnext.extension-nodes";
    public const int ContractVersion = 1;
    public const string Kind = "workflow-extension-node";
    public const string PaletteKind = "workflow-extension-palette";
    /// <summary>Package-local broker store.</summary>
    public const string Storage = "brokered-memory";
    /// <summary>Negative canaries: workflow output and guest views must never carry secret-shaped
    /// material, host paths, or guest WIT normalization literals.</summary>
    public const string SecretCanary = "sk_live_dramenex2514canaryNEVER";
    /// <summary>
    /// Matched as an ordinal substring by LooksLikeHostPath and GuestViewExposesSensitiveMaterial.
    /// StripNode replaces any string value containing it with "[redacted]", so the exact casing of
    /// this literal is what gets caught.
    /// </summary>
    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";
    /// <summary>The single type-1 open slot's only accepted kind at v1.</summary>
    public const string WorkflowNodeKind = "workflow-node";
    /// <summary>Id 41: package-internal JSON Schema dialect the host compiles without URL resolution.</summary>
    public const string BoundedSchemaSubset = "json-schema-2020-12-bounded";
    /// <summary>Pinned JSON Schema 2020-12 core keywords; everything else is denied before install.</summary>
    private static readonly HashSet<string> BoundedSchemaKeywords = new(StringComparer.Ordinal)
    {
        "type", "properties", "required", "enum", "default", "minimum", "maximum", "minLength", "maxLength",
        "pattern", "format", "description", "if", "then", "additionalProperties", "const", "x-secret", "x-oauth", "x-ui"
    };
    /// <summary>Graph identity digest used by the shipped running graph.</summary>
    public const string DemoDigest = "sha256:aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
    public const string DemoDigestNext = "sha256:bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb";
    public const string NodeIdPrefix = "wextn_";
    public const string BindingIdPrefix = "wbind_";
    public const string InvokeIdPrefix = "winv_";
    /// <summary>Id 32 (<c>not-claimed-here</c>): the separately routed equivalent kinds the host
    /// keeps accepting. Extension-node classification wins on the migration date - the kind is never
    /// an authorization surface. The removal condition is recorded in
    /// <c>compat/extension-node-kind-alignment.md</c> and bound by the node-kind-alignment lane.</summary>
    public static readonly IReadOnlyList<string> EquivalentContributionKinds = new[] { "actions", "tools", "dataSources" };
    /// <summary>Accepted kinds at the v1 install boundary.</summary>
    public static readonly IReadOnlyList<string> AllowedNodeContributionKinds = new[] { WorkflowNodeKind }.Concat(EquivalentContributionKinds).ToArray();
    /// <summary>Subsystem-native V2 kinds - valid across WG1 but NOT <c>workflow-node</c> contributions, so install denies them.</summary>
    public static readonly IReadOnlyList<string> V2ContributionKinds = new[]
    {
        "llmProviders", "storageProviders", "skills", "themes", "a2ui", "sandboxedWebUi", "actions", "surfaces", "tools", "mcp", "dataSources", "backgroundServices"
    };
    /// <summary>Closed SPI set - the ratified S25 hosted WIT worlds; no wildcards, no URLs.</summary>
    public static readonly IReadOnlyList<string> CanonicalSpis = Dramenex.Contracts.Extensions.ExtensionAbiCompatibility.HostWorlds;
    /// <summary>Closed host capability set - no `wildcard`.</summary>
    public static readonly IReadOnlyList<string> CanonicalCapabilities = Dramenex.Contracts.Extensions.ExtensionAbiCompatibility.HostCapabilities;
    /// <summary>Closed sidecar binding set: <c>sidecar:&lt;capability&gt;</c>.</summary>
    public static readonly IReadOnlyList<string> CanonicalSidecarBindings = Dramenex.Contracts.Extensions.ExtensionAbiCompatibility.HostCapabilities
        .Select(item => "sidecar:" + item).ToArray();
    /// <summary>Health is labelled by layer, not one generic healthy: node/abi/package.</summary>
    public static readonly IReadOnlyList<string> HealthLayers = Dramenex.Contracts.Extensions.ExtensionHealth.Layers;
    /// <summary>
    /// PrivilegeFor maps each of these commands to a privilege. The five in ManageCommands map to
    /// manage, invoke maps to lifecycle, and listPalette and inspect fall through to read.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = new[] { "install", "update", "revoke", "listPalette", "bind", "publishGraph", "invoke", "inspect" };
    /// <summary>Privilege `manage` (id 11): install/update/revoke/bind/publishGraph.</summary>
    public static readonly IReadOnlyList<string> ManageCommands = new[] { "install", "update", "revoke", "bind", "publishGraph" };
    /// <summary>
    /// TryReadContribution denies any placement outside these three exact, case-sensitive strings
    /// with malicious_contribution.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedPlacements = new[]
    {
        "designer.palette.actions", "designer.palette.sources", "designer.palette.control"
    };
    /// <summary>Top-level request fields; unknown roots are ignored but never authorize.</summary>
    private static readonly HashSet<string> RequestKeys = new(StringComparer.Ordinal)
    {
        "command", "operation", "profile", "applicationId", "accountId", "package", "contribution",
        "dependencies", "health", "graphId", "nodeId", "packageId", "contributionId", "digest",
        "spi", "sidecarBinding", "now", "seed", "kind", "expected"
    };
    /// <summary>Contribution keys: closed - nothing privileged can ride on a contribution.</summary>
    private static readonly HashSet<string> ContributionKeys = new(StringComparer.Ordinal)
    {
        "kind", "id", "label", "title", "description", "schema", "ports", "configuration",
        "capabilities", "docs", "icon", "placement", "async", "stream", "versionConstraint",
        "spi", "sidecarBinding"
    };
    /// <summary>
    /// Consulted only for contribution fields that are already outside ContributionKeys, and only
    /// to choose the denial code. A field such as "wasm" gets privilege_injection, while an unknown
    /// field such as "colour" gets malicious_contribution; both are denied. "command" is a valid
    /// request key but is a privilege key inside a contribution.
    /// </summary>
    private static readonly HashSet<string> PrivilegeKeys = new(StringComparer.Ordinal)
    {
        "eval", "execute", "spawn", "wasm", "module", "entry", "command", "cwd", "hostPath",
        "privilege", "escalate", "admin", "root", "platform", "wildcard", "url"
    };
    /// <summary>
    /// TryScanLeak denies any object property whose whole name matches one of these, ignoring case,
    /// whatever its value. For example, "Password": "x" and "accessToken": "" are denied. "tokenId"
    /// and "x-secret" are not exact matches, so they pass on to the value scan.
    /// </summary>
    private static readonly HashSet<string> SecretKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "secret", "token", "password", "authorization", "cookie", "credential", "apikey", "privatekey",
        "accesstoken", "refreshtoken", "clientsecret", "pat", "raw", "plaintext"
    };
    /// <summary>
    /// Closed key set for the configuration object. TryReadConfiguration denies any other key
    /// before it looks at values.
    /// </summary>
    private static readonly HashSet<string> ConfigurationKeys = new(StringComparer.Ordinal)
    {
        "scope", "schemaSubset", "id", "schema", "version"
    };
    /// <summary>
    /// Ports may carry only these two keys. TryReadPorts also requires both of them to be present.
    /// </summary>
    private static readonly HashSet<string> PortKeys = new(StringComparer.Ordinal)
    {
        "in", "out"
    };

    /// <summary>
    /// Exactly "sha256:" followed by 64 lowercase hex characters; uppercase hex or a shorter hash
    /// fails. DemoDigest has this shape.
    /// </summary>
    private static readonly Regex DigestPattern = new(@"^sha256:[0-9a-f]{64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// One leading lowercase letter or digit plus 1 to 127 more characters, so 2 to 128 characters
    /// in all. "dev.example.summarize" passes; "a" and "Dev.x" fail.
    /// </summary>
    private static readonly Regex PackageIdPattern = new(@"^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Same shape as package ids. "summarize" passes, while a single character or any uppercase
    /// letter is denied as an invalid id.
    /// </summary>
    private static readonly Regex ContributionIdPattern = new(@"^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Starts with a lowercase letter, up to 64 characters, no dots. "trigger" and "failed" pass;
    /// "2out", "Out" and "in.x" fail.
    /// </summary>
    private static readonly Regex PortIdPattern = new(@"^[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A relative lowercase path that ends in .svg, .png or .webp and does not start with "/" or
    /// ".". "icons/summarize.svg" passes; "Icons/a.svg", "icons/a.gif" and anything with ":" fail.
    /// </summary>
    private static readonly Regex IconPattern = new(@"^[a-z0-9][a-z0-9./_-]*\.(svg|png|webp)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Anchored only at the start, so "1.4.2-beta" still matches and captures 1, 4 and 2 as groups.
    /// </summary>
    private static readonly Regex VersionPattern = new(@"^(\d+)\.(\d+)\.(\d+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>Closed semver range - never <c>*</c> or unbounded below.</summary>
    private static readonly Regex VersionConstraintPattern = new(@"^(>=|>|=)?\d+\.\d+\.\d+( <\d+\.\d+\.\d+)?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Accounts allow underscores as well as dots and hyphens, with 2 to 128 characters in all.
    /// Lowercase only.
    /// </summary>
    private static readonly Regex AccountIdPattern = new(@"^[a-z0-9][a-z0-9._-]{1,127}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Graph ids, unlike package ids, allow uppercase and ":" and may be a single character; the
    /// maximum is 128 characters.
    /// </summary>
    private static readonly Regex GraphIdPattern = new(@"^[A-Za-z0-9][A-Za-z0-9._:-]{0,127}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Same alphabet as graph ids, capped at 64 characters.
    /// </summary>
    private static readonly Regex NodeIdPattern = new(@"^[A-Za-z0-9][A-Za-z0-9._:-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex HostPath = new(
        @"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Unanchored and case-insensitive, so a match anywhere inside a longer string counts. The
    /// alternatives are several token prefixes followed by their allowed characters, a PEM
    /// private-key header, or "bearer" followed by whitespace and a token.
    /// </summary>
    private static readonly Regex SecretShape = new(
        @"github_pat_[A-Za-z0-9_]+|ghp_[A-Za-z0-9]+|gho_[A-Za-z0-9]+|sk_live_[A-Za-z0-9]+|sk-[A-Za-z0-9]+|xox[baprs]-[A-Za-z0-9-]+|-----BEGIN [A-Z ]+PRIVATE KEY-----|bearer\s+[A-Za-z0-9._\-]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Denies javascript: URLs, HTML data URIs, opening script tags and any closing tag. Because a
    /// closing tag is any "&lt;/" plus a letter, even "&lt;/b&gt;" in a label fails.
    /// </summary>
    private static readonly Regex UnsafeText = new(@"javascript:|data:text/html|<script|</[a-z]", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>`src`/`href`/`url` shapes must never parse as a package-relative icon.</summary>
    private static readonly Regex UrlShape = new(@"^(https?:|javascript:|data:|file:|//)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Ordinal lookup, so "Command" is not a request key while "command" is.
    /// </summary>
    internal static bool IsRequestKey(string name) => RequestKeys.Contains(name);

    /// <summary>Demo composition: one declared tenant scope, no username/password login branding.</summary>
    public static WorkflowVNextExtensionNodeStore CreateStore(string? accountId = null, string? applicationId = null, string? profile = null, bool seed = true, long now = 2_514_000)
        => new(accountId ?? "acc_demo", applicationId ?? "app.dramenex-workflow-designer", profile ?? "workflow-designer", seed, now);

    /// <summary>Conservative composite secret shape plus the host-issued canary. A profession that
    /// merely *labels* material as a secret (`x-secret`) stays a label and is not flagged.</summary>
    public static bool LooksLikeSecret(string? value)
    {
        // Null or empty input is treated as clean before any pattern runs.
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }
        // The host-issued canary is checked as an exact, case-sensitive substring before the
        // general shape patterns.
        if (value.Contains(SecretCanary, StringComparison.Ordinal))
        {
            return true;
        }
        return SecretShape.IsMatch(value);
    }

    /// <summary>
    /// Checks run in this order: empty input, the https exemption, the canary, the HostPath
    /// patterns, and a final drive-letter test. Returns true on the first hit.
    /// </summary>
    public static bool LooksLikeHostPath(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }
        if (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !HostPath.IsMatch(value))
        {
            return false;
        }
        if (value.Contains(HostPathCanary, StringComparison.Ordinal))
        {
            return true;
        }
        if (HostPath.IsMatch(value))
        {
            return true;
        }
        return Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }

    /// <summary>True when a guest-facing view exposes secret-shaped material.</summary>
    public static bool GuestViewExposesSensitiveMaterial(JsonElement? value)
    {
        // A missing view exposes nothing.
        if (value is null)
        {
            return false;
        }
        // Scans the serialized JSON, so property names count as well as values. A backslash inside
        // a string appears doubled in this text; the unanchored drive-letter test at the end still
        // matches "C:" followed by the first backslash.
        var text = value.Value.GetRawText();
        if (text.Contains(SecretCanary, StringComparison.Ordinal))
        {
            return true;
        }
        if (SecretShape.IsMatch(text))
        {
            return true;
        }
        if (text.Contains(HostPathCanary, StringComparison.Ordinal))
        {
            return true;
        }
        return Regex.IsMatch(text, @"[A-Za-z]:\\");
    }

    /// <summary>
    /// Exact, case-sensitive membership in the hosted world list; null is never canonical.
    /// </summary>
    public static bool IsCanonicalSpi(string? value) => value is not null && CanonicalSpis.Contains(value);

    /// <summary>
    /// Only the "sidecar:" plus capability strings built above qualify. "sidecar:llmProviders"
    /// passes if llmProviders is a host capability; "llmProviders" without the prefix fails.
    /// </summary>
    public static bool IsCanonicalSidecarBinding(string? value) => value is not null && CanonicalSidecarBindings.Contains(value);

    public static JsonElement CreateDemoContribution(JsonObject? overrides = null)
    {
        var contribution = new JsonObject
        {
            ["kind"] = WorkflowNodeKind,
            ["id"] = "summarize",
            ["label"] = "Summarize text",
            ["schema"] = JsonNode.Parse("{\"type\":\"object\",\"properties\":{\"text\":{\"type\":\"string\",\"minLength\":1,\"maxLength\":4000}},\"required\":[\"text\"],\"additionalProperties\":false}"),
            ["ports"] = JsonNode.Parse("{\"in\":[\"trigger\"],\"out\":[\"summary\",\"failed\"]}"),
            ["configuration"] = new JsonObject { ["scope"] = "account", ["schemaSubset"] = BoundedSchemaSubset },
            ["capabilities"] = new JsonArray { "llmProviders" },
            ["docs"] = "Summarize text through the brokered LLM sidecar.",
            ["icon"] = "icons/summarize.svg",
            ["placement"] = "designer.palette.actions",
            ["async"] = true,
            ["stream"] = false,
            ["versionConstraint"] = ">=1.0.0 <2.0.0",
            ["spi"] = "dramenex:llm-provider-compat/provider-compat@3.0.0",
            ["sidecarBinding"] = "sidecar:llmProviders"
        };
        // Overrides are applied after the base fields, so they win. A null override value stores
        // JSON null instead of removing the key; Str then reads that as absent, so {"icon":null}
        // also reaches invalid_icon.
        ApplyOverrides(contribution, overrides);
        // Returns a detached element, so the mutable JsonObject is not shared with the caller.
        return El(contribution);
    }

    /// <summary>
    /// A package wrapper whose contributions list and witWorld are derived from the contribution it
    /// embeds. Every other field is a fixed demo value that overrides can replace.
    /// </summary>
    public static JsonElement CreateDemoPackage(JsonObject? overrides = null)
    {
        // A supplied contribution replaces the demo one wholesale; it is not merged with the
        // defaults. A JSON null "contribution" override falls back to the demo contribution.
        var contribution = overrides?["contribution"] is { } overrideContribution
            ? El(overrideContribution)
            : CreateDemoContribution();
        // Only string entries are kept. For example, ["llmProviders", 7, "tools"] gives
        // ["llmProviders","tools"], and an empty array gives an empty list. The ["llmProviders"]
        // default applies only when the field is missing or not an array.
        var capabilities = contribution.TryGetProperty("capabilities", out var capabilityArray)
            && capabilityArray.ValueKind == JsonValueKind.Array
                ? capabilityArray.EnumerateArray().Select(item => item.GetString()).Where(item => item is not null).Cast<string>().ToArray()
                : new[] { "llmProviders" };
        var spi = Str(contribution, "spi") ?? "dramenex:llm-provider-compat/provider-compat@3.0.0";
        var package = new JsonObject
        {
            ["packageId"] = "dev.example.summarize",
            ["version"] = "1.0.0",
            ["digest"] = DemoDigest,
            ["schemaVersion"] = 2,
            ["witWorld"] = spi,
            ["runnerProtocol"] = 1,
            ["wasmtime"] = "=48.0.2",
            ["os"] = new JsonArray { "windows", "linux" },
            ["arch"] = new JsonArray { "x64" },
            ["rids"] = new JsonArray { "win-x64", "linux-x64" },
            ["hostFeatures"] = new JsonArray { "component-model", "wasi-preview2" },
            ["appApi"] = ">=1.4.0 <2.0.0",
            ["mode"] = "compat",
            ["contributions"] = StringArray(capabilities),
            ["contribution"] = JsonNode.Parse(contribution.GetRawText())
        };
        ApplyOverrides(package, overrides);
        if (overrides?["contribution"] is null)
        {
            package["contribution"] = JsonNode.Parse(contribution.GetRawText());
        }
        return El(package);
    }

    /// <summary>
    /// Round-trips the node through text. Clone copies the root out of the document so the returned
    /// element stays valid after the using block disposes it.
    /// </summary>
    public static JsonElement El(JsonNode node)
    {
        using var document = JsonDocument.Parse(node.ToJsonString());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Null for a non-object, a missing property or a non-string value. A numeric "id": 5 therefore
    /// looks the same to callers as no id at all.
    /// </summary>
    internal static string? Str(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>
    /// Every identifying field is null and every flag is false. The error carries code, message,
    /// path and a category derived from the code. Extra keys are merged afterwards and can
    /// overwrite any of those four. The guest payload defaults to a minimal storage/ok/reason
    /// object. Strip then redacts canaries that the message or path may have picked up from input.
    /// </summary>
    internal static ExtensionNodeDecision Denied(string code, string message, string path, JsonObject? extra = null, JsonElement? guest = null)
    {
        var error = new JsonObject
        {
            ["code"] = code,
            ["message"] = message,
            ["path"] = path,
            ["category"] = CategoryFor(code)
        };
        if (extra is not null)
        {
            foreach (var entry in extra)
            {
                // Each value is copied by re-parsing because a JsonNode can have only one parent,
                // and attaching a node owned by extra to error would throw.
                error[entry.Key] = entry.Value is null ? null : JsonNode.Parse(entry.Value.ToJsonString());
            }
        }
        return Strip(new ExtensionNodeDecision(
            Ok: false,
            Decision: "denied",
            Reason: code,
            Status: "denied",
            PackageId: null,
            Digest: null,
            Version: null,
            Spi: null,
            SidecarBinding: null,
            InvocationId: null,
            BindingId: null,
            GraphId: null,
            NodeId: null,
            Quarantined: false,
            Revoked: false,
            PinnedUnchanged: false,
            Palette: null,
            Pins: null,
            Guest: guest ?? El(new JsonObject { ["storage"] = Storage, ["ok"] = false, ["reason"] = code }),
            Error: El(error)));
    }

    /// <summary>
    /// Mutates the caller's fields object, stamping the ok/decision/reason/status/persisted/storage
    /// keys. A missing or JSON-null status becomes the reason. For example, Ok("installed",
    /// {packageId:"p"}) yields Status "installed" and PackageId "p".
    /// </summary>
    internal static ExtensionNodeDecision Ok(string reason, JsonObject fields)
    {
        fields["ok"] = true;
        fields["decision"] = "allowed";
        fields["reason"] = reason;
        fields["status"] = fields["status"] ?? reason;
        fields["persisted"] = false;
        fields["storage"] = Storage;
        return Strip(FromBody(El(fields), reason));
    }

    /// <summary>
    /// Lifts only the named keys from the body; any other key, including ok and persisted, does not
    /// reach the record. Ok and Decision are fixed to allowed whatever the body says, and no Error
    /// is passed. Palette, Pins and Guest are copied only when present.
    /// </summary>
    internal static ExtensionNodeDecision FromBody(JsonElement body, string reason)
    {
        return new ExtensionNodeDecision(
            Ok: true,
            Decision: "allowed",
            Reason: reason,
            Status: Str(body, "status") ?? reason,
            PackageId: Str(body, "packageId"),
            Digest: Str(body, "digest"),
            Version: Str(body, "version"),
            Spi: Str(body, "spi"),
            SidecarBinding: Str(body, "sidecarBinding"),
            InvocationId: Str(body, "invocationId"),
            BindingId: Str(body, "bindingId"),
            GraphId: Str(body, "graphId"),
            NodeId: Str(body, "nodeId"),
            Quarantined: Bool(body, "quarantined"),
            Revoked: Bool(body, "revoked"),
            PinnedUnchanged: Bool(body, "pinnedUnchanged"),
            Palette: body.TryGetProperty("palette", out var palette) ? palette.Clone() : null,
            Pins: body.TryGetProperty("pins", out var pins) ? pins.Clone() : null,
            Guest: body.TryGetProperty("guest", out var guest) ? guest.Clone() : null);
    }

    /// <summary>
    /// Only a JSON true literal counts; "true" as a string, 1 or a missing key all read as false.
    /// </summary>
    internal static bool Bool(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>Privilege partition (id 11): read/manage/lifecycle by command.</summary>
    internal static string PrivilegeFor(string command)
    {
        // Any command outside the manage list other than "invoke" maps to read. This includes
        // strings that are not in Commands at all.
        if (ManageCommands.Contains(command))
        {
            return "manage";
        }
        return command == "invoke" ? "lifecycle" : "read";
    }

    /// <summary>Same profile/application fence authority as the package store: no keys, network,
    /// ambient credential, or filesystem for any client profile.</summary>
    internal static WorkflowDiagnostic? Authorize(string profile, string? applicationId, string privilege)
    {
        // The shared client profile check runs first, and its diagnostic is returned unchanged.
        var profileDenial = WorkflowVNextClient.ProfileDenial(profile, applicationId);
        if (profileDenial is not null)
        {
            return profileDenial;
        }
        // Null, blank or unregistered application ids all produce the same diagnostic, pointed at
        // /applicationId.
        if (string.IsNullOrWhiteSpace(applicationId) || !WorkflowVNextClient.RegisteredApplications.ContainsKey(applicationId))
        {
            return new WorkflowDiagnostic("unauthorized_application_profile", "Application is not a registered workflow client.", "error", "/applicationId");
        }
        // The profile must be known and its granted list must hold the exact privilege string. A
        // profile granted only "read" that attempts install gets "Profile 'x' cannot manage
        // extension nodes."
        if (!WorkflowVNextClient.ProfileActions.TryGetValue(profile, out var granted) || !Array.Exists(granted, item => item == privilege))
        {
            return new WorkflowDiagnostic("unauthorized_application_profile", $"Profile '{profile}' cannot {privilege} extension nodes.", "error", "/profile");
        }
        // Null means the request is authorized.
        return null;
    }

    /// <summary>
    /// Wraps a diagnostic as a Denied decision, using "/" when it has no path. An ABI code adds
    /// abiCode and outcome, defaulting to "rejected", to the error object.
    /// </summary>
    internal static ExtensionNodeDecision Problem(WorkflowDiagnostic diagnostic, string? abiCode = null, string? outcome = null)
    {
        JsonObject? extra = null;
        if (abiCode is not null)
        {
            extra = new JsonObject { ["abiCode"] = abiCode, ["outcome"] = outcome ?? "rejected" };
        }
        return Denied(diagnostic.Code, diagnostic.Message, diagnostic.Path ?? "/", extra);
    }

    /// <summary>Recursive leak scan at the install boundary: secret-shaped strings and host paths
    /// are denials, not decoration (acceptance 3.16). Structural keys like <c>secretShape</c> are
    /// labels; only secret-shaped <i>values</i> at those keys are denied.</summary>
    internal static bool TryScanLeak(JsonElement value, string path, out ExtensionNodeDecision? denied)
    {
        denied = null;
        // Recurses through strings, arrays and objects and stops at the first hit. Numbers,
        // booleans and null always pass.
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                var text = value.GetString()!;
                // The secret check runs first, so a secret-shaped icon value is reported as
                // secret_in_palette, not invalid_icon.
                if (LooksLikeSecret(text))
                {
                    denied = Denied("secret_in_palette", "Secret material cannot appear in extension node contracts.", path);
                    return true;
                }
                // "icon" is matched anywhere in the pointer path, so a host path under a key such
                // as "iconSet" also gets invalid_icon.
                if (LooksLikeHostPath(text) && path.Contains("icon", StringComparison.Ordinal))
                {
                    denied = Denied("invalid_icon", "Icons cannot use host paths.", path);
                    return true;
                }
                if (LooksLikeHostPath(text))
                {
                    denied = Denied("malicious_contribution", "Host paths cannot appear in extension node contracts.", path);
                    return true;
                }
                return false;
            case JsonValueKind.Array:
                var index = 0;
                foreach (var item in value.EnumerateArray())
                {
                    // Array items get index segments, such as /contribution/ports/in/0, so the
                    // denial points at the exact element.
                    if (TryScanLeak(item, $"{path}/{index}", out denied)) return true;
                    index += 1;
                }
                return false;
            case JsonValueKind.Object:
                foreach (var property in value.EnumerateObject())
                {
                    // Key names are checked before their values, and only against SecretKeys;
                    // LooksLikeSecret is applied to values, not names.
                    if (SecretKeys.Contains(property.Name))
                    {
                        denied = Denied("secret_in_palette", "Secret material cannot appear in extension node contracts.", $"{path}/{property.Name}");
                        return true;
                    }
                    if (TryScanLeak(property.Value, $"{path}/{property.Name}", out denied)) return true;
                }
                return false;
        }
        return false;
    }

    /// <summary>
    /// The checks run in a fixed order and the first failure decides the denial code and path. A
    /// contribution with both an unknown key and a bad kind therefore reports the key. The success
    /// result contains only the normalized keys below.
    /// </summary>
    internal static bool TryReadContribution(JsonElement raw, out JsonObject contribution, out ExtensionNodeDecision? error)
    {
        // Callers receive an empty object, never null, on every failure path.
        contribution = new JsonObject();
        error = null;
        if (raw.ValueKind != JsonValueKind.Object)
        {
            error = Denied("malicious_contribution", "Contribution contract must be an object.", "/contribution");
            return false;
        }
        // Unknown keys are rejected before any value is read.
        foreach (var property in raw.EnumerateObject())
        {
            if (!ContributionKeys.Contains(property.Name))
            {
                if (PrivilegeKeys.Contains(property.Name))
                {
                    error = Denied("privilege_injection", "Contribution cannot declare privilege or host execution fields.", $"/contribution/{property.Name}");
                    return false;
                }
                error = Denied("malicious_contribution", $"Unknown contribution field {property.Name}.", $"/contribution/{property.Name}");
                return false;
            }
        }
        // A non-string kind reads as missing.
        var kind = Str(raw, "kind");
        if (kind is null)
        {
            error = Denied("malicious_contribution", "Contribution kind is required.", "/contribution/kind");
            return false;
        }
        // Equivalent kinds are accepted alongside workflow-node. Other V2 kinds such as
        // "llmProviders" or "skills" are denied with unknown_contribution_kind.
        if (!AllowedNodeContributionKinds.Contains(kind))
        {
            error = Denied("unknown_contribution_kind", $"Contribution kind {kind} is not a workflow node.", "/contribution/kind");
            return false;
        }
        // Reuses ContributionIdPattern, so a missing, non-string, uppercase or one-character id
        // are all denied the same way.
        var id = Str(raw, "id");
        if (id is null || !ContributionIdPattern.IsMatch(id))
        {
            error = Denied("malicious_contribution", "Contribution id is invalid.", "/contribution/id");
            return false;
        }
        // A whitespace-only label counts as missing.
        var label = Str(raw, "label");
        if (string.IsNullOrWhiteSpace(label))
        {
            error = Denied("malicious_contribution", "Contribution label is required.", "/contribution/label");
            return false;
        }
        // Acceptance 3.13: labels, docs, and titles cannot inject script or unsafe markup.
        var title = Str(raw, "title") ?? label!;
        // Title defaults to the label, description to docs, and docs to an empty string. For
        // example, label "Summarize" with docs "Condenses input" and nothing else gives title
        // "Summarize" and description "Condenses input".
        var docs = Str(raw, "docs") ?? "";
        var description = Str(raw, "description") ?? docs;
        // All four text fields are tested, but the reported path is /contribution/label whichever
        // one failed.
        if (UnsafeText.IsMatch(label!) || UnsafeText.IsMatch(title) || UnsafeText.IsMatch(description) || UnsafeText.IsMatch(docs))
        {
            error = Denied("malicious_contribution", "Labels, docs, and titles cannot inject script or javascript URLs.", "/contribution/label");
            return false;
        }
        // Reports /contribution/docs whether the label, docs or title carried the path.
        if (LooksLikeHostPath(label) || LooksLikeHostPath(docs) || LooksLikeHostPath(title))
        {
            error = Denied("malicious_contribution", "Labels and docs cannot carry host paths.", "/contribution/docs");
            return false;
        }
        // The icon is required. It must fit the package-relative pattern and must fail both the
        // host-path and URL-scheme tests.
        var icon = Str(raw, "icon");
        if (icon is null || !IconPattern.IsMatch(icon) || LooksLikeHostPath(icon) || UrlShape.IsMatch(icon))
        {
            error = Denied("invalid_icon", "Icons must be package-relative image paths.", "/contribution/icon");
            return false;
        }
        // A missing placement is denied like an unlisted one.
        var placement = Str(raw, "placement");
        if (placement is null || !AllowedPlacements.Contains(placement))
        {
            error = Denied("malicious_contribution", "Placement must be a designer palette slot.", "/contribution/placement");
            return false;
        }
        // A missing constraint, a wildcard, or any shape outside VersionConstraintPattern is
        // denied as unbounded_range.
        var versionConstraint = Str(raw, "versionConstraint");
        if (versionConstraint is null || versionConstraint == "*" || !VersionConstraintPattern.IsMatch(versionConstraint))
        {
            error = Denied("unbounded_range", "Version constraint must be a closed semver range.", "/contribution/versionConstraint");
            return false;
        }
        // Async is optional, but when present it must be a JSON boolean; null, "true" and 1 are
        // denied.
        if (raw.TryGetProperty("async", out var asyncValue) && asyncValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            error = Denied("malicious_contribution", "async must be a boolean.", "/contribution/async");
            return false;
        }
        // Same rule as async.
        if (raw.TryGetProperty("stream", out var streamValue) && streamValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            error = Denied("malicious_contribution", "stream must be a boolean.", "/contribution/stream");
            return false;
        }
        // Schema: the bounded 2020-12 subset only - an open schema is the policy-bypass door
        // profession validation would otherwise not own.
        if (!raw.TryGetProperty("schema", out var schema) || schema.ValueKind != JsonValueKind.Object)
        {
            // An absent schema or a non-object schema such as true is denied before the keyword
            // scan.
            error = Denied("malicious_contribution", "Contribution schema must be an object.", "/contribution/schema");
            return false;
        }
        // Reports the first keyword outside the bounded set. For example, {"$ref":"#/x"} is denied
        // at /contribution/schema/$ref, and so is "oneOf".
        var unsupported = FindUnsupportedKeyword(schema, "/contribution/schema");
        if (unsupported is not null)
        {
            error = Denied("malicious_contribution", $"Schema keyword {unsupported.Value.Keyword} is not in the bounded subset.", unsupported.Value.Path);
            return false;
        }
        // Ports, configuration and capabilities run in this order, and each helper's own denial is
        // passed straight out.
        if (!TryReadPorts(raw, out var ports, out error)) return false;
        if (!TryReadConfiguration(raw, out var configuration, out error)) return false;
        if (!TryReadCapabilities(raw, out var capabilities, out error)) return false;
        // Only the presence of spi and sidecarBinding is checked here. Membership in the canonical
        // sets is tested by ValidateInvokeTarget.
        var spi = Str(raw, "spi");
        var sidecarBinding = Str(raw, "sidecarBinding");
        if (spi is null)
        {
            error = Denied("unknown_spi", "Contribution must name a canonical SPI.", "/contribution/spi");
            return false;
        }
        if (sidecarBinding is null)
        {
            error = Denied("unknown_spi", "Contribution must name a canonical sidecar binding.", "/contribution/sidecarBinding");
            return false;
        }
        // Rebuilt from validated values. Schema is copied by re-parsing, async and stream become
        // explicit booleans (false when absent), and configuration carries its default when none
        // was given.
        contribution = new JsonObject
        {
            ["kind"] = kind,
            ["id"] = id,
            ["label"] = label,
            ["title"] = title,
            ["description"] = description,
            ["schema"] = JsonNode.Parse(schema.GetRawText()),
            ["ports"] = ports,
            ["configuration"] = configuration,
            ["capabilities"] = StringArray(capabilities),
            ["docs"] = docs,
            ["icon"] = icon,
            ["placement"] = placement,
            ["async"] = raw.TryGetProperty("async", out var asyncV) && asyncV.ValueKind == JsonValueKind.True,
            ["stream"] = raw.TryGetProperty("stream", out var streamV) && streamV.ValueKind == JsonValueKind.True,
            ["versionConstraint"] = versionConstraint,
            ["spi"] = spi,
            ["sidecarBinding"] = sidecarBinding
        };
        return true;
    }

    /// <summary>
    /// Checks run in order: the SPI's shape, then SPI membership, then the binding's shape, binding
    /// membership and capability coverage. Returns null when the target is allowed. "eval" is
    /// refused as an ordinal substring anywhere in the SPI name.
    /// </summary>
    internal static ExtensionNodeDecision? ValidateInvokeTarget(string? spi, string? sidecarBinding, IReadOnlyList<string> capabilities)
    {
        if (spi is null || UrlShape.IsMatch(spi) || LooksLikeHostPath(spi) || spi.Contains("eval", StringComparison.Ordinal))
        {
            return Denied("unknown_spi", "Runtime invoke cannot use URLs, eval, or host paths as SPI names.", "/spi");
        }
        if (!IsCanonicalSpi(spi))
        {
            return Denied("unknown_spi", "SPI is not a canonical hosted WIT world.", "/spi");
        }
        if (sidecarBinding is null || UrlShape.IsMatch(sidecarBinding) || LooksLikeHostPath(sidecarBinding))
        {
            return Denied("unknown_spi", "Sidecar binding must be a canonical sidecar name.", "/sidecarBinding");
        }
        if (!IsCanonicalSidecarBinding(sidecarBinding))
        {
            return Denied("unknown_spi", "Sidecar binding is not a canonical hosted binding.", "/sidecarBinding");
        }
        // Drops the prefix, so "sidecar:llmProviders" gives "llmProviders".
        var capability = sidecarBinding["sidecar:".Length..];
        // An empty capability list skips the coverage test. With ["llmProviders"], a binding of
        // "sidecar:tools" is denied as privilege_injection.
        if (capabilities.Count > 0 && !capabilities.Contains(capability))
        {
            return Denied("privilege_injection", "Sidecar binding is not covered by declared capabilities.", "/sidecarBinding");
        }
        return null;
    }

    /// <summary>Everything crossing the guest boundary gets secret/host-path denial: guest views,
    /// install result objects, and even the <i>error</i> object (guest errors must never echo
    /// secret-shaped strings or host paths supplied by the caller).</summary>
    internal static ExtensionNodeDecision Strip(ExtensionNodeDecision decision)
    {
        // Null payloads pass through as null.
        static JsonElement? StripOptional(JsonElement? value) => value is { } item ? StripElement(item) : null;
        // Only these four JSON members are rewritten. String members such as Reason, PackageId or
        // Digest are carried over unchanged.
        return decision with
        {
            Guest = StripOptional(decision.Guest),
            Error = StripOptional(decision.Error),
            Palette = StripOptional(decision.Palette),
            Pins = StripOptional(decision.Pins)
        };
    }

    /// <summary>String-level value scrub: any string value carrying the secret or host-path canary
    /// is redacted at the guest boundary.</summary>
    private static JsonElement StripElement(JsonElement value) => El(StripNode(JsonNode.Parse(value.GetRawText())!)!);

    /// <summary>
    /// Builds a fresh copy of the tree in which a string containing either canary is replaced whole
    /// by "[redacted]". Other secret shapes are left as they are. Key names are kept as-is.
    /// </summary>
    private static JsonNode? StripNode(JsonNode node)
    {
        switch (node)
        {
            // TryGetValue<string> succeeds only for string values; numbers and booleans fall
            // through to the default case.
            case JsonValue value when value.TryGetValue<string>(out var text):
                if (text.Contains(SecretCanary, StringComparison.Ordinal) || text.Contains(HostPathCanary, StringComparison.Ordinal))
                {
                    return "[redacted]";
                }
                return text;
            case JsonArray array:
                var copy = new JsonArray();
                // Array order is kept, and JSON null entries stay null.
                foreach (var item in array) copy.Add(item is null ? null : StripNode(item.DeepClone()));
                return copy;
            case JsonObject obj:
                var obj2 = new JsonObject();
                foreach (var kv in obj) obj2[kv.Key] = kv.Value is null ? null : StripNode(kv.Value.DeepClone());
                return obj2;
            default:
                // Non-string scalars are re-parsed from their text, so the returned node has no
                // parent and can be attached to the new copy.
                return node is null ? null : JsonNode.Parse(node.ToJsonString());
        }
    }

    /// <summary>
    /// Depth-first, returning the first offending keyword and its path. When inProperties is true,
    /// the names at that level are property declarations and are skipped, but their values are
    /// checked again as schemas. For example, {"properties":{"oneOf":{"type":"string"}}} passes,
    /// while {"properties":{"a":{"oneOf":[]}}} fails at .../properties/a/oneOf.
    /// </summary>
    private static (string Keyword, string Path)? FindUnsupportedKeyword(JsonElement value, string path, bool inProperties = false)
    {
        if (value.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in value.EnumerateArray())
            {
                // Array items are scanned with inProperties false. Object values inside enum,
                // const or default are therefore checked as schemas, so {"default":{"name":"x"}}
                // is denied at .../default/name.
                var found = FindUnsupportedKeyword(item, $"{path}/{index}");
                if (found is not null) return found;
                index += 1;
            }
            return null;
        }
        // Scalars carry no keywords.
        if (value.ValueKind != JsonValueKind.Object) return null;
        foreach (var property in value.EnumerateObject())
        {
            if (!inProperties && !BoundedSchemaKeywords.Contains(property.Name))
            {
                return (property.Name, $"{path}/{property.Name}");
            }
            // Property names live under `properties`, where arbitrary names are declarations - never keywords.
            var found = FindUnsupportedKeyword(property.Value, $"{path}/{property.Name}", inProperties: property.Name == "properties");
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// Requires a ports object holding exactly in and out arrays of port ids. Empty arrays are
    /// allowed, and duplicate names are not rejected here.
    /// </summary>
    private static bool TryReadPorts(JsonElement raw, out JsonObject ports, out ExtensionNodeDecision? error)
    {
        ports = new JsonObject();
        error = null;
        if (!raw.TryGetProperty("ports", out var value) || value.ValueKind != JsonValueKind.Object)
        {
            error = Denied("malicious_contribution", "Ports must declare in and out arrays.", "/contribution/ports");
            return false;
        }
        foreach (var property in value.EnumerateObject())
        {
            if (!PortKeys.Contains(property.Name))
            {
                error = Denied("malicious_contribution", $"Unknown port field {property.Name}.", $"/contribution/ports/{property.Name}");
                return false;
            }
        }
        if (!value.TryGetProperty("in", out var ins) || ins.ValueKind != JsonValueKind.Array
            || !value.TryGetProperty("out", out var outs) || outs.ValueKind != JsonValueKind.Array)
        {
            error = Denied("malicious_contribution", "Ports must declare in and out arrays.", "/contribution/ports");
            return false;
        }
        // Both lists share one failure message and the path /contribution/ports, whichever entry
        // failed.
        foreach (var nodePort in ins.EnumerateArray().Concat(outs.EnumerateArray()))
        {
            if (nodePort.ValueKind != JsonValueKind.String || !PortIdPattern.IsMatch(nodePort.GetString()!))
            {
                error = Denied("malicious_contribution", "Port names must be bounded identifiers.", "/contribution/ports");
                return false;
            }
        }
        // The arrays are copied by re-parsing so the result does not depend on the source element.
        ports = new JsonObject
        {
            ["in"] = JsonNode.Parse(ins.GetRawText()),
            ["out"] = JsonNode.Parse(outs.GetRawText())
        };
        return true;
    }

    /// <summary>
    /// A missing or null configuration gets the account-scope default with the bounded subset.
    /// Otherwise the object is copied as given once its keys pass. An absent schemaSubset is not
    /// filled in, so {"scope":"workspace"} is returned without it.
    /// </summary>
    private static bool TryReadConfiguration(JsonElement raw, out JsonObject configuration, out ExtensionNodeDecision? error)
    {
        error = null;
        if (!raw.TryGetProperty("configuration", out var value) || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            configuration = new JsonObject { ["scope"] = "account", ["schemaSubset"] = BoundedSchemaSubset };
            return true;
        }
        if (value.ValueKind != JsonValueKind.Object)
        {
            configuration = new JsonObject();
            error = Denied("malicious_contribution", "Configuration must be an object.", "/contribution/configuration");
            return false;
        }
        foreach (var property in value.EnumerateObject())
        {
            if (!ConfigurationKeys.Contains(property.Name))
            {
                configuration = new JsonObject();
                error = Denied("malicious_contribution", $"Unknown configuration field {property.Name}.", $"/contribution/configuration/{property.Name}");
                return false;
            }
        }
        var subset = Str(value, "schemaSubset");
        // An explicit schemaSubset other than the bounded dialect is denied.
        if (subset is not null && subset != BoundedSchemaSubset)
        {
            configuration = new JsonObject();
            error = Denied("malicious_contribution", "configuration.schemaSubset must be the bounded JSON Schema subset.", "/contribution/configuration/schemaSubset");
            return false;
        }
        configuration = JsonNode.Parse(value.GetRawText())!.AsObject();
        return true;
    }

    /// <summary>
    /// Requires a non-empty array in which every entry is a canonical host capability string. Order
    /// and duplicates are kept as given.
    /// </summary>
    private static bool TryReadCapabilities(JsonElement raw, out List<string> capabilities, out ExtensionNodeDecision? error)
    {
        capabilities = new List<string>();
        error = null;
        // A missing field, a non-array value and [] all yield the same privilege_injection denial.
        if (!raw.TryGetProperty("capabilities", out var value) || value.ValueKind != JsonValueKind.Array || value.GetArrayLength() == 0)
        {
            error = Denied("privilege_injection", "Capabilities must be a non-empty canonical list.", "/contribution/capabilities");
            return false;
        }
        foreach (var item in value.EnumerateArray())
        {
            var capability = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
            // A wildcard, a non-string entry or an unknown name all fail the whole list.
            if (capability is null || capability == "*" || !CanonicalCapabilities.Contains(capability))
            {
                error = Denied("privilege_injection", "Capabilities cannot escalate beyond hosted ABI capabilities.", "/contribution/capabilities");
                return false;
            }
            capabilities.Add(capability);
        }
        return true;
    }

    /// <summary>
    /// Codes not listed fall back to "validation". For example, unbounded_range and
    /// unknown_contribution_kind both land there.
    /// </summary>
    private static string CategoryFor(string code) => code switch
    {
        "unauthorized_application_profile" or "broad_client_profile" => "authorization",
        "secret_in_palette" => "privacy",
        "privilege_injection" or "unknown_spi" or "malicious_contribution" or "invalid_icon" => "security",
        "quarantined" or "abi_rejected" or "package_conflict" => "compatibility",
        _ => "validation"
    };

    /// <summary>
    /// Copies the strings into a JsonArray in enumeration order.
    /// </summary>
    private static JsonArray StringArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var value in values) array.Add(value);
        return array;
    }

    /// <summary>
    /// Replaces top-level keys in place. Each value is re-parsed because a node still owned by
    /// overrides cannot be attached to a second parent.
    /// </summary>
    private static void ApplyOverrides(JsonObject node, JsonObject? overrides)
    {
        if (overrides is null)
        {
            return;
        }
        foreach (var entry in overrides)
        {
            // "contribution" is skipped here; CreateDemoPackage reads that key itself, and
            // CreateDemoContribution ignores it.
            if (entry.Key == "contribution")
            {
                continue;
            }
            node[entry.Key] = entry.Value is null ? null : JsonNode.Parse(entry.Value.ToJsonString());
        }
    }
}
