/*
 * Parses the "gitProviders" entries of an extension manifest's "contributes" object into provider
 * descriptors, in either a lenient v1 shape or a strict v2-reference shape. The public entry
 * points check the owner id and locate the array, then pass each element to ReadDescriptor.
 * ReadDescriptor validates the top-level fields and delegates to ReadAuthMethods (which calls
 * ReadCredentialFields), ReadInstance and ReadMcp. ReadMcp depends on the already-read auth
 * methods to resolve credential bindings. Every failure throws InvalidOperationException whose
 * message is a colon-separated code such as "prefix:field", so one bad entry aborts the whole
 * read.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Dramenex.Extensions.Abstractions.Git;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Reads v1 and v2-reference gitProviders contributions. The owning extension id is supplied by
/// the caller so JSON cannot claim ownership.
/// </summary>
public static class GitProviderContributionReader
{
    /// <summary>
    /// HTTP header field-name token characters, 1 to 256 of them; \z anchors the true end of input,
    /// so a trailing newline cannot slip through the way it could with $.
    /// </summary>
    private static readonly Regex HeaderNamePattern = new("^[!#$%&'*+.^_`|~0-9A-Za-z-]{1,256}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Whitelist applied only in v2-reference mode; v1 entries may carry extra properties, which
    /// are ignored. Ordinal comparison makes "ID" an unknown property.
    /// </summary>
    private static readonly HashSet<string> V2ReferenceProperties = new(StringComparer.Ordinal)
    {
        "id", "label", "description", "contractId", "implementationId", "authMethods",
        "supportedCapabilities", "component", "configuration", "world", "targetApplications",
        "placements", "context", "instance", "mcp",
    };

    /// <summary>
    /// Uses the manifest's own Id as the owner, so the owner always comes from the manifest object
    /// rather than from the contribution JSON.
    /// </summary>
    public static IReadOnlyList<GitProviderDescriptor> Read(ModuleManifest manifest)
    {
        return Read(manifest, manifest.Id);
    }

    /// <summary>
    /// Owner-supplied overload; a manifest without Extensions, or without a "contributes" entry,
    /// yields an empty list rather than an error.
    /// </summary>
    public static IReadOnlyList<GitProviderDescriptor> Read(ModuleManifest manifest, string extensionId)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentException.ThrowIfNullOrWhiteSpace(extensionId);
        return manifest.Extensions is not null && manifest.Extensions.TryGetValue("contributes", out var contributes)
            ? ReadContributions(contributes, extensionId)
            : Array.Empty<GitProviderDescriptor>();
    }

    /// <summary>
    /// Reads v1 entries. A non-object contributions value, or a missing or non-array
    /// "gitProviders", returns empty; once the array exists, each element must be valid.
    /// </summary>
    public static IReadOnlyList<GitProviderDescriptor> ReadContributions(JsonElement contributions, string extensionId)
    {
        // Runs before the shape checks, so a bad owner id throws even when there are no providers
        // to read.
        ValidateOwner(extensionId);
        if (contributions.ValueKind != JsonValueKind.Object || !contributions.TryGetProperty("gitProviders", out var root) || root.ValueKind != JsonValueKind.Array)
            return Array.Empty<GitProviderDescriptor>();
        // The owner is trimmed before it reaches ReadDescriptor, so descriptor ids never carry
        // surrounding whitespace. ToArray forces every element to be validated inside this call,
        // and the first invalid one throws with no partial result.
        return root.EnumerateArray().Select(provider => ReadDescriptor(provider, extensionId.Trim(), v2Reference: false)).ToArray();
    }

    /// <summary>
    /// Same flow as ReadContributions, except that each entry is limited to V2ReferenceProperties
    /// and errors carry the v2-reference prefix.
    /// </summary>
    public static IReadOnlyList<GitProviderDescriptor> ReadV2References(JsonElement contributions, string extensionId)
    {
        ValidateOwner(extensionId);
        if (contributions.ValueKind != JsonValueKind.Object || !contributions.TryGetProperty("gitProviders", out var root) || root.ValueKind != JsonValueKind.Array)
            return Array.Empty<GitProviderDescriptor>();
        return root.EnumerateArray().Select(provider => ReadDescriptor(provider, extensionId.Trim(), v2Reference: true)).ToArray();
    }

    private static GitProviderDescriptor ReadDescriptor(JsonElement provider, string extensionId, bool v2Reference)
    {
        // The prefix selects the error namespace only for top-level fields. Auth method,
        // credential field, instance and MCP errors use fixed prefixes of their own, so those
        // codes are the same in both modes.
        var prefix = v2Reference ? "contribution-v2-reference-invalid:gitProviders" : "git-provider-contribution-invalid";
        if (provider.ValueKind != JsonValueKind.Object) throw new InvalidOperationException($"{prefix}:shape");
        if (v2Reference) EnsureOnlyProperties(provider, prefix, V2ReferenceProperties);
        // RequiredString trims, so an id of only whitespace is reported as missing.
        var localId = RequiredString(provider, "id", $"{prefix}:id");
        if (!LlmProviderContributionContract.IsLocalIdentifier(localId, 128)) throw new InvalidOperationException($"{prefix}:id");
        // A blank or absent label falls back to the local id, and that fallback must still fit the
        // 1 to 80 limit; for example, a 100-character id with no label fails here.
        var label = OptionalString(provider, "label", $"{prefix}:label") ?? localId;
        if (label.Length is < 1 or > 80) throw new InvalidOperationException($"{prefix}:label");
        var description = OptionalString(provider, "description", $"{prefix}:description");
        if (description?.Length > 300) throw new InvalidOperationException($"{prefix}:description");
        // An absent or blank contractId defaults to the v1 adapter contract. Explicit values must
        // appear in the supported list, compared ordinally.
        var contractId = OptionalString(provider, "contractId", $"{prefix}:contractId") ?? "dramenex.adapter.git.v1";
        if (!GitProviderContributionContract.SupportedContracts.Contains(contractId, StringComparer.Ordinal)) throw new InvalidOperationException($"{prefix}:contractId");
        // The default implementation id joins owner and local id with a dot, e.g. owner
        // "ext.sample" and id "hub" give "ext.sample.hub". Either way, it must be 1 to 192
        // characters, start alphanumeric, and continue only with alphanumerics, '.', '_', '/' or
        // '-'.
        var implementationId = OptionalString(provider, "implementationId", $"{prefix}:implementationId") ?? $"{extensionId}.{localId}";
        if (implementationId.Length is < 1 or > 192 || !Regex.IsMatch(implementationId, "^[A-Za-z0-9][A-Za-z0-9._/-]*$", RegexOptions.CultureInvariant))
            throw new InvalidOperationException($"{prefix}:implementationId");
        var authMethods = ReadAuthMethods(provider, localId, prefix);
        // ReadAuthMethods accepts an empty array, so the requirement of at least one method (and
        // at most 16) is enforced here.
        if (authMethods.Count is 0 or > 16) throw new InvalidOperationException($"{prefix}:authMethods");
        var capabilities = ReadStringArray(provider, "supportedCapabilities", $"{prefix}:supportedCapabilities");
        // At least one capability is required, and every capability must pass the contract's
        // support check; ReadStringArray has already trimmed the values and rejected duplicates.
        if (capabilities.Count is 0 || capabilities.Any(capability => !GitProviderContributionContract.IsSupportedCapability(capability))) throw new InvalidOperationException($"{prefix}:supportedCapabilities");
        // The bare prefix is passed because ReadStringArray appends ":targetApplications" itself.
        // An absent property gives an empty list, which is accepted.
        var targetApplications = ReadStringArray(provider, "targetApplications", prefix);
        // Each entry is "app." followed by 2 to 128 lowercase letters, digits, dots or hyphens,
        // starting with a letter or digit; for example "app.editor" passes and "app.X" fails.
        if (targetApplications.Any(value => !Regex.IsMatch(value, "^app\\.[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.CultureInvariant))) throw new InvalidOperationException($"{prefix}:targetApplications");
        var placements = ReadStringArray(provider, "placements", prefix);
        // A placement starts with one of six root surfaces and may add dot-separated lowercase
        // segments, e.g. "code.sidebar"; "code." fails because an empty segment is not allowed.
        if (placements.Any(value => !Regex.IsMatch(value, "^(suite|code|os|settings|command-palette|context-menu)(\\.[a-z0-9][a-z0-9.-]*)*$", RegexOptions.CultureInvariant))) throw new InvalidOperationException($"{prefix}:placements");
        var context = OptionalString(provider, "context", $"{prefix}:context");
        // Context is optional, but when present it must be exactly "machine", "project" or
        // "session".
        if (context is not null and not ("machine" or "project" or "session")) throw new InvalidOperationException($"{prefix}:context");
        var world = OptionalString(provider, "world", $"{prefix}:world");
        if (world is not null && (world.Length > 160 || !Regex.IsMatch(world, "^[a-z0-9][a-z0-9.-]*:[a-z0-9][a-z0-9.-]*/[a-z0-9][a-z0-9.-]*@\\d+\\.\\d+\\.\\d+$", RegexOptions.CultureInvariant)))
            throw new InvalidOperationException($"{prefix}:world");
        // Id is owner and local id joined by '/', e.g. "ext.sample/hub". Mcp is read after
        // authMethods because its credential bindings are checked against the methods' declared
        // bindings.
        return new GitProviderDescriptor
        {
            Id = $"{extensionId}/{localId}",
            ExtensionId = extensionId,
            ImplementationId = implementationId,
            Label = label,
            Description = description,
            ContractId = contractId,
            AuthMethods = authMethods,
            SupportedCapabilities = capabilities,
            Instance = ReadInstance(provider, prefix),
            Mcp = ReadMcp(provider, prefix, authMethods),
            Component = OptionalString(provider, "component", $"{prefix}:component"),
            Configuration = OptionalString(provider, "configuration", $"{prefix}:configuration"),
            World = world,
            TargetApplications = targetApplications,
            Placements = placements,
            Context = context,
        };
    }

    private static IReadOnlyList<GitProviderAuthMethodDescriptor> ReadAuthMethods(JsonElement provider, string providerId, string prefix)
    {
        // authMethods is mandatory and must be an array; the range of its length is checked by the
        // caller.
        if (!provider.TryGetProperty("authMethods", out var array) || array.ValueKind != JsonValueKind.Array) throw new InvalidOperationException($"{prefix}:authMethods");
        // Method ids must be unique within one provider, compared case-sensitively.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var methods = new List<GitProviderAuthMethodDescriptor>();
        foreach (var method in array.EnumerateArray())
        {
            var methodPrefix = "git-provider-auth-method-invalid";
            if (method.ValueKind != JsonValueKind.Object) throw new InvalidOperationException($"{methodPrefix}:shape");
            // Auth method objects are strict in both v1 and v2 modes; any other property name
            // fails with that name in the message.
            EnsureOnlyProperties(method, methodPrefix, "id", "label", "description", "kind", "flow", "protocol", "transports", "supportedEnvironments", "requiredCapabilities", "credentialBindings", "credentialFields");
            var id = RequiredString(method, "id", $"{methodPrefix}:id");
            // The id starts with a letter and is followed by up to 63 letters, digits, '_' or '-'.
            // A duplicate fails with the same code, and the message includes provider and method
            // ids to locate the failure.
            if (!Regex.IsMatch(id, "^[A-Za-z][A-Za-z0-9_-]{0,63}$", RegexOptions.CultureInvariant) || !ids.Add(id))
                throw new InvalidOperationException($"{methodPrefix}:id:{providerId}:{id}");
            var label = RequiredString(method, "label", $"{methodPrefix}:label");
            if (label.Length is < 1 or > 80) throw new InvalidOperationException($"{methodPrefix}:label");
            var description = OptionalString(method, "description", $"{methodPrefix}:description");
            if (description?.Length > 300) throw new InvalidOperationException($"{methodPrefix}:description");
            var kind = RequiredString(method, "kind", $"{methodPrefix}:kind");
            var flow = RequiredString(method, "flow", $"{methodPrefix}:flow");
            var protocol = RequiredString(method, "protocol", $"{methodPrefix}:protocol");
            // Because && binds tighter than ||, this throws when the kind or flow is unsupported,
            // when the kind/flow pair is not allowed, or when the protocol is neither in the
            // supported list nor passes the namespaced-id check.
            if (!GitProviderContributionContract.SupportedProviderAuthKinds.Contains(kind, StringComparer.Ordinal) ||
                !GitProviderContributionContract.SupportedProviderAuthFlows.Contains(flow, StringComparer.Ordinal) ||
                !LlmProviderContributionContract.IsSupportedProviderAuthKindFlow(kind, flow) ||
                !GitProviderContributionContract.SupportedProviderAuthProtocols.Contains(protocol, StringComparer.Ordinal) &&
                !LlmProviderContributionContract.IsNamespacedProviderId(protocol))
                throw new InvalidOperationException($"{methodPrefix}:protocol-flow-kind:{providerId}:{id}");
            // Transports and environments require non-empty arrays (minimum 1); each value must
            // then appear in the contract's fixed list.
            var transports = ReadRequiredArray(method, "transports", methodPrefix, 1);
            if (transports.Any(value => !GitProviderContributionContract.SupportedProviderAuthTransports.Contains(value, StringComparer.Ordinal))) throw new InvalidOperationException($"{methodPrefix}:transports");
            var environments = ReadRequiredArray(method, "supportedEnvironments", methodPrefix, 1);
            if (environments.Any(value => !GitProviderContributionContract.SupportedProviderEnvironments.Contains(value, StringComparer.Ordinal))) throw new InvalidOperationException($"{methodPrefix}:supportedEnvironments");
            var requiredCapabilities = ReadStringArray(method, "requiredCapabilities", methodPrefix);
            // Required capabilities are optional; each one must be in the supported list or pass
            // the namespaced-id check.
            if (requiredCapabilities.Any(value => !GitProviderContributionContract.SupportedProviderRequiredCapabilities.Contains(value, StringComparer.Ordinal) && !LlmProviderContributionContract.IsNamespacedProviderId(value)))
                throw new InvalidOperationException($"{methodPrefix}:requiredCapabilities");
            var bindings = ReadStringArray(method, "credentialBindings", methodPrefix);
            // Bindings are read first because every credential field id must appear among them; a
            // binding with no matching field is accepted.
            var fields = ReadCredentialFields(method, methodPrefix, bindings);
            methods.Add(new GitProviderAuthMethodDescriptor
            {
                Id = id,
                Label = label,
                Description = description,
                Kind = kind,
                Flow = flow,
                Protocol = protocol,
                Transports = transports,
                SupportedEnvironments = environments,
                RequiredCapabilities = requiredCapabilities,
                CredentialBindings = bindings,
                CredentialFields = fields,
            });
        }
        return methods;
    }

    private static IReadOnlyList<GitProviderCredentialField> ReadCredentialFields(
        JsonElement method,
        string prefix,
        IReadOnlyList<string> declaredBindings)
    {
        // credentialFields must be present as an array, though it may be empty.
        if (!method.TryGetProperty("credentialFields", out var array) || array.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException($"{prefix}:credentialFields");
        var fieldIds = new HashSet<string>(StringComparer.Ordinal);
        var fields = new List<GitProviderCredentialField>();
        foreach (var field in array.EnumerateArray())
        {
            if (field.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("git-provider-credential-field-invalid:shape");
            // Field objects are strict: only the seven listed property names are accepted.
            EnsureOnlyProperties(field, "git-provider-credential-field-invalid", "id", "label", "type", "required", "secret", "helpText", "defaultValue");
            var id = RequiredString(field, "id", "git-provider-credential-field-invalid:id");
            // Field ids follow the same pattern as method ids and must be unique within one
            // method.
            if (!Regex.IsMatch(id, "^[A-Za-z][A-Za-z0-9_-]{0,63}$", RegexOptions.CultureInvariant) || !fieldIds.Add(id))
                throw new InvalidOperationException("git-provider-credential-field-invalid:id");
            // Ties each field to a declared credential binding; an unbound field fails with a
            // separate code so the two failures can be told apart.
            if (!declaredBindings.Contains(id, StringComparer.Ordinal))
                throw new InvalidOperationException("git-provider-credential-field-unbound:id");
            var label = RequiredString(field, "label", "git-provider-credential-field-invalid:label");
            var type = RequiredString(field, "type", "git-provider-credential-field-invalid:type");
            // Both a bad label length and an unsupported type report the ":type" code.
            if (label.Length is < 1 or > 80 ||
                !GitProviderContributionContract.SupportedCredentialFieldTypes.Contains(type, StringComparer.Ordinal))
                throw new InvalidOperationException("git-provider-credential-field-invalid:type");
            var secret = OptionalBoolean(field, "secret", "git-provider-credential-field-invalid:secret");
            var defaultValue = OptionalString(field, "defaultValue", "git-provider-credential-field-invalid:defaultValue");
            // A secret field cannot have a default value; secret defaults to false when absent, so
            // a default alone is fine.
            if (secret && defaultValue is not null)
                throw new InvalidOperationException("git-provider-credential-field-invalid:secret-default");
            fields.Add(new GitProviderCredentialField
            {
                Id = id,
                Label = label,
                Type = type,
                Required = OptionalBoolean(field, "required", "git-provider-credential-field-invalid:required"),
                Secret = secret,
                HelpText = OptionalString(field, "helpText", "git-provider-credential-field-invalid:helpText"),
                DefaultValue = defaultValue,
            });
        }
        return fields;
    }

    private static GitProviderInstanceDescriptor? ReadInstance(JsonElement provider, string prefix)
    {
        // An absent instance yields null, but a present non-object instance is an error.
        if (!provider.TryGetProperty("instance", out var instance)) return null;
        if (instance.ValueKind != JsonValueKind.Object) throw new InvalidOperationException($"{prefix}:instance");
        EnsureOnlyProperties(instance, "git-provider-instance-invalid", "defaultUrl", "label", "urlLabel", "placeholder", "allowCustomUrl");
        var defaultUrl = OptionalString(instance, "defaultUrl", "git-provider-instance-invalid:defaultUrl");
        // The default URL must be absolute HTTPS with no user info, query or fragment. The other
        // instance strings are only trimmed, with blank treated as absent.
        if (defaultUrl is not null && !IsHttpsUrl(defaultUrl)) throw new InvalidOperationException("git-provider-instance-invalid:defaultUrl");
        return new GitProviderInstanceDescriptor
        {
            DefaultUrl = defaultUrl,
            Label = OptionalString(instance, "label", "git-provider-instance-invalid:label"),
            UrlLabel = OptionalString(instance, "urlLabel", "git-provider-instance-invalid:urlLabel"),
            Placeholder = OptionalString(instance, "placeholder", "git-provider-instance-invalid:placeholder"),
            AllowCustomUrl = OptionalBoolean(instance, "allowCustomUrl", "git-provider-instance-invalid:allowCustomUrl"),
        };
    }

    private static GitProviderMcpDescriptor? ReadMcp(JsonElement provider, string prefix, IReadOnlyList<GitProviderAuthMethodDescriptor> authMethods)
    {
        // The MCP block is optional. When present, its only allowed property is resourceBindings,
        // which must be an array.
        if (!provider.TryGetProperty("mcp", out var mcp)) return null;
        if (mcp.ValueKind != JsonValueKind.Object) throw new InvalidOperationException($"{prefix}:mcp");
        EnsureOnlyProperties(mcp, "git-provider-mcp-invalid", "resourceBindings");
        if (!mcp.TryGetProperty("resourceBindings", out var array) || array.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("git-provider-mcp-invalid:resourceBindings");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var bindings = new List<GitProviderMcpResourceBindingDescriptor>();
        foreach (var binding in array.EnumerateArray())
        {
            if (binding.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("git-provider-mcp-binding-invalid:shape");
            EnsureOnlyProperties(binding, "git-provider-mcp-binding-invalid", "id", "resourceType", "url", "relativePath", "headerName", "headerValuePrefix", "credentialBinding", "required", "requiredScopes", "audience");
            var id = RequiredString(binding, "id", "git-provider-mcp-binding-invalid:id");
            var resourceType = RequiredString(binding, "resourceType", "git-provider-mcp-binding-invalid:resourceType");
            // Both id and resource type go through the local-identifier check with a 64 limit, and
            // ids must be unique within the block. All three failures share the ":id" code.
            if (!LlmProviderContributionContract.IsLocalIdentifier(id, 64) || !ids.Add(id) || !LlmProviderContributionContract.IsLocalIdentifier(resourceType, 64))
                throw new InvalidOperationException("git-provider-mcp-binding-invalid:id");
            // These are raw reads without trimming, so surrounding whitespace is kept and then
            // rejected by the URL and path checks instead of being removed.
            var absolute = ReadRawOptionalString(binding, "url", "git-provider-mcp-binding-invalid:url");
            var relative = ReadRawOptionalString(binding, "relativePath", "git-provider-mcp-binding-invalid:relativePath");
            // Exactly one endpoint form is required: giving both, or neither, fails.
            if ((absolute is null) == (relative is null)) throw new InvalidOperationException("git-provider-mcp-binding-invalid:endpoint");
            if (absolute is not null && (absolute.Length > 2048 || !IsSafeMcpAbsoluteUrl(absolute))) throw new InvalidOperationException("git-provider-mcp-binding-invalid:url");
            if (relative is not null && !IsSafeMcpRelativePath(relative)) throw new InvalidOperationException("git-provider-mcp-binding-invalid:relativePath");
            var header = ReadRawRequiredString(binding, "headerName", "git-provider-mcp-binding-invalid:headerName");
            // The header name is not trimmed, so " Authorization" fails the token pattern.
            if (!HeaderNamePattern.IsMatch(header)) throw new InvalidOperationException("git-provider-mcp-binding-invalid:headerName");
            var headerPrefix = ReadHeaderValuePrefix(binding);
            var credentialBinding = ReadRawRequiredString(binding, "credentialBinding", "git-provider-mcp-binding-invalid:credentialBinding");
            // The credential binding must match the id pattern and be declared by at least one
            // auth method of this provider, ordinally.
            if (!Regex.IsMatch(credentialBinding, "^[A-Za-z][A-Za-z0-9_-]{0,63}$", RegexOptions.CultureInvariant) ||
                !authMethods.Any(method => method.CredentialBindings.Contains(credentialBinding, StringComparer.Ordinal)))
                throw new InvalidOperationException("git-provider-mcp-binding-invalid:credentialBinding");
            // Scopes are optional, trimmed and deduplicated; a failure reports
            // "git-provider-mcp-binding-invalid:requiredScopes".
            var scopes = ReadStringArray(binding, "requiredScopes", "git-provider-mcp-binding-invalid");
            var audience = OptionalString(binding, "audience", "git-provider-mcp-binding-invalid:audience");
            if (audience?.Length > 256) throw new InvalidOperationException("git-provider-mcp-binding-invalid:audience");
            bindings.Add(new GitProviderMcpResourceBindingDescriptor
            {
                Id = id,
                ResourceType = resourceType,
                Url = absolute,
                RelativePath = relative,
                HeaderName = header,
                HeaderValuePrefix = headerPrefix,
                CredentialBinding = credentialBinding,
                Required = OptionalBoolean(binding, "required", "git-provider-mcp-binding-invalid:required"),
                RequiredScopes = scopes,
                Audience = audience,
            });
        }
        return new GitProviderMcpDescriptor { ResourceBindings = bindings };
    }

    /// <summary>
    /// Like ReadStringArray, but a missing property, a non-array value or fewer than minimum
    /// elements all throw "prefix:property".
    /// </summary>
    private static IReadOnlyList<string> ReadRequiredArray(JsonElement element, string property, string prefix, int minimum)
    {
        if (!element.TryGetProperty(property, out var array) || array.ValueKind != JsonValueKind.Array || array.GetArrayLength() < minimum)
            throw new InvalidOperationException($"{prefix}:{property}");
        return ReadArray(array, $"{prefix}:{property}");
    }

    private static IReadOnlyList<string> ReadStringArray(JsonElement element, string property, string prefix)
    {
        // An absent property is an empty list, not an error; a present non-array is an error.
        if (!element.TryGetProperty(property, out var array)) return Array.Empty<string>();
        if (array.ValueKind != JsonValueKind.Array) throw new InvalidOperationException($"{prefix}:{property}");
        return ReadArray(array, $"{prefix}:{property}");
    }

    private static IReadOnlyList<string> ReadArray(JsonElement array, string error)
    {
        var values = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in array.EnumerateArray())
        {
            // Each item must be a non-blank string. Items are trimmed before the length and
            // duplicate checks, so "read" and " read " count as duplicates.
            if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString())) throw new InvalidOperationException(error);
            var value = item.GetString()!.Trim();
            if (value.Length > 128 || !seen.Add(value)) throw new InvalidOperationException(error);
            values.Add(value);
        }
        return values;
    }

    private static string RequiredString(JsonElement element, string property, string error)
    {
        var value = OptionalString(element, property, error);
        // Blank or whitespace-only values become null in OptionalString and are rejected here with
        // the same error as a missing property.
        return value is { Length: > 0 } ? value : throw new InvalidOperationException(error);
    }

    private static string ReadRawRequiredString(JsonElement element, string property, string error)
    {
        // Untrimmed counterpart of RequiredString: the value must be a string of at least one
        // character, exactly as written.
        return element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text
            ? text
            : throw new InvalidOperationException(error);
    }

    private static string? ReadRawOptionalString(JsonElement element, string property, string error)
    {
        if (!element.TryGetProperty(property, out var value)) return null;
        // An empty string is returned as "" here and counts as present in ReadMcp's one-endpoint
        // check, after which the URL or path validation rejects it.
        return value.ValueKind == JsonValueKind.String ? value.GetString() : throw new InvalidOperationException(error);
    }

    private static string? OptionalString(JsonElement element, string property, string error)
    {
        if (!element.TryGetProperty(property, out var value)) return null;
        if (value.ValueKind != JsonValueKind.String) throw new InvalidOperationException(error);
        // Values are trimmed, and an empty result maps to null so callers can apply defaults with
        // ??.
        var result = value.GetString()?.Trim();
        return string.IsNullOrEmpty(result) ? null : result;
    }

    private static bool OptionalBoolean(JsonElement element, string property, string error)
    {
        // An absent property means false; any non-boolean JSON value, including null or "true" as
        // a string, throws.
        if (!element.TryGetProperty(property, out var value)) return false;
        return value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : throw new InvalidOperationException(error);
    }

    private static void EnsureOnlyProperties(JsonElement element, string prefix, params string[] allowed)
    {
        EnsureOnlyProperties(element, prefix, allowed.ToHashSet(StringComparer.Ordinal));
    }

    private static void EnsureOnlyProperties(JsonElement element, string prefix, IReadOnlySet<string> allowed)
    {
        // Reports the first unknown property in document order; property names are never null, so
        // null means all names were allowed.
        var unknown = element.EnumerateObject().Select(property => property.Name).FirstOrDefault(name => !allowed.Contains(name));
        if (unknown is not null) throw new InvalidOperationException($"{prefix}:{unknown}");
    }

    /// <summary>
    /// Requires an absolute https URI with empty user info, query and fragment.
    /// </summary>
    private static bool IsHttpsUrl(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment);
    private static bool IsSafeMcpAbsoluteUrl(string value)
    {
        // Raw-text screen before parsing: control characters, whitespace, backslashes, '?' and '#'
        // anywhere cause rejection.
        if (value.Any(character => char.IsControl(character) || char.IsWhiteSpace(character) || character == '\\') || value.Contains('?') || value.Contains('#')) return false;
        if (!IsHttpsUrl(value) || !Uri.TryCreate(value, UriKind.Absolute, out var uri)) return false;
        // The authority is taken from the raw string, between "://" and the next '/' or the end,
        // so the '@' check sees exactly the characters as written, not the parsed form.
        var authorityStart = value.IndexOf("://", StringComparison.Ordinal) + 3;
        var authorityEnd = value.IndexOf('/', authorityStart);
        if (authorityEnd < 0) authorityEnd = value.Length;
        // The authority must be non-empty and contain no '@', and the parsed host must be
        // non-blank.
        return authorityEnd > authorityStart && !value.AsSpan(authorityStart, authorityEnd - authorityStart).Contains('@') && !string.IsNullOrWhiteSpace(uri.Host);
    }

    private static bool IsSafeMcpRelativePath(string value)
    {
        // The raw path must start with a single '/', be 1 to 2048 characters long, and contain no
        // backslash, '?', '#', control characters or whitespace.
        if (value.Length is < 1 or > 2048 || value[0] != '/' || value.StartsWith("//", StringComparison.Ordinal) || value.Contains('\\') || value.Contains('?') || value.Contains('#') || value.Any(character => char.IsControl(character) || char.IsWhiteSpace(character))) return false;
        var decoded = value;
        try
        {
            // Percent-decodes repeatedly until the value stops changing, up to eight passes. For
            // example "/a/%252e%252e" becomes "/a/%2e%2e", then "/a/..", and is rejected below.
            for (var attempt = 0; attempt < 8; attempt++)
            {
                var next = Uri.UnescapeDataString(decoded);
                if (next == decoded) break;
                decoded = next;
                // After the eighth decode, a value that would still change on another pass is
                // rejected rather than accepted partly decoded.
                if (attempt == 7 && Uri.UnescapeDataString(decoded) != decoded) return false;
            }
        }
        catch (UriFormatException)
        {
            // Malformed percent sequences that the decoder refuses make the path invalid.
            return false;
        }
        // Repeats the structural checks on the decoded form, so encoded forms such as "/a%3Fb"
        // (which decodes to "/a?b") are caught.
        if (decoded.StartsWith("//", StringComparison.Ordinal) || decoded.Contains('\\') || decoded.Contains('?') || decoded.Contains('#')) return false;
        // Rejects any "." or ".." segment after decoding, e.g. "/a/./b". Empty segments, such as
        // the leading one from '/', are allowed.
        return decoded.Split('/').All(segment => segment is not "." and not "..");
    }

    private static string ReadHeaderValuePrefix(JsonElement binding)
    {
        // The prefix is required as a string property but may be empty; it is not trimmed, so a
        // trailing space such as in "Bearer " is preserved.
        if (!binding.TryGetProperty("headerValuePrefix", out var property) || property.ValueKind != JsonValueKind.String)
            throw new InvalidOperationException("git-provider-mcp-binding-invalid:headerValuePrefix");
        var value = property.GetString() ?? "";
        // Limited to 64 characters with no control characters, which keeps line breaks out of the
        // header value.
        if (value.Length > 64 || value.Any(char.IsControl)) throw new InvalidOperationException("git-provider-mcp-binding-invalid:headerValuePrefix");
        return value;
    }

    private static void ValidateOwner(string extensionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(extensionId);
        // The trimmed owner must pass the package-identifier check. Callers use the same trimmed
        // form when building descriptor ids.
        if (!LlmProviderContributionContract.IsPackageIdentifier(extensionId.Trim())) throw new InvalidOperationException("git-provider-owner-invalid");
    }
}
