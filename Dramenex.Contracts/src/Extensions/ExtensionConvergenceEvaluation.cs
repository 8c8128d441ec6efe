/*
 * Checks JSON contract documents exchanged between a host and suite applications, and answers
 * three allow-or-deny questions from JSON input. Validate reads contractKind and looks up the
 * top-level property names allowed for that kind. It rejects any other property, then hands the
 * document to a kind-specific validator that checks fields in a fixed order and returns the first
 * failure as a code, a JSON-pointer-style path and a message. The three Evaluate methods take a
 * wrapper object holding the pieces to compare and return only an allow flag and a code. The
 * shared patterns and allowlists are never modified and no call keeps state, so calls are
 * independent of one another. Text values are read through JsonElement.GetString, which throws for
 * numbers, booleans, arrays and objects, so such values end in an exception rather than a
 * diagnostic.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>Validates and evaluates the shared app extension convergence contracts.</summary>
public static class ExtensionConvergenceEvaluation
{
    /// <summary>
    /// Application ids are the literal prefix "app." followed by a lowercase letter or digit and
    /// then 1 to 127 more lowercase letters, digits, dots or hyphens, so the part after the prefix
    /// is 2 to 128 characters; "app.ab" matches, while "app.a" and "app.Ab" do not.
    /// </summary>
    private static readonly Regex AppId = new("^app\\.[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Package digests are "sha256:" followed by exactly 64 lowercase hex digits; uppercase hex or
    /// a shorter hash fails.
    /// </summary>
    private static readonly Regex Digest = new("^sha256:[0-9a-f]{64}$", RegexOptions.Compiled);
    /// <summary>
    /// Allowed callingPrincipalKind values for invoke-context documents, compared case-sensitively.
    /// </summary>
    private static readonly HashSet<string> PrincipalKinds = new(StringComparer.Ordinal)
    {
        "client", "machine", "extension-service", "platform", "workflow",
    };
    /// <summary>
    /// Allowed invocationKind values for invoke-context documents.
    /// </summary>
    private static readonly HashSet<string> InvocationKinds = new(StringComparer.Ordinal)
    {
        "contribution-invoke", "event-handle", "broker-call",
    };
    /// <summary>
    /// Allowed kind values for event-principal documents; unlike PrincipalKinds it admits extension
    /// and application but not client or machine.
    /// </summary>
    private static readonly HashSet<string> EventPrincipalKinds = new(StringComparer.Ordinal)
    {
        "extension", "extension-service", "platform", "workflow", "application",
    };

    /// <summary>
    /// Maps each contractKind to the exact set of top-level property names Validate accepts for it.
    /// Listing a name here only permits it; it neither makes the field required nor checks it.
    /// Every key needs a matching arm in Validate's switch, or documents of that kind pass the
    /// property check and then fall to the default unknown_document result.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> AllowedKeys = new(StringComparer.Ordinal)
    {
        ["invoke-context"] = new(StringComparer.Ordinal) { "contractKind", "identitySource", "extensionId", "accountId", "contributionId", "placement", "packageDigest", "callingApplicationId", "callingPrincipalKind", "callingPrincipalId", "invocationKind", "sessionId", "invocationId" },
        ["installed-application"] = new(StringComparer.Ordinal) { "contractKind", "hostInstanceId", "applicationId", "origin", "packageId", "packageDigest", "productVersion", "lifecycle" },
        ["app-entitlement"] = new(StringComparer.Ordinal) { "contractKind", "accountId", "applicationId", "packageId", "packageDigest", "capability", "contributionId", "enabled", "expiresAt" },
        ["provider-application-grant"] = new(StringComparer.Ordinal) { "contractKind", "accountId", "providerAccountId", "applicationId" },
        ["app-composition"] = new(StringComparer.Ordinal) { "contractKind", "applicationId", "productId", "shellProfile", "mountMode", "routeRoot", "entitlementProfile", "chromeSlots" },
        ["app-launch"] = new(StringComparer.Ordinal) { "contractKind", "applicationId", "surface", "deepLink", "requiredEntitlements", "resourceBindings" },
        ["app-launch-result"] = new(StringComparer.Ordinal) { "contractKind", "applicationId", "authorized", "decidedBy", "code", "slotId", "surface" },
        ["contribution-discovery-query"] = new(StringComparer.Ordinal) { "contractKind", "callingApplicationId", "surface", "context", "entitlements" },
        ["contribution-discovery-result"] = new(StringComparer.Ordinal) { "contractKind", "callingApplicationId", "contributions" },
        ["event-principal"] = new(StringComparer.Ordinal) { "contractKind", "kind", "id", "packageId" },
        ["fs-watch-request"] = new(StringComparer.Ordinal) { "contractKind", "operation", "handle", "root", "recursive", "watchId" },
        ["application-catalog"] = new(StringComparer.Ordinal) { "contractKind", "applications" },
        ["suite-resource-ref"] = new(StringComparer.Ordinal) { "contractKind", "kind", "id", "accountId", "applicationId" },
        ["suite-notification"] = new(StringComparer.Ordinal) { "contractKind", "accountId", "sourceApplicationId", "sourcePrincipalId", "resourceKind", "resourceId", "state", "correlationId", "deepLink" },
        ["suite-setup-step"] = new(StringComparer.Ordinal) { "contractKind", "stepId", "scope", "applicationId", "version", "state", "completionData" },
        ["deep-link-intent"] = new(StringComparer.Ordinal) { "contractKind", "href", "applicationId" },
        ["suite-slot"] = new(StringComparer.Ordinal) { "contractKind", "slotId", "owner", "applicationId" },
        ["protocol-compatibility"] = new(StringComparer.Ordinal) { "contractKind", "hostProtocol", "applicationProtocol", "shellProtocol", "compatible" },
    };

    /// <summary>
    /// Deep link schemes, matched case-insensitively, so "Dramenex:" is treated the same as
    /// "dramenex:".
    /// </summary>
    private static readonly HashSet<string> DeepLinkSchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "dramenex", "dramenex-code", "dramenex-os", "dramenex-designer",
    };

    /// <summary>
    /// Route roots that a deep link path may equal or sit beneath; ValidateDeepLink compares them
    /// ordinally, so case matters here.
    /// </summary>
    private static readonly string[] DeepLinkRoutes =
    [
        "/launch", "/focus", "/setup", "/project", "/workflow", "/settings"
    ];

    /// <summary>
    /// Decides whether a producer may publish under a grant, reading input.grant and
    /// input.producer. A non-empty publisherKinds array restricts producer.kind to one of its
    /// entries; an absent or empty array imposes no kind rule. A non-null publisherPackageId must
    /// equal either producer.packageId or producer.id. Kind is checked before package, so a
    /// producer failing both gets publisher_kind_mismatch. Example: grant
    /// {publisherKinds:["extension"], publisherPackageId:"p1"} with producer {kind:"extension",
    /// id:"p1"} is allowed through the id fallback.
    /// </summary>
    public static ExtensionContractDiagnostic EvaluatePublisherGrant(JsonElement input)
    {
        // A missing grant or producer leaves a default element whose ValueKind is Undefined. Each
        // later use checks for Object first, because TryGetProperty throws on a non-object.
        input.TryGetProperty("grant", out var grant);
        input.TryGetProperty("producer", out var producer);
        if (grant.ValueKind == JsonValueKind.Object &&
            grant.TryGetProperty("publisherKinds", out var kinds) &&
            kinds.ValueKind == JsonValueKind.Array &&
            kinds.GetArrayLength() > 0)
        {
            var kind = producer.ValueKind == JsonValueKind.Object &&
                producer.TryGetProperty("kind", out var publisherKind)
                ? publisherKind.GetString() : null;
            var allowed = false;
            // The loop does not stop at the first match; every entry is read, and allowed only
            // records whether any entry equals kind.
            foreach (var allowedKind in kinds.EnumerateArray())
            {
                if (allowedKind.GetString() == kind) allowed = true;
            }
            if (!allowed)
            {
                return new(false, "publisher_kind_mismatch");
            }
        }

        if (grant.ValueKind == JsonValueKind.Object &&
            grant.TryGetProperty("publisherPackageId", out var expectedPackage))
        {
            var expected = expectedPackage.GetString();
            // A JSON null publisherPackageId reads as null and disables the package check, the
            // same as leaving it out.
            if (expected is not null)
            {
                var packageId = producer.ValueKind == JsonValueKind.Object &&
                    producer.TryGetProperty("packageId", out var value)
                    ? value.GetString() : null;
                var producerId = producer.ValueKind == JsonValueKind.Object &&
                    producer.TryGetProperty("id", out var id)
                    ? id.GetString() : null;
                // Either identifier may satisfy the grant. Denial needs both to differ from the
                // expected value, which includes a producer that has neither.
                if (packageId != expected && producerId != expected)
                {
                    return new(false, "publisher_mismatch");
                }
            }
        }

        return new(true, "allow");
    }

    /// <summary>
    /// Decides whether input.callingApplicationId may use input.entitlement. The entitlement must
    /// be an object whose enabled is the JSON literal true; a string "true" or the number 1 fails.
    /// Its applicationId must equal the caller, and capabilities must agree when both sides give
    /// one. The first failing code is returned, or allow.
    /// </summary>
    public static ExtensionContractDiagnostic EvaluateAppEntitlement(JsonElement input)
    {
        if (!input.TryGetProperty("entitlement", out var ent) ||
            ent.ValueKind != JsonValueKind.Object ||
            !ent.TryGetProperty("enabled", out var enabled) ||
            enabled.ValueKind != JsonValueKind.True)
        {
            return new(false, "missing_entitlement");
        }

        // Both ids are compared as nullable strings with ordinal equality. When both are absent
        // they compare equal and the check passes; when only one is absent the result is
        // application_mismatch.
        var caller = input.TryGetProperty("callingApplicationId", out var c) ? c.GetString() : null;
        var target = ent.TryGetProperty("applicationId", out var t) ? t.GetString() : null;
        if (caller != target)
        {
            return new(false, "application_mismatch");
        }

        // A capability on only one side, or a JSON null on either side, skips the comparison
        // rather than denying.
        if (input.TryGetProperty("capability", out var wanted) &&
            ent.TryGetProperty("capability", out var has))
        {
            if (wanted.GetString() is { } w && has.GetString() is { } h && w != h)
            {
                return new(false, "capability_mismatch");
            }
        }

        return new(true, "allow");
    }

    /// <summary>
    /// Entry point for structural validation of one contract document, which must be a JSON object.
    /// Returns the first problem found as code, pointer and message, or a success result.
    /// </summary>
    public static ExtensionContractDiagnostic Validate(JsonElement document)
    {
        var kind = document.TryGetProperty("contractKind", out var kindElement)
            ? kindElement.GetString()
            : null;
        // A missing, null or unlisted contractKind stops here, before any other property is
        // examined.
        if (kind is null || !AllowedKeys.TryGetValue(kind, out var allowed))
        {
            return new(false, "unknown_document", "/contractKind", "unrecognized convergence contract");
        }

        // Unknown properties are rejected before the kind-specific checks. A document with both an
        // extra property and a missing required field therefore reports unknown_property, naming
        // the first extra property in document order.
        foreach (var property in document.EnumerateObject())
        {
            if (!allowed.Contains(property.Name))
            {
                return Fail("unknown_property", "/" + property.Name, "extra properties are not authority");
            }
        }

        // Each validator below relies on the property allowlist having already passed. The default
        // arm is reached only if AllowedKeys gains a kind with no arm here. deep-link-intent has
        // no validator of its own: its href goes straight to ValidateDeepLink, and a missing href
        // is read as null and reported as a required deep link.
        return kind switch
        {
            "invoke-context" => ValidateInvokeContext(document),
            "installed-application" => ValidateInstalledApplication(document),
            "app-entitlement" => ValidateAppEntitlement(document),
            "provider-application-grant" => ValidateProviderGrant(document),
            "app-composition" => ValidateComposition(document),
            "app-launch" => ValidateLaunch(document),
            "app-launch-result" => ValidateLaunchResult(document),
            "contribution-discovery-query" => ValidateDiscovery(document),
            "contribution-discovery-result" => ValidateDiscoveryResult(document),
            "event-principal" => ValidateEventPrincipal(document),
            "fs-watch-request" => ValidateFsWatch(document),
            "application-catalog" => ValidateCatalog(document),
            "suite-resource-ref" => ValidateResourceRef(document),
            "suite-notification" => ValidateNotification(document),
            "suite-setup-step" => ValidateSetupStep(document),
            "deep-link-intent" => ValidateDeepLink(Text(document, "href"), "/href"),
            "suite-slot" => ValidateSlot(document),
            "protocol-compatibility" => ValidateProtocol(document),
            _ => new(false, "unknown_document", "/contractKind", "unrecognized convergence contract"),
        };
    }

    /// <summary>
    /// Decides whether a launch may proceed, from input.intent (the client request) and
    /// input.result (the decision record). Any client authority claim in the intent denies first.
    /// Next, the result must have decidedBy "host" with authorized literally true. Finally, the two
    /// applicationIds must agree, but only when both are present and non-empty. Example: intent
    /// {applicationId:"app.ab"} with result {decidedBy:"host", authorized:true} and no
    /// applicationId is allowed.
    /// </summary>
    public static ExtensionContractDiagnostic EvaluateLaunchAuthority(JsonElement input)
    {
        input.TryGetProperty("intent", out var intent);
        input.TryGetProperty("result", out var result);
        if (HasClientClaim(intent))
        {
            return new(false, "client_claimed_authority");
        }

        // Text returns null unless result is an object, so a missing result short-circuits the ||
        // before result.TryGetProperty, which would throw on a non-object element.
        if (Text(result, "decidedBy") != "host" ||
            !result.TryGetProperty("authorized", out var authorized) ||
            authorized.ValueKind != JsonValueKind.True)
        {
            return new(false, "host_decision_required");
        }

        var intentApp = Text(intent, "applicationId");
        var resultApp = Text(result, "applicationId");
        if (!string.IsNullOrEmpty(intentApp) &&
            !string.IsNullOrEmpty(resultApp) &&
            intentApp != resultApp)
        {
            return new(false, "application_mismatch");
        }

        return new(true, "allow");
    }

    /// <summary>
    /// True when a client-supplied object asserts authority: authorized set to JSON true, or any of
    /// authorizationTicket, resolvedApplications or grantedEntitlements present with any value,
    /// even null. authorized:false is not a claim. Non-objects, including a missing intent, never
    /// count.
    /// </summary>
    private static bool HasClientClaim(JsonElement document)
    {
        if (document.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        return
            (document.TryGetProperty("authorized", out var a) && a.ValueKind == JsonValueKind.True) ||
            document.TryGetProperty("authorizationTicket", out _) ||
            document.TryGetProperty("resolvedApplications", out _) ||
            document.TryGetProperty("grantedEntitlements", out _);
    }

    /// <summary>
    /// Reads a string property as nullable text. Returns null when the element is not an object,
    /// the property is absent, or its value is JSON null, so callers can treat missing and null
    /// alike.
    /// </summary>
    private static string? Text(JsonElement document, string name)
    {
        if (document.ValueKind != JsonValueKind.Object ||
            !document.TryGetProperty(name, out var element))
        {
            return null;
        }
        return element.GetString();
    }

    /// <summary>
    /// Checks an invoke-context in a fixed order and reports the first failure: identitySource
    /// exactly "host", a non-blank accountId, a callingApplicationId matching AppId, a principal
    /// kind from PrincipalKinds, a non-blank callingPrincipalId, and an invocation kind from
    /// InvocationKinds. The other allowed fields, such as sessionId or packageDigest, are not
    /// checked here.
    /// </summary>
    private static ExtensionContractDiagnostic ValidateInvokeContext(JsonElement document)
    {
        if (!document.TryGetProperty("identitySource", out var source) || source.GetString() != "host")
        {
            return Fail("forged_identity", "/identitySource", "calling-application identity must be host-assigned");
        }
        if (!document.TryGetProperty("accountId", out var account) || string.IsNullOrWhiteSpace(account.GetString()))
        {
            return Fail("missing_account", "/accountId", "accountId is required");
        }
        // A malformed id and a missing id share the missing_calling_application code, so "app.x"
        // fails the pattern and is reported the same way as absence.
        if (!document.TryGetProperty("callingApplicationId", out var app) ||
            app.GetString() is not { } appText ||
            !AppId.IsMatch(appText))
        {
            return Fail("missing_calling_application", "/callingApplicationId", "callingApplicationId is required");
        }
        // A JSON null kind becomes the empty string, which no set contains, so null is rejected
        // like absence.
        if (!document.TryGetProperty("callingPrincipalKind", out var principalKind) ||
            !PrincipalKinds.Contains(principalKind.GetString() ?? ""))
        {
            return Fail("invalid_principal_kind", "/callingPrincipalKind", "callingPrincipalKind is not a suite principal");
        }
        if (!document.TryGetProperty("callingPrincipalId", out var principalId) ||
            string.IsNullOrWhiteSpace(principalId.GetString()))
        {
            return Fail("missing_principal", "/callingPrincipalId", "callingPrincipalId is required");
        }
        if (!document.TryGetProperty("invocationKind", out var invocation) ||
            !InvocationKinds.Contains(invocation.GetString() ?? ""))
        {
            return Fail("invalid_invocation_kind", "/invocationKind", "invocationKind is required");
        }
        return new(true);
    }

    /// <summary>
    /// Validates an installed-application record. applicationId only needs to be non-blank here; it
    /// is not checked against AppId. origin decides the digest rule: an extension-package must
    /// carry a matching digest. A product may omit the digest or send null, but any string it sends
    /// must still match Digest.
    /// </summary>
    private static ExtensionContractDiagnostic ValidateInstalledApplication(JsonElement document)
    {
        if (!document.TryGetProperty("applicationId", out var app) || string.IsNullOrWhiteSpace(app.GetString()))
        {
            return Fail("missing_application", "/applicationId", "applicationId is required");
        }
        var origin = document.TryGetProperty("origin", out var o) ? o.GetString() : null;
        // Only these exact strings pass; null, any other value or different casing fails.
        if (origin is not ("product" or "extension-package"))
        {
            return Fail("invalid_origin", "/origin", "origin must be product or extension-package");
        }
        var lifecycle = document.TryGetProperty("lifecycle", out var l) ? l.GetString() : null;
        if (lifecycle is not ("installed" or "disabled" or "quarantined"))
        {
            return Fail("invalid_lifecycle", "/lifecycle", "lifecycle is required");
        }
        // Example: origin "extension-package" with packageDigest "sha256:" plus 63 hex digits
        // fails with missing_digest, the same code as having no digest at all.
        if (origin == "extension-package")
        {
            if (!document.TryGetProperty("packageDigest", out var digest) ||
                digest.GetString() is not { } dg ||
                !Digest.IsMatch(dg))
            {
                return Fail("missing_digest", "/packageDigest", "extension-package origin requires a digest");
            }
        }
        else if (document.TryGetProperty("packageDigest", out var maybe) &&
                 maybe.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) &&
                 maybe.GetString() is { } mg &&
                 !Digest.IsMatch(mg))
        {
            return Fail("invalid_digest", "/packageDigest", "digest must be sha256:<64 hex>");
        }
        return new(true);
    }

    /// <summary>
    /// Validates an entitlement grant. In order, it needs a non-blank accountId, an AppId-shaped
    /// applicationId, a non-blank packageId and capability, and enabled as a JSON boolean. The
    /// optional packageDigest may be absent or null but otherwise must match Digest.
    /// </summary>
    private static ExtensionContractDiagnostic ValidateAppEntitlement(JsonElement document)
    {
        if (!document.TryGetProperty("accountId", out var account) || string.IsNullOrWhiteSpace(account.GetString()))
        {
            return Fail("missing_account", "/accountId", "accountId is required");
        }
        if (!document.TryGetProperty("applicationId", out var app) ||
            app.GetString() is not { } appText ||
            !AppId.IsMatch(appText))
        {
            return Fail("missing_application", "/applicationId", "applicationId is required");
        }
        if (!document.TryGetProperty("packageId", out var pkg) || string.IsNullOrWhiteSpace(pkg.GetString()))
        {
            return Fail("missing_package", "/packageId", "packageId is required");
        }
        if (!document.TryGetProperty("capability", out var cap) || string.IsNullOrWhiteSpace(cap.GetString()))
        {
            return Fail("missing_capability", "/capability", "capability is required");
        }
        if (!document.TryGetProperty("enabled", out var enabled) ||
            enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return Fail("invalid_enabled", "/enabled", "enabled is required");
        }
        if (document.TryGetProperty("packageDigest", out var digest) &&
            digest.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) &&
            digest.GetString() is { } dg &&
            !Digest.IsMatch(dg))
        {
            return Fail("invalid_digest", "/packageDigest", "digest must be sha256:<64 hex>");
        }
        // expiresAt only needs to be a JSON number token. Only Undefined and Number are let
        // through, so a null value fails here, unlike a null packageDigest.
        if (document.TryGetProperty("expiresAt", out var exp) &&
            exp.ValueKind != JsonValueKind.Undefined &&
            exp.ValueKind != JsonValueKind.Number)
        {
            return Fail("invalid_expiry", "/expiresAt", "expiresAt must be an integer unix timestamp");
        }
        return new(true);
    }

    /// <summary>
    /// Validates a provider-application grant: a non-blank accountId and providerAccountId, then an
    /// AppId-shaped applicationId. Only the first failure is reported.
    /// </summary>
    private static ExtensionContractDiagnostic ValidateProviderGrant(JsonElement document)
    {
        if (!document.TryGetProperty("accountId", out var account) || string.IsNullOrWhiteSpace(account.GetString()))
        {
            return Fail("missing_account", "/accountId", "accountId is required");
        }
        if (!document.TryGetProperty("providerAccountId", out var provider) ||
            string.IsNullOrWhiteSpace(provider.GetString()))
        {
            return Fail("missing_provider", "/providerAccountId", "providerAccountId is required");
        }
        if (!document.TryGetProperty("applicationId", out var app) ||
            app.GetString() is not { } appText ||
            !AppId.IsMatch(appText))
        {
            return Fail("missing_application", "/applicationId", "applicationId is required");
        }
        return new(true);
    }

    /// <summary>
    /// Validates a composition. applicationId must match AppId, and shellProfile and mountMode must
    /// each be one of the same three modes and must be equal. Example: shellProfile "full-shell"
    /// with mountMode "deep-link" passes both set checks and fails with shell_profile_mismatch at
    /// /mountMode. routeRoot, chromeSlots and the other allowed fields are not inspected.
    /// </summary>
    private static ExtensionContractDiagnostic ValidateComposition(JsonElement document)
    {
        if (!document.TryGetProperty("applicationId", out var app) ||
            app.GetString() is not { } appText ||
            !AppId.IsMatch(appText))
        {
            return Fail("missing_application", "/applicationId", "applicationId is required");
        }
        var shell = document.TryGetProperty("shellProfile", out var s) ? s.GetString() : null;
        if (shell is not ("full-shell" or "chrome-less-surface" or "deep-link"))
        {
            return Fail("invalid_shell_profile", "/shellProfile", "shellProfile is required");
        }
        var mount = document.TryGetProperty("mountMode", out var m) ? m.GetString() : null;
        if (mount is not ("full-shell" or "chrome-less-surface" or "deep-link"))
        {
            return Fail("invalid_mount_mode", "/mountMode", "mountMode is required");
        }
        if (shell != mount)
        {
            return Fail("shell_profile_mismatch", "/mountMode", "mountMode must equal shellProfile");
        }
        return new(true);
    }

    /// <summary>
    /// Validates a launch request: an AppId-shaped applicationId, no client authority claim, and a
    /// well-formed deepLink when one is given as a string.
    /// </summary>
    private static ExtensionContractDiagnostic ValidateLaunch(JsonElement document)
    {
        if (!document.TryGetProperty("applicationId", out var app) ||
            app.GetString() is not { } appText ||
            !AppId.IsMatch(appText))
        {
            return Fail("missing_application", "/applicationId", "applicationId is required");
        }
        if (HasClientClaim(document))
        {
            return Fail("client_claimed_authority", "/authorized", "client launch fields are not authority");
        }
        // Only a string deepLink is checked; an absent or null one skips the check. A deep link
        // failure is returned unchanged, with pointer /deepLink.
        if (document.TryGetProperty("deepLink", out var deep) && deep.ValueKind == JsonValueKind.String)
        {
            var link = ValidateDeepLink(deep.GetString(), "/deepLink");
            if (!link.Ok) return link;
        }
        return new(true);
    }

    /// <summary>
    /// Validates a host launch decision. authorized may be true or false, since a denial is still a
    /// valid result. decidedBy must be exactly "host"; any other value, or none, is treated as a
    /// client claiming authority.
    /// </summary>
    private static ExtensionContractDiagnostic ValidateLaunchResult(JsonElement document)
    {
        if (!document.TryGetProperty("applicationId", out var app) ||
            app.GetString() is not { } appText ||
            !AppId.IsMatch(appText))
        {
            return Fail("missing_application", "/applicationId", "applicationId is required");
        }
        if (!document.TryGetProperty("authorized", out var auth) ||
            auth.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return Fail("missing_authorized", "/authorized", "authorized is required");
        }
        if (Text(document, "decidedBy") != "host")
        {
            return Fail("client_claimed_authority", "/decidedBy", "only the host may decide launch");
        }
        return new(true);
    }

    /// <summary>
    /// Validates a discovery query: an AppId-shaped callingApplicationId and no client authority
    /// fields. surface, context and entitlements are allowed but not inspected.
    /// </summary>
    private static ExtensionContractDiagnostic ValidateDiscovery(JsonElement document)
    {
        if (!document.TryGetProperty("callingApplicationId", out var app) ||
            app.GetString() is not { } appText ||
            !AppId.IsMatch(appText))
        {
            return Fail("missing_calling_application", "/callingApplicationId", "callingApplicationId is required");
        }
        if (HasClientClaim(document))
        {
            return Fail("client_claimed_authority", "/authorized", "discovery entitlements are not authority");
        }
        return new(true);
    }

    /// <summary>
    /// Validates a discovery result. contributions must be a JSON array, which may be empty, and
    /// its entries are not examined.
    /// </summary>
    private static ExtensionContractDiagnostic ValidateDiscoveryResult(JsonElement document)
    {
        if (!document.TryGetProperty("callingApplicationId", out var app) ||
            app.GetString() is not { } appText ||
            !AppId.IsMatch(appText))
        {
            return Fail("missing_calling_application", "/callingApplicationId", "callingApplicationId is required");
        }
        if (!document.TryGetProperty("contributions", out var contributions) ||
            contributions.ValueKind != JsonValueKind.Array)
        {
            return Fail("missing_contributions", "/contributions", "contributions are required");
        }
        return new(true);
    }

    /// <summary>
    /// A catalog only needs an applications array; an empty array passes and its entries are not
    /// checked.
    /// </summary>
    private static ExtensionContractDiagnostic ValidateCatalog(JsonElement document)
    {
        if (!document.TryGetProperty("applications", out var apps) ||
            apps.ValueKind != JsonValueKind.Array)
        {
            return Fail("missing_applications", "/applications", "applications are required");
        }
        return new(true);
    }

    /// <summary>
    /// Validates a resource reference. kind must be one of the listed resource kinds. id must be
    /// non-blank and contain no forward or backward slash, so it cannot be read as a path.
    /// accountId must be non-blank. Example: id "proj/7" fails with invalid_resource_id.
    /// applicationId is allowed but not checked.
    /// </summary>
    private static ExtensionContractDiagnostic ValidateResourceRef(JsonElement document)
    {
        var kind = Text(document, "kind");
        if (kind is not ("project" or "session" or "machine" or "workspace" or "device" or "target" or "provider-account" or "workflow" or "notification-target"))
        {
            return Fail("invalid_resource_kind", "/kind", "resource kind is required");
        }
        var id = Text(document, "id");
        if (string.IsNullOrWhiteSpace(id) || id.Contains('/') || id.Contains('\\'))
        {
            return Fail("invalid_resource_id", "/id", "resource id must be opaque");
        }
        if (string.IsNullOrWhiteSpace(Text(document, "accountId")))
        {
            return Fail("missing_account", "/accountId", "accountId is required");
        }
        return new(true);
    }

    /// <summary>
    /// Validates a notification: a non-blank accountId, an AppId-shaped sourceApplicationId, a
    /// state of unread, read or dismissed, and a valid deepLink when one is given as a string. The
    /// resource and correlation fields are not checked.
    /// </summary>
    private static ExtensionContractDiagnostic ValidateNotification(JsonElement document)
    {
        if (string.IsNullOrWhiteSpace(Text(document, "accountId")))
        {
            return Fail("missing_account", "/accountId", "accountId is required");
        }
        var app = Text(document, "sourceApplicationId");
        if (app is null || !AppId.IsMatch(app))
        {
            return Fail("missing_application", "/sourceApplicationId", "sourceApplicationId is required");
        }
        var state = Text(document, "state");
        if (state is not ("unread" or "read" or "dismissed"))
        {
            return Fail("invalid_state", "/state", "notification state is required");
        }
        if (document.TryGetProperty("deepLink", out var deep) && deep.ValueKind == JsonValueKind.String)
        {
            var link = ValidateDeepLink(deep.GetString(), "/deepLink");
            if (!link.Ok) return link;
        }
        return new(true);
    }

    /// <summary>
    /// Validates a setup step. stepId must be non-blank and scope either suite-core or application.
    /// applicationId must be AppId-shaped when scope is application, and version must be an integer
    /// of at least 1 that fits in Int32. The designer canvas step has extra rules: it must be
    /// version 2, and when its state is "completed" it must carry completionData holding exactly
    /// one workspaceId. Every other step must not carry completionData. state itself is not
    /// restricted to a set of values.
    /// </summary>
    private static ExtensionContractDiagnostic ValidateSetupStep(JsonElement document)
    {
        if (string.IsNullOrWhiteSpace(Text(document, "stepId")))
        {
            return Fail("missing_step", "/stepId", "stepId is required");
        }
        var scope = Text(document, "scope");
        if (scope is not ("suite-core" or "application"))
        {
            return Fail("invalid_scope", "/scope", "setup scope is required");
        }
        if (Text(document, "scope") == "application")
        {
            var app = Text(document, "applicationId");
            if (app is null || !AppId.IsMatch(app))
            {
                return Fail("missing_application", "/applicationId", "application setup requires applicationId");
            }
        }
        // TryGetInt32 fails for fractional values such as 1.5 and for numbers beyond Int32, so
        // those report invalid_version just like 0 or a string.
        if (!document.TryGetProperty("version", out var version) ||
            version.ValueKind != JsonValueKind.Number ||
            !version.TryGetInt32(out var v) ||
            v < 1)
        {
            return Fail("invalid_version", "/version", "version must be >= 1");
        }

        // All three fields must match exactly. A different stepId under the same application gets
        // no special rules and cannot carry completionData.
        var isDesignerCanvas = Text(document, "scope") == "application" &&
            Text(document, "applicationId") == "app.dramenex-workflow-designer" &&
            Text(document, "stepId") == "design.canvas";
        if (isDesignerCanvas && v != 2)
        {
            return Fail("invalid_version", "/version", "Designer canvas setup requires version 2");
        }
        // completionData is checked in order: it is allowed only for the designer canvas step,
        // only when state is "completed", must be an object, may name no property other than
        // workspaceId, and must hold exactly one non-blank workspaceId of at most 200 characters.
        if (document.TryGetProperty("completionData", out var completion))
        {
            if (!isDesignerCanvas)
            {
                return Fail("completion_data_forbidden", "/completionData", "completionData is only supported for Workflow Designer canvas setup");
            }
            if (Text(document, "state") != "completed")
            {
                return Fail("invalid_completion_data", "/completionData", "completionData is only valid when completing Designer canvas setup");
            }
            if (completion.ValueKind != JsonValueKind.Object)
            {
                return Fail("invalid_completion_data", "/completionData", "completionData must contain only a valid workspaceId");
            }
            // Counts the properties and remembers the last name other than workspaceId.
            // Enumeration keeps duplicate keys, so the count also catches a repeated workspaceId.
            // Example: {"workspaceId":"w","x":1} gives unknown_property at /completionData/x,
            // while {"workspaceId":"a","workspaceId":"b"} counts 2 and gives
            // invalid_completion_data.
            string? extraProperty = null;
            var properties = 0;
            foreach (JsonProperty property in completion.EnumerateObject())
            {
                properties += 1;
                if (property.Name != "workspaceId") extraProperty = property.Name;
            }
            if (extraProperty is not null)
            {
                return Fail("unknown_property", "/completionData/" + extraProperty, "extra properties are not authority");
            }
            // The properties != 1 test also rejects an empty object, which has no extra property
            // to report.
            if (properties != 1 ||
                !completion.TryGetProperty("workspaceId", out var payloadWorkspaceId) ||
                payloadWorkspaceId.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(payloadWorkspaceId.GetString()) ||
                payloadWorkspaceId.GetString()!.Length > 200)
            {
                return Fail("invalid_completion_data", "/completionData", "completionData must contain only a valid workspaceId");
            }
        }
        else if (isDesignerCanvas && v == 2 && Text(document, "state") == "completed")
        {
            // A completed designer canvas step without completionData ends here; other states of
            // that step may omit it.
            return Fail("completion_data_required", "/completionData", "Designer canvas completion requires an owned workspace");
        }

        return new(true);
    }

    /// <summary>
    /// Validates a slot: a non-blank slotId and an owner of suite-shell or application.
    /// applicationId is not checked, even for application-owned slots.
    /// </summary>
    private static ExtensionContractDiagnostic ValidateSlot(JsonElement document)
    {
        if (string.IsNullOrWhiteSpace(Text(document, "slotId")))
        {
            return Fail("missing_slot", "/slotId", "slotId is required");
        }
        var owner = Text(document, "owner");
        if (owner is not ("suite-shell" or "application"))
        {
            return Fail("invalid_owner", "/owner", "slot owner is required");
        }
        return new(true);
    }

    /// <summary>
    /// Validates protocol compatibility: the host and application protocol strings must be
    /// non-blank and compatible must be a JSON boolean. shellProtocol is allowed but not checked,
    /// and the protocol strings are not compared with each other.
    /// </summary>
    private static ExtensionContractDiagnostic ValidateProtocol(JsonElement document)
    {
        if (string.IsNullOrWhiteSpace(Text(document, "hostProtocol")))
        {
            return Fail("missing_host_protocol", "/hostProtocol", "hostProtocol is required");
        }
        if (string.IsNullOrWhiteSpace(Text(document, "applicationProtocol")))
        {
            return Fail("missing_app_protocol", "/applicationProtocol", "applicationProtocol is required");
        }
        if (!document.TryGetProperty("compatible", out var compatible) ||
            compatible.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return Fail("missing_compatible", "/compatible", "compatible is required");
        }
        return new(true);
    }

    /// <summary>
    /// Checks a deep link string and reports failures at the given pointer, so the same rules serve
    /// href, launch and notification links. The order is: non-blank, no credential-like query
    /// parameter and no '@', an allowlisted scheme, then an allowlisted route.
    /// </summary>
    private static ExtensionContractDiagnostic ValidateDeepLink(string? href, string pointer)
    {
        if (string.IsNullOrWhiteSpace(href))
        {
            return Fail("invalid_deep_link", pointer, "deep link is required");
        }
        if (Regex.IsMatch(href, "[?&](token|access_token|password|secret|authorization)=", RegexOptions.IgnoreCase) ||
            href.Contains('@'))
        {
            return Fail("credentials_forbidden", pointer, "deep links cannot contain credentials");
        }
        var match = Regex.Match(href, "^([a-z][a-z0-9+.-]*):(\\/\\/[^/]+)?(\\/[^?#]*)?", RegexOptions.IgnoreCase);
        if (!match.Success || !DeepLinkSchemes.Contains(match.Groups[1].Value))
        {
            return Fail("unknown_scheme", pointer, "deep link scheme is not allowlisted");
        }
        var route = match.Groups[3].Success ? match.Groups[3].Value : "";
        // A route passes when it equals an allowed root or continues it after a slash: "/launch"
        // and "/launch/x" pass, while "/launcher" and "/Launch" fail.
        if (string.IsNullOrEmpty(route) ||
            !DeepLinkRoutes.Any(allowed => route == allowed || route.StartsWith(allowed + "/", StringComparison.Ordinal)))
        {
            return Fail("unknown_route", pointer, "deep link route is not allowlisted");
        }
        return new(true);
    }

    /// <summary>
    /// Validates an event principal: a kind from EventPrincipalKinds and a non-blank id. packageId
    /// is allowed but not checked.
    /// </summary>
    private static ExtensionContractDiagnostic ValidateEventPrincipal(JsonElement document)
    {
        if (!document.TryGetProperty("kind", out var kind) || !EventPrincipalKinds.Contains(kind.GetString() ?? ""))
        {
            return Fail("invalid_principal_kind", "/kind", "event principal kind is required");
        }
        if (!document.TryGetProperty("id", out var id) || string.IsNullOrWhiteSpace(id.GetString()))
        {
            return Fail("missing_id", "/id", "event principal id is required");
        }
        return new(true);
    }

    /// <summary>
    /// Validates a file-system broker request: an operation of fs.handle, fs.watch or fs.unwatch, a
    /// non-blank handle, and an optional root that must be relative. recursive and watchId are not
    /// checked.
    /// </summary>
    private static ExtensionContractDiagnostic ValidateFsWatch(JsonElement document)
    {
        var operation = document.TryGetProperty("operation", out var op) ? op.GetString() : null;
        if (operation is not ("fs.handle" or "fs.watch" or "fs.unwatch"))
        {
            return Fail("invalid_operation", "/operation", "fs broker operation is required");
        }
        if (!document.TryGetProperty("handle", out var handle) || string.IsNullOrWhiteSpace(handle.GetString()))
        {
            return Fail("missing_handle", "/handle", "handle is required");
        }
        // A root is rejected when it starts with '/' or contains ".." anywhere, so "logs/app"
        // passes while "logs/../etc" and "/var" fail. An absent or null root skips the check.
        if (document.TryGetProperty("root", out var root) && root.GetString() is { } r)
        {
            if (r.StartsWith('/') || r.Contains("..", StringComparison.Ordinal))
            {
                return Fail("path_forbidden", "/root", "watch root must be a granted relative path");
            }
        }
        return new(true);
    }

    /// <summary>
    /// Builds a failed diagnostic with a code, a JSON-pointer-style location and a message; the
    /// Evaluate methods instead return only an allow flag and a code.
    /// </summary>
    private static ExtensionContractDiagnostic Fail(string code, string pointer, string message)
    {
        return new(false, code, pointer, message);
    }
}
