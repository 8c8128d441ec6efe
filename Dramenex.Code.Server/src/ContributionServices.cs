/*
 * Prepares input for semantic configuration validators, scrubs the diagnostics they return, and
 * holds short-lived leases on decrypted secret values. BuildRequest reads field names from the
 * schema's properties and string permissions from the declaration, and pairs them with the public
 * projection of the values. Sanitize collects strings containing "sk-" from that projection and
 * passes them to the shared diagnostic sanitizer. The lease store keeps leases in an in-memory map
 * keyed by a random id and scoped to one account, and it checks expiry only when a secret is
 * revealed.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Contracts.Extensions;
using Dramenex.Extensions.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Builds the request a declarative service validator receives. <c>PublicConfiguration</c> is the public projection
/// of the stored values, so a validator is handed no stored secret value.
/// </summary>
internal sealed record SemanticConfigurationRequest(
  string Runtime,
  string PackageId,
  string PackageDigest,
  string ContributionId,
  JsonObject PublicConfiguration,
  JsonElement Schema,
  IReadOnlyList<string> DeclaredFields,
  IReadOnlyList<string> DeclaredPermissions,
  string? Kind = null
);

/// <summary>
/// Always-pass validator: it adds no semantic diagnostics.
/// </summary>
internal sealed class NoOpContributionSemanticValidator : IContributionSemanticValidator
{
  /// <summary>
  /// The validator has no fields, so one instance can serve every caller.
  /// </summary>
  public static NoOpContributionSemanticValidator Instance { get; } = new();

  /// <summary>
  /// Returns an already completed task holding an empty list, so awaiting it yields no diagnostics.
  /// </summary>
  public Task<IReadOnlyList<SemanticConfigurationDiagnostic>> ValidateAsync(
    SemanticConfigurationRequest request,
    CancellationToken cancellationToken = default
  ) => Task.FromResult<IReadOnlyList<SemanticConfigurationDiagnostic>>([]);
}

internal static class ContributionSemanticValidation
{
  /// <summary>Declared field names, with secret fields included; only their <em>values</em> are ever withheld.</summary>
  public static SemanticConfigurationRequest BuildRequest(ContributionConfigurationWrite write, string runtime)
  {
    List<string> fields = [];
    // A schema without an object-valued properties member gives an empty field list rather than an
    // error.
    if(write.Schema.TryGetProperty("properties", out JsonElement properties) && properties.ValueKind == JsonValueKind.Object)
      foreach(JsonProperty property in properties.EnumerateObject()) fields.Add(property.Name);
    List<string> permissions = [];
    // Permissions are read only when the declaration is a JSON object with a permissions array.
    // Non-string entries are skipped, so ["net", 3] yields just net.
    if(write.Declaration is { ValueKind: JsonValueKind.Object } declaration
      && declaration.TryGetProperty("permissions", out JsonElement permissionElement)
      && permissionElement.ValueKind == JsonValueKind.Array)
    {
      foreach(JsonElement permission in permissionElement.EnumerateArray())
        if(permission.ValueKind == JsonValueKind.String && permission.GetString() is { } value) permissions.Add(value);
    }
    return new SemanticConfigurationRequest(
      runtime,
      write.PackageId,
      write.PackageDigest,
      write.ContributionId,
      ExtensionConfigurationValidation.PublicConfiguration(write.Schema, write.Values),
      write.Schema,
      fields,
      permissions,
      write.Kind
    );
  }

  public static IReadOnlyList<SemanticConfigurationDiagnostic> Sanitize(
    JsonElement schema,
    IEnumerable<SemanticConfigurationDiagnostic> diagnostics,
    JsonObject publicConfiguration
  )
  {
    // String values carrying an API-key prefix are passed on as sentinels, so a validator echoing one of them
    // never reaches an operator through a diagnostic.
    List<string> sentinels = [];
    CollectSentinels(publicConfiguration, sentinels);
    return ExtensionConfigurationValidation.SanitizeSemanticDiagnostics(schema, diagnostics, sentinels);
  }

  /// <summary>
  /// Returns true as soon as any diagnostic message contains any non-blank sentinel as an ordinal
  /// substring. A null message counts as empty. Blank sentinels are skipped because an empty string
  /// would match every message.
  /// </summary>
  public static bool RevealsUnrelatedSecret(IEnumerable<SemanticConfigurationDiagnostic> diagnostics, IEnumerable<string> sentinels)
  {
    foreach(SemanticConfigurationDiagnostic diagnostic in diagnostics)
    {
      string message = diagnostic.Message ?? "";
      foreach(string sentinel in sentinels)
        if(!string.IsNullOrWhiteSpace(sentinel) && message.Contains(sentinel, StringComparison.Ordinal)) return true;
    }
    return false;
  }

  /// <summary>
  /// Walks objects and arrays depth-first in document order. Only string leaves are tested, so
  /// numbers and booleans never become sentinels.
  /// </summary>
  private static void CollectSentinels(JsonNode? node, List<string> sentinels)
  {
    switch(node)
    {
      case JsonObject obj:
        foreach(KeyValuePair<string, JsonNode?> property in obj) CollectSentinels(property.Value, sentinels);
        break;
      case JsonArray array:
        foreach(JsonNode? item in array) CollectSentinels(item, sentinels);
        break;
      case JsonValue { } value when value.TryGetValue<string>(out string? text) && text.Contains("sk-", StringComparison.Ordinal):
        sentinels.Add(text);
        break;
    }
  }
}

/// <summary>
/// A short-lived lease on the decrypted secret values of one configuration. Secret <em>values</em> are read only
/// through <see cref="ContributionValidationLeaseStore.TryReveal"/>; <see cref="ContributionValidationLeaseStore.View"/>
/// leaves them out.
/// </summary>
internal sealed record ContributionLeaseSnapshot(
  string Id,
  string AccountId,
  string ConfigurationId,
  string SessionId,
  string ApplicationId,
  IReadOnlyDictionary<string, int> SecretVersions,
  IReadOnlyDictionary<string, string> Secrets,
  long IssuedAt,
  long ExpiresAt
);

internal sealed class ContributionValidationLeaseStore
{
  /// <summary>
  /// Fifteen minutes, which adds 900,000 ms to the issue time.
  /// </summary>
  private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);
  /// <summary>
  /// A concurrent map lets leases be issued and read from different requests at once. Lease ids are
  /// compared ordinally.
  /// </summary>
  private readonly ConcurrentDictionary<string, ContributionLeaseSnapshot> _leases = new(StringComparer.Ordinal);
  /// <summary>
  /// An injected clock lets tests control issue and expiry times. It defaults to UTC now.
  /// </summary>
  private readonly Func<DateTimeOffset> _clock;

  public ContributionValidationLeaseStore(Func<DateTimeOffset>? clock = null)
  {
    _clock = clock ?? (() => DateTimeOffset.UtcNow);
  }

  public ContributionLeaseSnapshot Issue(
    string accountId,
    string configurationId,
    string sessionId,
    string applicationId,
    IReadOnlyDictionary<string, string> secrets,
    IReadOnlyDictionary<string, int> versions
  )
  {
    // The clock is read once, so IssuedAt and ExpiresAt are exactly one lifetime apart. For
    // example, a lease issued at 1,000 ms gets ExpiresAt 901,000.
    DateTimeOffset now = _clock();
    ContributionLeaseSnapshot lease = new(
      "cvl_" + Guid.NewGuid().ToString("N"),
      accountId,
      configurationId,
      sessionId,
      applicationId,
      new Dictionary<string, int>(versions, StringComparer.Ordinal),
      new Dictionary<string, string>(secrets, StringComparer.Ordinal),
      now.ToUnixTimeMilliseconds(),
      now.Add(Lifetime).ToUnixTimeMilliseconds()
    );
    // Each id comes from a fresh GUID, so this indexer acts as an insert. The secrets and versions
    // were copied into new dictionaries, so later changes to the caller's maps don't reach the
    // lease.
    _leases[lease.Id] = lease;
    return lease;
  }

  public ContributionLeaseSnapshot? Get(string accountId, string leaseId)
  {
    if(!_leases.TryGetValue(leaseId, out ContributionLeaseSnapshot? lease)) return null;
    // A lease belonging to another account is reported as null, the same as an unknown id. Expiry
    // is not checked here, so an expired lease is still returned.
    return string.Equals(lease.AccountId, accountId, StringComparison.Ordinal) ? lease : null;
  }

  public bool TryReveal(string accountId, string leaseId, string field, out string value)
  {
    value = null!;
    ContributionLeaseSnapshot? lease = Get(accountId, leaseId);
    if(lease == null) return false;
    // Expiry is inclusive: with ExpiresAt 901,000, a call at exactly 901,000 ms already fails.
    if(lease.ExpiresAt <= _clock().ToUnixTimeMilliseconds()) return false;
    // An absent lease field and an empty stored value are indistinguishable to the caller, by design.
    return lease.Secrets.TryGetValue(field, out value!) && !string.IsNullOrWhiteSpace(value);
  }

  /// <summary>
  /// Builds the outward JSON form without Secrets or AccountId. Only the version number of each
  /// secret field is exposed.
  /// </summary>
  public JsonObject View(ContributionLeaseSnapshot snapshot)
  {
    JsonObject versions = new();
    foreach((string key, int version) in snapshot.SecretVersions) versions[key] = version;
    return new JsonObject
    {
      ["id"] = snapshot.Id,
      ["configurationId"] = snapshot.ConfigurationId,
      ["sessionId"] = snapshot.SessionId,
      ["applicationId"] = snapshot.ApplicationId,
      ["secretVersions"] = versions,
      ["issuedAt"] = snapshot.IssuedAt,
      ["expiresAt"] = snapshot.ExpiresAt,
    };
  }
}
