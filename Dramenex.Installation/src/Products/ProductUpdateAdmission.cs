/*
 * Decides whether a candidate artifact may replace the product installed in a directory, and
 * returns a pin holding the install root and both manifest digests. Admit reads the installed
 * product record and verifies the installed bytes against it. It verifies the candidate directory
 * against its own manifest, then requires the same identity and a strictly higher three-part
 * version. DemandPinnedAdmission runs Admit again for a request and rejects it unless the root and
 * both digests still match an earlier pin. Its own rejections are InvalidDataExceptions whose
 * message is a fixed code.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace Dramenex.Installation.Products;

/// <summary>
/// Pins a predecessor and admits a candidate for in-place product replacement.
/// Neither a same-version nor an older artifact is ever accepted.
/// </summary>
internal static class ProductUpdateAdmission
{
    /// <summary>
    /// int.TryParse still rejects ten-digit components above int.MaxValue (2147483647), such as
    /// 9999999999.
    /// </summary>
    private const int MaximumVersionComponentDigits = 10;

    /// <summary>
    /// Directory roles: <paramref name="installDirectory"/> is the install
    /// whose product record and installed bytes are the predecessor;
    /// <paramref name="sourceDirectory"/> is the candidate artifact, verified
    /// against <paramref name="candidateManifest"/>. Never feed these the wrong slot.
    /// </summary>
    public static ProductUpdatePin Admit(
        string installDirectory,
        string sourceDirectory,
        ProductInstallManifest candidateManifest)
    {
        ArgumentNullException.ThrowIfNull(candidateManifest);

        // This normalized root is used to load the predecessor and is also stored as the pin's
        // InstallRoot, which DemandPinnedAdmission later compares with PathsEqual.
        string installRoot = ProductProtocolBindings.NormalizeInstallRoot(installDirectory);
        (VerifiedProductInstallBundleAttestation predecessor, ProductProtocolBinding predecessorBinding) =
            LoadVerifiedPredecessor(installRoot);
        // Unlike the predecessor, the candidate is checked against the caller's manifest, and its
        // verification errors propagate unwrapped instead of becoming "untrusted".
        VerifiedProductInstallBundleAttestation candidate =
            ProductInstallBundleAttestationVerifier.VerifyDirectory(sourceDirectory, candidateManifest);
        // The identity and version checks below use the manifests returned by the verifiers, not
        // the raw argument.
        ProductProtocolBinding candidateBinding = ProductProtocolBindings.Resolve(candidate.Manifest);

        // Identity is checked first, so a different product is reported as an identity mismatch
        // even when its version is also older or malformed.
        DemandSameIdentity(predecessor.Manifest, predecessorBinding, candidate.Manifest, candidateBinding);
        DemandStrictlyNewer(predecessor.Manifest.Version, candidate.Manifest.Version);

        return new ProductUpdatePin(
            installRoot,
            predecessor.ManifestDigest,
            candidate.ManifestDigest);
    }

    /// <summary>
    /// Engine-side recheck used by the elevated update path: the install and
    /// the candidate must still have the exact manifest digests the user
    /// consented to, so a swap between consent and engine start cannot be admitted.
    /// </summary>
    public static void DemandPinnedAdmission(InstallRequest request, ProductUpdatePin pin)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A null request throws ArgumentNullException, but a missing pin becomes a coded
        // InvalidDataException.
        if (pin is null)
        {
            throw new InvalidDataException("product_update_pin_missing");
        }

        ProductInstallManifest candidateManifest = request.ProductManifest
            ?? throw new InvalidDataException("product_update_manifest_missing");
        string installRoot = ProductProtocolBindings.NormalizeInstallRoot(request.InstallDirectory);
        // The root is compared before Admit runs, so a request aimed at another directory is
        // refused without reading that directory's record or bytes.
        if (!ProductProtocolBindings.PathsEqual(installRoot, pin.InstallRoot))
        {
            throw new InvalidDataException("product_update_pin_root_mismatch");
        }

        // This repeats full verification against the current disk contents, and any rejection from
        // Admit surfaces as is.
        ProductUpdatePin current = Admit(installRoot, request.SourceDirectory, candidateManifest);
        // Digests are compared ordinally, and the predecessor is checked before the candidate, so
        // if both changed the error reports the predecessor.
        if (!string.Equals(current.CurrentManifestDigest, pin.CurrentManifestDigest, StringComparison.Ordinal))
        {
            throw new InvalidDataException("product_update_predecessor_changed");
        }

        if (!string.Equals(current.CandidateManifestDigest, pin.CandidateManifestDigest, StringComparison.Ordinal))
        {
            throw new InvalidDataException("product_update_candidate_changed");
        }
    }

    private static (VerifiedProductInstallBundleAttestation, ProductProtocolBinding) LoadVerifiedPredecessor(string installRoot)
    {
        byte[]? recordBytes;
        try
        {
            // Any failure while reading the record, not only a missing record, is wrapped as an
            // untrusted predecessor.
            recordBytes = ProductProtocolRegistrar.ReadRecordBytes(installRoot);
        }
        catch (Exception exception)
        {
            throw Untrusted(exception);
        }

        // This is outside the try, so an absent record keeps its own "missing" code and is not
        // wrapped as untrusted.
        if (recordBytes is null)
        {
            throw new InvalidDataException("product_update_predecessor_missing");
        }

        try
        {
            // Encoding.UTF8 replaces invalid byte sequences rather than throwing, so malformed
            // bytes surface through the JSON reader or the verification step.
            string json = Encoding.UTF8.GetString(recordBytes);
            ProductInstallManifest manifest = ProductInstallManifestReader.ReadJson(json);
            // Verifies the installed bytes against the manifest taken from the record, so tampered
            // files and a forged record both end up as untrusted.
            VerifiedProductInstallBundleAttestation attestation =
                ProductInstallBundleAttestationVerifier.VerifyInstalledDirectory(installRoot, manifest);
            return (attestation, ProductProtocolBindings.Resolve(attestation.Manifest));
        }
        catch (Exception exception)
        {
            throw Untrusted(exception);
        }
    }

    /// <summary>
    /// Keeps the cause as InnerException and appends its message: a cause message "bad digest"
    /// yields "product_update_predecessor_untrusted: bad digest".
    /// </summary>
    private static InvalidDataException Untrusted(Exception cause)
        => new("product_update_predecessor_untrusted: " + cause.Message, cause);

    private static void DemandSameIdentity(
        ProductInstallManifest current,
        ProductProtocolBinding currentBinding,
        ProductInstallManifest candidate,
        ProductProtocolBinding candidateBinding)
    {
        // All four must match: Id and Product are compared ordinally (case-sensitive), and the
        // five binding strings are compared as a tuple with string ==, which is also ordinal.
        if (string.Equals(current.Id, candidate.Id, StringComparison.Ordinal)
            && string.Equals(current.Product, candidate.Product, StringComparison.Ordinal)
            && Identity(currentBinding) == Identity(candidateBinding)
            && current.Home == candidate.Home)
        {
            return;
        }

        throw new InvalidDataException("product_update_identity_mismatch");
    }

    private static void DemandStrictlyNewer(string currentVersion, string candidateVersion)
    {
        if (!TryParseVersion(currentVersion, out (int Major, int Minor, int Patch) current))
        {
            throw new InvalidDataException("product_update_current_version_invalid");
        }

        if (!TryParseVersion(candidateVersion, out (int Major, int Minor, int Patch) candidate))
        {
            throw new InvalidDataException("product_update_candidate_version_invalid");
        }

        // Three bounded decimal components, no prereleases: a strict total
        // order with no ambiguity about what "newer" means at install time.
        if (candidate.CompareTo(current) <= 0)
        {
            // ValueTuple.CompareTo orders by Major, then Minor, then Patch: 1.10.0 beats 1.9.5,
            // while an equal 2.0.0 compares as 0 and lands here.
            throw new InvalidDataException("product_update_version_not_newer");
        }
    }

    private static bool TryParseVersion(string? version, out (int Major, int Minor, int Patch) parsed)
    {
        parsed = default;
        // The overall length cap applies before Split, which bounds the work done on oversized
        // input.
        if (version is null || version.Length > 32)
        {
            return false;
        }

        string[] parts = version.Split('.');
        if (parts.Length != 3)
        {
            return false;
        }

        int[] components = new int[3];
        for (int index = 0; index < components.Length; index++)
        {
            string part = parts[index];
            // Rejects empty parts (as in "1..2"), signs, spaces, non-ASCII digits, and leading
            // zeros: "0" is allowed but "01" is not, so every version has one spelling.
            if (part.Length > MaximumVersionComponentDigits
                || part.Length == 0
                || !part.All(char.IsAsciiDigit)
                || (part.Length > 1 && part[0] == '0'))
            {
                return false;
            }

            // With NumberStyles.None only digits are accepted, so this fails only on overflow past
            // int.MaxValue.
            if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out components[index]))
            {
                return false;
            }
        }

        parsed = (components[0], components[1], components[2]);
        return true;
    }

    /// <summary>
    /// Collects the binding's five identifying strings into one tuple, so DemandSameIdentity can
    /// compare two bindings with a single ==.
    /// </summary>
    internal static (string ProductId, string ApplicationId, string ArtifactId, string LaunchEntryPointId, string Scheme) Identity(ProductProtocolBinding binding)
        => (
            binding.ProductId,
            binding.ApplicationId,
            binding.ArtifactId,
            binding.LaunchEntryPointId,
            binding.Scheme);
}
