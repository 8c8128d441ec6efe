using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>
/// Describes a write of a contribution configuration schema, optional
/// declaration, and values.
/// </summary>
internal sealed record ContributionConfigurationWrite(
    string PackageId,
    string PackageDigest,
    string ContributionId,
    string ConfigurationId,
    string Scope,
    JsonElement Schema,
    JsonElement? Declaration,
    JsonElement Values,
    string? ResourceId = null,
    string? ProjectId = null,
    string? WorkspaceId = null,
    string? SessionId = null,
    string? PrincipalId = null,
    string? Kind = null,
    string? Context = null,
    int? SchemaVersion = null,
    long? ExpectedRevision = null,
    string? IfMatch = null,
    string Origin = "user",
    JsonElement? Ui = null);
