/*
 * Decides whether an installed module may activate and builds the AuthoritativePackageSubject that
 * describes it. Source kinds are normalized, requested permissions are filtered to those needing a
 * structured grant, and those are compared against the runtime policy's grants and denials.
 * HasConsentForActivation chains acceptance, status, quarantine, denial and missing-grant checks.
 * SubjectFrom parses the digest, collects current grants and attaches event subscriptions. Those
 * subscriptions are read from the verified installed package only when 'events.subscribe' is among
 * the grants.
 */
using System.Collections.Generic;
using System.Text.Json;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Broker;

namespace Dramenex.ServiceCatalog;

public static partial class ModulePackageLifecycle
{
    public static readonly TimeSpan LocalDevelopmentGrantLifetime = TimeSpan.FromHours(24);

    /// <summary>
    /// Two kinds are matched case-insensitively and returned in canonical form before general
    /// normalization; for example, ' APM ' becomes 'apm'. For everything else, an empty,
    /// 'localFolder' or 'auto' result from CatalogSourceKinds.Normalize maps to
    /// 'local-development'.
    /// </summary>
    public static string NormalizeInstallSourceKind(string? sourceKind)
    {
        var raw = (sourceKind ?? "").Trim();
        if (string.Equals(raw, "mcp-registry", StringComparison.OrdinalIgnoreCase))
        {
            return "mcp-registry";
        }

        if (string.Equals(raw, "apm", StringComparison.OrdinalIgnoreCase))
        {
            return "apm";
        }

        var normalized = CatalogSourceKinds.Normalize(
            string.IsNullOrWhiteSpace(raw) ? null : raw,
            raw);
        return normalized is ""
            or "localFolder"
            or "auto"
                ? "local-development"
                : normalized;
    }

    /// <summary>
    /// True when Normalize maps the kind to 'local-development', or when the raw kind is
    /// 'localFolder' or 'synthetic'. Unlike NormalizeInstallSourceKind, it applies no trimming of
    /// its own and gives 'auto' no special case.
    /// </summary>
    public static bool IsLocalDevelopment(string? sourceKind) =>
        string.Equals(
            CatalogSourceKinds.Normalize(sourceKind, sourceKind ?? ""),
            "local-development",
            StringComparison.OrdinalIgnoreCase)
        || string.Equals(sourceKind, "localFolder", StringComparison.OrdinalIgnoreCase)
        || string.Equals(sourceKind, "synthetic", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps only permissions needing a structured grant, removes case-insensitive duplicates and
    /// sorts ignoring case; null input yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> RequiredStructuredPermissions(
        IEnumerable<string>? permissions)
    {
        var output = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var permission in permissions ?? Array.Empty<string>())
        {
            if (RequiresStructuredGrant(permission, out var taxonomyId))
            {
                output.Add(taxonomyId);
            }
        }

