/*
 * Gates admission of native-dependency packages through an ordered chain of checks; Evaluate
 * returns the first failure as a result code and message. In order, it checks the pinned version
 * reference, digest format, digest present in the manifest's artifacts for the RID, approved RID,
 * verified publisher signature, and signed publisher identity. It then queries the supplied
 * registry for revocations, publisher approval and artifact pin. Any package class other than
 * NativeDependency bypasses every check.
 */
using System.Text.RegularExpressions;
using Dramenex.Extensions.Abstractions;

namespace Dramenex.ServiceCatalog;

public static class NativeDependencyTrustPolicy
{
    /// <summary>
    /// Matched case-insensitively after trimming, so "Latest" or " MAIN " count as mutable.
    /// </summary>
    private static readonly string[] MutableReferenceLiterals =
        ["latest", "*", "main", "master", "head", "x", "X"];

    private static readonly Regex FetchableReference = new(
        "^(file:|git\\+|https?:|ssh:)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static bool IsMutableOrUnpinnedVersionReference(string? reference)
    {
        // Null, empty and whitespace-only input all collapse to "", which counts as unpinned.
        var value = reference?.Trim() ?? string.Empty;
        return value.Length is 0
            || MutableReferenceLiterals.Contains(value, StringComparer.OrdinalIgnoreCase)
            || FetchableReference.IsMatch(value);
    }

    public static NativeDependencyAdmissionResult Evaluate(
        NativeDependencyAdmissionRequest request,
        INativeDependencyApprovalRegistry registry)
    {
        if (request.PackageClass is not NativeDependencyPackageClass.NativeDependency)
        {
            return new NativeDependencyAdmissionResult(
                Allowed: true,
                Code: "not_applicable",
                Message: "Ordinary wasm-extension packages are not subject to native-dependency admission.");
        }

        var manifest = request.Manifest;
        // Trimmed before comparing, yet the rejection message shows the original value. Example:
        // with manifest version "1.2.0", the reference "^1.2.0" is not in the mutable list but
        // still fails the exact ordinal match, so it is rejected here.
        var versionReference = request.VersionReference?.Trim() ?? string.Empty;
        if (IsMutableOrUnpinnedVersionReference(versionReference)
            || !string.Equals(versionReference, manifest.Version, StringComparison.Ordinal))
        {
            return new NativeDependencyAdmissionResult(
                Allowed: false,
                Code: "mutable_version_reference",
                Message: $"Native dependency version reference must be the exact pinned manifest version, not '{request.VersionReference}'.");
        }

        // The message gives the expected form as sha256 followed by 64 hex characters; the parsed
        // digest is reused by every later check.
        if (!PackageDigest.TryParse(request.ArtifactDigest, out var digest))
        {
            return new NativeDependencyAdmissionResult(
                Allowed: false,
                Code: "invalid_digest_format",
                Message: "Native dependency artifact digest must be sha256:<64 hex>.");
        }

        // A declared artifact whose Sha256 fails to parse is skipped rather than failing
        // admission. The RID is matched case-insensitively here, while the later RID set and
        // registry lookups receive request.Rid unchanged.
        var digestMatchesSignedArtifact = manifest.Artifacts.Any(artifact =>
            string.Equals(artifact.Rid, request.Rid, StringComparison.OrdinalIgnoreCase)
            && PackageDigest.TryParse(artifact.Sha256, out var signedDigest)
            && signedDigest.Equals(digest));
        if (!digestMatchesSignedArtifact)
        {
            return new NativeDependencyAdmissionResult(
                Allowed: false,
                Code: "digest_not_in_signed_artifacts",
                Message: $"Artifact digest is not signed for RID '{request.Rid}' in this manifest's declared artifacts.");
        }

        // Checked only after the digest is tied to a declared artifact, so an unknown RID with a
        // matching digest still reports unsupported_rid.
        if (!Dramenex.ExtensionHost.RunnerArtifactResolver.ApprovedRids.Contains(request.Rid))
        {
            return new NativeDependencyAdmissionResult(
                Allowed: false,
                Code: "unsupported_rid",
                Message: $"RID '{request.Rid}' is not an approved native-dependency platform.");
        }

        // Only the exact status string "verified" passes; any other status is reported back in the
        // message.
        var result = PublisherSignatureVerifier.Verify(manifest);
        if (result.Status != "verified")
        {
            return new NativeDependencyAdmissionResult(
                Allowed: false,
                Code: "signature_not_verified",
                Message: $"Native dependency requires a Dramenex-anchored verified publisher signature; got '{result.Status}'.");
        }

        // The publisher identity comes from the signature certificate, not from the request, so
        // every registry lookup uses the signed identity.
        var publisherId = manifest.PublisherSignature?.Cert?.PublisherId;
        if (string.IsNullOrWhiteSpace(publisherId))
        {
            return new NativeDependencyAdmissionResult(
                Allowed: false,
                Code: "signature_not_verified",
                Message: "Verified signature did not carry a publisher identity.");
        }

        // Revocations are checked before approvals, so a revoked publisher or digest is rejected
        // even when it is allowlisted.
        if (registry.IsPublisherRevoked(publisherId))
        {
            return new NativeDependencyAdmissionResult(
                Allowed: false,
                Code: "publisher_revoked",
                Message: $"Publisher '{publisherId}' is revoked for native dependencies.");
        }

        if (registry.IsDigestRevoked(digest))
        {
            return new NativeDependencyAdmissionResult(
                Allowed: false,
                Code: "digest_revoked",
                Message: $"Artifact digest '{digest}' is revoked.");
        }

        if (!registry.IsPublisherApproved(publisherId, manifest.Id))
        {
            return new NativeDependencyAdmissionResult(
                Allowed: false,
                Code: "publisher_not_approved",
                Message: $"Publisher '{publisherId}' / package '{manifest.Id}' is not on the native-dependency admission allowlist.");
        }

        // manifest.Version equals the trimmed version reference by the earlier check, so the pin
        // is matched against the admitted version.
        if (!registry.IsArtifactApproved(publisherId, manifest.Id, manifest.Version, request.Rid, digest))
        {
            return new NativeDependencyAdmissionResult(
                Allowed: false,
                Code: "artifact_not_approved",
                Message: $"Artifact '{digest}' for '{manifest.Id}'@'{manifest.Version}' ({request.Rid}) is not pinned by the native-dependency release policy.");
        }

        // Reached only when every preceding check has passed.
        return new NativeDependencyAdmissionResult(
            Allowed: true,
            Code: "allowed",
            Message: $"Native dependency '{manifest.Id}'@'{manifest.Version}' ({request.Rid}) admitted.");
    }
}
