/*
 * Records pass UI contribution data around: a request naming the package, contribution and
 * placement, assets carrying a digest and base64 content, a snapshot of an activated instance with
 * its nonce, sandbox and CSP, and a frame document request.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal sealed record UiMaterializationRequest(
  string PackageId,
  string ContributionId,
  string Placement,
  string? SessionId = null,
  string? ProjectId = null);

internal sealed record MaterializedUiAsset(string Path, string MediaType, string Digest, string ContentBase64);

internal sealed record InstalledUiSnapshot(
  string PackageId,
  string ContributionId,
  string PackageDigest,
  string Placement,
  long ActivationGeneration,
  string InstanceId,
  string Nonce,
  string Entry,
  IReadOnlyList<MaterializedUiAsset> Assets,
  string Sandbox,
  string Csp);

internal sealed record UiFrameDocumentRequest(
  string PackageId,
  string ContributionId,
  string InstanceId,
  string Nonce,
  string Document);
