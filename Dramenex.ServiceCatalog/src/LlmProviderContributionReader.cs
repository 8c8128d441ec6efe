/*
 * Turns the JSON "contributes" section of a module manifest into typed records for LLM providers
 * and provider families. The plain provider path, ReadContributions, skips malformed entries and
 * reads most sub-objects loosely. Its auth method, execution and account status sections are still
 * checked strictly when present. ReadV2References and ReadProviderFamilies reject bad input by
 * throwing InvalidOperationException with a colon-separated error code that names the failing
 * part. All the strict readers share the same helpers (EnsureOnlyProperties, RequiredString,
 * ReadRequiredStringArray), so property whitelists, trimming rules and duplicate rules stay the
 * same across sections.
 */
using System.Text.Json;
using System.Linq;

namespace Dramenex.ServiceCatalog;

/// <summary>Parses declarative LLM provider contributions from manifests.</summary>
public static class LlmProviderContributionReader
{
    /// <summary>
    /// Uses the manifest's own Id as the extension id, so a manifest with a blank Id fails the
    /// whitespace check in the overload below.
    /// </summary>
    public static IReadOnlyList<LlmProviderContribution> Read(ModuleManifest manifest) =>
        Read(manifest, manifest.Id);

    /// <summary>
    /// Returns an empty list when the manifest has no extension map or no "contributes" entry, so a
    /// module without contributions is not an error.
    /// </summary>
    public static IReadOnlyList<LlmProviderContribution> Read(ModuleManifest manifest, string extensionId)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentException.ThrowIfNullOrWhiteSpace(extensionId);
        if (manifest.Extensions is null || !manifest.Extensions.TryGetValue("contributes", out var contributes))
        {
            return [];
        }

