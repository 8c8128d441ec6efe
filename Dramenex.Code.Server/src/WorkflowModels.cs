/*
 * Immutable records describe workflow package imports, with a summary shape, a full record that
 * adds the package JSON, and request bodies that carry only a package element.
 */
using System.Text.Json;

namespace Dramenex.Code.Server;

internal sealed record WorkflowRuntimeOptions(string HomeDir);

internal sealed record WorkflowPackageImportSummary(
  string Id,
  string WorkspaceId,
  string Status,
  string PackageName,
  string PackageDigest,
  JsonElement RootIdentity,
  int Revision,
  string Etag,
  long CreatedAt,
  long UpdatedAt,
  string DefinitionId);

/// <summary>
/// Repeats every field of WorkflowPackageImportSummary in the same order, then adds the Package
/// JSON element.
/// </summary>
internal sealed record WorkflowPackageImportRecord(
  string Id,
  string WorkspaceId,
  string Status,
  string PackageName,
  string PackageDigest,
  JsonElement RootIdentity,
  int Revision,
  string Etag,
  long CreatedAt,
  long UpdatedAt,
  string DefinitionId,
  JsonElement Package);

/// <summary>
/// Holds the same single Package field as the update request.
/// </summary>
internal sealed record WorkflowPackageStageImportRequest(
  JsonElement Package);

internal sealed record WorkflowPackageUpdateImportRequest(
  JsonElement Package);
