/*
 * Carries one contribution configuration state: identifying keys, revision and ETag, validation
 * state, values and secret slots as JSON objects, and optional schema and UI JSON.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

/// <summary>
/// Generated record equality compares Values and SecretSlots by reference, because JsonObject does
/// not override Equals.
/// </summary>
internal sealed record ContributionConfigurationSnapshot(
    string Id,
    string AccountId,
    string Scope,
    string ResourceId,
    string PackageId,
    string PackageDigest,
    string ContributionId,
    string ConfigurationId,
    int SchemaVersion,
    string Origin,
    long Revision,
    string ETag,
    string ValidationState,
    JsonObject Values,
    JsonObject SecretSlots,
    string ProjectId,
    string WorkspaceId,
    string SessionId,
    string PrincipalId,
    long UpdatedAt,
    JsonElement? Schema = null,
    JsonElement? Ui = null);