        // The "contributes" value is passed on as a JsonElement; shape checks on it happen in
        // ReadContributions.
        return ReadContributions(contributes, extensionId);
    }

    /// <summary>
    /// Loose reader for provider entries: anything that is not an object with an "llmProviders"
    /// array yields an empty list rather than an exception.
    /// </summary>
    public static IReadOnlyList<LlmProviderContribution> ReadContributions(JsonElement contributions, string extensionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(extensionId);
        if (contributions.ValueKind != JsonValueKind.Object ||
            !contributions.TryGetProperty("llmProviders", out var providers) ||
            providers.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var result = new List<LlmProviderContribution>();
        foreach (var provider in providers.EnumerateArray())
        {
            // Non-object array items are skipped silently, unlike ReadV2References, which throws
            // on them.
            if (provider.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // These four strings are the minimum an entry needs; an entry missing any of them, or
            // holding only whitespace, is dropped without an error.
            var id = GetString(provider, "id");
            var label = GetString(provider, "label");
            var contractId = GetString(provider, "contractId");
            var implementationId = GetString(provider, "implementationId");
            if (string.IsNullOrWhiteSpace(id) ||
                string.IsNullOrWhiteSpace(id) ||
                string.IsNullOrWhiteSpace(label) ||
                string.IsNullOrWhiteSpace(contractId) ||
                string.IsNullOrWhiteSpace(implementationId))
            {
                continue;
            }

            // Presence alone triggers the strict reader, so an "authMethods" key that is not a
            // valid array throws here even though the rest of this method is lenient. An absent
            // key gives an empty list.
            var authMethods = provider.TryGetProperty("authMethods", out _)
                ? ReadAuthMethods(provider, id.Trim())
                : [];
            // As with auth methods, a present but malformed "execution" throws; an absent one
            // leaves Execution null.
            var execution = provider.TryGetProperty("execution", out _)
                ? ReadExecution(provider, id.Trim())
                : null;

            // Identifiers are trimmed, but ExtensionId is stored exactly as passed, and
            // Description and Icon keep their surrounding whitespace.
            result.Add(new LlmProviderContribution
            {
                ExtensionId = extensionId,
                Id = id.Trim(),
                FamilyId = GetString(provider, "familyId")?.Trim() ?? "",
                AuthMethods = authMethods,
                Execution = execution,
                Label = label.Trim(),
                Description = GetString(provider, "description"),
                Icon = GetString(provider, "icon"),
                ContractId = contractId.Trim(),
                ImplementationId = implementationId.Trim(),
                SecretScope = $"{extensionId.Trim()}/{id.Trim()}",
                CredentialFields = ReadCredentialFields(provider),
                ModelDiscovery = ReadModelDiscovery(provider),
                ModelRouting = ReadModelRouting(provider),
                Capabilities = ReadStringArray(provider, "capabilities"),
                Models = ReadStringArray(provider, "models"),
                ModelCatalog = ReadModelCatalog(provider),
                AccountStatus = ReadAccountStatus(provider),
                Raw = provider.Clone(),
            });
        }

        return result;
    }

    /// <summary>
    /// Strict reader for provider families: the owner id is validated up front, and every family
    /// must pass all checks or the whole call throws.
    /// </summary>
    public static IReadOnlyList<LlmProviderFamilyContribution> ReadProviderFamilies(
        JsonElement contributions,
        string extensionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(extensionId);
        // The owner must be a package identifier because it becomes the prefix of every family's
        // global Id.
        if (!LlmProviderContributionContract.IsPackageIdentifier(extensionId.Trim()))
        {
            throw new InvalidOperationException("provider-family-owner-invalid");
        }

        // A missing "providerFamilies" key is allowed and yields an empty list, but a key that is
        // present with a non-array value is rejected below.
        if (contributions.ValueKind != JsonValueKind.Object ||
            !contributions.TryGetProperty("providerFamilies", out var families))
        {
            return [];
        }
        if (families.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException("provider-family-declarations-invalid:shape");
        }

        var result = new List<LlmProviderFamilyContribution>();
        // Tracks local ids with ordinal comparison, so "Chat" and "chat" count as different
        // families within one call.
        var localIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var family in families.EnumerateArray())
        {
            // Also rejects a non-object array item, with the code
            // "provider-family-declaration-invalid:shape".
            EnsureOnlyProperties(
                family,
                "provider-family-declaration-invalid",
                "id",
                "label",
                "description",
                "branding");
            // RequiredString already rejects leading or trailing whitespace, so localId needs no
            // trimming before it is used in the global Id.
            var localId = RequiredString(family, "id", "provider-family-declaration-invalid:id");
            if (!LlmProviderContributionContract.IsLocalIdentifier(localId, maximumLength: 64))
            {
                throw new InvalidOperationException("provider-family-declaration-invalid:id");
            }
            if (!localIds.Add(localId))
            {
                throw new InvalidOperationException("provider-family-duplicate:" + localId);
            }
            var label = RequiredString(family, "label", "provider-family-declaration-invalid:label");
            // Lengths count UTF-16 code units: label up to 80, description up to 300.
            if (label.Length > 80)
            {
                throw new InvalidOperationException("provider-family-declaration-invalid:label");
            }
            // Description may be absent (null) or an empty string; only its length and surrounding
            // whitespace are checked.
            var description = OptionalString(family, "description", "provider-family-declaration-invalid:description");
            if ((description?.Length ?? 0) > 300)
            {
                throw new InvalidOperationException("provider-family-declaration-invalid:description");
            }
            // Branding is mandatory, and each family must carry both image assets and an accent
            // color.
            if (!family.TryGetProperty("branding", out var branding) ||
                branding.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException("provider-family-branding-invalid:shape");
            }
            EnsureOnlyProperties(
                branding,
                "provider-family-branding-invalid",
                "monochromeSvg",
                "colorPng",
                "accentColor");
            // Each asset's declared media type must match the slot exactly: SVG for the monochrome
            // image and PNG for the color image.
            var monochrome = ReadAssetReference(branding, "monochromeSvg", "image/svg+xml");
            var color = ReadAssetReference(branding, "colorPng", "image/png");
            var accent = RequiredString(branding, "accentColor", "provider-family-branding-invalid:accentColor");
            // Only six-digit "#RRGGBB" colors pass; short "#abc" and eight-digit forms with alpha
            // are rejected.
            if (!IsOpaqueHexColor(accent))
            {
                throw new InvalidOperationException("provider-family-branding-invalid:accentColor");
            }

            // The global Id is namespaced by owner, so extension "acme.tools" with local id "chat"
            // gives "acme.tools/chat".
            result.Add(new LlmProviderFamilyContribution
            {
                ExtensionId = extensionId.Trim(),
                Id = extensionId.Trim() + "/" + localId,
                LocalId = localId,
                Label = label,
                Description = description,
                Branding = new LlmProviderFamilyBranding
                {
                    MonochromeSvg = monochrome,
                    ColorPng = color,
                    AccentColor = accent,
                },
            });
        }
        return result;
    }

    /// <summary>Parses metadata-only LLM provider v2 references.</summary>
    public static IReadOnlyList<LlmProviderContribution> ReadV2References(
        JsonElement contributions,
        string extensionId)
    {
        // Every provider item must be an object whose keys all appear in V2ReferenceProperties;
        // any other key throws with its name in the error code.
        ArgumentException.ThrowIfNullOrWhiteSpace(extensionId);
        if (contributions.ValueKind != JsonValueKind.Object ||
            !contributions.TryGetProperty("llmProviders", out var providers) ||
            providers.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var result = new List<LlmProviderContribution>();
        foreach (var provider in providers.EnumerateArray())
        {
            if (provider.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException("contribution-v2-reference-invalid:llmProviders:shape");
            }
            // Only the first unknown key, in document order, is reported.
            var unknownProperty = provider.EnumerateObject()
                .Select(property => property.Name)
                .FirstOrDefault(name => !V2ReferenceProperties.Contains(name));
            if (unknownProperty is not null)
            {
                throw new InvalidOperationException("contribution-v2-reference-invalid:llmProviders:" + unknownProperty);
            }
            // The id is read loosely first, so a missing or blank id gives the ":id" code before
            // familyId is checked; its format is checked afterwards, on the trimmed value.
            var localId = GetString(provider, "id");
            if (string.IsNullOrWhiteSpace(localId))
            {
                throw new InvalidOperationException("contribution-v2-reference-invalid:llmProviders:id");
            }
            var familyId = RequiredString(provider, "familyId", "contribution-v2-reference-invalid:llmProviders:familyId");
            // The family must be a namespaced id, matching the "owner/local" form that
            // ReadProviderFamilies produces.
            if (!LlmProviderContributionContract.IsNamespacedProviderId(familyId))
            {
                throw new InvalidOperationException("contribution-v2-reference-invalid:llmProviders:familyId");
            }
            if (!LlmProviderContributionContract.IsLocalIdentifier(localId.Trim(), maximumLength: 128))
            {
                throw new InvalidOperationException("contribution-v2-reference-invalid:llmProviders:id");
            }
            // Unlike in ReadContributions, authMethods and execution are mandatory here, and at
            // least one auth method must be declared.
            var authMethods = ReadAuthMethods(provider, localId.Trim());
            if (authMethods.Count == 0)
            {
                throw new InvalidOperationException("contribution-v2-reference-invalid:llmProviders:authMethods");
            }
            var execution = ReadExecution(provider, localId.Trim());
            // The derived fields follow from the trimmed local id. Extension "acme.tools" with id
            // "fast" gets the label "fast", the implementation id "acme.tools.fast" and the secret
            // scope "acme.tools/fast". The contract id is fixed.
            var id = localId.Trim();
            result.Add(new LlmProviderContribution
            {
                ExtensionId = extensionId,
                Id = id,
                FamilyId = familyId,
                AuthMethods = authMethods,
                Execution = execution,
                Label = id,
                ContractId = "dramenex.adapter.llm.v1",
                ImplementationId = extensionId.Trim() + "." + id,
                SecretScope = extensionId.Trim() + "/" + id,
                AccountStatus = ReadAccountStatus(provider),
                Raw = provider.Clone(),
            });
        }
        return result;
    }

    /// <summary>
    /// Strict reader for a provider's "authMethods" array. Each element must pass every check, and
    /// any failure aborts the whole provider. An empty array returns an empty list.
    /// </summary>
    private static IReadOnlyList<LlmProviderAuthMethod> ReadAuthMethods(
        JsonElement provider,
        string providerId)
    {
        if (!provider.TryGetProperty("authMethods", out var array) ||
            array.ValueKind != JsonValueKind.Array)
        {
            // The error code uses the v2 prefix even when this is reached from ReadContributions.
            throw new InvalidOperationException("contribution-v2-reference-invalid:llmProviders:" + providerId + ":authMethods");
        }
        // Auth method ids must be unique within one provider, using ordinal comparison.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<LlmProviderAuthMethod>();
        foreach (var element in array.EnumerateArray())
        {
            EnsureOnlyProperties(
                element,
                "provider-auth-method-invalid",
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
            var id = RequiredString(element, "id", "provider-auth-method-invalid:id");
            // The format check and the duplicate check share one error code, which names the
            // provider and the method id.
            if (!LlmProviderContributionContract.IsLocalIdentifier(id, maximumLength: 64) ||
                !ids.Add(id))
            {
                throw new InvalidOperationException("provider-auth-method-invalid:id:" + providerId + ":" + id);
            }
            var label = RequiredString(element, "label", "provider-auth-method-invalid:label");
            if (label.Length > 80)
            {
                throw new InvalidOperationException("provider-auth-method-invalid:label");
            }
            var description = OptionalString(element, "description", "provider-auth-method-invalid:description");
            if ((description?.Length ?? 0) > 300)
            {
                throw new InvalidOperationException("provider-auth-method-invalid:description");
            }
            var kind = RequiredString(element, "kind", "provider-auth-method-invalid:kind");
            var flow = RequiredString(element, "flow", "provider-auth-method-invalid:flow");
            var protocol = RequiredString(element, "protocol", "provider-auth-method-invalid:protocol");
            // Kind and flow must each be supported and also form a supported pair. The protocol
            // may be a supported built-in name or any namespaced id.
            if (!LlmProviderContributionContract.SupportedProviderAuthKinds.Contains(kind, StringComparer.Ordinal) ||
                !LlmProviderContributionContract.SupportedProviderAuthFlows.Contains(flow, StringComparer.Ordinal) ||
                !LlmProviderContributionContract.IsSupportedProviderAuthKindFlow(kind, flow) ||
                (!LlmProviderContributionContract.SupportedProviderAuthProtocols.Contains(protocol, StringComparer.Ordinal) &&
                    !LlmProviderContributionContract.IsNamespacedProviderId(protocol)))
            {
                throw new InvalidOperationException("provider-auth-method-invalid:protocol-flow-kind:" + providerId + ":" + id);
            }
            // Transports and supported environments must each list at least one allowed value.
            var transports = ReadRequiredStringArray(element, "transports", "provider-auth-method-invalid:transports", requireOne: true);
            if (transports.Any(transport => !LlmProviderContributionContract.SupportedProviderAuthTransports.Contains(transport, StringComparer.Ordinal)))
            {
                throw new InvalidOperationException("provider-auth-method-invalid:transport:" + providerId + ":" + id);
            }
            var environments = ReadRequiredStringArray(element, "supportedEnvironments", "provider-auth-method-invalid:supportedEnvironments", requireOne: true);
            if (environments.Any(environment => !LlmProviderContributionContract.SupportedProviderEnvironments.Contains(environment, StringComparer.Ordinal)))
            {
                throw new InvalidOperationException("provider-auth-method-invalid:environment:" + providerId + ":" + id);
            }
            // Required capabilities and credential bindings may be empty arrays, but the key must
            // still be present.
            var capabilities = ReadRequiredStringArray(element, "requiredCapabilities", "provider-auth-method-invalid:requiredCapabilities");
            ValidateRequiredCapabilities(capabilities, "provider-auth-method-invalid:requiredCapability");
            var bindings = ReadRequiredStringArray(element, "credentialBindings", "provider-auth-method-invalid:credentialBindings");
            // Bindings must satisfy IsCredentialBinding, for example "api_key" passes and "1key"
            // fails.
            if (bindings.Any(binding => !IsCredentialBinding(binding)))
            {
                throw new InvalidOperationException("provider-auth-method-invalid:credentialBinding:" + providerId + ":" + id);
            }
            result.Add(new LlmProviderAuthMethod
            {
                Id = id,
                Label = label,
                Description = description,
                Kind = kind,
                Flow = flow,
                Protocol = protocol,
                Transports = transports,
                SupportedEnvironments = environments,
                RequiredCapabilities = capabilities,
                CredentialBindings = bindings,
            });
        }
        return result;
    }

    /// <summary>
    /// Strict reader for a provider's "execution" object, which may hold only target,
    /// supportedEnvironments and requiredCapabilities.
    /// </summary>
    private static LlmProviderExecutionDeclaration ReadExecution(
        JsonElement provider,
        string providerId)
    {
        if (!provider.TryGetProperty("execution", out var execution) ||
            execution.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("contribution-v2-reference-invalid:llmProviders:" + providerId + ":execution");
        }
        EnsureOnlyProperties(
            execution,
            "provider-execution-invalid",
            "target",
            "supportedEnvironments",
            "requiredCapabilities");
        var target = RequiredString(execution, "target", "provider-execution-invalid:target");
        // The target must be one of the supported execution targets, compared by ordinal string
        // comparison.
        if (!LlmProviderContributionContract.SupportedProviderExecutionTargets.Contains(target, StringComparer.Ordinal))
        {
            throw new InvalidOperationException("provider-execution-invalid:target:" + providerId);
        }
        // At least one environment is required; the capabilities list may be empty.
        var environments = ReadRequiredStringArray(execution, "supportedEnvironments", "provider-execution-invalid:supportedEnvironments", requireOne: true);
        if (environments.Any(environment => !LlmProviderContributionContract.SupportedProviderEnvironments.Contains(environment, StringComparer.Ordinal)))
        {
            throw new InvalidOperationException("provider-execution-invalid:environment:" + providerId);
        }
        var capabilities = ReadRequiredStringArray(execution, "requiredCapabilities", "provider-execution-invalid:requiredCapabilities");
        ValidateRequiredCapabilities(capabilities, "provider-execution-invalid:requiredCapability");
        return new LlmProviderExecutionDeclaration
        {
            Target = target,
            SupportedEnvironments = environments,
            RequiredCapabilities = capabilities,
        };
    }

    /// <summary>
    /// Reads one branding asset object holding exactly path, mediaType and digest. Each error code
    /// includes the property name so the failing slot is identifiable.
    /// </summary>
    private static LlmProviderAssetReference ReadAssetReference(
        JsonElement branding,
        string property,
        string expectedMediaType)
    {
        if (!branding.TryGetProperty(property, out var asset) ||
            asset.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("provider-family-asset-invalid:" + property + ":shape");
        }
        EnsureOnlyProperties(
            asset,
            "provider-family-asset-invalid",
            "path",
            "mediaType",
            "digest");
        // The path is only required to be a non-empty string without surrounding whitespace; no
        // further path format is enforced in this method.
        var path = RequiredString(asset, "path", "provider-family-asset-invalid:" + property + ":path");
        var mediaType = RequiredString(asset, "mediaType", "provider-family-asset-invalid:" + property + ":mediaType");
        var digest = RequiredString(asset, "digest", "provider-family-asset-invalid:" + property + ":digest");
        // A wrong media type and a non-canonical digest share the ":metadata" error code.
        if (!string.Equals(mediaType, expectedMediaType, StringComparison.Ordinal) ||
            !PackageDigest.IsCanonical(digest))
        {
            throw new InvalidOperationException("provider-family-asset-invalid:" + property + ":metadata");
        }
        return new LlmProviderAssetReference
        {
            Path = path,
            MediaType = mediaType,
            Digest = digest,
        };
    }

    /// <summary>
    /// Throws the given code as soon as one capability is not supported; an empty sequence passes.
    /// </summary>
    private static void ValidateRequiredCapabilities(
        IEnumerable<string> capabilities,
        string errorCode)
    {
        if (capabilities.Any(capability =>
            !LlmProviderContributionContract.IsSupportedProviderCapability(capability)))
        {
            throw new InvalidOperationException(errorCode);
        }
    }

    /// <summary>
    /// Shared strict array reader. The property must exist and be an array, and when requireOne is
    /// set it must be non-empty. Each item must be a non-empty string without leading or trailing
    /// whitespace, and ordinal duplicates are rejected. Order is preserved.
    /// </summary>
    private static IReadOnlyList<string> ReadRequiredStringArray(
        JsonElement element,
        string property,
        string errorCode,
        bool requireOne = false)
    {
        if (!element.TryGetProperty(property, out var array) ||
            array.ValueKind != JsonValueKind.Array ||
            (requireOne && array.GetArrayLength() == 0))
        {
            throw new InvalidOperationException(errorCode);
        }
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in array.EnumerateArray())
        {
            // Whitespace-only items fail because they differ from their trimmed form, for example
            // " " against "", and ["a", "a"] fails on the second "a".
            if (item.ValueKind != JsonValueKind.String ||
                item.GetString() is not { Length: > 0 } value ||
                value != value.Trim() ||
                !seen.Add(value))
            {
                throw new InvalidOperationException(errorCode);
            }
            result.Add(value);
        }
        return result;
    }

    /// <summary>
    /// Whitelists property names with case-sensitive matching; "ID" is not accepted where "id" is
    /// allowed.
    /// </summary>
    private static void EnsureOnlyProperties(
        JsonElement element,
        string errorCode,
        params string[] allowed)
    {
        // Non-objects fail with the ":shape" suffix, so callers can use this as their object-shape
        // check too.
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException(errorCode + ":shape");
        }

        var allowedSet = new HashSet<string>(allowed, StringComparer.Ordinal);
        // Reports the first disallowed name in document order as a suffix of the error code.
        if (element.EnumerateObject()
            .Select(property => property.Name)
            .FirstOrDefault(name => !allowedSet.Contains(name)) is { } unknown)
        {
            throw new InvalidOperationException(errorCode + ":" + unknown);
        }
    }

    /// <summary>
    /// Accepts only a JSON string that is non-empty and has no leading or trailing whitespace, so "
    /// " and " x" both throw. A JSON null also throws.
    /// </summary>
    private static string RequiredString(
        JsonElement element,
        string property,
        string errorCode)
    {
        if (!element.TryGetProperty(property, out var value) ||
            value.ValueKind != JsonValueKind.String ||
            value.GetString() is not { Length: > 0 } result ||
            result != result.Trim())
        {
            throw new InvalidOperationException(errorCode);
        }
        return result;
    }

    /// <summary>
    /// An absent property gives null. A present one must be a string without surrounding
    /// whitespace, but unlike RequiredString it may be empty. A JSON null is rejected because its
    /// kind is not String.
    /// </summary>
    private static string? OptionalString(
        JsonElement element,
        string property,
        string errorCode)
    {
        if (!element.TryGetProperty(property, out var value))
        {
            return null;
        }
        if (value.ValueKind != JsonValueKind.String ||
            value.GetString() is not { } result ||
            result != result.Trim())
        {
            throw new InvalidOperationException(errorCode);
        }
        return result;
    }

    /// <summary>
    /// Exactly seven characters: "#" followed by six hex digits in either case, for example
    /// "#1A2b3C".
    /// </summary>
    private static bool IsOpaqueHexColor(string color) =>
        color.Length == 7 &&
        color[0] == '#' &&
        color[1..].All(Uri.IsHexDigit);

    /// <summary>
    /// One to 64 characters, starting with an ASCII letter, followed by ASCII letters, digits, '-'
    /// or '_'.
    /// </summary>
    private static bool IsCredentialBinding(string value) =>
        value.Length is > 0 and <= 64 &&
        char.IsAsciiLetter(value[0]) &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');

    /// <summary>
    /// Lenient reader: a missing or non-array "credentialFields" gives an empty list, and fields
    /// lacking id, label or type are skipped.
    /// </summary>
    private static IReadOnlyList<LlmProviderCredentialField> ReadCredentialFields(JsonElement provider)
    {
        if (!provider.TryGetProperty("credentialFields", out var fields) || fields.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var result = new List<LlmProviderCredentialField>();
        foreach (var field in fields.EnumerateArray())
        {
            if (field.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var id = GetString(field, "id");
            var label = GetString(field, "label");
            var type = GetString(field, "type");
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(type))
            {
                continue;
            }

            result.Add(new LlmProviderCredentialField
            {
                Id = id.Trim(),
                Label = label.Trim(),
                Type = type.Trim(),
                Required = GetBool(field, "required"),
                Secret = GetBool(field, "secret"),
                HelpText = GetString(field, "helpText"),
                DefaultValue = GetString(field, "defaultValue"),
            });
        }

        return result;
    }

    /// <summary>
    /// Returns null when "modelDiscovery" is absent, is not an object, or has a blank kind.
    /// </summary>
    private static LlmProviderModelDiscovery? ReadModelDiscovery(JsonElement provider)
    {
        if (!provider.TryGetProperty("modelDiscovery", out var discovery) || discovery.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var kind = GetString(discovery, "kind");
        if (string.IsNullOrWhiteSpace(kind))
        {
            return null;
        }

        return new LlmProviderModelDiscovery
        {
            Kind = kind.Trim(),
            Path = GetString(discovery, "path")?.Trim() is { Length: > 0 } path ? path : "/models",
        };
    }

    /// <summary>
    /// Never returns null: a missing or non-object "modelRouting" yields a default instance.
    /// </summary>
    private static LlmProviderModelRouting ReadModelRouting(JsonElement provider)
    {
        if (!provider.TryGetProperty("modelRouting", out var routing) || routing.ValueKind != JsonValueKind.Object)
        {
            return new LlmProviderModelRouting();
        }

        return new LlmProviderModelRouting
        {
            Families = ReadStringArray(routing, "families"),
            Patterns = ReadStringArray(routing, "patterns"),
            ServesAllFamilies = GetBool(routing, "servesAllFamilies"),
        };
    }

    /// <summary>
    /// An absent "accountStatus" gives null; a present one is validated strictly and throws on any
    /// problem.
    /// </summary>
    private static LlmProviderAccountStatusDeclaration? ReadAccountStatus(JsonElement provider)
    {
        if (!provider.TryGetProperty("accountStatus", out var value))
        {
            return null;
        }
        // Only the four listed keys are allowed, and a non-object value fails here with the
        // ":shape" code.
        EnsureOnlyProperties(
            value,
            "provider-account-status-invalid",
            "interfaceVersion",
            "requiredScopes",
            "requiredCapabilities",
            "credentialBindings");
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("provider-account-status-invalid:shape");
        }
        // The interface version must be a non-blank string and is stored trimmed; unlike
        // RequiredString, surrounding whitespace is tolerated.
        var interfaceVersion = GetString(value, "interfaceVersion");
        if (string.IsNullOrWhiteSpace(interfaceVersion))
        {
            throw new InvalidOperationException("provider-account-status-invalid:interfaceVersion");
        }
        // Each list may be omitted, but a list that is present must pass the strict array checks,
        // and an empty one is allowed.
        var scopes = OptionalStringArray(value, "requiredScopes", "provider-account-status-invalid:requiredScopes");
        var capabilities = OptionalStringArray(value, "requiredCapabilities", "provider-account-status-invalid:requiredCapabilities");
        ValidateRequiredCapabilities(capabilities, "provider-account-status-invalid:requiredCapability");
        var bindings = OptionalStringArray(value, "credentialBindings", "provider-account-status-invalid:credentialBindings");
        if (bindings.Any(binding => !IsCredentialBinding(binding)))
        {
            throw new InvalidOperationException("provider-account-status-invalid:credentialBinding");
        }
        return new LlmProviderAccountStatusDeclaration
        {
            InterfaceVersion = interfaceVersion.Trim(),
            RequiredScopes = scopes,
            RequiredCapabilities = capabilities,
            CredentialBindings = bindings,
        };
    }

    /// <summary>
    /// Treats an absent property as an empty list. A present one, including a JSON null, goes
    /// through the strict reader without requireOne.
    /// </summary>
    private static IReadOnlyList<string> OptionalStringArray(
        JsonElement element,
        string property,
        string errorCode)
    {
        if (!element.TryGetProperty(property, out _))
        {
            return [];
        }
        return ReadRequiredStringArray(element, property, errorCode);
    }

    /// <summary>
    /// Builds a map from model name to catalog entry; non-object entries and blank names are
    /// skipped.
    /// </summary>
    private static IReadOnlyDictionary<string, ModelCatalogEntry> ReadModelCatalog(JsonElement provider)
    {
        if (!provider.TryGetProperty("modelCatalog", out var catalog) || catalog.ValueKind != JsonValueKind.Object)
        {
            return new Dictionary<string, ModelCatalogEntry>();
        }

        // Keys are trimmed and compared case-insensitively, so "Model-A" and " model-a" collide
        // and the entry read later replaces the earlier one.
        var result = new Dictionary<string, ModelCatalogEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var model in catalog.EnumerateObject())
        {
            if (model.Value.ValueKind != JsonValueKind.Object || string.IsNullOrWhiteSpace(model.Name))
            {
                continue;
            }

            var value = model.Value;
            result[model.Name.Trim()] = new ModelCatalogEntry
            {
                Modality = GetString(value, "modality"),
                Listable = !value.TryGetProperty("listable", out var listable) || listable.ValueKind != JsonValueKind.False,
                Pricing = ReadModelPricing(value),
                Context = GetInt(value, "context"),
                MaxOutput = GetInt(value, "maxOutput"),
                Capabilities = ReadStringArray(value, "capabilities"),
            };
        }

        return result;
    }

    /// <summary>
    /// Returns null when "pricing" is missing or not an object. Each price is null when absent or
    /// not a number.
    /// </summary>
    private static ModelPricing? ReadModelPricing(JsonElement entry)
    {
        if (!entry.TryGetProperty("pricing", out var pricing) || pricing.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return new ModelPricing
        {
            Input = GetDouble(pricing, "input"),
            Output = GetDouble(pricing, "output"),
            CacheRead = GetDouble(pricing, "cacheRead"),
            CacheWrite = GetDouble(pricing, "cacheWrite"),
        };
    }

    /// <summary>
    /// Yields null for non-integers or values outside the Int32 range, for example 1.5 or
    /// 3000000000.
    /// </summary>
    private static int? GetInt(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : null;

    private static double? GetDouble(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) ? number : null;

    /// <summary>
    /// Lenient string list: non-string and blank items are dropped, the rest are trimmed, and
    /// duplicates are kept.
    /// </summary>
    private static IReadOnlyList<string> ReadStringArray(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var result = new List<string>();
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String &&
                item.GetString()?.Trim() is { Length: > 0 } text)
            {
                result.Add(text);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the raw, untrimmed string, or null when the property is missing or not a JSON
    /// string.
    /// </summary>
    private static string? GetString(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// True only for a JSON literal true; false, missing or any other kind gives false.
    /// </summary>
    private static bool GetBool(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Keys allowed on a v2 provider reference. Several of them, such as component, configuration,
    /// world, targetApplications, placements and context, are not read by ReadV2References and
    /// survive only in Raw.
    /// </summary>
    internal static readonly HashSet<string> V2ReferenceProperties = new(StringComparer.Ordinal)
    {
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
        "accountStatus",
    };
}
