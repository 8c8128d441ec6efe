/*
 * Builds the capability bundle that an installed package sees, and sets up the extension host that
 * runs its native service process. Build reads the manifest's requested permissions. Each entry
 * with an id becomes a declaration. An entry is approved only when the runtime policy grants it
 * and does not deny it. OptionsFor fixes the host limits, and CacheDirectoryFor picks the compile
 * cache path. CreateCurrentProcessStartAuthorization captures the expected install state once and
 * returns a delegate. Each time it runs, the delegate re-reads the state file from disk, checks
 * that it still matches, and verifies the package. For hosted catalog sources it also gets an
 * authority decision and checks that nothing changed during that round trip.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.ControlPlane;
using Dramenex.Extensions.Broker;
using Dramenex.ExtensionHost;

namespace Dramenex.ServiceCatalog;

/// <summary>Builds the only broker bundle an installed service package may observe.</summary>
public static class InstalledPackageBundles
{
    /// <summary>
    /// Every requested permission with a non-empty id is declared and written into the bundle, even
    /// if it is not approved. Approval is returned only through the separate approved set.
    /// </summary>
    public static InstalledPackageCapabilities Build(
        VerifiedPackageAuthority authority,
        DateTimeOffset? now = null)
    {
        ArgumentNullException.ThrowIfNull(authority);
        ModuleInstallState state = authority.State;
        string digest = PackageDigest.Parse(state.PackageDigest).Value;
        ModuleRuntimePolicy policy = state.RuntimePolicy;
        // When the policy is not accepted, the grant set is empty, so no request can be approved.
        HashSet<string> grants = policy.Accepted
            ? CapabilityGrantResolver.ExtractGrantedCapabilities(
                policy,
                requestedCapability: null,
                packageDigest: digest,
                now: now)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        JsonArray bundleGrants = [];
        List<DeclaredPermission> declarations = [];
        // Duplicate ids that differ only in case become one approval, while declarations and
        // bundleGrants keep each duplicate.
        HashSet<string> approved = new(StringComparer.OrdinalIgnoreCase);
        using JsonDocument document = JsonDocument.Parse(authority.Record.Json);
        // If the record has no permissions.requested array, the result has no declarations and no
        // approvals.
        if (document.RootElement.TryGetProperty("permissions", out JsonElement permissions)
            && permissions.ValueKind == JsonValueKind.Object
            && permissions.TryGetProperty("requested", out JsonElement requested)
            && requested.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in requested.EnumerateArray())
            {
                // Entries that are not objects, or that lack an id, are skipped without an error.
                if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("id", out JsonElement idElement))
                {
                    continue;
                }

                // GetString returns null for a JSON null, which the next check skips. Any other
                // non-string id makes it throw.
                string? id = idElement.GetString();
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }

                // The scope is rebuilt from its raw text as a standalone node, because the
                // JsonDocument is disposed when Build returns. A scope that is not an object
                // becomes null.
                JsonObject? scope = item.TryGetProperty("scope", out JsonElement scopeElement)
                    && scopeElement.ValueKind == JsonValueKind.Object
                        ? JsonNode.Parse(scopeElement.GetRawText()) as JsonObject
                        : null;
                string? reason = item.TryGetProperty("reason", out JsonElement reasonElement) ? reasonElement.GetString() : null;
                reason = string.IsNullOrWhiteSpace(reason) ? "declared by the manifest of record" : reason;
                // Each use gets its own DeepClone, because a JsonNode can belong to only one
                // parent.
                declarations.Add(new DeclaredPermission(id, scope?.DeepClone() as JsonObject, reason));
                bundleGrants.Add(new JsonObject
                {
                    ["id"] = id,
                    ["digest"] = digest,
                    ["scope"] = scope?.DeepClone(),
                    ["reason"] = reason,
                });

                // When normalization returns null, the raw id is used. A denial of either the raw
                // id or the normalized form blocks approval, but the grant lookup uses only the
                // normalized form.
                string capability = CapabilityGrantResolver.NormalizeCapabilityId(id) ?? id;
                if (!policy.DeniedPermissions.Contains(id, StringComparer.OrdinalIgnoreCase)
                    && !policy.DeniedPermissions.Contains(capability, StringComparer.OrdinalIgnoreCase)
                    && grants.Contains(capability))
                {
                    approved.Add(id);
                }
            }
        }

        // The bundle's grants array is always empty and production is fixed to true. The object is
        // serialized to a string and then parsed by CapabilityBundle.Parse.
        CapabilityBundle runtime = CapabilityBundle.Parse(new JsonObject
        {
            ["extensionId"] = state.ModuleId,
            ["resourceHandles"] = new JsonObject(),
            ["policy"] = new JsonObject { ["production"] = true },
            ["declarations"] = bundleGrants,
            ["grants"] = new JsonArray(),
        }.ToJsonString());
        return new InstalledPackageCapabilities(runtime, declarations, approved);
    }
}

/// <summary>
/// Shared composition root for every native service process resolved from the installed store.
/// </summary>
public static class InstalledPackageSidecar
{
    public static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromMinutes(5);
    public const string MaterializerOwner = "materializer";
    public const string EventOwner = "events";

    /// <summary>
    /// For example, the component id "web" gives the owner key "start:web".
    /// </summary>
    public static string StartOwner(string componentId) => "start:" + componentId;

    /// <summary>
    /// A blank CompiledCacheDirectory falls back to a path under the modules root. For example,
    /// "sha256:abc" becomes modulesRoot/.compile-cache/abc. Replace strips every occurrence of
    /// "sha256:", not just a leading one.
    /// </summary>
    public static string CacheDirectoryFor(
        ModuleInstallState state,
        string modulesRoot,
        string packageDigest) =>
        string.IsNullOrWhiteSpace(state.CompiledCacheDirectory)
            ? Path.Combine(modulesRoot, ".compile-cache", packageDigest.Replace("sha256:", ""))
            : state.CompiledCacheDirectory!;

    /// <summary>
    /// A null dispatcher becomes the deny-all dispatcher, and a null idle timeout becomes five
    /// minutes. At most one process runs overall and one per package. The start authorization is
    /// passed through unchanged and may be null.
    /// </summary>
    public static ExtensionHostOptions OptionsFor(
        string packageId,
        string packageVersion,
        string packageDigest,
        string launchComponentPath,
        string launchComponentDigest,
        string hostExecutable,
        IExtensionCapabilityBroker broker,
        string cacheDirectory,
        TimeSpan? idleTimeout = null,
        INativeServiceBrokerDispatcher? nativeServiceDispatcher = null,
        Func<CancellationToken, Task>? startAuthorization = null) => new()
        {
            HostExecutable = hostExecutable,
            ComponentPath = launchComponentPath,
            ComponentDigest = launchComponentDigest,
            PackageId = packageId,
            PackageVersion = packageVersion,
            PackageDigest = packageDigest,
            CacheDirectory = cacheDirectory,
            ManifestPath = RunnerArtifactResolver.FindManifestPath(hostExecutable),
            Broker = broker,
            NativeServiceDispatcher = nativeServiceDispatcher ?? DenyAllNativeServiceBrokerDispatcher.Instance,
            IdleTimeout = idleTimeout ?? DefaultIdleTimeout,
            ConnectTimeout = TimeSpan.FromSeconds(60),
            MaxGlobalProcesses = 1,
            MaxProcessesPerPackage = 1,
            ProcessStartAuthorization = startAuthorization,
        };

    /// <summary>
    /// Re-reads the durable state selected for this running install immediately before each
    /// native-process creation. Hosted catalog installs additionally ask the authority client
    /// before spawn and fail closed on deny or when the request binding changes.
    /// </summary>
    public static Func<CancellationToken, Task> CreateCurrentProcessStartAuthorization(
        string modulesRoot,
        string installDirectory,
        ModuleInstallState expectedState,
        IHostedExtensionAuthorityClient? authorityClient = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modulesRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(installDirectory);
        ArgumentNullException.ThrowIfNull(expectedState);

        // Both paths are made absolute before the containment check, so relative segments cannot
        // escape the modules root.
        string normalizedModulesRoot = Path.GetFullPath(modulesRoot);
        string normalizedInstallDirectory = Path.GetFullPath(installDirectory);
        if (!IsContainedPath(normalizedModulesRoot, normalizedInstallDirectory))
        {
            throw new InvalidOperationException("installed-start-directory-outside-modules-root");
        }
        string statePath = Path.Combine(normalizedInstallDirectory, "module-install-state.json");
        // The expected values are trimmed and parsed once here, then captured by every call of the
        // returned delegate.
        string expectedSourceKind = expectedState.SourceKind?.Trim() ?? "";
        string expectedSourceUrl = expectedState.SourceUrl?.Trim() ?? "";
        PackageDigest expectedPackageDigest = PackageDigest.Parse(expectedState.PackageDigest);
        string normalizedInstallDirectoryForAuthority = normalizedInstallDirectory;
        // When no client is supplied, one default client is created and shared by every call.
        IHostedExtensionAuthorityClient client = authorityClient ?? new HostedExtensionAuthorityClient();

        async Task<ModuleInstallState> ReadBoundStateAsync(CancellationToken cancellationToken)
        {
            // A cancelled token throws before the file is opened.
            cancellationToken.ThrowIfCancellationRequested();
            ModuleInstallState? current;
            try
            {
                // The state is read fresh on every call; no earlier read is cached.
                await using FileStream stream = ModuleInstallStateFile.OpenRead(statePath);
                current = await JsonSerializer.DeserializeAsync<ModuleInstallState>(
                    stream,
                    ControlPlaneJson.Options,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException
                or UnauthorizedAccessException
                or JsonException)
            {
                throw new InvalidOperationException("installed-start-state-unavailable", exception);
            }

            // A null or non-activatable state fails, as does a change in module id, version or
            // source. Source kind is compared ignoring case, but the URL must match exactly. Both
            // the package digest and the active digest must parse and equal the expected digest.
            if (current is null
                || !InstalledPackageAuthority.IsActivatable(current)
                || !string.Equals(current.ModuleId, expectedState.ModuleId, StringComparison.Ordinal)
                || !string.Equals(current.Version, expectedState.Version, StringComparison.Ordinal)
                || !string.Equals(current.SourceKind?.Trim() ?? "", expectedSourceKind, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(current.SourceUrl?.Trim() ?? "", expectedSourceUrl, StringComparison.Ordinal)
                || !PackageDigest.TryParse(current.PackageDigest, out PackageDigest currentPackageDigest)
                || !PackageDigest.TryParse(current.ActiveDigest, out PackageDigest currentActiveDigest)
                || !expectedPackageDigest.Equals(currentPackageDigest)
                || !expectedPackageDigest.Equals(currentActiveDigest))
            {
                throw new InvalidOperationException("installed-start-state-changed");
            }
            try
            {
                // The package is verified against the normalized install directory. The listed
                // verification failures are wrapped under one error code.
                InstalledPackageAuthority.Verify(current, normalizedInstallDirectoryForAuthority);
            }
            catch (Exception exception) when (exception is InvalidOperationException
                or FileNotFoundException or FormatException or IOException or UnauthorizedAccessException)
            {
                throw new InvalidOperationException("installed-start-package-authority-invalid", exception);
            }
            return current;
        }

        // Each call runs the full check again. Any exception it throws blocks process creation.
        return async cancellationToken =>
        {
            ModuleInstallState state = await ReadBoundStateAsync(cancellationToken).ConfigureAwait(false);
            // Non-hosted sources need only the state check that was just done.
            if (!HostedExtensionAuthorityPolicy.IsHostedCatalog(expectedSourceKind, expectedSourceUrl))
            {
                return;
            }

            var (prepared, prepareError) = await HostedExtensionAuthorityPolicy
                .PrepareInstalledStateAuthorityRequestAsync(
                    state,
                    normalizedInstallDirectoryForAuthority,
                    cancellationToken)
                .ConfigureAwait(false);
            if (prepared is null)
            {
                // A missing request fails with the preparer's error, or with a generic code when
                // the preparer gave none.
                throw new InvalidOperationException(prepareError ?? "installed-start-hosted-authority-request-invalid");
            }
            HostedExtensionAuthorityDecision decision = await client.CheckAsync(prepared, cancellationToken).ConfigureAwait(false);
            if (!decision.Allowed)
            {
                // A denial fails with the decision's error, or with hosted-authority-denied when
                // it gave none.
                throw new InvalidOperationException(decision.Error ?? "hosted-authority-denied");
            }
            // Re-read and re-verify the state after the authority round trip so any drift before
            // spawn changes the prepared request and is rejected.
            var (postprepared, posterror) = await HostedExtensionAuthorityPolicy
                .PrepareInstalledStateAuthorityRequestAsync(
                    await ReadBoundStateAsync(cancellationToken).ConfigureAwait(false),
                    normalizedInstallDirectoryForAuthority,
                    cancellationToken)
                .ConfigureAwait(false);
            // The second request must compare equal to the first under the type's != operator.
            // Otherwise the call fails, even though the authority allowed the first request.
            if (postprepared is null || postprepared != prepared)
            {
                throw new InvalidOperationException("installed-start-hosted-authority-binding-changed");
            }
        };
    }

    /// <summary>
    /// GetRelativePath shows whether the candidate is inside the root. For root /m, the candidate
    /// /m/x gives "x" and passes, while /other gives "../other" and fails. The root itself gives
    /// "." and counts as contained. A path that GetRelativePath cannot make relative stays rooted,
    /// and the IsPathRooted check rejects it.
    /// </summary>
    private static bool IsContainedPath(string root, string candidate)
    {
        string relative = Path.GetRelativePath(root, candidate);
        return !Path.IsPathRooted(relative)
            && !string.Equals(relative, ".." , StringComparison.Ordinal)
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }
}
