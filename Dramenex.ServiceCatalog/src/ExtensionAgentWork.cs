using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>Grant scope shape: broker-owned storage; extensions name a scope kind, never a path.</summary>
public sealed record GrantScope
{
    /// <summary><c>workspace</c>, <c>machine</c>, <c>approvedAbsolute</c>, or <c>session</c>.</summary>
    [JsonPropertyName("kind")] public string Kind { get; init; } = "workspace";
    /// <summary>
    /// This is checked only for kind "machine", where null or empty is reported.
    /// </summary>
    [JsonPropertyName("machineIds")]
    public IReadOnlyList<string>? MachineIds { get; init; }
    /// <summary>Approved absolute roots; required for filesystem.absolute.* (DESIGN §5.3).</summary>
    [JsonPropertyName("roots")]
    public IReadOnlyList<string>? Roots { get; init; }
}

/// <summary>
/// One consent-time grant record (DESIGN §5.3). Grants are symmetric with the contributions
/// they enable and expire when the owning lifecycle scope ends (I3); durable grants are
/// written to broker-owned storage, never into extension node_modules (I18) or a
/// user-visible project file.
/// </summary>
public sealed record CapabilityGrant
{
    /// <summary>
    /// The default is empty, which IsKnown rejects. ValidateGrant then accepts it only if the
    /// catalog check does.
    /// </summary>
    [JsonPropertyName("capability")] public string Capability { get; init; } = string.Empty;
    /// <summary>
    /// A missing scope deserializes to kind "workspace", which needs neither machine IDs nor roots.
    /// </summary>
    [JsonPropertyName("scope")] public GrantScope Scope { get; init; } = new();
    /// <summary><c>user</c>, <c>agent</c>, or <c>any</c> (DESIGN §5.3 initiator axis).</summary>
    [JsonPropertyName("initiatedBy")]
    public string InitiatedBy { get; init; } = "user";
    [JsonPropertyName("decidedAt")]
    public DateTimeOffset? DecidedAt { get; init; }
    /// <summary>Per-use/temporary grants never become durable (DESIGN §5.3).</summary>
    [JsonPropertyName("temporary")] public bool Temporary { get; init; }
    /// <summary>
    /// ValidateGrant checks neither ExpiresAt nor Temporary.
    /// </summary>
    [JsonPropertyName("expiresAt")]
    public DateTimeOffset? ExpiresAt { get; init; }
    /// <summary>Digest of the version the grant was obtained for; compared at use time (I16).</summary>
    [JsonPropertyName("digest")]
    public string? Digest { get; init; }
}
