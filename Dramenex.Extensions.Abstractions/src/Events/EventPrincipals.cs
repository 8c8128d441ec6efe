/*
 * Turns call context and stored producer strings into event principals (a kind, an id and an
 * optional package id), decides which extension package owns an `ext.*` event type, matches
 * publisher grants, and stores principal-kind lists as JSON. Assign picks a principal while an
 * event is being raised, and ParseProducer rebuilds one from a plain producer string.
 * EventProvenance flattens a producer principal plus optional source and resource fields into a
 * JSON record, using ParseProducer for plain producer strings. The kinds helpers keep absent or
 * empty metadata apart from malformed metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Extensions.Abstractions.Events;

public static class EventPrincipals
{
    public const string ExtensionHostId = "app.dramenex-extension-host";
    public const string PlatformId = "app.dramenex-platform";
    public const string FilesystemServiceId = "svc.dramenex-filesystem";

    /// <summary>
    /// The id is the package id with an "ext." prefix, so "foo.bar" becomes "ext.foo.bar", which
    /// ParseProducer maps back to the same package.
    /// </summary>
    public static EventPrincipal ForExtension(string packageId)
        => new("extension", "ext." + packageId, packageId);

    public static EventPrincipal ForExtensionHost()
        => new("extension-service", ExtensionHostId, null);

    public static EventPrincipal ForPlatform()
        => new("platform", PlatformId, null);

    /// <summary>
    /// Shares the "platform" kind with ForPlatform but keeps its own id.
    /// </summary>
    public static EventPrincipal ForFilesystemService()
        => new("platform", FilesystemServiceId, null);

    /// <summary>
    /// The order of checks decides attribution, so reordering them changes who an event is credited
    /// to.
    /// </summary>
    public static EventPrincipal Assign(
        string callingPrincipalKind,
        string callingApplicationId,
        string invocationKind,
        string packageId)
    {
        // Runs first, so a platform caller is the platform even for an event-handle invocation,
        // and a filesystem-service caller is reported as the platform principal, not
        // ForFilesystemService.
        if (string.Equals(callingPrincipalKind, "platform", StringComparison.Ordinal) ||
            string.Equals(callingApplicationId, PlatformId, StringComparison.Ordinal) ||
            string.Equals(callingApplicationId, FilesystemServiceId, StringComparison.Ordinal))
        {
            return ForPlatform();
        }

        // Checked before the host test, so a handler invoked through the extension host is
        // credited to the handling package rather than the host.
        if (string.Equals(invocationKind, "event-handle", StringComparison.Ordinal))
            return ForExtension(packageId);

        if (string.Equals(callingPrincipalKind, "extension-service", StringComparison.Ordinal) ||
            string.Equals(callingApplicationId, ExtensionHostId, StringComparison.Ordinal))
        {
            return ForExtensionHost();
        }

        // Any other caller falls back to the extension principal for packageId.
        return ForExtension(packageId);
    }

    /// <summary>
    /// A blank producer becomes the extension principal "ext.unknown" with no package id.
    /// </summary>
    public static EventPrincipal ParseProducer(string producer)
    {
        if (string.IsNullOrWhiteSpace(producer))
            return new EventPrincipal("extension", "ext.unknown", null);

        // The package id is everything after the prefix, so "ext.foo.bar" gives "foo.bar"; "ext."
        // alone gives an empty package id.
        if (producer.StartsWith("ext.", StringComparison.Ordinal))
            return new EventPrincipal(
                "extension",
                producer,
                producer[4..]);

        // The exact-id checks must stay before the "app." prefix test, because ExtensionHostId and
        // PlatformId both start with "app." and would otherwise be classed as "application".
        if (string.Equals(producer, ExtensionHostId, StringComparison.Ordinal))
            return ForExtensionHost();

        if (string.Equals(producer, PlatformId, StringComparison.Ordinal))
            return ForPlatform();

        if (string.Equals(producer, FilesystemServiceId, StringComparison.Ordinal))
            return ForFilesystemService();

        if (producer.StartsWith("workflow:", StringComparison.Ordinal))
            return new EventPrincipal("workflow", producer, null);

        if (producer.StartsWith("app.", StringComparison.Ordinal))
            return new EventPrincipal("application", producer, null);

        // Unrecognised producers default to the extension kind with no package id.
        return new EventPrincipal("extension", producer, null);
    }

    /// <summary>
    /// The prefix test ignores case, so "Platform.started" is reserved as well.
    /// </summary>
    public static bool IsReservedPlatformType(string type)
        => type.StartsWith("dramenex.", StringComparison.OrdinalIgnoreCase) ||
           type.StartsWith("platform.", StringComparison.OrdinalIgnoreCase) ||
           type.StartsWith("fs.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Drops "ext." and the last dot-separated segment: "ext.foo.bar.created" gives "foo.bar", and
    /// "ext.foo" gives "foo". "ext..x" leaves "" and returns false. The prefix match ignores case,
    /// but the package id keeps the caller's casing.
    /// </summary>
    public static bool TryGetOwnedPackageId(string type, out string packageId)
    {
        packageId = "";
        if (string.IsNullOrWhiteSpace(type) || !type.StartsWith("ext.", StringComparison.OrdinalIgnoreCase))
            return false;

        var suffix = type[4..];
        if (string.IsNullOrWhiteSpace(suffix)) return false;
        var lastDot = suffix.LastIndexOf('.');
        packageId = lastDot < 0 ? suffix : suffix[..lastDot];
        return packageId.Length > 0;
    }

    /// <summary>
    /// Returns true when an event type is in the declaring package's namespace.
    /// </summary>
    public static bool OwnsEventType(string type, string packageId)
    {
        if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(packageId))
            return false;
        // Types outside `ext.*` count as owned by any package; this only restricts the extension
        // namespace.
        if (!type.StartsWith("ext.", StringComparison.OrdinalIgnoreCase)) return true;

        // Needed because TryGetOwnedPackageId strips the last segment: for package "foo.bar" and
        // type "ext.foo.bar" it yields "foo", so only this exact match accepts the bare package
        // type.
        if (string.Equals(type, "ext." + packageId, StringComparison.Ordinal))
            return true;

        // Ordinal comparison, so the package id's case must match even though the prefix did not
        // need to.
        return TryGetOwnedPackageId(type, out var ownerNs) &&
               string.Equals(ownerNs, packageId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns true when an extension uses a non-owned `ext.*` namespace.
    /// </summary>
    public static bool IsPackageNamespaceSpoof(string type, string packageId)
        => type.StartsWith("ext.", StringComparison.OrdinalIgnoreCase) &&
           !OwnsEventType(type, packageId);

    /// <summary>
    /// Matches a publisher grant against a producer principal.
    /// </summary>
    public static bool MatchesPublisherGrant(
        EventPrincipal producer,
        string? publisherPackageId,
        IReadOnlyList<string>? publisherKinds)
    {
        // A null or empty kinds list allows every kind; both checks must pass.
        if (publisherKinds is not null && publisherKinds.Count > 0 &&
            !publisherKinds.Contains(producer.Kind, StringComparer.Ordinal))
        {
            return false;
        }

        // A blank grant package allows any producer. Otherwise it may name either PackageId or the
        // full Id, so "foo" and "ext.foo" both match the principal from ForExtension("foo"), and
        // PlatformId matches the platform principal.
        if (!string.IsNullOrWhiteSpace(publisherPackageId) &&
            !string.Equals(publisherPackageId, producer.PackageId, StringComparison.Ordinal) &&
            !string.Equals(publisherPackageId, producer.Id, StringComparison.Ordinal))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Null and empty lists are both stored as null, which TryParseKinds reads back as absent.
    /// </summary>
    public static string? SerializeKinds(IReadOnlyList<string>? kinds)
        => kinds is { Count: > 0 } ? JsonSerializer.Serialize(kinds) : null;

    /// <summary>
    /// Returns true with null kinds for blank input and for "[]". It returns false for the JSON
    /// literal null and for text that fails to parse as a string array.
    /// </summary>
    public static bool TryParseKinds(string? json, out IReadOnlyList<string>? kinds)
    {
        kinds = null;
        if (string.IsNullOrWhiteSpace(json)) return true;

        try
        {
            var parsed = JsonSerializer.Deserialize<string[]>(json);
            if (parsed is null)
                return false;
            kinds = parsed.Length == 0 ? null : parsed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Malformed and absent input both yield null here; IsMalformedKindsJson tells them apart.
    /// </summary>
    public static IReadOnlyList<string>? ParseKinds(string? json)
        => TryParseKinds(json, out var kinds) ? kinds : null;

    /// <summary>
    /// Returns true when stored kinds metadata cannot be parsed, as opposed to
    /// being absent or empty.
    /// </summary>
    public static bool IsMalformedKindsJson(string? json)
        => !TryParseKinds(json, out _);
}

public sealed record EventProvenance(
    string ProducerKind,
    string ProducerId,
    string? ProducerPackageId = null,
    string? ExecutorApplicationId = null,
    string? SourcePackageId = null,
    string? SourceGrantId = null,
    string? ResourceKind = null,
    string? ResourceId = null)
{
    /// <summary>
    /// Excluded from JSON so only the flat fields are stored; a new principal is built on each
    /// access.
    /// </summary>
    [JsonIgnore]
    public EventPrincipal Producer => new(ProducerKind, ProducerId, ProducerPackageId);

    public static EventProvenance FromPrincipal(
        EventPrincipal producer,
        string? executorApplicationId = null,
        string? sourcePackageId = null,
        string? sourceGrantId = null,
        string? resourceKind = null,
        string? resourceId = null)
        => new(producer.Kind, producer.Id, producer.PackageId,
            executorApplicationId, sourcePackageId, sourceGrantId, resourceKind, resourceId);

    /// <summary>
    /// Only the producer fields are filled in; every optional field stays null.
    /// </summary>
    public static EventProvenance FromLegacyProducer(string producer)
    {
        var principal = EventPrincipals.ParseProducer(producer);
        return FromPrincipal(principal);
    }

    public string ToJson()
        => JsonSerializer.Serialize(this);

    /// <summary>
    /// Unlike TryParseKinds, blank input fails, because a provenance record needs a non-blank
    /// producer kind and id.
    /// </summary>
    public static bool TryParse(string? json, out EventProvenance? provenance)
    {
        provenance = null;
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            var parsed = JsonSerializer.Deserialize<EventProvenance>(json);
            if (parsed is null || string.IsNullOrWhiteSpace(parsed.ProducerKind) ||
                string.IsNullOrWhiteSpace(parsed.ProducerId))
            {
                return false;
            }

            provenance = parsed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}

/// <summary>
/// Positional record whose equality compares all seven fields.
/// </summary>
public sealed record ExtensionEventDeliveryTarget(
    string AccountId,
    string PackageId,
    string PackageDigest,
    string ContributionId,
    string ComponentId,
    string ExportIdentity,
    int SchemaVersion);
