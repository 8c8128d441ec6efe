/*
 * Checks extension UI contributions, host materialization records and materialization request
 * vectors, all given as System.Text.Json elements, and reports the first rule each one breaks.
 * DiagnoseUiContribution runs a fixed sequence of checks and hands origin, component, asset, limit
 * and reference checks to private helpers, returning null only when all of them pass.
 * ValidateMaterialization checks the shape of one materialization record. EvaluateMaterialization
 * cross-checks a request against the installed package, an entitlement and a list of grants before
 * it returns allow. The only shared state is static regexes and lookup sets, which the shown code
 * only reads after initialization; Fail builds diagnostics with a pointer and message, and Deny
 * builds code-only ones.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Host-side fail-closed validation for UI presentation contributions and the
/// compiled materialization contract.
/// </summary>
public static class ExtensionUiTrust
{
    /// <summary>
    /// Length rule shared by the id patterns: one lead character plus 1 to 127 more, so the part
    /// after the prefix is 2 to 128 characters. "dramenex.product.a" fails, "dramenex.product.ab"
    /// matches.
    /// </summary>
    private static readonly Regex ProductPackage = new(
        "^dramenex\\.product\\.[a-z0-9][a-z0-9.-]{1,127}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Host surface ids follow the same tail rule after the "host.surface." prefix, so
    /// "host.surface.ed" matches and "host.surface.e" does not.
    /// </summary>
    private static readonly Regex HostSurface = new(
        "^host\\.surface\\.[a-z0-9][a-z0-9.-]{1,127}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Unprefixed id: lowercase letters, digits, dots and hyphens only, 2 to 128 characters, first
    /// character a letter or digit. Slashes, colons, underscores and uppercase letters cannot
    /// match.
    /// </summary>
    private static readonly Regex PackageLocal = new(
        "^[a-z0-9][a-z0-9.-]{1,127}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Exactly "sha256:" followed by 64 lowercase hex digits. The match is case-sensitive, so an
    /// uppercase hex digest or a "SHA256:" prefix fails.
    /// </summary>
    private static readonly Regex Digest = new(
        "^sha256:[0-9a-f]{64}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Application ids need the "app." prefix plus the same 2 to 128 character tail, for example
    /// "app.notes".
    /// </summary>
    private static readonly Regex AppId = new(
        "^app\\.[a-z0-9][a-z0-9.-]{1,127}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A theme placement is "settings.appearance" or "os.theme", optionally followed by dot
    /// segments. "os.theme.dark" matches. "os.themes" fails because only a dot or the end may
    /// follow the root, and "os.theme." fails because each segment needs at least one character.
    /// </summary>
    private static readonly Regex ThemePlacement = new(
        "^(settings\\.appearance|os\\.theme)(\\.[a-z0-9][a-z0-9.-]*)*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// productId values that count as signed host products, used by IsSignedHostProduct and by the
    /// productId check in ValidateMaterialization. The comparison is ordinal, so case must match
    /// exactly.
    /// </summary>
    private static readonly HashSet<string> ProductIds = new(System.StringComparer.Ordinal)
    {
        "dramenex-code", "dramenex-os", "dramenex-mobile", "dramenex-workflow-designer",
    };

    /// <summary>
    /// The only uiTier values accepted by any of the three public checks. Any other string,
    /// including a differently cased one such as "Theme", is rejected.
    /// </summary>
    private static readonly HashSet<string> AllUiTiers = new(System.StringComparer.Ordinal)
    {
        "declarative", "a2ui", "sandboxed-web", "theme", "native-privileged",
    };

    /// <summary>
    /// Tiers that run no backend runtime. DiagnoseUiComponent excludes sandboxed-web when it reads
    /// this set, so the effect is that declarative, a2ui and theme contributions may not name a
    /// component at all.
    /// </summary>
    private static readonly HashSet<string> RuntimeFreeTiers = new(System.StringComparer.Ordinal)
    {
        "declarative", "a2ui", "theme", "sandboxed-web",
    };

    /// <summary>
    /// Contribution kinds that are tied to one tier. "surfaces" has no entry, so surface
    /// contributions may declare any allowed tier, while a "themes" item that declares a2ui fails
    /// with ui_tier_kind_mismatch.
    /// </summary>
    private static readonly Dictionary<string, string> KindTier = new(System.StringComparer.Ordinal)
    {
        ["themes"] = "theme",
        ["a2ui"] = "a2ui",
        ["sandboxedWebUi"] = "sandboxed-web",
    };

    /// <summary>
    /// The contribution kinds reported by IsUiContributionKind.
    /// </summary>
    private static readonly HashSet<string> UiKinds = new(System.StringComparer.Ordinal)
    {
        "surfaces", "themes", "a2ui", "sandboxedWebUi",
    };

    /// <summary>
    /// The closed key set for a contribution object. Any other key fails before uiTier or
    /// placements are read.
    /// </summary>
    private static readonly HashSet<string> SurfaceKeys = new(System.StringComparer.Ordinal)
    {
        "id", "uiTier", "title", "component", "configuration", "world",
        "targetApplications", "placements", "context", "assets", "data", "actions",
        "origin", "limits", "compatibility",
    };

    /// <summary>
    /// Keys that receive the more specific dynamic_permission_field code. The check applies to
    /// contributions, materialization records and data/action references.
    /// </summary>
    private static readonly HashSet<string> DynamicPermissionFields = new(System.StringComparer.Ordinal)
    {
        "permissions", "permission", "grants", "grant", "requestedPermissions", "scope",
        "dynamicPermissions",
    };

    /// <summary>
    /// Forbidden contribution keys that name DOM lookups. They produce dom_selector instead of the
    /// generic unknown_field.
    /// </summary>
    private static readonly HashSet<string> DomFields = new(System.StringComparer.Ordinal)
    {
        "selector", "querySelector", "css", "xpath", "dom",
    };

    /// <summary>
    /// Forbidden contribution keys that point at scripts. They produce arbitrary_script_url.
    /// </summary>
    private static readonly HashSet<string> ScriptFields = new(System.StringComparer.Ordinal)
    {
        "script", "scriptUrl", "src", "href", "entryModule",
    };

    /// <summary>
    /// Media types allowed for assets of every tier except sandboxed-web. Theme assets are narrowed
    /// further in DiagnoseAssets.
    /// </summary>
    private static readonly HashSet<string> AssetMedia = new(System.StringComparer.Ordinal)
    {
        "text/html", "application/json", "image/png", "image/svg+xml", "image/webp",
        "application/json+a2ui", "application/json+theme-tokens",
    };

    /// <summary>
    /// Static field initializers run in textual order. This field must therefore stay below
    /// AssetMedia, or the builder would enumerate a field that is still null.
    /// </summary>
    private static readonly HashSet<string> SandboxedWebAssetMedia = BuildSandboxedWebAssetMedia();

    /// <summary>
    /// Copies AssetMedia into a new set and adds CSS and JavaScript, so only sandboxed-web assets
    /// may carry those two types and AssetMedia itself stays unchanged.
    /// </summary>
    private static HashSet<string> BuildSandboxedWebAssetMedia()
    {
        var set = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var m in AssetMedia)
        {
            set.Add(m);
        }
        set.Add("text/css");
        set.Add("text/javascript");
        return set;
    }

    /// <summary>
    /// The closed key set for a materialization record. Any other top-level key makes
    /// ValidateMaterialization fail.
    /// </summary>
    private static readonly HashSet<string> MaterializationKeys = new(System.StringComparer.Ordinal)
    {
        "contractKind", "accountId", "applicationId", "packageId", "packageDigest",
        "contributionId", "placement", "origin", "uiTier", "compositionKind", "productId",
        "decidedBy", "authorized", "code",
    };

    /// <summary>
    /// Request keys that would let a client state its own authority. Their mere presence makes
    /// EvaluateMaterialization deny, whatever their value.
    /// </summary>
    private static readonly HashSet<string> ClientAuthorityFields = new(System.StringComparer.Ordinal)
    {
        "authorized", "authorizationTicket", "resolvedApplications", "grantedEntitlements",
        "grants", "entitlement", "trustTier",
    };

    /// <summary>
    /// A grant object may carry only these two keys. Any extra key is denied as
    /// dynamic_permission_field.
    /// </summary>
    private static readonly HashSet<string> GrantKeys = new(System.StringComparer.Ordinal)
    {
        "contributionId", "placement",
    };

    /// <summary>
    /// Inclusive integer ranges for the limits object. For example, maxTreeDepth 32 passes and 33
    /// fails, and maxAssetBytes accepts values up to 1048576.
    /// </summary>
    private static readonly Dictionary<string, (int Min, int Max)> LimitBounds = new(System.StringComparer.Ordinal)
    {
        ["maxTreeDepth"] = (1, 32),
        ["maxNodes"] = (1, 4096),
        ["maxStringBytes"] = (1, 65536),
        ["maxAssetBytes"] = (1, 1048576),
        ["maxAssets"] = (1, 32),
    };

    /// <summary>
    /// Ordinal lookup, so "themes" is a UI kind and "Themes" is not.
    /// </summary>
    public static bool IsUiContributionKind(string kind) => UiKinds.Contains(kind);

    /// <summary>
    /// True only for a package that carries first-party product composition:
    /// signed-host-product, dramenex.product.* id, and a known productId.
    /// Reverse-DNS extension ids and publisher signatures never qualify.
    /// </summary>
    public static bool IsSignedHostProduct(JsonElement document)
    {
        // TryGetProperty requires an object, so a non-object document throws here instead of
        // returning false. A compatibility value that is missing or is not an object yields false.
        if (!document.TryGetProperty("compatibility", out var compat)
            || compat.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (Text(compat, "compositionKind") != "signed-host-product")
        {
            return false;
        }
        // A missing id becomes an empty string and fails the pattern. Text still throws if id is
        // present but is not a string.
        var packageId = Text(document, "id") ?? "";
        if (!ProductPackage.IsMatch(packageId))
        {
            return false;
        }
        var productId = Text(compat, "productId") ?? "";
        if (!ProductIds.Contains(productId))
        {
            return false;
        }
        // Only the presence of a non-blank packageSignature string is tested. It is read after the
        // id and productId checks have passed.
        return !string.IsNullOrWhiteSpace(Text(compat, "packageSignature"));
    }

    /// <summary>
    /// Checks one contribution item from the package document and returns the first failure, or
    /// null when all checks pass. kind selects the required tier, components is the package's
    /// component list, and the three id sets resolve configuration, action and data references.
    /// pointer is the JSON pointer prefix used in every failure.
    /// </summary>
    public static ExtensionContractDiagnostic? DiagnoseUiContribution(
        JsonElement document,
        JsonElement item,
        string kind,
        JsonElement components,
        HashSet<string> configurationIds,
        HashSet<string> actionIds,
        HashSet<string> dataIds,
        string pointer)
    {
        // Every later step reads properties, so a non-object item is rejected before any of them
        // runs.
        if (item.ValueKind != JsonValueKind.Object)
        {
            return Fail("not_object", pointer, "UI contribution must be an object");
        }

        // Keys are checked before uiTier. An item that has {"selector": ...} and no uiTier
        // therefore fails with dom_selector, not missing_ui_tier.
        foreach (var prop in item.EnumerateObject())
        {
            if (!SurfaceKeys.Contains(prop.Name))
            {
                if (DynamicPermissionFields.Contains(prop.Name))
                {
                    return Fail("dynamic_permission_field", $"{pointer}/{prop.Name}",
                        "UI contributions cannot declare dynamic permission fields");
                }
                if (DomFields.Contains(prop.Name))
                {
                    return Fail("dom_selector", $"{pointer}/{prop.Name}",
                        "DOM selectors are not a UI contribution surface");
                }
                if (ScriptFields.Contains(prop.Name))
                {
                    return Fail("arbitrary_script_url", $"{pointer}/{prop.Name}",
                        "arbitrary script URLs are not allowed");
                }
                return Fail("unknown_field", $"{pointer}/{prop.Name}", $"unknown field {prop.Name}");
            }
        }

        // Text returns null for a missing key or JSON null, so both cases land in missing_ui_tier.
        // Blank strings fail here too.
        var uiTier = Text(item, "uiTier");
        if (string.IsNullOrWhiteSpace(uiTier))
        {
            return Fail("missing_ui_tier", $"{pointer}/uiTier",
                "UI contributions require an explicit UI tier");
        }
        if (!AllUiTiers.Contains(uiTier))
        {
            return Fail("forbidden_ui_tier", $"{pointer}/uiTier", $"UI tier {uiTier} is not allowed");
        }
        // Kinds without a KindTier entry skip this test. Example: kind "sandboxedWebUi" with
        // uiTier "declarative" fails because the kind expects "sandboxed-web".
        if (KindTier.TryGetValue(kind, out var expectedTier) && uiTier != expectedTier)
        {
            return Fail("ui_tier_kind_mismatch", $"{pointer}/uiTier",
                $"{kind} must declare uiTier {expectedTier}");
        }
        // The tier alone is not enough. The whole package must pass IsSignedHostProduct before any
        // item can use native-privileged.
        if (uiTier == "native-privileged" && !IsSignedHostProduct(document))
        {
            return Fail("forbidden_ui_tier", $"{pointer}/uiTier",
                "native-privileged is allowed only for signed first-party product composition, not publisher trust");
        }

        // The key must hold a non-empty array. An empty array, a single string or a missing key
        // all fail.
        if (!item.TryGetProperty("placements", out var placements)
            || placements.ValueKind != JsonValueKind.Array
            || placements.GetArrayLength() < 1)
        {
            return Fail("invalid_placement", $"{pointer}/placements",
                "UI contributions require at least one host-known placement");
        }

        var placementIndex = 0;
        foreach (var placement in placements.EnumerateArray())
        {
            var placementPointer = $"{pointer}/placements/{placementIndex}";
            // GetString returns null only for JSON null, which gives the "must be a string"
            // failure. A number or an object element makes GetString throw instead.
            var value = placement.GetString();
            if (value is null)
            {
                return Fail("invalid_placement", placementPointer, "placement must be a string");
            }
            // The selector test runs before the known-slot test, so a value such as "#sidebar" is
            // reported as dom_selector and not as an unknown slot.
            if (IsDomSelector(value))
            {
                return Fail("dom_selector", placementPointer, "DOM selectors are not host placements");
            }
            // For theme items the placement must fit ThemePlacement and must also pass the
            // host-known check below. Both tests are required.
            if (uiTier == "theme" && !ThemePlacement.IsMatch(value))
            {
                return Fail("invalid_placement", placementPointer,
                    "theme placements are settings.appearance or os.theme");
            }
            if (!ExtensionUiPlacements.IsKnown(value))
            {
                return Fail("invalid_placement", placementPointer,
                    $"placement {value} is not a host-known slot");
            }
            // The index feeds only the pointer. It is incremented after the checks, so a failure
            // names the element that failed, for example ".../placements/1".
            placementIndex++;
        }

        // The helpers run in this order: origin, component, assets. Each returns null on success,
        // so only the first failing helper is reported.
        if (DiagnoseOrigin(item, uiTier, pointer) is { } originReject)
        {
            return originReject;
        }
        if (DiagnoseUiComponent(item, uiTier, components, pointer) is { } componentReject)
        {
            return componentReject;
        }
        if (DiagnoseAssets(item, uiTier, pointer) is { } assetReject)
        {
            return assetReject;
        }
        // SurfaceKeys admits "world" only so it can be rejected here with a specific code. Any
        // value fails, including null.
        if (item.TryGetProperty("world", out _))
        {
            return Fail("declarative_runtime", $"{pointer}/world",
                "UI tiers must not declare a backend WIT world");
        }

        // A compatibility value that is not an object is skipped silently and does not fail.
        if (item.TryGetProperty("compatibility", out var compatibility)
            && compatibility.ValueKind == JsonValueKind.Object)
        {
            // Only a numeric schema is compared. A string schema passes unchecked, and a
            // non-integer number such as 2.5 makes GetInt32 throw.
            if (compatibility.TryGetProperty("schema", out var schema)
                && schema.ValueKind == JsonValueKind.Number && schema.GetInt32() != 2)
            {
                return Fail("incompatible_ui_bridge", $"{pointer}/compatibility/schema",
                    "UI contribution schema must be 2");
            }
            // Only a literal true fails. false, null or a missing key pass.
            if (compatibility.TryGetProperty("requiresRuntime", out var requires)
                && requires.ValueKind == JsonValueKind.True)
            {
                return Fail("declarative_runtime", $"{pointer}/compatibility/requiresRuntime",
                    "declarative UI tiers need no backend runtime");
            }
            // The package-level compatibility object is read through Text, which returns null when
            // that value is not an object. The item's uiBridge is compared only when both values
            // are non-blank, so either side may omit it.
            var compatUiBridge = document.TryGetProperty("compatibility", out var parentCompat)
                ? Text(parentCompat, "uiBridge")
                : null;
            var itemUiBridge = Text(compatibility, "uiBridge");
            if (!string.IsNullOrWhiteSpace(itemUiBridge) && !string.IsNullOrWhiteSpace(compatUiBridge)
                && itemUiBridge != compatUiBridge)
            {
                return Fail("incompatible_ui_bridge", $"{pointer}/compatibility/uiBridge",
                    "contribution uiBridge does not match package compatibility");
            }
        }

        // DiagnoseLimits accepts JSON null, so "limits": null passes. A missing limits key is
        // never checked.
        if (item.TryGetProperty("limits", out var limits)
            && DiagnoseLimits(limits, $"{pointer}/limits") is { } limitReject)
        {
            return limitReject;
        }

        // A non-string configuration value makes GetString throw. JSON null skips the reference
        // check.
        if (item.TryGetProperty("configuration", out var configuration))
        {
            var configurationId = configuration.GetString();
            if (configurationId is not null)
            {
                // The colon test comes first, so "other:theme" gives cross_package_reference even
                // if "other:theme" happened to be a known configuration id.
                if (configurationId.Contains(':'))
                {
                    return Fail("cross_package_reference", $"{pointer}/configuration",
                        "configuration references cannot name another package");
                }
                if (!configurationIds.Contains(configurationId))
                {
                    return Fail("dangling_configuration", $"{pointer}/configuration",
                        $"contribution references missing configuration {configurationId}");
                }
            }
        }

        // References are checked last: data first, then actions.
        return DiagnoseRefs(item, actionIds, dataIds, pointer);
    }

    /// <summary>
    /// Checks a host-written materialization record field by field and stops at the first failure.
    /// On success the diagnostic has a true flag and null code, pointer and message, unlike the
    /// "allow" code from EvaluateMaterialization.
    /// </summary>
    public static ExtensionContractDiagnostic ValidateMaterialization(JsonElement document)
    {
        if (document.ValueKind != JsonValueKind.Object)
        {
            return Fail("not_object", "/", "document must be an object");
        }
        // The contract kind is tested before the key scan, so a record of another kind fails as
        // unknown_document even if it also has extra keys.
        if (Text(document, "contractKind") != "ui-materialization")
        {
            return Fail("unknown_document", "/contractKind", "unrecognized UI materialization contract");
        }
        foreach (var prop in document.EnumerateObject())
        {
            if (!MaterializationKeys.Contains(prop.Name))
            {
                // trustTier is not in DynamicPermissionFields but gets the same code here. Every
                // other extra key is unknown_property.
                if (DynamicPermissionFields.Contains(prop.Name) || prop.Name == "trustTier")
                {
                    return Fail("dynamic_permission_field", $"/{prop.Name}",
                        "materialization cannot carry dynamic permission or trust fields");
                }
                return Fail("unknown_property", $"/{prop.Name}", "extra properties are not authority");
            }
        }
        if (string.IsNullOrWhiteSpace(Text(document, "accountId")))
        {
            return Fail("missing_account", "/accountId", "accountId is required");
        }
        var applicationId = Text(document, "applicationId");
        // The applicationId must match AppId, so "notes" without the "app." prefix fails as
        // missing_application.
        if (applicationId is null || !AppId.IsMatch(applicationId))
        {
            return Fail("missing_application", "/applicationId", "applicationId is required");
        }
        if (string.IsNullOrWhiteSpace(Text(document, "packageId")))
        {
            return Fail("missing_package", "/packageId", "packageId is required");
        }
        var packageDigest = Text(document, "packageDigest");
        if (packageDigest is null || !Digest.IsMatch(packageDigest))
        {
            return Fail("missing_digest", "/packageDigest", "packageDigest is required");
        }
        var contributionId = Text(document, "contributionId");
        // contributionId must be a package-local id such as "main-panel". A value like "pkg:panel"
        // cannot match the pattern and is reported as a cross-package reference.
        if (contributionId is null || !PackageLocal.IsMatch(contributionId) || contributionId.Contains(':'))
        {
            return Fail("cross_package_reference", "/contributionId",
                "contributionId must be package-local");
        }
        var placement = Text(document, "placement");
        if (placement is null || !ExtensionUiPlacements.IsKnown(placement) || IsDomSelector(placement))
        {
            return Fail("invalid_placement", "/placement", "placement is not a host-known slot");
        }
        var origin = Text(document, "origin");
        // The "is not (... or ...)" pattern also rejects null, so a missing origin fails here.
        if (origin is not ("product" or "extension-package"))
        {
            return Fail("invalid_origin", "/origin", "origin must be host-assigned product or extension-package");
        }
        var uiTier = Text(document, "uiTier");
        if (uiTier is null || !AllUiTiers.Contains(uiTier))
        {
            return Fail("forbidden_ui_tier", "/uiTier", "UI tier is not allowed");
        }
        var compositionKind = Text(document, "compositionKind");
        if (compositionKind is not ("marketplace" or "signed-host-product"))
        {
            return Fail("forbidden_product_composition", "/compositionKind",
                "compositionKind is required");
        }
        // Any value other than exactly "host", including a missing one, fails.
        if (Text(document, "decidedBy") != "host")
        {
            return Fail("client_claimed_authority", "/decidedBy", "only the host may decide UI materialization");
        }
        // Only the JSON type is checked here. Both true and false are valid records, and a string
        // "true" fails.
        if (!document.TryGetProperty("authorized", out var authorized)
            || authorized.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return Fail("missing_authorized", "/authorized", "authorized is required");
        }
        // This applies whatever authorized is. A native-privileged record with extension-package
        // origin fails even when authorized is false.
        if (uiTier == "native-privileged")
        {
            if (origin != "product" || compositionKind != "signed-host-product")
            {
                return Fail("forbidden_ui_tier", "/uiTier",
                    "native-privileged materialization requires product origin and signed-host-product composition");
            }
        }
        // The dramenex.product.* test runs only when authorized is true. A native-privileged
        // record with authorized false passes with any non-blank packageId.
        if (uiTier == "native-privileged" && authorized.ValueKind == JsonValueKind.True)
        {
            // Host may authorize only dramenex.product.* packages.
            if (!ProductPackage.IsMatch(Text(document, "packageId") ?? ""))
            {
                return Fail("forbidden_ui_tier", "/packageId",
                    "native-privileged is reserved for dramenex.product.* packages");
            }
        }
        // productId is checked only for signed-host-product records that carry the key. A
        // marketplace record's productId, or a signed record without one, is not checked against
        // ProductIds.
        if (compositionKind == "signed-host-product" && document.TryGetProperty("productId", out var productId))
        {
            if (!ProductIds.Contains(Text(document, "productId") ?? ""))
            {
                return Fail("forbidden_product_composition", "/productId",
                    "productId is not a signed host product");
            }
        }
        return new ExtensionContractDiagnostic(true, null, null, null);
    }

    /// <summary>
    /// Decides whether one request may materialize. vector must be an object with request,
    /// installed, entitlement and grants, otherwise TryGetProperty throws. Checks run in a fixed
    /// order and return the first denial code, with no pointer or message. The request is checked
    /// alone first, then against installed, then against entitlement, then against grants.
    /// </summary>
    public static ExtensionContractDiagnostic EvaluateMaterialization(JsonElement vector)
    {
        if (!vector.TryGetProperty("request", out var request) || request.ValueKind != JsonValueKind.Object)
        {
            return Deny("missing_request");
        }
        // Any key from ClientAuthorityFields denies, whatever its value, so a request carrying
        // "authorized": false is denied too.
        foreach (var prop in request.EnumerateObject())
        {
            if (ClientAuthorityFields.Contains(prop.Name))
            {
                return Deny("client_claimed_authority");
            }
        }
        if (request.TryGetProperty("authorized", out var authorized) && authorized.ValueKind == JsonValueKind.True)
        {
            return Deny("client_claimed_authority");
        }
        // origin and compositionKind are not in ClientAuthorityFields but are also refused on the
        // request. Both are read from the installed record further down.
        if (request.TryGetProperty("origin", out _) || request.TryGetProperty("compositionKind", out _)
            || request.TryGetProperty("trustTier", out _))
        {
            return Deny("client_claimed_authority");
        }
        if (string.IsNullOrWhiteSpace(Text(request, "accountId")))
        {
            return Deny("missing_account");
        }
        var applicationId = Text(request, "applicationId");
        // A missing or malformed applicationId is reported as application_mismatch, the same code
        // used later when the entitlement names a different application.
        if (applicationId is null || !AppId.IsMatch(applicationId))
        {
            return Deny("application_mismatch");
        }
        if (string.IsNullOrWhiteSpace(Text(request, "packageId")))
        {
            return Deny("missing_package");
        }
        var packageDigest = Text(request, "packageDigest");
        if (packageDigest is null || !Digest.IsMatch(packageDigest))
        {
            return Deny("missing_digest");
        }
        var contributionId = Text(request, "contributionId");
        if (contributionId is null || !PackageLocal.IsMatch(contributionId) || contributionId.Contains(':'))
        {
            return Deny("contribution_mismatch");
        }
        var placement = Text(request, "placement");
        // The selector test runs before the known-slot lookup, the reverse of
        // ValidateMaterialization. Both tests must still pass.
        if (placement is null || IsDomSelector(placement) || !ExtensionUiPlacements.IsKnown(placement))
        {
            return Deny("invalid_placement");
        }
        var uiTier = Text(request, "uiTier");
        if (uiTier is null || !AllUiTiers.Contains(uiTier))
        {
            return Deny("forbidden_ui_tier");
        }
        // The tier is validated before this line, so the theme placement rule applies only to a
        // recognized theme tier.
        if (uiTier == "theme" && !ThemePlacement.IsMatch(placement))
        {
            return Deny("invalid_placement");
        }
        // A missing or non-object installed record is reported as invalid_origin because the
        // origin cannot be established without it.
        if (!vector.TryGetProperty("installed", out var installed) || installed.ValueKind != JsonValueKind.Object)
        {
            return Deny("invalid_origin");
        }
        var installedOrigin = Text(installed, "origin");
        if (installedOrigin is not ("product" or "extension-package"))
        {
            return Deny("invalid_origin");
        }
        // The request's packageId is already known to be non-blank, so an installed record without
        // packageId never matches.
        if (Text(installed, "packageId") != Text(request, "packageId"))
        {
            return Deny("contribution_mismatch");
        }
        // The installed digest must equal the request digest exactly. The digest format was
        // checked earlier, so a valid digest that differs gives digest_mismatch.
        if (Text(installed, "packageDigest") != packageDigest)
        {
            return Deny("digest_mismatch");
        }
        // A missing compositionKind counts as marketplace. An installed record {origin: product}
        // with no composition therefore cannot back a native-privileged request.
        var installedComposition = Text(installed, "compositionKind") ?? "marketplace";
        // native-privileged needs all three conditions: product origin, signed-host-product
        // composition and a dramenex.product.* package id. For other tiers only a signed
        // composition paired with extension-package origin is denied.
        if (uiTier == "native-privileged")
        {
            if (installedOrigin != "product" || installedComposition != "signed-host-product"
                || !ProductPackage.IsMatch(Text(request, "packageId") ?? ""))
            {
                return Deny("forbidden_ui_tier");
            }
        }
        else if (installedComposition == "signed-host-product" && installedOrigin != "product")
        {
            return Deny("forbidden_product_composition");
        }

        // enabled must be the literal true. false, a string "true" or a missing key all give
        // missing_entitlement.
        if (!vector.TryGetProperty("entitlement", out var entitlement)
            || entitlement.ValueKind != JsonValueKind.Object
            || !entitlement.TryGetProperty("enabled", out var enabled)
            || enabled.ValueKind != JsonValueKind.True)
        {
            return Deny("missing_entitlement");
        }
        // Account, application and package must each equal the request value. A missing
        // entitlement field compares as null and so mismatches.
        if (Text(entitlement, "accountId") != Text(request, "accountId"))
        {
            return Deny("account_mismatch");
        }
        if (Text(entitlement, "applicationId") != applicationId)
        {
            return Deny("application_mismatch");
        }
        if (Text(entitlement, "packageId") != Text(request, "packageId"))
        {
            return Deny("contribution_mismatch");
        }
        // The entitlement's digest is optional. If it is absent or JSON null it is not compared,
        // and if it is a different string the request is denied. A non-string value makes
        // GetString throw.
        if (entitlement.TryGetProperty("packageDigest", out var entitledDigest))
        {
            var entitledText = entitledDigest.GetString();
            if (entitledText is not null && entitledText != packageDigest)
            {
                return Deny("digest_mismatch");
            }
        }
        // The entitlement's contributionId is optional and follows the same rules as its digest.
        if (entitlement.TryGetProperty("contributionId", out var entitledContribution))
        {
            var entitledText = entitledContribution.GetString();
            if (entitledText is not null && entitledText != contributionId)
            {
                return Deny("contribution_mismatch");
            }
        }

        // At least one grant is required, so an empty array gives missing_grant even before any
        // matching.
        if (!vector.TryGetProperty("grants", out var grants) || grants.ValueKind != JsonValueKind.Array
            || grants.GetArrayLength() < 1)
        {
            return Deny("missing_grant");
        }
        var matched = false;
        // Every grant is validated even after a match is found. With grants [{matching}, {"scope":
        // "x"}], the second grant still makes the result dynamic_permission_field.
        foreach (var grant in grants.EnumerateArray())
        {
            if (grant.ValueKind != JsonValueKind.Object)
            {
                return Deny("missing_grant");
            }
            foreach (var prop in grant.EnumerateObject())
            {
                if (!GrantKeys.Contains(prop.Name))
                {
                    return Deny("dynamic_permission_field");
                }
            }
            // A grant covers a request only when both fields are equal, ordinal and exact. A grant
            // for "os.theme" does not cover a request for "os.theme.dark".
            if (Text(grant, "contributionId") == contributionId && Text(grant, "placement") == placement)
            {
                matched = true;
            }
        }
        if (!matched)
        {
            return Deny("placement_ungranted");
        }
        // Success is the only result that carries the "allow" code.
        return new ExtensionContractDiagnostic(true, "allow", null, null);
    }

    /// <summary>
    /// Maps each tier to its required origin: native-privileged needs "host-product" and
    /// sandboxed-web needs "opaque-extension". Every other tier must omit origin. Text turns JSON
    /// null into null, so "origin": null passes for those tiers.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseOrigin(JsonElement item, string uiTier, string pointer)
    {
        var origin = Text(item, "origin");
        if (uiTier == "native-privileged")
        {
            if (origin != "host-product")
            {
                return Fail("invalid_tier_origin", $"{pointer}/origin",
                    "native-privileged origin must be host-product");
            }
            return null;
        }
        if (uiTier == "sandboxed-web")
        {
            if (origin != "opaque-extension")
            {
                return Fail("invalid_tier_origin", $"{pointer}/origin",
                    "sandboxed-web origin must be opaque-extension");
            }
            return null;
        }
        if (origin is not null)
        {
            return Fail("invalid_tier_origin", $"{pointer}/origin",
                $"{uiTier} must not declare a privileged or sandbox origin");
        }
        return null;
    }

    /// <summary>
    /// Checks the contribution's component against its tier and returns the first failure or null.
    /// Several tiers try source-path, selector and internal-name tests first, so a rejected
    /// component gets the most specific code.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseUiComponent(
        JsonElement item,
        string uiTier,
        JsonElement components,
        string pointer)
    {
        var component = Text(item, "component");
        if (uiTier == "native-privileged")
        {
            // A missing component fails here too. null passes neither the source-path nor the
            // selector test, so it falls to internal_component_name.
            if (component is null || !HostSurface.IsMatch(component))
            {
                if (IsSourcePath(component))
                {
                    return Fail("source_path", $"{pointer}/component", "source paths are not host surface ids");
                }
                if (IsDomSelector(component))
                {
                    return Fail("dom_selector", $"{pointer}/component", "DOM selectors are not host surface ids");
                }
                return Fail("internal_component_name", $"{pointer}/component",
                    "native-privileged component must be host.surface.*");
            }
            // A valid host.surface id is still rejected when the package's own components list
            // declares a component with that same id.
            if (FindComponent(components, component) is { } hostShadow)
            {
                return Fail("internal_component_name", $"{pointer}/component",
                    "native-privileged UI is host-owned, not a package component");
            }
            return null;
        }

        // Covers declarative, a2ui and theme. Any non-null component fails, and the code names the
        // reason: "src/App.tsx" gives source_path, "SettingsPanel" gives internal_component_name
        // and "widget" gives invalid_tier_component.
        if (RuntimeFreeTiers.Contains(uiTier) && uiTier != "sandboxed-web" && component is not null)
        {
            if (IsSourcePath(component))
            {
                return Fail("source_path", $"{pointer}/component", "source paths are not allowed");
            }
            if (IsDomSelector(component))
            {
                return Fail("dom_selector", $"{pointer}/component", "DOM selectors are not allowed");
            }
            if (IsInternalComponentName(component))
            {
                return Fail("internal_component_name", $"{pointer}/component",
                    "internal host component names are not allowed");
            }
            return Fail("invalid_tier_component", $"{pointer}/component",
                $"{uiTier} needs no executable component");
        }

        if (uiTier == "sandboxed-web")
        {
            // When the id does not fit, the failure code depends on what the value looks like, for
            // example "#root" gives dom_selector and "../app" gives source_path.
            if (component is null || !PackageLocal.IsMatch(component) || component.Contains(':'))
            {
                if (IsSourcePath(component))
                {
                    return Fail("source_path", $"{pointer}/component", "source paths are not allowed");
                }
                if (IsDomSelector(component))
                {
                    return Fail("dom_selector", $"{pointer}/component", "DOM selectors are not allowed");
                }
                if (IsInternalComponentName(component) || HostSurface.IsMatch(component ?? ""))
                {
                    return Fail("internal_component_name", $"{pointer}/component",
                        "sandboxed-web cannot name host internals");
                }
                return Fail("invalid_tier_component", $"{pointer}/component",
                    "sandboxed-web requires a package-local component");
            }
            // The branch above returns for null, so component is non-null here.
            var found = FindComponent(components, component!);
            if (found is null)
            {
                return Fail("missing_component", $"{pointer}/component",
                    $"contribution references missing component {component}");
            }
            // The component the id points to must declare runtime "sandboxed-web". Any other
            // runtime value, or none, fails.
            if (Text(found.Value, "runtime") != "sandboxed-web")
            {
                return Fail("invalid_tier_component", $"{pointer}/component",
                    "sandboxed-web cannot use a backend/WASM runtime");
            }
            var comp = found.Value;
            // The component entry itself needs a digest in the sha256 format.
            var compDigest = Text(comp, "digest");
            if (compDigest is null || !Digest.IsMatch(compDigest))
            {
                return Fail("missing_artifact_digest", $"{pointer}/component",
                    "sandboxed-web requires a sha256 component digest");
            }
            // The artifact is tested with .js counted as a source extension, so an artifact such
            // as "bundle.js" fails as well as any http, javascript: or protocol-relative artifact
            // or entry.
            if (IsSourcePath(Text(comp, "artifact"), allowPackagedJavaScript: false)
                || IsScriptUrl(Text(comp, "artifact")) || IsScriptUrl(Text(comp, "entry")))
            {
                return Fail("arbitrary_script_url", $"{pointer}/component",
                    "sandboxed-web artifacts must be packaged relative files");
            }
        }

        // Only a sandboxed-web component that passed every test above reaches these checks with a
        // non-null value. An id such as "app.ts" fits PackageLocal but still fails here as
        // source_path.
        if (component is not null && IsSourcePath(component))
        {
            return Fail("source_path", $"{pointer}/component", "source paths are not allowed");
        }
        if (component is not null && IsDomSelector(component))
        {
            return Fail("dom_selector", $"{pointer}/component", "DOM selectors are not allowed");
        }
        if (component is not null && IsInternalComponentName(component) && uiTier != "native-privileged")
        {
            return Fail("internal_component_name", $"{pointer}/component",
                "internal host component names are not allowed");
        }
        return null;
    }

    /// <summary>
    /// Checks the assets array against the tier and returns the first failure or null. a2ui and
    /// theme need at least one asset; other tiers may omit the key.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseAssets(JsonElement item, string uiTier, string pointer)
    {
        var hasAssets = item.TryGetProperty("assets", out var assets);
        if (uiTier == "a2ui" && (!hasAssets || assets.ValueKind != JsonValueKind.Array || assets.GetArrayLength() < 1))
        {
            return Fail("missing_asset_digest", $"{pointer}/assets",
                "a2ui requires digest-verified packaged assets");
        }
        if (uiTier == "theme" && (!hasAssets || assets.ValueKind != JsonValueKind.Array || assets.GetArrayLength() < 1))
        {
            return Fail("missing_theme_tokens", $"{pointer}/assets",
                "theme contributions require digest-verified theme-token assets");
        }
        if (!hasAssets)
        {
            return null;
        }
        if (assets.ValueKind != JsonValueKind.Array)
        {
            return Fail("invalid_asset", $"{pointer}/assets", "assets must be an array");
        }
        // The fixed cap of 32 is applied here regardless of any limits.maxAssets value the item
        // declares.
        if (assets.GetArrayLength() > 32)
        {
            return Fail("unbounded_ui_limits", $"{pointer}/assets", "assets exceed the declared maximum");
        }
        var assetIndex = 0;
        foreach (var asset in assets.EnumerateArray())
        {
            var assetPointer = $"{pointer}/assets/{assetIndex}";
            if (asset.ValueKind != JsonValueKind.Object)
            {
                return Fail("invalid_asset", assetPointer, "asset must be an object");
            }
            foreach (var prop in asset.EnumerateObject())
            {
                // An asset may hold only path, digest and mediaType.
                if (prop.Name is not ("path" or "digest" or "mediaType"))
                {
                    return Fail("unknown_field", $"{assetPointer}/{prop.Name}", $"unknown field {prop.Name}");
                }
            }
            var path = Text(asset, "path");
            // Outside sandboxed-web, any path ending in .js, optionally followed by a query, is
            // refused. "theme/app.js" and "lib.js?v=2" both fail with arbitrary_script_url.
            if (IsScriptUrl(path) || (uiTier != "sandboxed-web" && path is not null && Regex.IsMatch(path, "\\.js(\\?|$)", RegexOptions.IgnoreCase)))
            {
                return Fail("arbitrary_script_url", $"{assetPointer}/path", "arbitrary script URLs are not allowed");
            }
            // The path must be relative and lowercase: no leading slash, no "..", no scheme prefix
            // such as "x:", and only the characters a-z, 0-9, dot, slash, underscore and hyphen.
            // "assets/logo.png" passes, and "assets/Logo.png" fails because of the capital L.
            if (IsSourcePath(path, allowPackagedJavaScript: uiTier == "sandboxed-web") || path is null
                || !Regex.IsMatch(path, "^(?!\\/)(?!.*\\.\\.)(?![a-z][a-z0-9+.-]*:)[a-z0-9][a-z0-9./_-]*$"))
            {
                return Fail("source_path", $"{assetPointer}/path", "asset path must be a packaged relative file");
            }
            var digest = Text(asset, "digest");
            if (digest is null || !Digest.IsMatch(digest))
            {
                return Fail("missing_asset_digest", $"{assetPointer}/digest", "assets require sha256:<64 hex>");
            }
            var media = Text(asset, "mediaType");
            // Only sandboxed-web assets may be text/css or text/javascript.
            var allowedMedia = uiTier == "sandboxed-web" ? SandboxedWebAssetMedia : AssetMedia;
            if (media is null || !allowedMedia.Contains(media))
            {
                return Fail("arbitrary_script_url", $"{assetPointer}/mediaType",
                    "media type is not allowed for this UI tier");
            }
            // Theme assets are narrowed beyond AssetMedia. HTML, a2ui JSON and .css, .js, .html or
            // .htm paths are refused first, and plain application/json then fails the second test.
            if (uiTier == "theme")
            {
                if (media == "text/html" || media == "application/json+a2ui" || Regex.IsMatch(path ?? "", "\\.(css|js|html|htm)(\\?|$)", RegexOptions.IgnoreCase))
                {
                    return Fail("arbitrary_script_url", $"{assetPointer}/mediaType",
                        "theme assets cannot include HTML, CSS, or scripts");
                }
                if (media is not ("application/json+theme-tokens" or "image/png" or "image/svg+xml" or "image/webp"))
                {
                    return Fail("arbitrary_script_url", $"{assetPointer}/mediaType",
                        "theme assets must be theme-tokens JSON or packaged images");
                }
            }
            assetIndex++;
        }
        // This second pass runs only after every asset is valid. A theme whose only asset is
        // image/png fails with missing_theme_tokens.
        if (uiTier == "theme")
        {
            var hasTokens = false;
            foreach (var asset in assets.EnumerateArray())
            {
                if (Text(asset, "mediaType") == "application/json+theme-tokens")
                {
                    hasTokens = true;
                }
            }
            if (!hasTokens)
            {
                return Fail("missing_theme_tokens", $"{pointer}/assets",
                    "theme contributions require a packaged application/json+theme-tokens asset");
            }
        }
        return null;
    }

    /// <summary>
    /// JSON null counts as no limits. Otherwise every key must be a LimitBounds name and every
    /// value an integer within its inclusive range: "maxNodes": 0 or 4096.5 fails, and 4096 passes.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseLimits(JsonElement limits, string pointer)
    {
        if (limits.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (limits.ValueKind != JsonValueKind.Object)
        {
            return Fail("unbounded_ui_limits", pointer, "limits must be a closed object");
        }
        foreach (var prop in limits.EnumerateObject())
        {
            if (!LimitBounds.ContainsKey(prop.Name))
            {
                return Fail("unknown_field", $"{pointer}/{prop.Name}", $"unknown field {prop.Name}");
            }
            if (LimitBounds.TryGetValue(prop.Name, out var bound))
            {
                // TryGetInt32 fails for fractional numbers and for values outside the int range,
                // so those are reported as out of bounds instead of throwing.
                if (prop.Value.ValueKind != JsonValueKind.Number
                    || !prop.Value.TryGetInt32(out var i)
                    || i < bound.Min
                    || i > bound.Max)
                {
                    return Fail("unbounded_ui_limits", $"{pointer}/{prop.Name}",
                        $"{prop.Name} must be between {bound.Min} and {bound.Max}");
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Data references are checked before action references, so a bad data entry is reported even
    /// when the actions are also bad.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseRefs(
        JsonElement item,
        HashSet<string> actionIds,
        HashSet<string> dataIds,
        string pointer)
    {
        if (DiagnoseRefGroup(item, "data", "data", dataIds, pointer) is { } dataReject)
        {
            return dataReject;
        }
        return DiagnoseRefGroup(item, "actions", "action", actionIds, pointer);
    }

    /// <summary>
    /// Checks one optional reference array. Each entry must be an object holding only kind and id,
    /// its kind must equal expectedKind, and its id must be package-local and in known. A missing
    /// key passes.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseRefGroup(
        JsonElement item,
        string name,
        string expectedKind,
        HashSet<string> known,
        string pointer)
    {
        if (!item.TryGetProperty(name, out var refs))
        {
            return null;
        }
        if (refs.ValueKind != JsonValueKind.Array)
        {
            return Fail("dangling_reference", $"{pointer}/{name}", $"{name} must be an array");
        }
        var index = 0;
        foreach (var r in refs.EnumerateArray())
        {
            var rp = $"{pointer}/{name}/{index}";
            if (r.ValueKind != JsonValueKind.Object)
            {
                return Fail("dangling_reference", rp, "reference must be an object");
            }
            foreach (var prop in r.EnumerateObject())
            {
                if (prop.Name is not ("kind" or "id"))
                {
                    if (DynamicPermissionFields.Contains(prop.Name))
                    {
                        return Fail("dynamic_permission_field", $"{rp}/{prop.Name}",
                            "references cannot carry permission fields");
                    }
                    return Fail("unknown_field", $"{rp}/{prop.Name}", $"unknown field {prop.Name}");
                }
            }
            if (Text(r, "kind") != expectedKind)
            {
                return Fail("dangling_reference", $"{rp}/kind",
                    $"{name} references must have kind {expectedKind}");
            }
            var id = Text(r, "id");
            // The colon test runs before the pattern test, so "pkg:save" is reported as
            // cross_package_reference and not as invalid_id.
            if (id is null || id.Contains(':'))
            {
                return Fail("cross_package_reference", $"{rp}/id", "UI references cannot name another package");
            }
            if (!PackageLocal.IsMatch(id))
            {
                return Fail("invalid_id", $"{rp}/id", "reference id must be package-local");
            }
            // Example: {"kind": "action", "id": "save"} in actions passes only when actionIds
            // contains "save".
            if (!known.Contains(id))
            {
                return Fail("dangling_reference", $"{rp}/id", $"missing {expectedKind} {id}");
            }
            index++;
        }
        return null;
    }

    /// <summary>
    /// Returns the first entry whose id equals the given id, or null when the list is not an array
    /// or nothing matches. Non-object entries yield a null id through Text.
    /// </summary>
    private static JsonElement? FindComponent(JsonElement components, string? id)
    {
        if (components.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        foreach (var c in components.EnumerateArray())
        {
            if (Text(c, "id") == id)
            {
                return c;
            }
        }
        return null;
    }

    /// <summary>
    /// Treats a value as a selector if it starts with #, . or [, contains &gt;, + or ~ anywhere, or
    /// mentions a DOM query method. "#main" and "a&gt;b" match, and "os.theme" does not.
    /// </summary>
    private static bool IsDomSelector(string? value)
    {
        return value is not null
               && (Regex.IsMatch(value, "^[#.\\[]")
                   || value.IndexOfAny(['>', '+', '~']) >= 0
                   || value.Contains("querySelector", System.StringComparison.Ordinal)
                   || value.Contains("getElementById", System.StringComparison.Ordinal)
                   || value.Contains("querySelectorAll", System.StringComparison.Ordinal));
    }

    /// <summary>
    /// Flags a "src/" segment at the start or after a slash, a leading slash, a backslash, "..", or
    /// a source file extension at the end. With allowPackagedJavaScript true, .js is left out of
    /// the extension list, so "dist/app.js" passes that test.
    /// </summary>
    private static bool IsSourcePath(string? value, bool allowPackagedJavaScript = false)
    {
        return value is not null
               && (Regex.IsMatch(value, "(^|/)src/")
                   || Regex.IsMatch(
                       value,
                       allowPackagedJavaScript ? "\\.(tsx|ts|jsx|vue|cshtml)$" : "\\.(tsx|ts|jsx|js|vue|cshtml)$",
                       RegexOptions.IgnoreCase)
                   || value.StartsWith('/')
                   || value.Contains('\\')
                   || value.Contains("..", System.StringComparison.Ordinal));
    }

    private static bool IsScriptUrl(string? value)
    {
        return value is not null
               && Regex.IsMatch(value, "^(https?:|javascript:|data:text/javascript|//)", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Valid host surface ids and package-local ids are never internal names. Other values count as
    /// internal if they start uppercase, contain "__" or end in Panel, View or Screen, so
    /// "SettingsPanel" is internal and "my_widget" is not.
    /// </summary>
    private static bool IsInternalComponentName(string? value)
    {
        if (value is null || HostSurface.IsMatch(value) || PackageLocal.IsMatch(value))
        {
            return false;
        }
        return Regex.IsMatch(value, "^[A-Z]")
               || value.Contains("__")
               || Regex.IsMatch(value, "Panel$|View$|Screen$");
    }

    /// <summary>
    /// Returns null when the container is not an object, the key is missing or its value is JSON
    /// null. GetString throws for numbers, booleans, arrays and objects, so callers get an
    /// exception instead of a diagnostic for those.
    /// </summary>
    private static string? Text(JsonElement document, string name)
    {
        if (document.ValueKind != JsonValueKind.Object || !document.TryGetProperty(name, out var value))
        {
            return null;
        }
        return value.GetString();
    }

    /// <summary>
    /// Failure with a code, a JSON pointer and a message, used by the structural checks.
    /// </summary>
    private static ExtensionContractDiagnostic Fail(string code, string pointer, string message) =>
        new(false, code, pointer, message);

    /// <summary>
    /// Code-only failure used by EvaluateMaterialization, which reports no pointer or message.
    /// </summary>
    private static ExtensionContractDiagnostic Deny(string code) =>
        new(false, code, null, null);
}
