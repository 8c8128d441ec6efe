/*
 * Decides whether an extension from a hosted catalog may be used, by building an authority request
 * from its signed manifest and sending it to an `IHostedExtensionAuthorityClient`. Sources that
 * are not hosted catalogs are granted without calling the client. For an installed module, the
 * manifest is located inside the install directory and read, the recorded digests must agree, and
 * a projection check must pass before the request is built. `CreateRequest` runs the identity,
 * signature, key-id and signed-artifact checks in order and reports the first failure as an error
 * code. The second class holds helpers for comparing placements, entry paths, id sets and
 * contribution capability names.
 */
using System.Security.Cryptography;
using Dramenex.Contracts;
using Dramenex.Contracts.Extensions;
using Dramenex.Crypto;

namespace Dramenex.ServiceCatalog;

public static class HostedExtensionAuthorityPolicy
{
    /// <summary>
    /// Both branches classify through `CatalogSourceKinds.Normalize`. A blank `sourceKind` is
    /// passed as null, so classification then falls to the URL, and a null URL becomes an empty
    /// string.
    /// </summary>
    public static bool IsHostedCatalog(string? sourceKind, string? sourceUrl = null)
    {
        if (!string.IsNullOrWhiteSpace(sourceKind))
            return string.Equals(CatalogSourceKinds.Normalize(sourceKind, sourceUrl ?? ""), "hostedCatalog", StringComparison.OrdinalIgnoreCase);

        return string.Equals(
            CatalogSourceKinds.Normalize(null, sourceUrl ?? ""),
            "hostedCatalog",
            StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<HostedExtensionAuthorityDecision> CheckManifestAsync(
        IHostedExtensionAuthorityClient client,
        string? sourceKind,
        ModuleManifest? manifest,
        string packageId,
        string version,
        string artifactRid,
        string artifactSha256,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        // Only the kind is passed here, so the URL plays no part in the decision for this
        // overload.
        if (!IsHostedCatalog(sourceKind))
            return HostedExtensionAuthorityDecision.Granted();

        // On failure the request is null and `error` names the failed check. The generic code
        // below is used only if no error was set.
        var request = CreateRequest(manifest, packageId, version, artifactRid, artifactSha256, out var error);
        if (request is null)
            return HostedExtensionAuthorityDecision.Denied(error ?? "hosted-authority-manifest-invalid");

        return await client.CheckAsync(request, cancellationToken).ConfigureAwait(false);
    }

    public static async Task<HostedExtensionAuthorityDecision> CheckInstalledStateAsync(
        IHostedExtensionAuthorityClient client,
        ModuleInstallState state,
        string installDirectory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(state);
        if (!IsHostedCatalog(state.SourceKind, state.SourceUrl))
            return HostedExtensionAuthorityDecision.Granted();

        var prepared = await PrepareInstalledStateAuthorityRequestAsync(state, installDirectory, cancellationToken).ConfigureAwait(false);
        if (prepared.Request is null)
            return HostedExtensionAuthorityDecision.Denied(prepared.Error ?? "hosted-authority-manifest-invalid");
        return await client.CheckAsync(prepared.Request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns exactly one of a request or an error code, never both. Each check returns early, so
    /// the first failure decides the code.
    /// </summary>
    internal static async Task<(HostedExtensionAuthorityRequest? Request, string? Error)> PrepareInstalledStateAuthorityRequestAsync(
        ModuleInstallState state,
        string installDirectory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (string.IsNullOrWhiteSpace(state.ManifestPath))
            return (null, "hosted-authority-manifest-missing");
        string installRoot;
        string manifestPath;
        try
        {
            // `GetFullPath` collapses `..` segments and resolves relative paths before the
            // containment test, so a manifest path like `sub/../../x` is compared in its resolved
            // form.
            installRoot = Path.GetFullPath(installDirectory);
            manifestPath = Path.GetFullPath(state.ManifestPath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return (null, "hosted-authority-manifest-path-invalid");
        }
        // A manifest outside the install root and a missing file both yield the same error code.
        if (!IsContainedPath(installRoot, manifestPath) || !File.Exists(manifestPath))
            return (null, "hosted-authority-manifest-outside-install");

        ModuleManifest manifest;
        try
        {
            manifest = await ModuleManifestReader.ReadFileAsync(manifestPath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException)
        {
            return (null, "hosted-authority-manifest-invalid");
        }

        // The installed package digest must parse and equal both the artifact's `Sha256` and its
        // `Digest` field. A null artifact or any unparsable value fails here.
        if (state.Artifact is null ||
            !PackageDigest.TryParse(state.PackageDigest, out var installedPackageDigest) ||
            !PackageDigest.TryParse(state.Artifact.Sha256, out var artifactDigest) ||
            !PackageDigest.TryParse(state.Artifact.Digest, out var modernArtifactDigest) ||
            !installedPackageDigest.Equals(artifactDigest) ||
            !installedPackageDigest.Equals(modernArtifactDigest))
        {
            return (null, "hosted-authority-installed-digest-mismatch");
        }

        // The projection check sees the resolved install root, and its own error code is preferred
        // over the generic one.
        var projection = await HostedExtensionManifestProjection.CheckAsync(manifest, installRoot, cancellationToken).ConfigureAwait(false);
        if (!projection.Allowed)
            return (null, projection.Error ?? "hosted-authority-manifest-projection-invalid");

        // The installed digest is passed in its parsed form, and `CreateRequest` parses it again
        // into `requestedDigest`.
        var request = CreateRequest(
            manifest,
            state.ModuleId,
            state.Version,
            state.Artifact.Rid,
            installedPackageDigest.Value,
            out var error);
        return request is null ? (null, error ?? "hosted-authority-manifest-invalid") : (request, null);
    }

    private static HostedExtensionAuthorityRequest? CreateRequest(
        ModuleManifest? manifest,
        string packageId,
        string version,
        string artifactRid,
        string artifactSha256,
        out string? error)
    {
        error = null;
        // Id and version must match exactly, including case, and a blank rid is rejected before
        // any signature work is done.
        if (manifest is null || !string.Equals(manifest.Id, packageId, StringComparison.Ordinal) ||
            !string.Equals(manifest.Version, version, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(artifactRid) ||
            !PackageDigest.TryParse(artifactSha256, out var requestedDigest))
        {
            error = "hosted-authority-manifest-identity-or-digest-mismatch";
            return null;
        }

        // Only a status string of exactly `verified` passes. Any other status, whatever its
        // casing, is denied.
        var trust = PublisherSignatureVerifier.Verify(manifest);
        if (!string.Equals(trust.Status, "verified", StringComparison.Ordinal))
        {
            error = "hosted-authority-requires-dramenex-root-verified-signature";
            return null;
        }

        var signature = manifest.PublisherSignature;
        var publisherId = signature?.Cert?.PublisherId;
        var signerKeyId = signature?.KeyId;
        if (signature is null || string.IsNullOrWhiteSpace(publisherId) || string.IsNullOrWhiteSpace(signerKeyId))
        {
            error = "hosted-authority-signature-identity-missing";
            return null;
        }
        // Binds the declared key id to the embedded public key, so a signature cannot claim one
        // key id while carrying a different key.
        if (!SigningKeyIdMatchesPublicKey(signature))
        {
            error = "hosted-authority-key-id-public-key-mismatch";
            return null;
        }

        // The rid is compared ignoring case, while the digest must match by value. A null
        // `Artifacts` list makes the expression `null == true`, which is false and so denies the
        // request.
        var signed = manifest.Artifacts?.Any(artifact =>
            string.Equals(artifact.Rid, artifactRid, StringComparison.OrdinalIgnoreCase) &&
            PackageDigest.TryParse(artifact.Sha256, out var artifactDigest) &&
            artifactDigest.Equals(requestedDigest)) == true;
        if (!signed)
        {
            error = "hosted-authority-digest-not-in-signed-release";
            return null;
        }

        return new HostedExtensionAuthorityRequest(
            manifest.Id,
            manifest.Version,
            publisherId,
            signerKeyId,
            requestedDigest.Value);
    }

    /// <summary>
    /// Example: a 32-byte key is hashed with SHA-256, its first 16 bytes become 32 lowercase hex
    /// characters, and the expected id is `ed25519:` followed by those characters. A key that is
    /// not valid Base64 or not exactly 32 bytes returns false.
    /// </summary>
    internal static bool SigningKeyIdMatchesPublicKey(ModulePublisherSignature signature)
    {
        byte[] publicKey;
        try { publicKey = Base64Codec.Decode(signature.PublicKey ?? ""); }
        catch (FormatException) { return false; }
        if (publicKey.Length != 32)
            return false;
        var digest = SHA256.HashData(publicKey);
        var expected = "ed25519:" + Convert.ToHexString(digest.AsSpan(0, 16)).ToLowerInvariant();
        return string.Equals(signature.KeyId, expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// Appending the separator stops root `/a/b` from matching `/a/bc/file`, while `/a/b/file` and
    /// the root itself still match. The comparison ignores case.
    /// </summary>
    private static bool IsContainedPath(string root, string candidate)
    {
        var normalizedRoot = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        return candidate.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase);
    }
}

public static partial class HostedExtensionManifestProjection
{
    private const int MaximumManifestBytes = 1024 * 1024;

    private static HostedExtensionAuthorityDecision Denied(string error)
        => HostedExtensionAuthorityDecision.Denied(error);

    private static bool IsDefaultPlacement(ModuleComponentDeclaration component, string cell)
    {
        // Any cell other than `server` expects kind `user`, and a blank kind is accepted for
        // either cell.
        var expected = cell == "server" ? "server" : "user";
        var placement = component.Placement;
        // Counts as default only when nothing is required, selected, prompted or bounded, and
        // neither the component nor the placement disables it by default. A null placement
        // `DefaultEnabled` counts as enabled.
        return (string.IsNullOrWhiteSpace(placement.Kind) ||
                string.Equals(placement.Kind, expected, StringComparison.Ordinal)) &&
               placement.Required == false &&
               string.IsNullOrWhiteSpace(placement.Selector) &&
               string.IsNullOrWhiteSpace(placement.Prompt) &&
               placement.MinTargets is null &&
               placement.MaxTargets is null &&
               component.DefaultEnabled != false &&
               (placement.DefaultEnabled is null || placement.DefaultEnabled == true);
    }

    /// <summary>
    /// Example: component `web` with artifact `web/app.js` yields `app.js`, while `lib/app.js` is
    /// returned unchanged. The prefix match is case-sensitive.
    /// </summary>
    private static string ProjectedEntryPath(string componentId, string artifact)
    {
        var prefix = componentId + "/";
        return artifact.StartsWith(prefix, StringComparison.Ordinal) ? artifact[prefix.Length..] : artifact;
    }
    /// <summary>
    /// True only when neither side contains duplicates and both hold the same strings under ordinal
    /// comparison. Example: `[a,b]` against `[b,a]` is true, and `[a,a]` against `[a]` is false. A
    /// null `actual` is treated as empty.
    /// </summary>
    private static bool SameSet(IEnumerable<string> actual, IEnumerable<string> expected)
    {
        var actualList = (actual ?? Array.Empty<string>()).ToArray();
        var expectedList = expected.ToArray();
        return actualList.Length == actualList.Distinct(StringComparer.Ordinal).Count() &&
            expectedList.Length == expectedList.Distinct(StringComparer.Ordinal).Count() &&
            actualList.Order(StringComparer.Ordinal).SequenceEqual(expectedList.Order(StringComparer.Ordinal), StringComparer.Ordinal);
    }

    /// <summary>
    /// Adds one capability name per contribution whose component is in `innerComponentIds`,
    /// formatted as `{extensionId}.{category}.{id}`. Example: extension `x` with tool `t` gives
    /// `x.tools.t`. Because the target is a set, repeated names collapse.
    /// </summary>
    private static void AddContributionCapabilities(string extensionId, ExtensionContributions? contributions, ISet<string> innerComponentIds, ISet<string> capabilities)
    {
        if (contributions is null) return;
        void AddRefs<T>(string category, IReadOnlyList<T>? values, Func<T, string?> getId, Func<T, string?> getComponent)
        {
            // Null lists, null entries, blank ids and blank components are all skipped rather than
            // treated as errors.
            if (values is null) return;
            foreach (var value in values)
            {
                if (value is null) continue;
                var id = getId(value);
                var component = getComponent(value);
                if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(component) && innerComponentIds.Contains(component))
                    _ = capabilities.Add($"{extensionId}.{category}.{id}");
            }
        }
        // The category strings become the middle segment of each name. Changing one changes every
        // capability name produced for that category.
        AddRefs("llmProviders", contributions.LlmProviders, value => value.Id, value => value.Component);
        AddRefs("storageProviders", contributions.StorageProviders, value => value.Id, value => value.Component);
        AddRefs("skills", contributions.Skills, value => value.Id, value => value.Component);
        AddRefs("themes", contributions.Themes, value => value.Id, value => value.Component);
        AddRefs("a2ui", contributions.A2ui, value => value.Id, value => value.Component);
        AddRefs("sandboxedWebUi", contributions.SandboxedWebUi, value => value.Id, value => value.Component);
        AddRefs("actions", contributions.Actions, value => value.Id, value => value.Component);
        AddRefs("surfaces", contributions.Surfaces, value => value.Id, value => value.Component);
        AddRefs("tools", contributions.Tools, value => value.Id, value => value.Component);
        AddRefs("mcp", contributions.Mcp, value => value.Id, value => value.Component);
        AddRefs("dataSources", contributions.DataSources, value => value.Id, value => value.Component);
        AddRefs("backgroundServices", contributions.BackgroundServices, value => value.Id, value => value.Component);
        AddRefs("messageMiddleware", contributions.MessageMiddleware, value => value.Id, value => value.Component);
    }
}
