/*
 * Checks extension contract JSON documents and returns the first problem found as a diagnostic
 * that carries a code, a JSON-pointer-style location and a message. When nothing is wrong it
 * returns a success diagnostic instead. ValidateDocument picks a validator from the document's
 * shape: source-tree listings, version 2 package manifests and extension event declarations are
 * handled here, and the other kinds are passed to sibling validators. The manifest check runs in a
 * fixed order, recording component ids, configuration ids and scopes, provider family ids, action
 * ids and data source ids before it examines the contribution items that reference them. Each
 * private helper returns null on success, so every caller stops at the first non-null result. All
 * working state is local to a call, and the static patterns and allow-lists are only ever read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

public static class ExtensionContractValidation
{
    /// <summary>
    /// Accepts a lowercase path that starts with a letter or digit and ends in .json or .wit. For
    /// example, contracts/manifest.json matches. /abs.json fails because of its first character,
    /// and Manifest.json fails because of its upper-case letter.
    /// </summary>
    private static readonly Regex PathPattern = new("^[a-z0-9][a-z0-9./_-]*\\.(json|wit)$", RegexOptions.Compiled);
    /// <summary>
    /// Two digits or the literal 02.5, then a hyphen, then two digits. 01-01 and 02.5-02 match;
    /// 2-01 and 02.50-01 do not.
    /// </summary>
    private static readonly Regex TaskPattern = new("^([0-9]{2}|02\\.5)-[0-9]{2}$", RegexOptions.Compiled);
    /// <summary>
    /// One leading lowercase letter or digit followed by 1 to 127 more characters, so ids are 2 to
    /// 128 characters long. A one-character id such as a fails.
    /// </summary>
    private static readonly Regex IdPattern = new("^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Uses the same alphabet as IdPattern but allows 1 to 64 characters, so a one-character local
    /// id passes. Provider family, Git provider, auth method and MCP binding ids are checked with
    /// it.
    /// </summary>
    private static readonly Regex GitProviderLocalIdPattern = new("^[a-z0-9][a-z0-9.-]{0,63}$", RegexOptions.Compiled);
    /// <summary>
    /// Anchored only at the start, so it requires three dot-separated numbers at the beginning and
    /// accepts any suffix. 1.2.3 and 1.2.3-beta both match; 1.2 does not.
    /// </summary>
    private static readonly Regex SemVerPattern = new("^\\d+\\.\\d+\\.\\d+", RegexOptions.Compiled);
    /// <summary>
    /// Requires the sha256: prefix followed by exactly 64 lowercase hex digits. A digest written in
    /// upper-case hex fails.
    /// </summary>
    private static readonly Regex DigestPattern = new("^sha256:[0-9a-f]{64}$", RegexOptions.Compiled);
    /// <summary>
    /// Exactly two lowercase alphanumeric parts joined by one hyphen, such as abc-x64. A three-part
    /// value like abc-musl-x64 does not match.
    /// </summary>
    private static readonly Regex NativeDependencyRidPattern = new("^[a-z0-9]+-[a-z0-9]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex NativeDependencyAbiPattern = new("^[a-z0-9][a-z0-9.-]*:[a-z0-9][a-z0-9.-]*/[a-z0-9][a-z0-9.-]*@\\d+\\.\\d+\\.\\d+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// One or more dot-separated lowercase segments, each starting with a letter. net.http passes;
    /// net..http and 1net do not.
    /// </summary>
    private static readonly Regex NativeDependencyCapabilityPattern = new("^[a-z][a-z0-9]*(\\.[a-z][a-z0-9]*)*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Keys accepted under contributions; DiagnoseContributionKind turns any other key into a
    /// specific failure. A HashSet&lt;string&gt; compares with ordinal, case-sensitive equality by
    /// default, so Skills is not accepted.
    /// </summary>
    private static readonly HashSet<string> AllowedContributionKinds = new()
    {
        "providerFamilies", "llmProviders", "gitProviders", "storageProviders", "skills",
        "themes", "a2ui", "sandboxedWebUi", "actions", "surfaces", "tools", "mcp", "dataSources",
        "backgroundServices", "messageMiddleware"
    };
    /// <summary>
    /// Values accepted for execution.target of an LLM provider contribution.
    /// </summary>
    private static readonly HashSet<string> ProviderExecutionTargets = new()
    {
        "browser-sandbox", "server", "on-device", "paired-device", "extension-host"
    };
    /// <summary>
    /// Built-in supportedCapabilities values for Git providers; any other value must be a
    /// package-qualified id. A provider must list mcp before it may declare MCP resource bindings.
    /// </summary>
    private static readonly HashSet<string> GitProviderCapabilities = new()
    {
        "repositories.read", "repositories.clone", "api.read", "api.write",
        "pullRequests.read", "pullRequests.write", "ci.read", "mcp"
    };
    /// <summary>
    /// Allowed type values for a credential field of a Git provider auth method.
    /// </summary>
    private static readonly HashSet<string> GitProviderCredentialFieldTypes = new() { "url", "secret", "text", "oauth" };
    /// <summary>
    /// The two authentication kinds, shared by LLM and Git provider auth methods. The kind narrows
    /// which flows a method may use.
    /// </summary>
    private static readonly HashSet<string> GitProviderAuthKinds = new() { "credential", "oauth" };
    /// <summary>
    /// Registered flows. A credential method may use manual-entry or connect-existing-service. An
    /// oauth method may use the browser, system-browser or device flows, or
    /// connect-existing-service.
    /// </summary>
    private static readonly HashSet<string> GitProviderAuthFlows = new()
    {
        "manual-entry", "browser-authorization", "system-browser-authorization",
        "device-authorization", "connect-existing-service"
    };
    /// <summary>
    /// Built-in protocol names. A method may instead name a package-qualified protocol of the form
    /// packageId/localId.
    /// </summary>
    private static readonly HashSet<string> GitProviderAuthProtocols = new()
    {
        "none", "api-key", "oauth2-authorization-code", "oauth2-authorization-code-pkce",
        "oauth2-device-authorization", "cli-proxy",
        "provider.openrouter-pkce-key-exchange", "provider.openai-codex-oauth",
        "provider.gemini-oauth", "provider.managed-cliproxy-oauth"
    };
    /// <summary>
    /// Values accepted in an auth method's transports array, which must list at least one.
    /// </summary>
    private static readonly HashSet<string> GitProviderAuthTransports = new()
    {
        "host-managed", "credential-form", "browser-popup", "browser-relay-popup",
        "system-browser", "deep-link", "native-app-link", "device-code"
    };
    /// <summary>
    /// Environment values for supportedEnvironments, used by both auth methods and LLM execution
    /// blocks.
    /// </summary>
    private static readonly HashSet<string> GitProviderEnvironments = new()
    {
        "dramenex-ai-browser", "code-web-server", "tauri-windows",
        "tauri-macos", "tauri-linux", "android-companion", "android-paired", "ios"
    };
    /// <summary>
    /// Built-in capability ids accepted in requiredCapabilities of auth methods, execution blocks
    /// and account status blocks. Any other value must be package-qualified.
    /// </summary>
    private static readonly HashSet<string> GitProviderRequiredCapabilities = new()
    {
        "provider.credentials.write", "provider.oauth.pkce", "provider.oauth.browser-relay",
        "host.browser.popup", "host.browser.system", "host.deep-link.callback",
        "provider.oauth.device-code", "host.secure-secret-store", "provider.cli-proxy",
        "llm.execution.browser", "llm.execution.server", "llm.execution.on-device",
        "llm.execution.paired-device", "llm.execution.extension", "network.https-egress"
    };
    /// <summary>
    /// Former contribution keys. They now fail with merged_contribution_key, which points the
    /// author to actions or surfaces.
    /// </summary>
    private static readonly HashSet<string> MergedContributionKinds = new()
    {
        "commands", "contextMenuItems", "routes", "settingsPanels", "settingsTabs", "sidebarViews"
    };
    /// <summary>
    /// Keys that fail with deleted_contribution_key in version 2 manifests.
    /// </summary>
    private static readonly HashSet<string> DeletedContributionKinds = new() { "capabilities", "adapters" };
    /// <summary>
    /// Kinds allowed for an entry of a source-tree document.
    /// </summary>
    private static readonly HashSet<string> SourceTreeKinds = new()
    {
        "manifest", "capability", "wit", "package", "signing", "event", "configuration",
        "source-tree", "invoke", "principal", "suite", "fs", "ui"
    };

    /// <summary>
    /// Routes a document by its shape, and the first match wins, so the order of the checks is
    /// itself the rule. schemaVersion 1 with entries is a source tree, and schemaVersion 2 with an
    /// id is a manifest. A backbone key marks an event, and id plus scope plus schema without
    /// schemaVersion marks a configuration declaration. Any other document is routed by
    /// contractKind.
    /// </summary>
    public static ExtensionContractDiagnostic ValidateDocument(JsonElement document)
    {
        // Every later check reads properties, which needs an object, so arrays and scalars stop
        // here.
        if (document.ValueKind != JsonValueKind.Object)
        {
            return Fail("not_object", "/", "document must be an object");
        }

        // Both conditions are needed. A schemaVersion 1 document without entries does not route
        // here and falls through to the later shape checks.
        if (document.TryGetProperty("schemaVersion", out var tree) && tree.ValueKind == JsonValueKind.Number && tree.GetInt32() == 1 && document.TryGetProperty("entries", out _))
        {
            return ValidateSourceTree(document);
        }

        // A version 2 document without an id falls through. Because it has a schemaVersion it
        // cannot take the configuration branch, so only the backbone and contractKind checks below
        // can route it.
        if (document.TryGetProperty("schemaVersion", out var docSchemaVersion) && docSchemaVersion.ValueKind == JsonValueKind.Number && docSchemaVersion.GetInt32() == 2 && document.TryGetProperty("id", out _))
        {
            return ValidateManifestV2(document);
        }
        // Once neither version check has matched, any document with a backbone key is treated as
        // an event declaration, whatever else it carries.
        if (document.TryGetProperty("backbone", out var backbone))
        {
            if (backbone.GetString() != "DomainEventEnvelope")
            {
                return Fail("unknown_backbone", "/backbone", "extension events must use DomainEventEnvelope");
            }

            return ValidateExtensionEvent(document);
        }

        // A configuration declaration is recognized by having id, scope and schema and no
        // schemaVersion. The same validator is applied to each entry of a manifest's
        // configurations array.
        if (document.TryGetProperty("id", out _) && document.TryGetProperty("scope", out _) && document.TryGetProperty("schema", out _) && !document.TryGetProperty("schemaVersion", out _))
        {
            return ExtensionConfigurationValidation.ValidateDeclaration(document);
        }

        // Both contractKind checks compare the string exactly, so a value that differs only in
        // case falls through to the convergence branch.
        if (document.TryGetProperty("contractKind", out var contractKind) && contractKind.GetString() == "ui-materialization")
        {
            return ExtensionUiTrust.ValidateMaterialization(document);
        }

        if (document.TryGetProperty("contractKind", out var themeKind) && themeKind.GetString() == "theme-tokens")
        {
            return Contracts.Extensions.ExtensionThemeValidation.ValidateDocument(document);
        }

        // Without a contractKind nothing is left to identify the document.
        if (!document.TryGetProperty("contractKind", out _))
        {
            return Fail("unknown_document", "/", "unrecognized extension contract document");
        }

        // Any other contractKind value is left to the convergence evaluator to accept or reject.
        return ExtensionConvergenceEvaluation.Validate(document);
    }

    /// <summary>
    /// Checks a publish or subscribe declaration in a fixed order and reports only the first
    /// failure. Publish declarations may not carry publisher filters. Subscribe declarations may
    /// list publisherKinds, but only from a fixed set.
    /// </summary>
    public static ExtensionContractDiagnostic ValidateExtensionEvent(JsonElement document)
    {
        // The is-not pattern also catches a JSON null, because GetString returns null for it and
        // null matches neither literal.
        if (!document.TryGetProperty("direction", out var direction) || direction.GetString() is not ("publish" or "subscribe"))
        {
            return Fail("invalid_direction", "/direction", "direction must be publish or subscribe");
        }

        // A type that is empty or only whitespace counts as missing.
        if (!document.TryGetProperty("type", out var eventType) || string.IsNullOrWhiteSpace(eventType.GetString()))
        {
            return Fail("invalid_type", "/type", "event type is required");
        }

        // Zero and negative versions fail; the value is read as a 32-bit integer.
        if (!document.TryGetProperty("schemaVersion", out var schemaVersion) || schemaVersion.GetInt32() < 1)
        {
            return Fail("invalid_schema_version", "/schemaVersion", "schemaVersion must be >= 1");
        }

        // The reason must be a non-blank string, just like the event type.
        if (!document.TryGetProperty("reason", out var reason) || string.IsNullOrWhiteSpace(reason.GetString()))
        {
            return Fail("missing_reason", "/reason", "reason is required");
        }

        // Either publisher key on a publish declaration fails. The pointer always names
        // publisherPackageId, even when only publisherKinds is present.
        if (direction.GetString() == "publish" && (document.TryGetProperty("publisherPackageId", out _) || document.TryGetProperty("publisherKinds", out _)))
        {
            return Fail("invalid_publisher_constraint", "/publisherPackageId", "publish declarations cannot constrain a publisher");
        }

        // A publisherKinds value that is not an array is not checked any further here.
        if (document.TryGetProperty("publisherKinds", out var kinds) && kinds.ValueKind == JsonValueKind.Array)
        {
            foreach (var kind in kinds.EnumerateArray())
            {
                // Each element must be one of five kinds. A single unknown element fails the whole
                // declaration, and its text is echoed in the message.
                if (kind.GetString() is not ("extension" or "extension-service" or "platform" or "workflow" or "application"))
                {
                    return Fail("invalid_publisher_kind", "/publisherKinds", $"unknown publisher kind {kind.GetString()}");
                }
            }
        }

        // A success diagnostic carries no code, pointer or message.
        return new ExtensionContractDiagnostic(true, null, null, null);
    }

    /// <summary>
    /// Validates a source-tree listing. Its top-level object may hold only schemaVersion 1 and a
    /// non-empty entries array. Every entry must name a kind, a contract path, a schemaVersion and
    /// an owner task.
    /// </summary>
    public static ExtensionContractDiagnostic ValidateSourceTree(JsonElement document)
    {
        if (!document.TryGetProperty("schemaVersion", out var schemaVersion) || schemaVersion.GetInt32() != 1)
        {
            return Fail("invalid_schema_version", "/schemaVersion", "source-tree schemaVersion must be 1");
        }

        // An empty entries array fails in the same way as a missing one or one that is not an
        // array.
        if (!document.TryGetProperty("entries", out var entries) || entries.ValueKind != JsonValueKind.Array || entries.GetArrayLength() < 1)
        {
            return Fail("empty_entries", "/entries", "entries must be a non-empty array");
        }

        // The key whitelist runs after the entries check, so a document that lacks entries reports
        // empty_entries before any unknown key.
        foreach (var property in document.EnumerateObject())
        {
            if (property.Name is not ("schemaVersion" or "entries"))
            {
                return Fail("unknown_field", $"/{property.Name}", $"unknown field {property.Name}");
            }
        }

        // index builds pointers such as /entries/2/kind and advances only after an entry has
        // passed every check.
        var index = 0;
        foreach (var entry in entries.EnumerateArray())
        {
            var pointer = $"/entries/{index}";
            if (entry.ValueKind != JsonValueKind.Object)
            {
                return Fail("entry_not_object", pointer, "entry must be an object");
            }

            foreach (var property in entry.EnumerateObject())
            {
                // Unknown entry keys are reported before missing required ones. An entry with a
                // misspelled kind key therefore fails as unknown_field at that key rather than as
                // unknown_kind.
                if (property.Name is not ("kind" or "path" or "schemaVersion" or "ownerTask"))
                {
                    return Fail("unknown_field", $"{pointer}/{property.Name}", $"unknown field {property.Name}");
                }
            }

            // A missing kind becomes null and fails the same way as an unlisted kind, in which
            // case the message ends with an empty value.
            var kind = entry.TryGetProperty("kind", out var kindElement) ? kindElement.GetString() : null;
            if (kind is null || !SourceTreeKinds.Contains(kind))
            {
                return Fail("unknown_kind", $"{pointer}/kind", $"unknown kind {kind}");
            }

            var path = entry.TryGetProperty("path", out var pathElement) ? pathElement.GetString() : null;
            // Because PathPattern requires lowercase and a .json or .wit suffix, a path such as
            // docs/readme.md fails here.
            if (path is null || !PathPattern.IsMatch(path))
            {
                return Fail("unsafe_path", $"{pointer}/path", "path must be a safe relative contract path");
            }

            // Each entry's own schemaVersion is read as a 32-bit integer and must be at least 1.
            if (!entry.TryGetProperty("schemaVersion", out var entrySchemaVersion) || entrySchemaVersion.GetInt32() < 1)
            {
                return Fail("invalid_schema_version", $"{pointer}/schemaVersion", "schemaVersion must be >= 1");
            }

            // For example, ownerTask 02.5-02 passes and 2.5-02 fails.
            var ownerTask = entry.TryGetProperty("ownerTask", out var ownerTaskElement) ? ownerTaskElement.GetString() : null;
            if (ownerTask is null || !TaskPattern.IsMatch(ownerTask))
            {
                return Fail("invalid_owner_task", $"{pointer}/ownerTask", "ownerTask must look like 01-01 or 02.5-02");
            }

            index++;
        }

        return new ExtensionContractDiagnostic(true, null, null, null);
    }

    /// <summary>
    /// Validates a version 2 manifest stage by stage and returns at the first failure. The stages
    /// are identity and version, the top-level key whitelist, native dependencies, components and
    /// the composition kind. Then come configurations, every contribution, requested permissions,
    /// MCP and tool entries, and finally a text scan for loopback hosts. Components and
    /// configurations are read before contributions so that references can be resolved against the
    /// ids they record.
    /// </summary>
    public static ExtensionContractDiagnostic ValidateManifestV2(JsonElement document)
    {
        if (!document.TryGetProperty("schemaVersion", out var schemaVersion) || schemaVersion.GetInt32() != 2)
        {
            return Fail("invalid_schema_version", "/schemaVersion", "manifest schemaVersion must be 2");
        }

        // The id must be 2 to 128 lowercase characters. It is kept because the LLM provider checks
        // compare familyId prefixes against it.
        var id = document.TryGetProperty("id", out var idElement) ? idElement.GetString() : null;
        if (id is null || !IdPattern.IsMatch(id))
        {
            return Fail("invalid_id", "/id", "id must be a lowercase dotted identifier");
        }

        var version = document.TryGetProperty("version", out var versionElement) ? versionElement.GetString() : null;
        if (version is null || !SemVerPattern.IsMatch(version))
        {
            // Only the leading major.minor.patch is checked, so a pre-release suffix passes.
            return Fail("invalid_version", "/version", "version must be SemVer");
        }

        // The legacy numeric runtime protocol is retired.
        if (document.TryGetProperty("protocolVersion", out _))
        {
            return Fail("legacy_protocol_version", "/protocolVersion", "protocolVersion is removed; use explicit contract versions");
        }

        // A top-level key outside this list fails, with that key as the pointer.
        foreach (var property in document.EnumerateObject())
        {
            if (property.Name is not ("$schema" or "version" or "schemaVersion" or "compatibility" or "contributions" or "id" or "metadata" or "artifacts" or "components" or "cells" or "permissions" or "events" or "configurations" or "nativeDependencies"))
            {
                return Fail("unknown_field", $"/{property.Name}", $"unknown field {property.Name}");
            }
        }

        // nativeDependencies is optional, but when present it must be an array of fully specified
        // dependency objects.
        if (document.TryGetProperty("nativeDependencies", out var nativeDependencies))
        {
            if (nativeDependencies.ValueKind != JsonValueKind.Array)
            {
                return Fail("invalid_native_dependencies", "/nativeDependencies", "nativeDependencies must be an array");
            }

            var index = 0;
            foreach (var dependency in nativeDependencies.EnumerateArray())
            {
                var dependencyPath = $"/nativeDependencies/{index}";
                if (dependency.ValueKind != JsonValueKind.Object)
                {
                    return Fail("invalid_native_dependency", dependencyPath, "native dependencies must be objects");
                }

                if (!TryGetString(dependency, "packageId", out var packageId) ||
                    !IdPattern.IsMatch(packageId) ||
                    !TryGetString(dependency, "version", out var dependencyVersion) ||
                    !SemVerPattern.IsMatch(dependencyVersion) ||
                    !dependency.TryGetProperty("required", out var required) ||
                    required.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                    !TryGetString(dependency, "serviceAbi", out var serviceAbi) ||
                    !NativeDependencyAbiPattern.IsMatch(serviceAbi) ||
                    !dependency.TryGetProperty("capabilities", out var dependencyCapabilities) ||
                    dependencyCapabilities.ValueKind != JsonValueKind.Array ||
                    !dependency.TryGetProperty("artifacts", out var dependencyArtifacts) ||
                    dependencyArtifacts.ValueKind != JsonValueKind.Array ||
                    dependencyArtifacts.GetArrayLength() == 0)
                {
                    return Fail("invalid_native_dependency", dependencyPath, "native dependencies require a package, version, service ABI, capabilities, and artifacts");
                }

                // Each capability must be a string of dotted lowercase segments such as net.http.
                // The failure pointer names the array, not the element.
                foreach (var capability in dependencyCapabilities.EnumerateArray())
                {
                    if (capability.ValueKind != JsonValueKind.String ||
                        capability.GetString() is not { } symbolicCapability ||
                        !NativeDependencyCapabilityPattern.IsMatch(symbolicCapability))
                    {
                        return Fail("invalid_native_dependency_capability", $"{dependencyPath}/capabilities", "native dependency capabilities must be lowercase symbolic ids");
                    }
                }

                var artifactIndex = 0;
                // Each artifact needs a two-part RID such as abc-x64, a non-blank url whose format
                // is not checked here, and a sha256 digest. The failure pointer includes the
                // artifact index.
                foreach (var artifact in dependencyArtifacts.EnumerateArray())
                {
                    if (artifact.ValueKind != JsonValueKind.Object ||
                        !TryGetString(artifact, "rid", out var rid) ||
                        !NativeDependencyRidPattern.IsMatch(rid) ||
                        !TryGetString(artifact, "url", out _) ||
                        !TryGetString(artifact, "sha256", out var digest) ||
                        !DigestPattern.IsMatch(digest))
                    {
                        return Fail("invalid_native_dependency_artifact", $"{dependencyPath}/artifacts/{artifactIndex}", "native dependency artifacts require a RID, URL, and sha256 digest");
                    }

                    artifactIndex++;
                }

                index++;
            }
        }

        // An ordinal set of component ids, filled in document order. Contribution component
        // references are resolved against it later.
        var componentIds = new HashSet<string>(StringComparer.Ordinal);
        // A components value that is not an array is skipped here without error.
        if (document.TryGetProperty("components", out var components) && components.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var component in components.EnumerateArray())
            {
                var pointer = $"/components/{index}";
                // A component without a string id fails. Ids must be unique across the array, so a
                // second component named core fails as duplicate_id.
                if (!component.TryGetProperty("id", out var componentIdElement) || componentIdElement.GetString() is not { } componentId)
                {
                    return Fail("missing_component_id", $"{pointer}/id", "component id is required");
                }

                if (!componentIds.Add(componentId))
                {
                    return Fail("duplicate_id", $"{pointer}/id", $"duplicate component {componentId}");
                }

                // Rejects an artifact path that starts with a slash or contains two consecutive
                // dots anywhere. A relative path such as bin/app.wasm is accepted.
                if (component.TryGetProperty("artifact", out var artifactElement) && artifactElement.GetString() is { } artifact && (artifact.StartsWith('/') || artifact.Contains("..", StringComparison.Ordinal)))
                {
                    return Fail("unsafe_path", $"{pointer}/artifact", "artifact path must be a safe relative path");
                }

                // Only string digests are checked here, and they must be in sha256 form. This is
                // why a hosted contribution later needs only a non-blank component digest.
                if (component.TryGetProperty("digest", out var digestElement) && digestElement.GetString() is { } digest && !DigestPattern.IsMatch(digest))
                {
                    return Fail("invalid_digest", $"{pointer}/digest", "digest must be sha256:<64 hex>");
                }

                // A local-process runtime fails the whole manifest.
                if (component.TryGetProperty("runtime", out var runtime) && runtime.GetString() == "local-process")
                {
                    return Fail("local_process_not_for_production", $"{pointer}/runtime", "local-process is local-development only");
                }

                index++;
            }
        }

        // signed-host-product composition is reserved for official dramenex.product.*
        // packages signed by the host product key.
        if (document.TryGetProperty("compatibility", out var compatibility)
            && compatibility.TryGetProperty("compositionKind", out var compositionKind)
            && compositionKind.GetString() == "signed-host-product"
            && !ExtensionUiTrust.IsSignedHostProduct(document))
        {
            return Fail("forbidden_product_composition", "/compatibility/compositionKind", "signed-host-product is reserved for signed dramenex.product.* host composition, not publisher trust");
        }

        // Each configuration with a string id is recorded here, so contribution items can be
        // resolved against it and their scope compared.
        var configurationIds = new HashSet<string>(StringComparer.Ordinal);
        var configurationScopes = new Dictionary<string, string>(StringComparer.Ordinal);
        if (document.TryGetProperty("configurations", out var configurations) && configurations.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var configuration in configurations.EnumerateArray())
            {
                // Configuration schemas and UI assets must carry a sha256 digest.
                var targetValidation = ExtensionConfigurationValidation.ValidateDeclaration(configuration);
                if (!targetValidation.Ok)
                {
                    // The nested validator's diagnostic is returned unchanged, including its own
                    // pointer.
                    return targetValidation;
                }

                // schemaDigest must be a string matching DigestPattern. A missing value, a
                // non-string and a malformed value all fail with the same code.
                if (configuration.TryGetProperty("schemaDigest", out var schemaDigest)
                    && schemaDigest.ValueKind == JsonValueKind.String
                    && schemaDigest.GetString() is { } schemaDigestValue
                    && DigestPattern.IsMatch(schemaDigestValue))
                {
                    // ok
                }
                else
                {
                    return Fail("missing_schema_digest", $"/configurations/{index}/schemaDigest", "configuration schema assets require a sha256 digest");
                }

                // A UI digest is required only when ui is a string; a configuration without a ui
                // key needs none.
                if (configuration.TryGetProperty("ui", out var ui) && ui.ValueKind == JsonValueKind.String)
                {
                    if (configuration.TryGetProperty("uiDigest", out var uiDigest)
                        && uiDigest.ValueKind == JsonValueKind.String
                        && uiDigest.GetString() is { } uiDigestValue
                        && DigestPattern.IsMatch(uiDigestValue))
                    {
                        // ok
                    }
                    else
                    {
                        return Fail("missing_ui_digest", $"/configurations/{index}/uiDigest", "configuration UI assets require a sha256 digest");
                    }
                }

                // A configuration without a string id is validated but not recorded, so no
                // contribution can reference it. When an id repeats, the later configuration's
                // scope replaces the earlier one.
                if (configuration.TryGetProperty("id", out var configurationIdElement) && configurationIdElement.GetString() is { } configurationId)
                {
                    configurationIds.Add(configurationId);
                    configurationScopes[configurationId] = configuration.GetProperty("scope").GetString() ?? "";
                }

                index++;
            }
        }

        if (document.TryGetProperty("contributions", out var contributions) && contributions.ValueKind == JsonValueKind.Object)
        {
            // Every contribution kind uses a package-local id and must not name another package.
            var providerFamilyIds = new HashSet<string>(StringComparer.Ordinal);
            var qualifiedIds = new HashSet<string>(StringComparer.Ordinal);
            // Families are validated, and their ids gathered, before the main contribution loop.
            // An llmProviders entry can therefore reference a family no matter which key comes
            // first.
            if (contributions.TryGetProperty("providerFamilies", out var providerFamilies))
            {
                if (providerFamilies.ValueKind != JsonValueKind.Array)
                {
                    return Fail("invalid_provider_families", "/contributions/providerFamilies", "providerFamilies must be an array");
                }

                var diagnostic = DiagnoseProviderFamilies(providerFamilies, "/contributions/providerFamilies", providerFamilyIds);
                if (diagnostic is not null)
                {
                    return diagnostic.Value;
                }
            }

            // llmProviders and gitProviders only get a type check here; their items are validated
            // inside the main loop.
            if (contributions.TryGetProperty("llmProviders", out var llmProviders) && llmProviders.ValueKind != JsonValueKind.Array)
            {
                return Fail("invalid_llm_providers", "/contributions/llmProviders", "llmProviders must be an array");
            }

            if (contributions.TryGetProperty("gitProviders", out var gitProviders) && gitProviders.ValueKind != JsonValueKind.Array)
            {
                return Fail("invalid_git_providers", "/contributions/gitProviders", "gitProviders must be an array");
            }

            // Action and data source ids are gathered in a first pass so that UI contributions can
            // reference them regardless of key order. Items without a string id are not recorded.
            var knownActions = new HashSet<string>(StringComparer.Ordinal);
            var knownDataSources = new HashSet<string>(StringComparer.Ordinal);
            if (contributions.TryGetProperty("actions", out var actions) && actions.ValueKind == JsonValueKind.Array)
            {
                foreach (var action in actions.EnumerateArray())
                {
                    if (action.TryGetProperty("id", out var actionId) && actionId.GetString() is { } actionIdValue)
                    {
                        knownActions.Add(actionIdValue);
                    }
                }
            }

            if (contributions.TryGetProperty("dataSources", out var dataSources) && dataSources.ValueKind == JsonValueKind.Array)
            {
                foreach (var dataSource in dataSources.EnumerateArray())
                {
                    if (dataSource.TryGetProperty("id", out var dataSourceId) && dataSourceId.GetString() is { } dataSourceIdValue)
                    {
                        knownDataSources.Add(dataSourceIdValue);
                    }
                }
            }

            // This set is shared by all contribution kinds, so item ids must be unique across the
            // whole manifest. The provider kinds are the exception, because their keys are
            // prefixed below.
            var localContributionIds = new HashSet<string>(StringComparer.Ordinal);

            foreach (var contribution in contributions.EnumerateObject())
            {
                // Kind names are checked before the value type, so an unknown or removed key fails
                // even when its value is not an array.
                if (DiagnoseContributionKind(contribution.Name) is { } kindDiagnostic)
                {
                    return Fail(kindDiagnostic.Code, $"/contributions/{contribution.Name}", kindDiagnostic.Reason);
                }

                // For accepted kinds, a value that is not an array is passed over.
                // providerFamilies, llmProviders and gitProviders have already failed above in
                // that case.
                if (contribution.Value.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                var itemIndex = 0;
                foreach (var item in contribution.Value.EnumerateArray())
                {
                    var pointer = $"/contributions/{contribution.Name}/{itemIndex}";
                    var localContributionId = item.TryGetProperty("id", out var localIdElement) ? localIdElement.GetString() : null;
                    // Every item needs a string id without a colon that matches its kind's
                    // pattern: 1 to 64 characters for providerFamilies and gitProviders, and 2 to
                    // 128 for every other kind. An id containing a colon is reported as
                    // cross_package_reference; any other mismatch is reported as invalid_id.
                    if (localContributionId is null || localContributionId.Contains(':') || !(contribution.Name is "providerFamilies" or "gitProviders" ? GitProviderLocalIdPattern.IsMatch(localContributionId) : IdPattern.IsMatch(localContributionId)))
                    {
                        return Fail(localContributionId is not null && localContributionId.Contains(':') ? "cross_package_reference" : "invalid_id", $"{pointer}/id", "contribution id must be package-local and must not steal another package id");
                    }

                    // The provider kinds get their own namespaces through the kind prefix. A
                    // provider family core and a Git provider core do not collide. An action open
                    // and a surface open do collide, because both use the bare id as their key.
                    var idComparisonKey = contribution.Name is "providerFamilies" or "llmProviders" or "gitProviders"
                        ? $"{contribution.Name}:{localContributionId}" : localContributionId;
                    if (!localContributionIds.Add(idComparisonKey))
                    {
                        return Fail("duplicate_id", $"{pointer}/id", $"duplicate contribution {localContributionId}");
                    }

                    // Provider families were fully validated before the loop, so only the id rules
                    // above apply to them here.
                    if (contribution.Name == "providerFamilies")
                    {
                        itemIndex++;
                        continue;
                    }


                    if (contribution.Name == "gitProviders")
                    {
                        // A Git provider item gets its detailed check here and then continues
                        // through the generic checks below, such as placements.
                        var gitProviderDiagnostic = DiagnoseGitProviderContribution(item, pointer);
                        if (gitProviderDiagnostic is not null)
                        {
                            return gitProviderDiagnostic.Value;
                        }
                    }

                    // UI contribution kinds take their own path and skip the generic component,
                    // placement, target, world and hosted checks that follow. ExtensionUiTrust
                    // receives the components array, the configuration ids, and the action and
                    // data source ids collected earlier.
                    if (ExtensionUiTrust.IsUiContributionKind(contribution.Name))
                    {
                        // When components is absent or not an array, default yields a JsonElement
                        // whose ValueKind is Undefined.
                        var uiComponents = document.TryGetProperty("components", out var componentsForUi)
                            && componentsForUi.ValueKind == JsonValueKind.Array
                            ? componentsForUi
                            : default;
                        var uiDiagnostic = ExtensionUiTrust.DiagnoseUiContribution(document, item, contribution.Name, uiComponents, configurationIds, knownActions, knownDataSources, pointer);
                        if (uiDiagnostic is not null)
                        {
                            return uiDiagnostic.Value;
                        }

                        // UI items are held to the same package cell rules as other items.
                        var cellDiagnostic = DiagnoseCellCompatibility(document, item, pointer);
                        if (cellDiagnostic is not null)
                        {
                            return cellDiagnostic.Value;
                        }

                        // For UI items the configuration reference is only checked for a
                        // compatible scope. An unrecorded reference makes
                        // DiagnoseIncompatibleScope return null.
                        if (item.TryGetProperty("configuration", out var uiConfiguration) && uiConfiguration.GetString() is { } uiConfigurationRef)
                        {
                            var compatibilityDiagnostic = DiagnoseIncompatibleScope(contribution.Name, item, uiConfigurationRef, configurationScopes, pointer);
                            if (compatibilityDiagnostic is not null)
                            {
                                return compatibilityDiagnostic.Value;
                            }
                        }

                        itemIndex++;
                        continue;
                    }

                    // A declared component or configuration reference must resolve.
                    if (item.TryGetProperty("component", out var component) && component.GetString() is { } componentRef)
                    {
                        // A colon marks a reference to another package and is refused before any
                        // lookup. A plain name such as core resolves only if a component with id
                        // core was recorded above.
                        if (componentRef.Contains(':'))
                        {
                            return Fail("cross_package_reference", $"{pointer}/component", "component references cannot name another package");
                        }

                        if (!componentIds.Contains(componentRef))
                        {
                            return Fail("missing_component", $"{pointer}/component", $"contribution references missing component {componentRef}");
                        }
                    }

                    // Unlike on the UI path, a configuration reference here must name a recorded
                    // configuration before its scope is compared.
                    if (item.TryGetProperty("configuration", out var configuration) && configuration.GetString() is { } configurationRef)
                    {
                        if (!configurationIds.Contains(configurationRef))
                        {
                            return Fail("dangling_configuration", $"{pointer}/configuration", $"contribution references missing configuration {configurationRef}");
                        }

                        var compatibilityDiagnostic = DiagnoseIncompatibleScope(contribution.Name, item, configurationRef, configurationScopes, pointer);
                        if (compatibilityDiagnostic is not null)
                        {
                            return compatibilityDiagnostic.Value;
                        }
                    }

                    // The manifest id is passed in so that a familyId naming this package must
                    // match a family declared in providerFamilies.
                    if (contribution.Name == "llmProviders")
                    {
                        var providerDiagnostic = DiagnoseLlmProviderContribution(item, pointer, id, providerFamilyIds);
                        if (providerDiagnostic is not null)
                        {
                            return providerDiagnostic.Value;
                        }
                    }

                    // Only placements given as an array are checked. Each element must be a string
                    // the host knows as a placement slot, and the failing index goes into the
                    // pointer.
                    if (item.TryGetProperty("placements", out var placements) && placements.ValueKind == JsonValueKind.Array)
                    {
                        var placementIndex = 0;
                        foreach (var placement in placements.EnumerateArray())
                        {
                            if (placement.GetString() is not { } placementName || !ExtensionUiPlacements.IsKnown(placementName))
                            {
                                return Fail("invalid_placement", $"{pointer}/placements/{placementIndex}", $"placement {placement.GetString()} is not a host-known slot");
                            }

                            placementIndex++;
                        }
                    }

                    // A target object of kind component-export needs a non-blank export and a
                    // non-blank component on the item. Whether that component exists was settled
                    // by the reference check above, provided it is a string.
                    if (item.TryGetProperty("target", out var target) && target.ValueKind == JsonValueKind.Object && (target.TryGetProperty("kind", out var targetKind) ? targetKind.GetString() : null) == "component-export")
                    {
                        if (string.IsNullOrWhiteSpace(target.TryGetProperty("export", out var targetExport) ? targetExport.GetString() : null)
                            || !item.TryGetProperty("component", out var targetComponent)
                            || string.IsNullOrWhiteSpace(targetComponent.GetString()))
                        {
                            return Fail("dangling_export", $"{pointer}/target", "component-export actions require a component and export name");
                        }
                    }

                    // When the item names both a world and a component, a declared component with
                    // that id and a world must carry the same world. A component without a world,
                    // or no matching component, passes.
                    if (item.TryGetProperty("world", out var world) && item.TryGetProperty("component", out var componentForWorld))
                    {
                        var worldName = world.GetString();
                        var componentName = componentForWorld.GetString();
                        if (worldName is not null && componentName is not null)
                        {
                            if (document.TryGetProperty("components", out var componentsForWorld))
                            {
                                foreach (var declaredComponent in componentsForWorld.EnumerateArray())
                                {
                                    if (declaredComponent.TryGetProperty("id", out var declaredComponentId)
                                        && declaredComponentId.GetString() == componentName
                                        && declaredComponent.TryGetProperty("world", out var declaredWorld)
                                        && declaredWorld.GetString() is { } declaredWorldName
                                        && declaredWorldName != worldName)
                                    {
                                        // The message names both worlds, for example contribution
                                        // world w1 against component world w2.
                                        return Fail("wrong_world", $"{pointer}/world", $"contribution world {worldName} does not match component {declaredWorldName}");
                                    }
                                }
                            }
                        }
                    }

                    // Cell rules apply to every non-UI item; UI items already ran the same check
                    // on their own path.
                    var cellIncompatibility = DiagnoseCellCompatibility(document, item, pointer);
                    if (cellIncompatibility is not null)
                    {
                        return cellIncompatibility.Value;
                    }

                    // These three kinds run hosted code, so they also need a component with a
                    // digest and must meet bounds specific to their kind.
                    if (contribution.Name is "dataSources" or "backgroundServices" or "messageMiddleware")
                    {
                        var hostedDiagnostic = DiagnoseHostedContribution(document, item, contribution.Name, pointer);
                        if (hostedDiagnostic is not null)
                        {
                            return hostedDiagnostic.Value;
                        }
                    }

                    itemIndex++;
                }
            }
        }

        // Any requested permission whose id ends in .register fails, whatever else it declares.
        // Entries without an id are passed over.
        if (document.TryGetProperty("permissions", out var permissions) && permissions.ValueKind == JsonValueKind.Object && permissions.TryGetProperty("requested", out var requested) && requested.ValueKind == JsonValueKind.Array)
        {
            foreach (var permission in requested.EnumerateArray())
            {
                var permissionId = permission.TryGetProperty("id", out var permissionIdElement) ? permissionIdElement.GetString() : null;
                if (permissionId is not null && permissionId.EndsWith(".register", StringComparison.Ordinal))
                {
                    return Fail("synthetic_register_permission", "/permissions/requested", "register permissions are not execution authority");
                }
            }
        }

        if (document.TryGetProperty("contributions", out var mcpContributions) && mcpContributions.ValueKind == JsonValueKind.Object && mcpContributions.TryGetProperty("mcp", out var mcps) && mcps.ValueKind == JsonValueKind.Array)
        {
            // Without compatibility.trustTier the package is treated as marketplace, so a stdio
            // MCP entry fails unless the tier is local-trusted or admin.
            var packageTrustTier = "marketplace";
            if (document.TryGetProperty("compatibility", out var mcpCompatibility) && mcpCompatibility.TryGetProperty("trustTier", out var tierElement) && tierElement.GetString() is { } tierText)
            {
                packageTrustTier = tierText;
            }

            var mcpIndex = 0;
            foreach (var mcp in mcps.EnumerateArray())
            {
                var pointer = $"/contributions/mcp/{mcpIndex}";
                var transport = mcp.TryGetProperty("transport", out var transportElement) ? transportElement.GetString() : null;
                // Transport values other than the four handled here are not checked by this loop.
                if (transport == "stdio" && packageTrustTier is not ("local-trusted" or "admin"))
                {
                    return Fail("marketplace_stdio_mcp", $"{pointer}/transport", "marketplace packages cannot launch arbitrary stdio MCP");
                }

                if (transport == "remote-http")
                {
                    var endpoint = mcp.TryGetProperty("endpoint", out var endpointElement) ? endpointElement.GetString() : null;
                    if (endpoint is null || !endpoint.StartsWith("https://", StringComparison.Ordinal))
                    {
                        return Fail("invalid_mcp_endpoint", $"{pointer}/endpoint", "remote HTTP MCP requires an https endpoint");
                    }
                }

                // A wasm-component transport needs only a non-blank component name here.
                if (transport == "wasm-component")
                {
                    if (!mcp.TryGetProperty("component", out var wasmComponent) || string.IsNullOrWhiteSpace(wasmComponent.GetString()))
                    {
                        return Fail("dangling_export", $"{pointer}/component", "wasm MCP requires a component");
                    }
                }

                // A stdio entry that has passed the trust check still needs a non-blank command.
                if (transport == "stdio")
                {
                    if (!mcp.TryGetProperty("command", out var stdioCommand) || string.IsNullOrWhiteSpace(stdioCommand.GetString()))
                    {
                        return Fail("invalid_mcp_command", $"{pointer}/command", "stdio MCP requires a command");
                    }
                }

                mcpIndex++;
            }
        }

        // Each tool needs a non-blank description and object-valued input and output schemas
        // before its secret rules are checked.
        if (document.TryGetProperty("contributions", out var toolContributions) && toolContributions.ValueKind == JsonValueKind.Object && toolContributions.TryGetProperty("tools", out var tools) && tools.ValueKind == JsonValueKind.Array)
        {
            var toolIndex = 0;
            foreach (var tool in tools.EnumerateArray())
            {
                var pointer = $"/contributions/tools/{toolIndex}";
                if (!tool.TryGetProperty("inputSchema", out var inputSchema)
                    || inputSchema.ValueKind != JsonValueKind.Object
                    || !tool.TryGetProperty("outputSchema", out var outputSchema)
                    || outputSchema.ValueKind != JsonValueKind.Object
                    || !tool.TryGetProperty("description", out var toolDescription)
                    || string.IsNullOrWhiteSpace(toolDescription.GetString()))
                {
                    return Fail("invalid_tool_schema", pointer, "tools require description and object input/output schemas");
                }

                // Input schemas may declare secrets only in the narrow top-level form, and output
                // schemas may not declare them at all.
                if (ValidateToolSecretSchema(inputSchema, $"{pointer}/inputSchema") is { } inputSecretDiagnostic)
                {
                    return inputSecretDiagnostic;
                }

                if (ValidateToolOutputSecretSchema(outputSchema, $"{pointer}/outputSchema") is { } outputSecretDiagnostic)
                {
                    return outputSecretDiagnostic;
                }

                // A tool that names an export needs a non-blank component to host it.
                if (tool.TryGetProperty("export", out _) &&
                    (!tool.TryGetProperty("component", out var toolComponent) || string.IsNullOrWhiteSpace(toolComponent.GetString())))
                {
                    return Fail("dangling_export", $"{pointer}/export", "tool exports require a component");
                }

                toolIndex++;
            }
        }



        if (!document.TryGetProperty("components", out var packageComponents) || packageComponents.GetArrayLength() == 0)
        {
            if (document.TryGetProperty("runtime", out _) || document.TryGetProperty("entry", out _))
            {
                return Fail("declarative_runtime", "/runtime", "declarative packages must not declare runtime/entry");
            }
        }

        // Runs last, over the whole raw document text.
        if (ContainsUndeclaredLocalhost(document))
        {
            return Fail("undeclared_shared_os", "/", "extensions cannot bind undeclared localhost or shared OS ports");
        }

        return new ExtensionContractDiagnostic(true, null, null, null);
    }

    /// <summary>
    /// Rejects a component cell or a contribution cell that is not in the package
    /// cell set, and a contribution cell that differs from the cell of its component.
    /// An empty or missing cell set disables the cell set check.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseCellCompatibility(JsonElement document, JsonElement item, string pointer)
    {
        // cellRefs stays null when cells is absent or not an array. Non-string entries are
        // ignored, so a cells array of only numbers counts as an empty set and turns the set
        // checks off.
        HashSet<string>? cellRefs = null;
        if (document.TryGetProperty("cells", out var cellsElement) && cellsElement.ValueKind == JsonValueKind.Array)
        {
            cellRefs = new HashSet<string>();
            foreach (var cellElement in cellsElement.EnumerateArray())
            {
                if (cellElement.GetString() is { } cellRef)
                {
                    cellRefs.Add(cellRef);
                }
            }
        }

        // The owning component is the first declared component whose id equals the item's
        // component string.
        JsonElement? ownedComponent = null;
        if (item.TryGetProperty("component", out var componentElement) && componentElement.GetString() is { } componentName
            && document.TryGetProperty("components", out var componentsElement))
        {
            foreach (var candidate in componentsElement.EnumerateArray())
            {
                if (candidate.TryGetProperty("id", out var candidateId) && candidateId.GetString() == componentName)
                {
                    ownedComponent = candidate;
                    break;
                }
            }
        }

        // Example: with cells [a, b], a component whose cell is c fails here. With an empty cells
        // array this check is skipped.
        if (ownedComponent is { } owner && owner.TryGetProperty("cell", out var ownedCellElement)
            && ownedCellElement.GetString() is { } ownedCellRef
            && cellRefs is not null && cellRefs.Count > 0 && !cellRefs.Contains(ownedCellRef))
        {
            return Fail("incompatible_cell", pointer + "/component", "component cell " + ownedCellRef + " is not in the package cell set");
        }

        if (item.TryGetProperty("cell", out var contributionCellElement) && contributionCellElement.GetString() is { } contributionCellRef)
        {
            if (cellRefs is not null && cellRefs.Count > 0 && !cellRefs.Contains(contributionCellRef))
            {
                return Fail("incompatible_cell", pointer + "/cell", "contribution cell " + contributionCellRef + " is not in the package cell set");
            }

            // Even without a cell set, a contribution cell must equal its component's cell when
            // both are given. Component cell a with contribution cell b fails.
            if (ownedComponent is { } cellOwner
                && cellOwner.TryGetProperty("cell", out var ownerCell)
                && ownerCell.GetString() is { } ownerCellRef
                && ownerCellRef != contributionCellRef)
            {
                return Fail("incompatible_cell", pointer + "/cell", "contribution cell " + contributionCellRef + " does not match component " + ownerCellRef);
            }
        }

        return null;
    }

    /// <summary>
    /// Only direct properties of a top-level object schema may be secrets. Such a field needs
    /// "x-secret": true, "type": "string", no default, no other x-dramenex key, and no secret
    /// marker anywhere inside it. Credential-like names must be marked, and credential-like names
    /// nested below a field are refused even when that field is marked.
    /// </summary>
    private static ExtensionContractDiagnostic? ValidateToolSecretSchema(JsonElement schema, string pointer)
    {
        if (schema.TryGetProperty("type", out var root) && root.ValueKind == JsonValueKind.String
            && root.GetString() == "object" && schema.TryGetProperty("properties", out var properties)
            && properties.ValueKind == JsonValueKind.Object)
        {
            // Only the direct children of properties are treated as fields; property values that
            // are not objects are skipped.
            foreach (var property in properties.EnumerateObject())
            {
                var fieldPointer = $"{pointer}/properties/{property.Name}";
                if (property.Value.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // An x-secret key that is present must be JSON true, on a field whose type is
                // string and that has no default. x-secret false fails in the same way as a
                // malformed secret field.
                var hasSecret = property.Value.TryGetProperty("x-secret", out var xSecret);
                var secret = hasSecret && xSecret.ValueKind == JsonValueKind.True;
                if (hasSecret && (!secret
                    || !property.Value.TryGetProperty("type", out var fieldType)
                    || fieldType.ValueKind != JsonValueKind.String || fieldType.GetString() != "string"
                    || property.Value.TryGetProperty("default", out _)))
                {
                    return Fail(
                        "workflow_extension_secret_schema_unsupported",
                        fieldPointer,
                        "x-secret must be true on a top-level string field without a default");
                }

                // Apart from x-secret itself, no key of the field may begin with x-dramenex in any
                // case, and no value nested inside the field may hold such a marker. For example,
                // an items object carrying x-secret fails here.
                if (property.Value.EnumerateObject().Where(item => item.Name != "x-secret").Any(item =>
                        item.Name.StartsWith("x-dramenex", StringComparison.OrdinalIgnoreCase)
                        || ContainsToolSecretMarkerBelowField(item.Value)))
                {
                    return Fail("workflow_extension_secret_schema_unsupported", fieldPointer, "Nested secret annotations are not supported");
                }

                // Names are reduced to lowercase ASCII letters and digits before matching. API-Key
                // becomes apikey and access_token becomes accesstoken, and both are credential
                // names.
                var normalized = new string(property.Name.Where(char.IsAsciiLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
                var credentialName = new HashSet<string>(StringComparer.Ordinal)
                {
                    "apikey", "accesstoken", "refreshtoken", "password",
                    "clientsecret", "privatekey", "authorization", "secret", "token"
                };
                // A credential-like name without x-secret true fails. With the check above, such a
                // field must also be a string without a default.
                if (credentialName.Contains(normalized) && !secret)
                {
                    return Fail("workflow_extension_secret_annotation_required", fieldPointer, "Credential-like fields must declare x-secret: true");
                }
                // Credential-like names in nested properties fail even when the outer field is
                // marked, because only top-level string fields may be secrets.
                if (ContainsNestedCredentialName(property.Value))
                {
                    return Fail("workflow_extension_secret_annotation_required", fieldPointer, "Credential-like input fields must be top-level and declare x-secret: true");
                }
                if (property.Value.TryGetProperty("x-dramenex:secret-handle", out _)
                    || property.Value.EnumerateObject().Any(item => item.Name.StartsWith("x-dramenex", StringComparison.OrdinalIgnoreCase)))
                {
                    return Fail("workflow_extension_secret_schema_unsupported", fieldPointer, "Host secret handles are not authored in schemas");
                }
                // A field with format password, or with a secret or password x-ui hint, must
                // itself be marked x-secret true.
                if (HasToolSecretUiHint(property.Value) && !secret)
                {
                    return Fail("workflow_extension_secret_annotation_required", $"{fieldPointer}/x-ui", "Secret UI hints require x-secret: true on the top-level string field");
                }
            }
        }
        else if (ContainsToolSecretMarkerBelowField(schema) || HasToolSecretUiHint(schema))
        {
            // When the schema root is not an object with properties, any secret marker or secret
            // UI hint anywhere in it fails.
            return Fail("workflow_extension_secret_schema_unsupported", pointer, "Secret annotations require a top-level object properties schema");
        }

        return null;
    }

    /// <summary>
    /// Matches x-secret, or any key beginning "x-dramenex" in any case, at any depth, including
    /// inside arrays.
    /// </summary>
    private static bool ContainsToolSecretMarkerBelowField(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => value.EnumerateObject().Any(item =>
            item.Name is "x-secret" or "x-dramenex:secret-handle"
            || item.Name.StartsWith("x-dramenex", StringComparison.OrdinalIgnoreCase)
            || ContainsToolSecretMarkerBelowField(item.Value)),
        JsonValueKind.Array => value.EnumerateArray().Any(ContainsToolSecretMarkerBelowField),
        _ => false
    };

    /// <summary>
    /// Rejects an output schema that holds any secret marker or secret UI hint at any depth.
    /// </summary>
    private static ExtensionContractDiagnostic? ValidateToolOutputSecretSchema(JsonElement schema, string pointer)
    {
        if (ContainsToolSecretMarkerBelowField(schema) || HasToolSecretUiHint(schema))
        {
            // Output schemas cannot declare secret/password fields.
            return Fail("workflow_extension_secret_output_unsupported", pointer, "Tool output schemas cannot declare secret or password fields");
        }

        return null;
    }

    /// <summary>
    /// Searches a schema at any depth, through both objects and arrays, for a password format or a
    /// secret-style x-ui hint.
    /// </summary>
    private static bool HasToolSecretUiHint(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Array)
        {
            return value.EnumerateArray().Any(HasToolSecretUiHint);
        }

        if (value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        foreach (var property in value.EnumerateObject())
        {
            // format password counts wherever it appears as a string value.
            if (property.Name == "format" && property.Value.ValueKind == JsonValueKind.String && property.Value.GetString() == "password")
            {
                return true;
            }

            if (property.Name == "x-ui")
            {
                // A string x-ui counts when it contains secret or password in any case, for
                // example maskedPassword.
                if (property.Value.ValueKind == JsonValueKind.String
                    && property.Value.GetString()!.Contains("secret", StringComparison.OrdinalIgnoreCase)
                    || property.Value.ValueKind == JsonValueKind.String
                    && property.Value.GetString()!.Contains("password", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // An object x-ui counts only when its widget, kind, control or type key equals
                // secret or password exactly, ignoring case.
                if (property.Value.ValueKind == JsonValueKind.Object
                    && property.Value.EnumerateObject().Any(static hint =>
                        hint.Name is "widget" or "kind" or "control" or "type"
                        && hint.Value.ValueKind == JsonValueKind.String
                        && hint.Value.GetString() is { } text
                        && (text.Equals("secret", StringComparison.OrdinalIgnoreCase)
                            || text.Equals("password", StringComparison.OrdinalIgnoreCase))))
                {
                    return true;
                }
            }

            // Every key except x-ui is searched recursively. An x-ui value that matched neither
            // form is not descended into.
            if (property.Name != "x-ui" && HasToolSecretUiHint(property.Value))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only keys directly under a properties object count as field names. Other keys are walked
    /// into, but their own names are ignored, and text values are never matched.
    /// </summary>
    private static bool ContainsNestedCredentialName(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => value.EnumerateObject().Any(item =>
            item.Name == "properties" && item.Value.ValueKind == JsonValueKind.Object
                && item.Value.EnumerateObject().Any(property =>
                    IsCredentialFieldName(property.Name) || ContainsNestedCredentialName(property.Value))
            || item.Name != "properties" && ContainsNestedCredentialName(item.Value)),
        JsonValueKind.Array => value.EnumerateArray().Any(ContainsNestedCredentialName),
        _ => false
    };

    /// <summary>
    /// Uses the same normalization and name list as the top-level check in
    /// ValidateToolSecretSchema. password_hash does not match, but Pass-Word does.
    /// </summary>
    private static bool IsCredentialFieldName(string name)
    {
        var normalized = new string(name.Where(char.IsAsciiLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return normalized is "apikey" or "secret" or "accesstoken" or "refreshtoken" or "clientsecret"
            or "password" or "privatekey" or "authorization" or "token";
    }

    /// <summary>
    /// Validates each provider family object and adds its id to familyIds. The caller later
    /// consults that set for the familyId references of llmProviders.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseProviderFamilies(JsonElement families, string pointer, ISet<string> familyIds)
    {
        var index = 0;
        foreach (var family in families.EnumerateArray())
        {
            var familyPointer = $"{pointer}/{index}";
            if (family.ValueKind != JsonValueKind.Object)
            {
                return Fail("invalid_provider_family", familyPointer, "provider family must be an object");
            }

            // Only id, label, description and branding are allowed; the first unknown key found in
            // document order is reported.
            var unknown = FindUnknownProperty(family, "id", "label", "description", "branding");
            if (unknown is not null)
            {
                return Fail("unknown_field", $"{familyPointer}/{unknown}", $"unknown field {unknown}");
            }

            // Family ids use the 1 to 64 character local pattern, so a qualified id such as
            // pkg.one/chat fails here.
            if (!TryGetString(family, "id", out var id) || !GitProviderLocalIdPattern.IsMatch(id))
            {
                return Fail("invalid_provider_family", $"{familyPointer}/id", "id must be a lowercase package-local family id");
            }

            // A repeated family id fails here, before the manifest-wide duplicate check in the
            // main loop can see it.
            if (!familyIds.Add(id))
            {
                return Fail("duplicate_provider_family", $"{familyPointer}/id", $"duplicate provider family {id}");
            }

            // TryGetString rejects blank strings, so with the length cap the label is 1 to 80
            // characters and not blank.
            if (!TryGetString(family, "label", out var label) || label.Length > 80)
            {
                return Fail("invalid_provider_metadata", $"{familyPointer}/label", "label must contain 1 to 80 characters");
            }

            // description is optional, but when present it must be a string of at most 300
            // characters. An empty string passes.
            if (family.TryGetProperty("description", out var description)
                && (description.ValueKind != JsonValueKind.String || (description.GetString()?.Length ?? 0) > 300))
            {
                return Fail("invalid_provider_metadata", $"{familyPointer}/description", "description must contain at most 300 characters");
            }

            if (!family.TryGetProperty("branding", out var branding) || branding.ValueKind != JsonValueKind.Object)
            {
                return Fail("invalid_provider_branding", $"{familyPointer}/branding", "branding must be an object");
            }

            // branding may hold only these three keys. Both assets and accentColor are then
            // required by the checks that follow.
            var brandingUnknown = FindUnknownProperty(branding, "monochromeSvg", "colorPng", "accentColor");
            if (brandingUnknown is not null)
            {
                return Fail("unknown_field", $"{familyPointer}/branding/{brandingUnknown}", $"unknown field {brandingUnknown}");
            }

            // The monochrome asset must be SVG and the colour asset PNG.
            if (DiagnoseProviderFamilyAsset(branding, "monochromeSvg", "image/svg+xml", $"{familyPointer}/branding/monochromeSvg") is { } svgProblem)
            {
                return svgProblem;
            }

            if (DiagnoseProviderFamilyAsset(branding, "colorPng", "image/png", $"{familyPointer}/branding/colorPng") is { } pngProblem)
            {
                return pngProblem;
            }

            // accentColor must be # followed by six hex digits of either case. #1a2B3c passes;
            // #abc and #1a2b3c80 fail on length.
            if (!TryGetString(branding, "accentColor", out var accentColor) || accentColor.Length != 7 || accentColor[0] != '#' || !accentColor.AsSpan(1).ToString().All(Uri.IsHexDigit))
            {
                return Fail("invalid_provider_branding", $"{familyPointer}/branding/accentColor", "accentColor must be an opaque six-digit hex color");
            }

            index++;
        }

        return null;
    }

    /// <summary>
    /// Checks one branding asset object: it may hold only path, mediaType and digest, and needs a
    /// relative path, the exact expected media type and a sha256 digest.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseProviderFamilyAsset(JsonElement branding, string property, string mediaType, string pointer)
    {
        if (!branding.TryGetProperty(property, out var asset) || asset.ValueKind != JsonValueKind.Object)
        {
            return Fail("invalid_provider_brand_asset", pointer, "asset must be an object");
        }

        if (FindUnknownProperty(asset, "path", "mediaType", "digest") is { } unknown)
        {
            return Fail("unknown_field", $"{pointer}/{unknown}", $"unknown field {unknown}");
        }

        if (!TryGetString(asset, "path", out var path))
        {
            return Fail("invalid_provider_brand_asset", $"{pointer}/path", "path is required");
        }
        // The pattern forbids a leading slash, any .., any // and a trailing slash, and requires
        // an ASCII letter or digit first. icons/logo.svg passes; icons/ and /logo.svg fail.
        if (!Regex.IsMatch(path, "^(?!/)(?!.*\\.\\.)(?!.*//)[A-Za-z0-9](?:[A-Za-z0-9._/-]*[A-Za-z0-9._-])?$", RegexOptions.CultureInvariant))
        {
            return Fail("unsafe_provider_brand_asset", $"{pointer}/path", "path must be a safe package-relative asset path");
        }

        // The media type must equal the one the caller expects, so a PNG declared under
        // monochromeSvg fails.
        if (!TryGetString(asset, "mediaType", out var actualMediaType) || actualMediaType != mediaType)
        {
            return Fail("invalid_provider_brand_asset", $"{pointer}/mediaType", $"mediaType must be {mediaType}");
        }

        // A digest is required on every asset.
        if (!TryGetString(asset, "digest", out var digest) || !DigestPattern.IsMatch(digest))
        {
            return Fail("invalid_provider_brand_asset", $"{pointer}/digest", "digest must be sha256:<64 lowercase hex characters>");
        }

        return null;
    }

    /// <summary>
    /// Validates one llmProviders item: its allowed keys, id, qualified familyId, non-empty list of
    /// uniquely named auth methods, execution block and optional accountStatus. The manifest id and
    /// the set of local family ids decide whether a familyId that names this package is backed by a
    /// declaration.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseLlmProviderContribution(
        JsonElement provider,
        string pointer,
        string manifestId,
        IReadOnlySet<string> localProviderFamilyIds)
    {
        if (provider.ValueKind != JsonValueKind.Object)
        {
            return Fail("invalid_llm_provider", pointer, "LLM provider contribution must be an object");
        }

        var unknown = FindUnknownProperty(
            provider,
            "id",
            "familyId",
            "authMethods",
            "execution",
            "component",
            "configuration",
            "world",
            "targetApplications",
            "placements",
            "context",
            "accountStatus");
        if (unknown is not null)
        {
            return Fail("unknown_field", $"{pointer}/{unknown}", $"unknown field {unknown}");
        }

        // Provider ids follow IdPattern, 2 to 128 characters, the same rule the main loop already
        // applied to this item.
        if (!TryGetString(provider, "id", out var id) || !IdPattern.IsMatch(id))
        {
            return Fail("invalid_llm_provider", $"{pointer}/id", "id must be a lowercase local provider id");
        }

        // familyId has the form packageId/localFamilyId, with a package part of 2 to 128
        // characters and a local part of 1 to 64.
        if (!TryGetString(provider, "familyId", out var familyId) || !IsGitProviderQualifiedId(familyId))
        {
            return Fail("invalid_provider_family_reference", $"{pointer}/familyId", "familyId must be a fully qualified packageId/localFamilyId");
        }

        // Example: with manifest id pkg.one, familyId pkg.one/chat requires a declared family
        // chat, while pkg.two/chat is accepted without any lookup.
        var ownedFamilyPrefix = $"{manifestId}/";
        if (familyId.StartsWith(ownedFamilyPrefix, StringComparison.Ordinal)
            && !localProviderFamilyIds.Contains(familyId[ownedFamilyPrefix.Length..]))
        {
            return Fail("unowned_provider_family_reference", $"{pointer}/familyId", "a package-owned family must have an authoritative providerFamilies declaration");
        }

        // authMethods must be a non-empty array. Each method is validated, and its id must be
        // unique within this provider.
        if (!provider.TryGetProperty("authMethods", out var methods) || methods.ValueKind != JsonValueKind.Array || methods.GetArrayLength() == 0)
        {
            return Fail("invalid_provider_auth_methods", $"{pointer}/authMethods", "declare at least one authentication method");
        }

        var methodIds = new HashSet<string>(StringComparer.Ordinal);
        var methodIndex = 0;
        foreach (var method in methods.EnumerateArray())
        {
            var methodPointer = $"{pointer}/authMethods/{methodIndex}";
            if (DiagnoseProviderAuthMethod(method, methodPointer) is { } methodProblem)
            {
                return methodProblem;
            }

            // The method check above has already confirmed that id is a non-blank string, so it
            // can be read directly.
            var methodId = method.GetProperty("id").GetString()!;
            if (!methodIds.Add(methodId))
            {
                return Fail("duplicate_provider_auth_method", $"{methodPointer}/id", $"duplicate authentication method {methodId}");
            }

            methodIndex++;
        }

        // A missing execution fails here. One that is present but not an object fails inside
        // DiagnoseProviderExecution with the same code.
        if (!provider.TryGetProperty("execution", out var execution))
        {
            return Fail("invalid_provider_execution", $"{pointer}/execution", "execution must be an object");
        }

        if (DiagnoseProviderExecution(execution, $"{pointer}/execution") is { } executionProblem)
        {
            return executionProblem;
        }

        // accountStatus is optional and is validated only when present.
        if (provider.TryGetProperty("accountStatus", out var accountStatus)
            && DiagnoseProviderAccountStatus(accountStatus, $"{pointer}/accountStatus") is { } statusProblem)
        {
            return statusProblem;
        }

        return null;
    }

    /// <summary>
    /// Checks one LLM provider auth method. transports, supportedEnvironments, requiredCapabilities
    /// and credentialBindings are all required arrays, but the last two may be empty.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseProviderAuthMethod(JsonElement method, string pointer)
    {
        if (method.ValueKind != JsonValueKind.Object)
        {
            return Fail("invalid_provider_auth_method", pointer, "authentication method must be an object");
        }

        var unknown = FindUnknownProperty(
            method,
            "id",
            "label",
            "description",
            "kind",
            "flow",
            "protocol",
            "transports",
            "supportedEnvironments",
            "requiredCapabilities",
            "credentialBindings");
        if (unknown is not null)
        {
            return Fail("unknown_field", $"{pointer}/{unknown}", $"unknown field {unknown}");
        }

        if (!TryGetString(method, "id", out var id) || !GitProviderLocalIdPattern.IsMatch(id))
        {
            return Fail("invalid_provider_auth_method", $"{pointer}/id", "id must be a lowercase local method id");
        }

        if (!TryGetString(method, "label", out var label) || label.Length > 80)
        {
            return Fail("invalid_provider_metadata", $"{pointer}/label", "label must contain 1 to 80 characters");
        }

        if (method.TryGetProperty("description", out var description)
            && (description.ValueKind != JsonValueKind.String || (description.GetString()?.Length ?? 0) > 300))
        {
            return Fail("invalid_provider_metadata", $"{pointer}/description", "description must contain at most 300 characters");
        }

        // kind is checked before flow, so the compatibility test below only ever sees registered
        // values.
        if (!TryGetString(method, "kind", out var kind) || !GitProviderAuthKinds.Contains(kind))
        {
            return Fail("unsupported_provider_value", $"{pointer}/kind", "kind must be credential or oauth");
        }

        if (!TryGetString(method, "flow", out var flow) || !GitProviderAuthFlows.Contains(flow))
        {
            return Fail("unsupported_provider_value", $"{pointer}/flow", "flow is not registered");
        }

        // Example: kind oauth with flow manual-entry fails, and so does kind credential with
        // device-authorization. connect-existing-service fits both kinds.
        var flowValid = kind == "credential"
            ? flow is "manual-entry" or "connect-existing-service"
            : flow is "browser-authorization" or "system-browser-authorization" or "device-authorization" or "connect-existing-service";
        if (!flowValid)
        {
            return Fail("incompatible_provider_auth_flow", $"{pointer}/flow", "flow is incompatible with the authentication kind");
        }

        // protocol passes when it is built in or has the packageId/localId form, such as
        // pkg.one/custom-auth.
        if (!TryGetString(method, "protocol", out var protocol) ||
            (!GitProviderAuthProtocols.Contains(protocol) && !IsGitProviderQualifiedId(protocol)))
        {
            return Fail("unsupported_provider_value", $"{pointer}/protocol", "protocol must be built-in or package-qualified");
        }

        if (DiagnoseProviderStringArray(method, "transports", $"{pointer}/transports", GitProviderAuthTransports, null, 1) is { } transportProblem)
        {
            return transportProblem;
        }

        if (DiagnoseProviderStringArray(method, "supportedEnvironments", $"{pointer}/supportedEnvironments", GitProviderEnvironments, null, 1) is { } environmentProblem)
        {
            return environmentProblem;
        }

        if (DiagnoseProviderCapabilities(method, "requiredCapabilities", $"{pointer}/requiredCapabilities") is { } capabilityProblem)
        {
            return capabilityProblem;
        }

        // A binding name starts with a letter and has at most 64 letters, digits, underscores or
        // hyphens. The result, null or a diagnostic, is returned as is.
        return DiagnoseProviderStringArray(
            method,
            "credentialBindings",
            $"{pointer}/credentialBindings",
            null,
            static value => Regex.IsMatch(value, "^[A-Za-z][A-Za-z0-9_-]{0,63}$", RegexOptions.CultureInvariant),
            0);
    }

    /// <summary>
    /// Checks an execution block. It may hold only target, supportedEnvironments and
    /// requiredCapabilities, and needs a registered target, at least one environment and a
    /// requiredCapabilities array.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseProviderExecution(JsonElement execution, string pointer)
    {
        if (execution.ValueKind != JsonValueKind.Object)
        {
            return Fail("invalid_provider_execution", pointer, "execution must be an object");
        }

        if (FindUnknownProperty(execution, "target", "supportedEnvironments", "requiredCapabilities") is { } unknown)
        {
            return Fail("unknown_field", $"{pointer}/{unknown}", $"unknown field {unknown}");
        }

        if (!TryGetString(execution, "target", out var target) || !ProviderExecutionTargets.Contains(target))
        {
            return Fail("unsupported_provider_value", $"{pointer}/target", "execution target is not registered");
        }

        // The null-coalescing chain runs the capability check only when the environment check
        // returned null.
        return DiagnoseProviderStringArray(
            execution,
            "supportedEnvironments",
            $"{pointer}/supportedEnvironments",
            GitProviderEnvironments,
            null,
            1)
            ?? DiagnoseProviderCapabilities(execution, "requiredCapabilities", $"{pointer}/requiredCapabilities");
    }

    /// <summary>
    /// Checks an optional accountStatus block. interfaceVersion is required, but the three arrays
    /// are checked only when present, unlike in auth methods, where they are required.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseProviderAccountStatus(JsonElement status, string pointer)
    {
        if (status.ValueKind != JsonValueKind.Object)
        {
            return Fail("invalid_provider_account_status", pointer, "accountStatus must be an object");
        }

        if (FindUnknownProperty(status, "interfaceVersion", "requiredScopes", "requiredCapabilities", "credentialBindings") is { } unknown)
        {
            return Fail("unknown_field", $"{pointer}/{unknown}", $"unknown field {unknown}");
        }

        // interfaceVersion may be any non-blank string of at most 64 characters.
        if (!TryGetString(status, "interfaceVersion", out var interfaceVersion) || interfaceVersion.Length > 64)
        {
            return Fail("invalid_provider_metadata", $"{pointer}/interfaceVersion", "interfaceVersion must contain 1 to 64 characters");
        }

        // Each scope must be 1 to 128 characters and scopes must be unique; an empty array passes.
        if (status.TryGetProperty("requiredScopes", out _) &&
            DiagnoseProviderStringArray(status, "requiredScopes", $"{pointer}/requiredScopes", null, static value => value.Length is >= 1 and <= 128, 0) is { } scopeProblem)
        {
            return scopeProblem;
        }

        if (status.TryGetProperty("requiredCapabilities", out _) &&
            DiagnoseProviderCapabilities(status, "requiredCapabilities", $"{pointer}/requiredCapabilities") is { } capabilityProblem)
        {
            return capabilityProblem;
        }

        if (status.TryGetProperty("credentialBindings", out _) &&
            DiagnoseProviderStringArray(status, "credentialBindings", $"{pointer}/credentialBindings", null, static value => Regex.IsMatch(value, "^[A-Za-z][A-Za-z0-9_-]{0,63}$", RegexOptions.CultureInvariant), 0) is { } bindingProblem)
        {
            return bindingProblem;
        }

        return null;
    }

    /// <summary>
    /// Requires property to be an array, possibly empty, of unique strings that are built-in
    /// capabilities or packageId/localId ids. A missing property fails with
    /// invalid_provider_metadata.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseProviderCapabilities(JsonElement parent, string property, string pointer)
    {
        if (!parent.TryGetProperty(property, out var values) || values.ValueKind != JsonValueKind.Array)
        {
            return Fail("invalid_provider_metadata", pointer, $"{property} must be an array");
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;
        foreach (var value in values.EnumerateArray())
        {
            var item = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            if (item is null || (!GitProviderRequiredCapabilities.Contains(item) && !IsGitProviderQualifiedId(item)))
            {
                return Fail("unsupported_provider_capability", $"{pointer}/{index}", "use a built-in capability or a package-qualified capability id");
            }

            if (!seen.Add(item))
            {
                return Fail("duplicate_provider_value", $"{pointer}/{index}", "capabilities must be unique");
            }

            index++;
        }

        return null;
    }

    /// <summary>
    /// Checks that property holds an array of at least minimum strings, each unique and accepted by
    /// allowed or by predicate. When both are null, any string is accepted.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseProviderStringArray(
        JsonElement parent,
        string property,
        string pointer,
        IReadOnlySet<string>? allowed,
        Func<string, bool>? predicate,
        int minimum)
    {
        if (!parent.TryGetProperty(property, out var values) || values.ValueKind != JsonValueKind.Array || values.GetArrayLength() < minimum)
        {
            return Fail("invalid_provider_metadata", pointer, $"{property} must be an array with at least {minimum} value(s)");
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;
        foreach (var value in values.EnumerateArray())
        {
            var item = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            // An item fails only when neither filter accepted it and at least one filter was
            // given. Example: with the transport set as allowed and a null predicate, device-code
            // is accepted and popup is rejected.
            if (item is null || (allowed?.Contains(item) != true && predicate?.Invoke(item) != true && (allowed is not null || predicate is not null)))
            {
                return Fail("unsupported_provider_value", $"{pointer}/{index}", $"{property} contains an unsupported value");
            }

            if (!seen.Add(item))
            {
                return Fail("duplicate_provider_value", $"{pointer}/{index}", "values must be unique");
            }

            index++;
        }

        return null;
    }

    /// <summary>
    /// Validates one gitProviders item. Auth methods are checked first because they fill
    /// declaredCredentialBindings, and the capabilities are gathered into seenCapabilities. The MCP
    /// binding check at the end needs both sets.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseGitProviderContribution(JsonElement provider, string pointer)
    {
        if (provider.ValueKind != JsonValueKind.Object)
        {
            return Fail("invalid_git_provider", pointer, "Git provider contribution must be an object");
        }

        var unknown = FindUnknownProperty(provider, "id", "label", "description", "contractId", "implementationId", "authMethods", "supportedCapabilities", "component", "configuration", "world", "targetApplications", "placements", "context", "instance", "mcp");
        if (unknown is not null)
        {
            return Fail("unknown_field", $"{pointer}/{unknown}", $"unknown field {unknown}");
        }

        // The id is matched against the same local pattern the main loop already applied.
        if (!TryGetString(provider, "id", out var id) || !GitProviderLocalIdPattern.IsMatch(id))
        {
            return Fail("invalid_git_provider", $"{pointer}/id", "id must be a lowercase local provider id");
        }

        // TryGetString already excludes blanks, so the effective range is 1 to 80 characters and
        // not blank.
        if (!TryGetString(provider, "label", out var label) || label.Length is < 1 or > 80)
        {
            return Fail("invalid_git_provider", $"{pointer}/label", "label must contain 1 to 80 characters");
        }

        if (provider.TryGetProperty("description", out var description)
            && (description.ValueKind != JsonValueKind.String || (description.GetString()?.Length ?? 0) > 300))
        {
            return Fail("invalid_git_provider", $"{pointer}/description", "description must contain at most 300 characters");
        }

        // Only this one contract id is accepted.
        if (!TryGetString(provider, "contractId", out var contractId) || contractId != "dramenex.adapter.git.v1")
        {
            return Fail("unsupported_git_provider_contract", $"{pointer}/contractId", "contractId must be dramenex.adapter.git.v1");
        }

        // implementationId is 1 to 192 characters and starts with an ASCII letter or digit. It may
        // contain dots, underscores, slashes and hyphens, upper case included.
        if (!TryGetString(provider, "implementationId", out var implementationId)
            || implementationId.Length is < 1 or > 192
            || !Regex.IsMatch(implementationId, "^[A-Za-z0-9][A-Za-z0-9._/-]*$", RegexOptions.CultureInvariant))
        {
            return Fail("invalid_git_provider_implementation", $"{pointer}/implementationId", "implementationId must be a registered implementation id");
        }

        if (!provider.TryGetProperty("authMethods", out var methods) || methods.ValueKind != JsonValueKind.Array || methods.GetArrayLength() == 0)
        {
            return Fail("invalid_git_provider_auth_methods", $"{pointer}/authMethods", "declare at least one authentication method");
        }

        var methodIds = new HashSet<string>(StringComparer.Ordinal);
        var declaredCredentialBindings = new HashSet<string>(StringComparer.Ordinal);
        var methodIndex = 0;
        foreach (var method in methods.EnumerateArray())
        {
            var methodPointer = $"{pointer}/authMethods/{methodIndex}";
            // declaredCredentialBindings collects the bindings of every method, so a resource
            // binding may name a binding declared by any of them.
            if (DiagnoseGitProviderAuthMethod(method, methodPointer, declaredCredentialBindings) is { } methodProblem)
            {
                return methodProblem;
            }

            var methodId = method.GetProperty("id").GetString()!;
            if (!methodIds.Add(methodId))
            {
                return Fail("duplicate_git_provider_auth_method", $"{methodPointer}/id", $"duplicate authentication method {methodId}");
            }

            methodIndex++;
        }

        if (!provider.TryGetProperty("supportedCapabilities", out var capabilities) || capabilities.ValueKind != JsonValueKind.Array || capabilities.GetArrayLength() == 0)
        {
            return Fail("invalid_git_provider_capabilities", $"{pointer}/supportedCapabilities", "supportedCapabilities must contain at least one value");
        }

        var seenCapabilities = new HashSet<string>(StringComparer.Ordinal);
        var capabilityIndex = 0;
        foreach (var capabilityValue in capabilities.EnumerateArray())
        {
            var capability = capabilityValue.ValueKind == JsonValueKind.String ? capabilityValue.GetString() : null;
            // Each capability is a built-in Git capability or a packageId/localId id, with no
            // repeats, and the array needs at least one value.
            if (string.IsNullOrWhiteSpace(capability) || (!GitProviderCapabilities.Contains(capability) && !IsGitProviderQualifiedId(capability)))
            {
                return Fail("unsupported_git_provider_capability", $"{pointer}/supportedCapabilities/{capabilityIndex}", "use a built-in Git capability or package-qualified capability id");
            }

            if (!seenCapabilities.Add(capability))
            {
                return Fail("duplicate_git_provider_capability", $"{pointer}/supportedCapabilities/{capabilityIndex}", "capabilities must be unique");
            }

            capabilityIndex++;
        }

        // component and configuration are optional here, but when given they must be non-blank
        // strings.
        foreach (var reference in new[] { "component", "configuration" })
        {
            if (provider.TryGetProperty(reference, out var value) && (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString())))
            {
                return Fail("invalid_git_provider_reference", $"{pointer}/{reference}", $"{reference} must be a non-empty string");
            }
        }

        if (provider.TryGetProperty("world", out var world)
            && (world.ValueKind != JsonValueKind.String || world.GetString() is not { } worldValue || worldValue.Length is < 1 or > 160 || !NativeDependencyAbiPattern.IsMatch(worldValue)))
        {
            return Fail("invalid_git_provider_reference", $"{pointer}/world", "world must be a versioned service ABI id");
        }
        // context, when present, is one of machine, project or session.
        if (provider.TryGetProperty("context", out var context) && (context.ValueKind != JsonValueKind.String || context.GetString() is not ("machine" or "project" or "session")))
        {
            return Fail("invalid_git_provider_reference", $"{pointer}/context", "context must be machine, project, or session");
        }

        // Both lists are optional, and duplicates fail in either. targetApplications entries look
        // like app.editor, with 2 to 128 characters after app. Placements start with suite, code,
        // os, settings, command-palette or context-menu, optionally followed by dotted segments
        // such as settings.git.
        foreach (var referenceList in new[] { "targetApplications", "placements" })
        {
            if (!provider.TryGetProperty(referenceList, out var values))
            {
                continue;
            }

            if (values.ValueKind != JsonValueKind.Array)
            {
                return Fail("invalid_git_provider_reference", $"{pointer}/{referenceList}", $"{referenceList} must be an array");
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            var index = 0;
            foreach (var item in values.EnumerateArray())
            {
                var value = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
                var valid = value is not null && (referenceList == "targetApplications"
                    ? Regex.IsMatch(value, "^app\\.[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.CultureInvariant)
                    : Regex.IsMatch(value, "^(suite|code|os|settings|command-palette|context-menu)(\\.[a-z0-9][a-z0-9.-]*)*$", RegexOptions.CultureInvariant));
                if (!valid || !seen.Add(value!))
                {
                    return Fail("invalid_git_provider_reference", $"{pointer}/{referenceList}/{index}", $"{referenceList} contains an invalid or duplicate value");
                }

                index++;
            }
        }

        if (provider.TryGetProperty("instance", out var instance) && DiagnoseGitProviderInstance(instance, $"{pointer}/instance") is { } instanceProblem)
        {
            return instanceProblem;
        }

        // mcp is checked last because it needs the bindings and capabilities gathered above.
        if (provider.TryGetProperty("mcp", out var mcp) && DiagnoseGitProviderMcp(mcp, pointer, declaredCredentialBindings, seenCapabilities) is { } mcpProblem)
        {
            return mcpProblem;
        }

        return null;
    }

    /// <summary>
    /// Checks one Git auth method like DiagnoseProviderAuthMethod does, but with Git-specific codes
    /// and the extra credentialFields array. Its credentialBindings are added to the provider-wide
    /// set supplied by the caller. Each credential field must be bound by this same method.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseGitProviderAuthMethod(JsonElement method, string pointer, ISet<string> declaredCredentialBindings)
    {
        if (method.ValueKind != JsonValueKind.Object)
        {
            return Fail("invalid_git_provider_auth_method", pointer, "authentication method must be an object");
        }

        var unknown = FindUnknownProperty(method, "id", "label", "description", "kind", "flow", "protocol", "transports", "supportedEnvironments", "requiredCapabilities", "credentialBindings", "credentialFields");
        if (unknown is not null)
        {
            return Fail("unknown_field", $"{pointer}/{unknown}", $"unknown field {unknown}");
        }

        if (!TryGetString(method, "id", out var id) || !GitProviderLocalIdPattern.IsMatch(id))
        {
            return Fail("invalid_git_provider_auth_method", $"{pointer}/id", "id must be a lowercase local method id");
        }

        if (!TryGetString(method, "label", out var label) || label.Length > 80)
        {
            return Fail("invalid_git_provider_auth_method", $"{pointer}/label", "label must contain 1 to 80 characters");
        }

        if (method.TryGetProperty("description", out var description)
            && (description.ValueKind != JsonValueKind.String || (description.GetString()?.Length ?? 0) > 300))
        {
            return Fail("invalid_git_provider_auth_method", $"{pointer}/description", "description must contain at most 300 characters");
        }

        if (!TryGetString(method, "kind", out var kind) || !GitProviderAuthKinds.Contains(kind))
        {
            return Fail("unsupported_provider_value", $"{pointer}/kind", "kind must be credential or oauth");
        }

        if (!TryGetString(method, "flow", out var flow) || !GitProviderAuthFlows.Contains(flow))
        {
            return Fail("unsupported_provider_value", $"{pointer}/flow", "flow is not registered");
        }

        var flowValid = kind == "credential"
            ? flow is "manual-entry" or "connect-existing-service"
            : flow is "browser-authorization" or "system-browser-authorization" or "device-authorization" or "connect-existing-service";
        if (!flowValid)
        {
            return Fail("incompatible_provider_auth_flow", $"{pointer}/flow", "flow is incompatible with the authentication kind");
        }

        if (!TryGetString(method, "protocol", out var protocol) || (!GitProviderAuthProtocols.Contains(protocol) && !IsGitProviderQualifiedId(protocol)))
        {
            return Fail("unsupported_provider_value", $"{pointer}/protocol", "protocol must be built-in or package-qualified");
        }

        if (ValidateGitProviderArray(method, "transports", $"{pointer}/transports", GitProviderAuthTransports, null, 1) is { } transportProblem)
        {
            return transportProblem;
        }

        if (ValidateGitProviderArray(method, "supportedEnvironments", $"{pointer}/supportedEnvironments", GitProviderEnvironments, null, 1) is { } environmentProblem)
        {
            return environmentProblem;
        }

        // requiredCapabilities must exist, may be empty, and accepts built-in ids or
        // packageId/localId ids.
        if (ValidateGitProviderArray(method, "requiredCapabilities", $"{pointer}/requiredCapabilities", GitProviderRequiredCapabilities, IsGitProviderQualifiedId, 0) is { } capabilityProblem)
        {
            return capabilityProblem;
        }

        if (ValidateGitProviderArray(method, "credentialBindings", $"{pointer}/credentialBindings", null, static value => Regex.IsMatch(value, "^[A-Za-z][A-Za-z0-9_-]{0,63}$", RegexOptions.CultureInvariant), 0) is { } bindingProblem)
        {
            return bindingProblem;
        }

        var methodBindings = new HashSet<string>(StringComparer.Ordinal);
        // credentialBindings has just passed validation as an array of non-blank strings, so it
        // can be enumerated directly.
        foreach (var binding in method.GetProperty("credentialBindings").EnumerateArray())
        {
            var value = binding.GetString()!;
            // Each binding goes into the local set for the field checks and into the caller's set
            // for the MCP checks.
            methodBindings.Add(value);
            declaredCredentialBindings.Add(value);
        }

        // credentialFields must be present as an array, though it may be empty.
        if (!method.TryGetProperty("credentialFields", out var fields) || fields.ValueKind != JsonValueKind.Array)
        {
            return Fail("invalid_git_provider_auth_method", $"{pointer}/credentialFields", "credentialFields must be an array");
        }

        var fieldIds = new HashSet<string>(StringComparer.Ordinal);
        var fieldIndex = 0;
        foreach (var field in fields.EnumerateArray())
        {
            var fieldPointer = $"{pointer}/credentialFields/{fieldIndex}";
            if (field.ValueKind != JsonValueKind.Object)
            {
                return Fail("invalid_git_provider_credential_field", fieldPointer, "credential field must be an object");
            }

            if (FindUnknownProperty(field, "id", "label", "type", "required", "secret", "helpText", "defaultValue") is { } fieldUnknown)
            {
                return Fail("unknown_field", $"{fieldPointer}/{fieldUnknown}", $"unknown field {fieldUnknown}");
            }

            // A field id uses the binding-key pattern and must be unique within this method.
            if (!TryGetString(field, "id", out var fieldId) || !Regex.IsMatch(fieldId, "^[A-Za-z][A-Za-z0-9_-]{0,63}$", RegexOptions.CultureInvariant) || !fieldIds.Add(fieldId))
            {
                return Fail("invalid_git_provider_credential_field", $"{fieldPointer}/id", "id must be a unique credential binding key");
            }

            // Example: credentialBindings [token] with a field id username fails as unbound.
            // Bindings declared by another method of the same provider do not count.
            if (!methodBindings.Contains(fieldId))
            {
                return Fail("git_provider_credential_field_unbound", $"{fieldPointer}/id", "credential field ids must be declared as credentialBindings on the same authentication method");
            }
            if (!TryGetString(field, "label", out var fieldLabel) || fieldLabel.Length > 80)
            {
                return Fail("invalid_git_provider_credential_field", $"{fieldPointer}/label", "label must contain 1 to 80 characters");
            }

            if (!TryGetString(field, "type", out var fieldType) || !GitProviderCredentialFieldTypes.Contains(fieldType))
            {
                return Fail("invalid_git_provider_credential_field", $"{fieldPointer}/type", "type must be url, secret, text, or oauth");
            }

            // required and secret are optional, but when present they must be JSON booleans.
            foreach (var flag in new[] { "required", "secret" })
            {
                if (field.TryGetProperty(flag, out var value) && value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    return Fail("invalid_git_provider_credential_field", $"{fieldPointer}/{flag}", $"{flag} must be a boolean");
                }
            }

            if (field.TryGetProperty("helpText", out var help) && (help.ValueKind != JsonValueKind.String || (help.GetString()?.Length ?? 0) > 300))
            {
                return Fail("invalid_git_provider_credential_field", $"{fieldPointer}/helpText", "helpText must contain at most 300 characters");
            }

            // defaultValue may be at most 256 characters and is refused when the field's secret
            // flag is true.
            if (field.TryGetProperty("defaultValue", out var defaultValue))
            {
                if (defaultValue.ValueKind != JsonValueKind.String || (defaultValue.GetString()?.Length ?? 0) > 256)
                {
                    return Fail("invalid_git_provider_credential_field", $"{fieldPointer}/defaultValue", "defaultValue must contain at most 256 characters");
                }

                if (field.TryGetProperty("secret", out var secret) && secret.ValueKind == JsonValueKind.True)
                {
                    return Fail("secret_credential_default", $"{fieldPointer}/defaultValue", "secret credential fields cannot declare a default value");
                }
            }

            fieldIndex++;
        }

        return null;
    }

    /// <summary>
    /// Works like DiagnoseProviderStringArray, but with Git auth codes, a 128-character cap and
    /// rejection of blank strings. Duplicates are reported under the same code as unsupported
    /// values.
    /// </summary>
    private static ExtensionContractDiagnostic? ValidateGitProviderArray(
        JsonElement element,
        string property,
        string pointer,
        IReadOnlySet<string>? allowed,
        Func<string, bool>? predicate,
        int minimum)
    {
        if (!element.TryGetProperty(property, out var values) || values.ValueKind != JsonValueKind.Array || values.GetArrayLength() < minimum)
        {
            return Fail("invalid_git_provider_auth_method", pointer, $"{property} must contain at least {minimum} supported value(s)");
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;
        foreach (var value in values.EnumerateArray())
        {
            var item = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            // An item is valid when it is a non-blank string of at most 128 characters that
            // allowed accepts, that predicate accepts, or that is accepted because both are null.
            // With both filters given, either one suffices: provider.cli-proxy passes through the
            // set and pkg.one/extra through the predicate.
            var valid = item is not null
                && !string.IsNullOrWhiteSpace(item)
                && item.Length <= 128
                && ((allowed?.Contains(item) ?? false) || (predicate?.Invoke(item) ?? false) || (allowed is null && predicate is null));
            if (!valid || !seen.Add(item!))
            {
                return Fail("unsupported_provider_value", $"{pointer}/{index}", $"{property} contains an unsupported or duplicate value");
            }

            index++;
        }

        return null;
    }

    /// <summary>
    /// Checks the optional instance block. defaultUrl must be an absolute HTTPS URL without user
    /// info, query or fragment. label and urlLabel may be up to 80 characters and placeholder up to
    /// 160, and allowCustomUrl must be a boolean. Empty strings pass the length checks.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseGitProviderInstance(JsonElement instance, string pointer)
    {
        if (instance.ValueKind != JsonValueKind.Object)
        {
            return Fail("invalid_git_provider_instance", pointer, "instance must be an object");
        }

        if (FindUnknownProperty(instance, "defaultUrl", "label", "urlLabel", "placeholder", "allowCustomUrl") is { } unknown)
        {
            return Fail("unknown_field", $"{pointer}/{unknown}", $"unknown field {unknown}");
        }

        if (instance.TryGetProperty("defaultUrl", out var url) && (url.ValueKind != JsonValueKind.String || !IsSafeGitProviderHttpsUrl(url.GetString())))
        {
            return Fail("invalid_git_provider_instance_url", $"{pointer}/defaultUrl", "defaultUrl must be an absolute HTTPS URL without credentials, query, or fragment");
        }

        foreach (var property in new[] { "label", "urlLabel", "placeholder" })
        {
            // Each of these keys, when present, must be a string; placeholder may be 160
            // characters and the others 80.
            if (instance.TryGetProperty(property, out var value) && (value.ValueKind != JsonValueKind.String || (value.GetString()?.Length ?? 0) > (property == "placeholder" ? 160 : 80)))
            {
                return Fail("invalid_git_provider_instance", $"{pointer}/{property}", $"{property} has an invalid length or type");
            }
        }

        return instance.TryGetProperty("allowCustomUrl", out var allowCustomUrl) && allowCustomUrl.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            ? Fail("invalid_git_provider_instance", $"{pointer}/allowCustomUrl", "allowCustomUrl must be a boolean")
            : null;
    }

    /// <summary>
    /// Checks the MCP resource bindings of a Git provider against the credential bindings and
    /// capabilities the provider declares.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseGitProviderMcp(
        JsonElement mcp,
        string providerPointer,
        IReadOnlySet<string> credentialBindings,
        IReadOnlySet<string> capabilities)
    {
        var pointer = $"{providerPointer}/mcp";
        if (mcp.ValueKind != JsonValueKind.Object)
        {
            return Fail("invalid_git_provider_mcp", pointer, "mcp must be an object");
        }

        if (FindUnknownProperty(mcp, "resourceBindings") is { } unknown)
        {
            return Fail("unknown_field", $"{pointer}/{unknown}", $"unknown field {unknown}");
        }

        if (!mcp.TryGetProperty("resourceBindings", out var bindings) || bindings.ValueKind != JsonValueKind.Array || bindings.GetArrayLength() == 0)
        {
            return Fail("invalid_git_provider_mcp", $"{pointer}/resourceBindings", "resourceBindings must contain at least one MCP resource binding");
        }

        // The capability failure points at the provider's supportedCapabilities rather than at
        // mcp.
        if (!capabilities.Contains("mcp"))
        {
            return Fail("git_provider_mcp_capability_required", $"{providerPointer}/supportedCapabilities", "MCP resource bindings require the 'mcp' capability");
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;
        foreach (var binding in bindings.EnumerateArray())
        {
            var bindingPointer = $"{pointer}/resourceBindings/{index}";
            if (binding.ValueKind != JsonValueKind.Object)
            {
                return Fail("invalid_git_provider_mcp_binding", bindingPointer, "MCP resource binding must be an object");
            }

            if (FindUnknownProperty(binding, "id", "resourceType", "url", "relativePath", "headerName", "headerValuePrefix", "credentialBinding", "required", "requiredScopes", "audience") is { } bindingUnknown)
            {
                return Fail("unknown_field", $"{bindingPointer}/{bindingUnknown}", $"unknown field {bindingUnknown}");
            }

            // id and resourceType are both local ids of 1 to 64 characters; only id must be unique
            // across bindings.
            foreach (var property in new[] { "id", "resourceType" })
            {
                if (!TryGetString(binding, property, out var value) || !GitProviderLocalIdPattern.IsMatch(value))
                {
                    return Fail("invalid_git_provider_mcp_binding", $"{bindingPointer}/{property}", $"{property} must be a lowercase local id");
                }

                if (property == "id" && !ids.Add(value))
                {
                    return Fail("duplicate_git_provider_mcp_binding", $"{bindingPointer}/id", $"duplicate resource binding {value}");
                }
            }

            var hasUrl = binding.TryGetProperty("url", out var url);
            var hasRelativePath = binding.TryGetProperty("relativePath", out var relativePath);
            // Equal flags mean both or neither were given, and either case fails.
            if (hasUrl == hasRelativePath)
            {
                return Fail("invalid_git_provider_mcp_endpoint", bindingPointer, "declare exactly one of url or relativePath");
            }
            // The ?? 2049 fallback makes a missing string count as over the 2048-character limit.
            if (hasUrl && (url.ValueKind != JsonValueKind.String || (url.GetString()?.Length ?? 2049) > 2048 || !IsSafeGitProviderMcpUrl(url.GetString())))
            {
                return Fail("invalid_git_provider_mcp_endpoint", $"{bindingPointer}/url", "url must be an absolute HTTPS endpoint without credentials, query, or fragment");
            }
            if (hasRelativePath && (relativePath.ValueKind != JsonValueKind.String || !IsSafeGitProviderMcpPath(relativePath.GetString())))
            {
                return Fail("invalid_git_provider_mcp_endpoint", $"{bindingPointer}/relativePath", "relativePath must be a safe leading-slash path without traversal, query, or fragment");
            }

            // headerName must be 1 to 256 HTTP token characters. \z anchors at the true end of the
            // string, so a trailing newline cannot pass as it could with $.
            if (!TryGetString(binding, "headerName", out var headerName) || !Regex.IsMatch(headerName, "^[!#$%&'*+.^_`|~0-9A-Za-z-]{1,256}\\z", RegexOptions.CultureInvariant))
            {
                return Fail("invalid_git_provider_mcp_header", $"{bindingPointer}/headerName", "headerName must be a valid HTTP token");
            }

            // headerValuePrefix is required but may be empty. It may be at most 64 characters and
            // must contain no control characters.
            if (!binding.TryGetProperty("headerValuePrefix", out var prefix) || prefix.ValueKind != JsonValueKind.String || (prefix.GetString()?.Length ?? 65) > 64 || prefix.GetString()!.Any(char.IsControl))
            {
                return Fail("invalid_git_provider_mcp_header", $"{bindingPointer}/headerValuePrefix", "headerValuePrefix must be at most 64 characters without control characters");
            }

            // The binding name must be declared by at least one auth method of this provider.
            if (!TryGetString(binding, "credentialBinding", out var credentialBinding) || !Regex.IsMatch(credentialBinding, "^[A-Za-z][A-Za-z0-9_-]{0,63}$", RegexOptions.CultureInvariant) || !credentialBindings.Contains(credentialBinding))
            {
                return Fail("invalid_git_provider_mcp_credential_binding", $"{bindingPointer}/credentialBinding", "credentialBinding must be declared by at least one authentication method");
            }

            if (binding.TryGetProperty("required", out var required) && required.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return Fail("invalid_git_provider_mcp_binding", $"{bindingPointer}/required", "required must be a boolean");
            }

            if (binding.TryGetProperty("requiredScopes", out var scopes))
            {
                if (scopes.ValueKind != JsonValueKind.Array)
                {
                    return Fail("invalid_git_provider_mcp_scopes", $"{bindingPointer}/requiredScopes", "requiredScopes must be an array");
                }
                var seenScopes = new HashSet<string>(StringComparer.Ordinal);
                var scopeIndex = 0;
                foreach (var scope in scopes.EnumerateArray())
                {
                    var value = scope.ValueKind == JsonValueKind.String ? scope.GetString() : null;
                    // Scopes must be non-blank, at most 128 characters and unique within the
                    // binding.
                    if (string.IsNullOrWhiteSpace(value) || value.Length > 128 || !seenScopes.Add(value))
                    {
                        return Fail("invalid_git_provider_mcp_scopes", $"{bindingPointer}/requiredScopes/{scopeIndex}", "scopes must be unique non-empty strings up to 128 characters");
                    }
                    scopeIndex++;
                }
            }

            // audience is optional; when given it must be a non-blank string of at most 256
            // characters.
            if (binding.TryGetProperty("audience", out var audience) && (audience.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(audience.GetString()) || audience.GetString()!.Length > 256))
            {
                return Fail("invalid_git_provider_mcp_audience", $"{bindingPointer}/audience", "audience must contain 1 to 256 characters");
            }

            index++;
        }

        return null;
    }

    /// <summary>
    /// Returns the first property name, in document order, that is not in allowed under ordinal
    /// comparison, or null if there is none. The caller must pass an object, because
    /// EnumerateObject throws for any other kind.
    /// </summary>
    private static string? FindUnknownProperty(JsonElement value, params string[] allowed)
        => value.EnumerateObject().Select(property => property.Name).FirstOrDefault(name => !allowed.Contains(name, StringComparer.Ordinal));

    /// <summary>
    /// Accepts packageId/localId, where the package part follows IdPattern and the local part
    /// GitProviderLocalIdPattern, for example pkg.one/token.
    /// </summary>
    private static bool IsGitProviderQualifiedId(string value)
        => Regex.IsMatch(value, "^[a-z0-9][a-z0-9.-]{1,127}/[a-z0-9][a-z0-9.-]{0,63}$", RegexOptions.CultureInvariant);

    private static bool IsSafeGitProviderHttpsUrl(string? value)
    {
        if (value is null || value.Length == 0 || value.Any(character => char.IsControl(character) || char.IsWhiteSpace(character) || character == '\\'))
        {
            return false;
        }

        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && !string.IsNullOrEmpty(uri.Host)
            && string.IsNullOrEmpty(uri.UserInfo)
            && string.IsNullOrEmpty(uri.Query)
            && string.IsNullOrEmpty(uri.Fragment);
    }

    /// <summary>
    /// On top of the HTTPS check, adds a 2048-character cap, raw checks for ? and #, and an
    /// authority check on the raw text.
    /// </summary>
    private static bool IsSafeGitProviderMcpUrl(string? value)
    {
        if (value is null || value.Length > 2048 || value.Contains('?', StringComparison.Ordinal) || value.Contains('#', StringComparison.Ordinal) || !IsSafeGitProviderHttpsUrl(value))
        {
            return false;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return false;
        }

        var authorityStart = value.IndexOf("://", StringComparison.Ordinal) + 3;
        var pathStart = value.IndexOf('/', authorityStart);
        if (pathStart < 0)
        {
            pathStart = value.Length;
        }

        var authority = value.AsSpan(authorityStart, pathStart - authorityStart);
        // The authority must be non-empty and contain no @, and the parsed host must not be blank.
        return pathStart > authorityStart && !authority.Contains('@') && !string.IsNullOrWhiteSpace(uri.Host);
    }

    /// <summary>
    /// Checks a relative MCP path that starts with a single slash, both as written and after
    /// repeated percent-decoding, so that encoded traversal is caught.
    /// </summary>
    private static bool IsSafeGitProviderMcpPath(string? value)
    {
        if (value is null || value.Length is < 1 or > 2048 || value[0] != '/' || value.StartsWith("//", StringComparison.Ordinal)
            || value.Contains('\\', StringComparison.Ordinal) || value.Contains('?', StringComparison.Ordinal)
            || value.Contains('#', StringComparison.Ordinal) || value.Any(character => char.IsControl(character) || char.IsWhiteSpace(character)))
        {
            return false;
        }

        var candidate = value;
        try
        {
            // Decodes up to eight times, until the text stops changing; a path that still changes
            // after the eighth pass is refused. Example: /a/%252e%252e decodes to /a/%2e%2e and
            // then to /a/.., whose .. segment fails the final check.
            for (var iteration = 0; iteration < 8; iteration++)
            {
                var unescaped = Uri.UnescapeDataString(candidate);
                if (unescaped == candidate)
                {
                    break;
                }

                candidate = unescaped;
                if (iteration == 7 && Uri.UnescapeDataString(candidate) != candidate)
                {
                    return false;
                }
            }
        }
        catch (UriFormatException)
        {
            // A decoding error is treated as a refusal.
            return false;
        }

        // The decoded form is checked again for a leading //, backslashes, ? and #, and no segment
        // may be . or ...
        return !candidate.StartsWith("//", StringComparison.Ordinal)
            && !candidate.Contains('\\', StringComparison.Ordinal)
            && !candidate.Contains('?', StringComparison.Ordinal)
            && !candidate.Contains('#', StringComparison.Ordinal)
            && candidate.Split('/').All(segment => segment is not "." and not "..");
    }

    /// <summary>
    /// Checks dataSources, backgroundServices and messageMiddleware items. Each must name a
    /// declared component that has a non-blank digest, and must then meet the rules for its kind.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseHostedContribution(JsonElement document, JsonElement item, string kind, string pointer)
    {
        if (!item.TryGetProperty("component", out var componentRef) || string.IsNullOrWhiteSpace(componentRef.GetString()))
        {
            return Fail("missing_component", $"{pointer}/component", $"{kind} require a digest-verifiable component");
        }

        // The component is found by exact id among the declared components.
        JsonElement? component = null;
        if (document.TryGetProperty("components", out var components))
        {
            foreach (var candidate in components.EnumerateArray())
            {
                if (candidate.TryGetProperty("id", out var candidateId) && candidateId.GetString() == componentRef.GetString())
                {
                    component = candidate;
                    break;
                }
            }
        }

        if (component is not { } declaredComponent)
        {
            return Fail("missing_component", $"{pointer}/component", $"{kind} require a digest-verifiable component");
        }

        // Only a non-blank digest is required here, because the components loop has already
        // rejected any string digest in the wrong format.
        if (!declaredComponent.TryGetProperty("digest", out var digest) || string.IsNullOrWhiteSpace(digest.GetString()))
        {
            return Fail("missing_artifact_digest", $"{pointer}/component", $"{kind} require a sha256 component digest");
        }

        if (kind == "dataSources")
        {
            // Most keys only need to be present. querySchema and resultSchema must be objects,
            // pagination must be a non-blank string, and maxResults must be a number from 1 to
            // 1000.
            var bounded = item.TryGetProperty("querySchema", out var querySchema) && querySchema.ValueKind == JsonValueKind.Object
                && item.TryGetProperty("resultSchema", out var resultSchema) && resultSchema.ValueKind == JsonValueKind.Object
                && item.TryGetProperty("pagination", out var pagination) && !string.IsNullOrWhiteSpace(pagination.GetString())
                && item.TryGetProperty("freshnessMs", out _) && item.TryGetProperty("provenance", out _)
                && item.TryGetProperty("cache", out _) && item.TryGetProperty("cancellable", out _)
                && item.TryGetProperty("redaction", out _) && item.TryGetProperty("maxResults", out var maxResults)
                && maxResults.ValueKind == JsonValueKind.Number && maxResults.GetInt32() is >= 1 and <= 1000;
            if (!bounded)
            {
                return Fail("unbounded_data_source", pointer, "data sources require bounded query, pagination, freshness, provenance, cache, cancellation, redaction, and maxResults");
            }
        }

        if (kind == "backgroundServices")
        {
            // archetype must be event-handler, scheduled or webhook-ingest. activation, quota,
            // retry, idempotent, health and shutdown must all be present.
            var archetype = item.TryGetProperty("archetype", out var declaredArchetype) ? declaredArchetype.GetString() : null;
            if (archetype is not ("event-handler" or "scheduled" or "webhook-ingest")
                || !item.TryGetProperty("activation", out _) || !item.TryGetProperty("quota", out _)
                || !item.TryGetProperty("retry", out _) || !item.TryGetProperty("idempotent", out _)
                || !item.TryGetProperty("health", out _) || !item.TryGetProperty("shutdown", out _))
            {
                return Fail("invalid_background_service", pointer, "background services require a bounded archetype with activation, quotas, retries, idempotency, health, and shutdown");
            }

            var hasSchedule = item.TryGetProperty("schedule", out var schedule);
            if (archetype == "scheduled")
            {
                // A scheduled service needs a schedule object whose only key is intervalMs. It
                // must be an integer from 1000 to 86,400,000 milliseconds, which is one second to
                // one day, so a value of 500 fails.
                if (!hasSchedule || schedule.ValueKind != JsonValueKind.Object
                    || schedule.EnumerateObject().Any(property => property.Name != "intervalMs")
                    || !schedule.TryGetProperty("intervalMs", out var interval) || interval.ValueKind != JsonValueKind.Number
                    || !interval.TryGetInt32(out var intervalMs) || intervalMs is < 1000 or > 86_400_000)
                {
                    return Fail("invalid_background_service_schedule", $"{pointer}/schedule", "scheduled services require only an intervalMs between 1000 and 86400000");
                }
            }
            else if (hasSchedule)
            {
                // Archetypes other than scheduled may not carry a schedule at all.
                return Fail("invalid_background_service_schedule", $"{pointer}/schedule", "only scheduled services may declare a schedule");
            }
        }

        if (kind == "messageMiddleware")
        {
            var allowedHooks = new HashSet<string>(StringComparer.Ordinal) { "before-provider", "completed", "committed", "transform-response" };
            // hooks must be a non-empty list of distinct allowed names, order an integer from
            // -1000 to 1000, and failurePolicy either block or continue. Because && binds tighter
            // than ||, block together with a completed or committed hook forms one failing case.
            // So hooks [before-provider, completed] fail with block but pass with continue.
            // timeoutMs (up to 30,000) and maxBytes (up to 131,072) are optional but bounded when
            // present.
            if (!item.TryGetProperty("hooks", out var hooks) || hooks.ValueKind != JsonValueKind.Array || hooks.GetArrayLength() == 0
                || hooks.EnumerateArray().Any(hook => hook.ValueKind != JsonValueKind.String || !allowedHooks.Contains(hook.GetString()!))
                || hooks.EnumerateArray().Select(hook => hook.GetString()!).Distinct(StringComparer.Ordinal).Count() != hooks.GetArrayLength()
                || !item.TryGetProperty("order", out var order) || !order.TryGetInt32(out var midlevel) || midlevel is < -1000 or > 1000
                || !item.TryGetProperty("failurePolicy", out var failurePolicy) || failurePolicy.GetString() is not ("block" or "continue")
                || failurePolicy.GetString() == "block" && hooks.EnumerateArray().Any(hook => hook.GetString() is "completed" or "committed")
                || item.TryGetProperty("timeoutMs", out var timeout) && (!timeout.TryGetInt32(out var timeoutMs) || timeoutMs is < 1 or > 30_000)
                || item.TryGetProperty("maxBytes", out var maxBytes) && (!maxBytes.TryGetInt32(out var maxBytesValue) || maxBytesValue is < 1 or > 131_072))
            {
                return Fail("invalid_message_middleware", pointer, "middleware requires explicit hooks, order, failure policy and bounded execution");
            }
        }

        return null;
    }

    /// <summary>
    /// Scans the raw JSON text, so a loopback host anywhere fails the manifest, even inside a
    /// description or a key name. Only localhost is matched ignoring case, so LocalHost in a label
    /// also fails.
    /// </summary>
    private static bool ContainsUndeclaredLocalhost(JsonElement document)
    {
        var raw = document.GetRawText();
        return raw.Contains("127.0.0.1", StringComparison.Ordinal)
               || raw.Contains("0.0.0.0", StringComparison.Ordinal)
               || raw.Contains("localhost", StringComparison.OrdinalIgnoreCase)
               || raw.Contains("[::1]", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null for allowed kinds and otherwise the code and reason to report. viewPatches,
    /// merged keys and deleted keys each get their own code before the generic unknown case.
    /// </summary>
    private static (string Code, string Reason)? DiagnoseContributionKind(string kind)
    {
        if (AllowedContributionKinds.Contains(kind))
        {
            return null;
        }

        if (kind == "viewPatches")
        {
            return ("marketplace_view_patch", "marketplace packages cannot patch host views");
        }

        if (MergedContributionKinds.Contains(kind))
        {
            return ("merged_contribution_key", $"{kind} merged into actions or surfaces");
        }

        if (DeletedContributionKinds.Contains(kind))
        {
            return ("deleted_contribution_key", $"{kind} is removed from v2 contributions");
        }

        return ("unknown_contribution_kind", $"unknown contribution kind {kind}");
    }

    /// <summary>
    /// Compares a configuration's declared scope with the scope ExpectedScope derives from the
    /// contribution kind, the item's own scope and context, and the declared scope. Any ordinal
    /// difference fails. A configuration that was never recorded returns null, leaving dangling
    /// references to the caller.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseIncompatibleScope(
        string kind,
        JsonElement item,
        string configurationRef,
        IReadOnlyDictionary<string, string> configurationScopes,
        string pointer)
    {
        if (!configurationScopes.TryGetValue(configurationRef, out var declared))
        {
            return null;
        }

        var required = ExtensionConfigurationValidation.ExpectedScope(
            kind,
            item.TryGetProperty("scope", out var scope) ? scope.GetString() : null,
            item.TryGetProperty("context", out var context) ? context.GetString() : null,
            declared);

        if (!string.Equals(required, declared, StringComparison.Ordinal))
        {
            return Fail("incompatible_scope", $"{pointer}/configuration", $"configuration scope {declared} is incompatible with contribution scope {required}");
        }

        return null;
    }

    /// <summary>
    /// Succeeds only for a non-blank string property. On failure value is the empty string, so
    /// callers must check the return value before using it.
    /// </summary>
    private static bool TryGetString(JsonElement element, string propertyName, out string value)
    {
        value = "";
        if (!element.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(property.GetString()))
        {
            return false;
        }

        value = property.GetString()!;
        return true;
    }

    /// <summary>
    /// Builds a diagnostic whose Ok is false from the given code, pointer and message.
    /// </summary>
    private static ExtensionContractDiagnostic Fail(string code, string pointer, string message)
        => new(false, code, pointer, message);
}