        return output.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// The id is normalized by CapabilityGrantResolver when possible, otherwise trimmed. It
    /// qualifies as a known capability, a catalog permission, or by one of the listed prefixes. The
    /// 'capability.' prefix is tested on the raw permission rather than the normalized one, and
    /// taxonomyId always receives the normalized form.
    /// </summary>
    public static bool RequiresStructuredGrant(string permission, out string taxonomyId)
    {
        taxonomyId = "";
        var normalized = CapabilityGrantResolver.NormalizeCapabilityId(permission) ?? permission.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        if (ExtensionCapabilities.IsKnown(normalized)
            || Dramenex.Contracts.Extensions.ExtensionPermissionReconsent.IsCatalogPermission(normalized)
            || normalized.StartsWith("http.", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("secret.", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("storage.", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("events.", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("clock.", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("random.", StringComparison.OrdinalIgnoreCase)
            || permission.StartsWith("capability.", StringComparison.OrdinalIgnoreCase))
        {
            taxonomyId = normalized;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Grants are extracted for the given digest and time, and the required ids not among them are
    /// returned in sorted order.
    /// </summary>
    public static IReadOnlyList<string> MissingRequiredGrants(
        ModuleRuntimePolicy policy,
        IEnumerable<string>? requestedPermissions,
        string? packageDigest = null,
        DateTimeOffset? now = null)
    {
        var granted = CapabilityGrantResolver.ExtractGrantedCapabilities(
            policy,
            null,
            packageDigest,
            now);
        return RequiredStructuredPermissions(requestedPermissions)
            .Where(required => !granted.Contains(required))
            .ToArray();
    }

    /// <summary>
    /// True when any required id appears in the policy's denied list, compared case-insensitively.
    /// </summary>
    public static bool HasDeniedRequiredPermissions(
        ModuleRuntimePolicy policy,
        IEnumerable<string>? requestedPermissions) =>
        RequiredStructuredPermissions(requestedPermissions)
            .Any(permission => policy.DeniedPermissions.Contains(permission, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Each check returns false on failure, in this order: accepted policy, not disabled or
    /// quarantined, no required permission denied, and no required grant missing. When
    /// requestedPermissions is null, the state's own permissions feed both permission checks.
    /// </summary>
    public static bool HasConsentForActivation(
        ModuleInstallState state,
        IEnumerable<string>? requestedPermissions,
        DateTimeOffset? now = null)
    {
        if (!state.RuntimePolicy.Accepted)
        {
            return false;
        }

        if (ModuleInstallStatuses.IsDisabledOrQuarantined(state.Status)
            || state.Quarantine.Quarantined)
        {
            return false;
        }

        if (HasDeniedRequiredPermissions(state.RuntimePolicy, requestedPermissions ?? state.Permissions))
        {
            return false;
        }

        return MissingRequiredGrants(
            state.RuntimePolicy,
            requestedPermissions ?? state.Permissions,
            state.PackageDigest,
            now).Count == 0;
    }

    /// <summary>
    /// A blank stored digest becomes an empty string. Otherwise the value from PackageDigest.Parse,
    /// not the stored text, is used for grant extraction and in the subject. The boolean argument
    /// is true for local-development sources or when any capability grant is temporary.
    /// Subscriptions are gated on the grants computed here.
    /// </summary>
    public static AuthoritativePackageSubject SubjectFrom(
        ModuleInstallState state,
        DateTimeOffset? now = null)
    {
        var digest = string.IsNullOrWhiteSpace(state.PackageDigest)
            ? ""
            : PackageDigest.Parse(state.PackageDigest).Value;
        var grants = CapabilityGrantResolver.ExtractGrantedCapabilities(
                state.RuntimePolicy,
                null,
                digest,
                now)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new AuthoritativePackageSubject(
            state.ModuleId,
            digest,
            grants,
            IsLocalDevelopment(state.SourceKind) || state.RuntimePolicy.CapabilityGrants.Any(grant => grant.Temporary),
            state.SourceKind,
            ReadSubscriptions(state, grants));
    }

    /// <summary>
    /// Without a case-insensitive 'events.subscribe' grant, declared subscriptions are ignored and
    /// an empty list is returned.
    /// </summary>
    public static IReadOnlyList<ExtensionSubscriptionGrant> ReadSubscriptions(
        ModuleInstallState state,
        IReadOnlyCollection<string> granted)
    {
        if (!granted.Contains("events.subscribe", StringComparer.OrdinalIgnoreCase))
        {
            return Array.Empty<ExtensionSubscriptionGrant>();
        }

        return ReadDeclaredSubscriptions(state);
    }

    /// <summary>
    /// Uses the manifest's directory as the package root and returns the Events from
    /// InstalledPackageAuthority.Verify. A missing manifest path, a path with no directory, or a
    /// failure of the caught kinds yields an empty list instead of an error.
    /// </summary>
    public static IReadOnlyList<ExtensionSubscriptionGrant> ReadDeclaredSubscriptions(
        ModuleInstallState state)
    {
        if (string.IsNullOrWhiteSpace(state.ManifestPath))
        {
            return Array.Empty<ExtensionSubscriptionGrant>();
        }

        var root = Path.GetDirectoryName(state.ManifestPath);
        if (string.IsNullOrWhiteSpace(root))
        {
            return Array.Empty<ExtensionSubscriptionGrant>();
        }

        try
        {
            return InstalledPackageAuthority.Verify(state, root).Events;
        }
        catch (Exception ex) when (
            ex is InvalidOperationException
                or FileNotFoundException
                or IOException
                or UnauthorizedAccessException)
        {
            return Array.Empty<ExtensionSubscriptionGrant>();
        }
    }

    /// <summary>
    /// Deserializes a v2 manifest and maps each subscribe entry to a grant. The handler falls back
    /// to the event type and the component to 'handler', schema versions are normalized, the first
    /// field is left empty, and the fifth is a fixed 8. Malformed JSON or an absent or empty
    /// subscription list yields an empty result.
    /// </summary>
    internal static IReadOnlyList<ExtensionSubscriptionGrant> SubscriptionsIn(string json)
    {
        try
        {
            var v2 = System.Text.Json.JsonSerializer.Deserialize<Dramenex.Contracts.Extensions.ExtensionManifestV2>(json);
            var subscriptions = v2?.Events?.Subscribe;
            if (subscriptions is null || subscriptions.Count == 0)
            {
                return Array.Empty<ExtensionSubscriptionGrant>();
            }

            return subscriptions.Select(item => new ExtensionSubscriptionGrant(
                    "",
                    string.IsNullOrWhiteSpace(item.Handler) ? item.Type : item.Handler,
                    item.Type,
                    SchemaVersionSet.Normalize(item.SchemaVersions),
                    8,
                    string.IsNullOrWhiteSpace(item.Component) ? "handler" : item.Component,
                    "handler",
                    item.PublisherPackageId,
                    item.PublisherKinds))
                .ToArray();
        }
        catch (JsonException)
        {
            return Array.Empty<ExtensionSubscriptionGrant>();
        }
    }
}
