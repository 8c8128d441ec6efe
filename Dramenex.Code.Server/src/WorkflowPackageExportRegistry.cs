/*
 * Declares two immutable records: a workflow package export registration that keeps its identity
 * and descriptor as raw JSON, and a response pairing that registration with the package's JSON.
 */
using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>
/// RevokedAt is the only nullable member, so a registration can have no revocation time.
/// </summary>
internal sealed record WorkflowPackageExportRegistration(
    string Id,
    string WorkspaceId,
    string Visibility,
    JsonElement Identity,
    JsonElement Descriptor,
    string PublishedVersionId,
    long CreatedAt,
    string DefinitionId,
    string PackageId,
    string Version,
    string ExportName,
    int InterfaceVersion,
    string Digest,
    string State,
    string SourceImportId,
    long? RevokedAt);

internal sealed record WorkflowPackageExportResponse(
    WorkflowPackageExportRegistration Export,
    JsonElement Package);
