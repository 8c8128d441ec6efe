/*
 * Turns an installed package's declared sandboxed-web UI contribution into a snapshot of verified
 * assets, then lets a caller stage one rendered frame document for it and read that document back
 * by token. MaterializeAsync checks entitlement, manifest declarations, the ui.surface grant and
 * each asset's size and digest, then parks the snapshot in pendingFrames under its instance id.
 * StageFrameDocumentAsync consumes that pending entry once, rechecks identity, entitlement, digest
 * and grant, and files the document in frameDocuments under a random token. TryReadFrameDocument
 * serves that token until it expires or the package digest stops being authoritative. Both maps
 * are pruned lazily and capped at 64 entries.
 */
namespace Dramenex.Code.Server;

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Contracts.Extensions;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Broker;
using Dramenex.ExtensionHost;
using Dramenex.ServiceCatalog;

/// <summary>
/// Staged frame content kept under a token; Csp is copied from the snapshot and ExpiresAt is set
/// five minutes after staging, after which TryReadFrameDocument discards it.
/// </summary>
internal sealed record UiFrameDocument(
    string Html,
    string Csp,
    string PackageId,
    string PackageDigest,
    DateTimeOffset ExpiresAt);

internal sealed class InstalledUiMaterialization(
    InstalledContributionInvocationOptions options,
    IExtensionCapabilityBroker broker,
    IInvocationEntitlement entitlements,
    IInvocationCapabilityResolver capabilities)
{
    /// <summary>
    /// Cap on the summed size of one snapshot's assets; each single asset is separately capped at 1
    /// MiB, so at least three files are needed to exceed it.
    /// </summary>
    internal const int MaximumAssetBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Measured in UTF-8 bytes of the submitted document, not in characters.
    /// </summary>
    internal const int MaximumFrameDocumentBytes = 10 * 1024 * 1024;
    /// <summary>
    /// Applies both to pending snapshots and to staged documents, counted from when each entry is
    /// inserted.
    /// </summary>
    private static readonly TimeSpan FrameLifetime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Keyed by snapshot InstanceId; keeps the execution context that materialized it so staging
    /// can require the same account and calling application.
    /// </summary>
    private readonly ConcurrentDictionary<string, (InstalledUiSnapshot Snapshot,
        ExtensionExecutionContext Execution, DateTimeOffset Expires)> pendingFrames = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by a 64-character lowercase hex token produced in StageFrameDocumentAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, UiFrameDocument> frameDocuments = new(StringComparer.Ordinal);
    /// <summary>
    /// Exact, case-sensitive match; an asset with any other media type rejects the whole request.
    /// </summary>
    internal static readonly IReadOnlySet<string> MediaTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "text/html",
        "text/css",
        "text/javascript",
        "application/json",
        "application/json+a2ui",
        "image/png",
        "image/svg+xml",
        "image/webp"
    };

    public async Task<InstalledUiSnapshot> MaterializeAsync(UiMaterializationRequest request,
        ExtensionExecutionContext execution,
        CancellationToken ct)
    {
        if (!ExtensionUiPlacements.SupportsRenderer(request.Placement, "sandboxed-web"))
        {
            throw new InvalidOperationException("placement_not_supported");
        }

        VerifiedPackageAuthority authority = InstalledContributionInvoker.ResolveAuthority(options.HomeDirectory, request.PackageId);
        string digest = authority.State.PackageDigest;
        // This context is used for entitlement and capability resolution and is stored with the
        // pending frame for the later staging step.
        var context = execution with { ExtensionId = request.PackageId, PackageDigest = digest,
            ContributionId = request.ContributionId };
        if (!await entitlements.IsEntitledAsync(context, request.PackageId, digest, request.ContributionId, ct))
        {
            throw new InvalidOperationException("application-not-entitled");
        }

        using JsonDocument document = JsonDocument.Parse(authority.Record.Json);
        JsonElement root = document.RootElement;
        JsonElement contributions = root.GetProperty("contributions");
        // All three contribution arrays are searched together and exactly one match is required,
        // so an id repeated across lists is rejected as not declared.
        JsonElement[] surfaces = new[] { "surfaces", "sandboxedWebUi", "a2ui" }
            .Where(kind => contributions.TryGetPropertyName(kind))
            .SelectMany(kind => contributions.GetProperty(kind).EnumerateArray())
            .Where(item => item.GetProperty("id").GetString() == request.ContributionId)
            .ToArray();
        if (surfaces.Length != 1)
        {
            throw new InvalidOperationException("contribution_not_declared");
        }

        JsonElement surface = surfaces[0];
        if (surface.GetProperty("uiTier").GetString() != "sandboxed-web")
        {
            throw new InvalidOperationException("ui_tier_unsupported");
        }

        if (!surface.GetProperty("placements").EnumerateArray().Any(item => item.GetString() == request.Placement))
        {
            throw new InvalidOperationException("placement_not_declared");
        }
        InstalledPackageCapabilities declared = InstalledPackageBundles.Build(authority);
        var template = new InstalledCapabilityTemplate(request.PackageId, digest, request.ContributionId,
            declared.Declared, declared.InstallAccepted);
        CapabilityBundle firstBundle = await capabilities.ResolveAsync(context, template, ct);
        // First grant check happens before any asset file is touched.
        DemandGrant(firstBundle, context.AccountId, request.ContributionId, request.Placement);
        string componentId = surface.GetProperty("component").GetString()!;
        JsonElement[] components = root.GetProperty("components").EnumerateArray()
            .Where(item => item.GetProperty("id").GetString() == componentId).ToArray();
        if (components.Length != 1 || components[0].GetProperty("runtime").GetString() != "sandboxed-web")
        {
            throw new InvalidOperationException("ui_component_unbound");
        }

        JsonElement component = components[0];
        // Prefers "entry" and falls back to "artifact" only when "entry" is absent; an "entry"
        // that is present but null ends in ui_entry_missing.
        string? entry = component.TryGetProperty("entry", out JsonElement entryElement)
            ? entryElement.GetString()
            : component.TryGetProperty("artifact", out JsonElement artifactElement) ? artifactElement.GetString() : null;
        if (string.IsNullOrWhiteSpace(entry))
        {
            throw new InvalidOperationException("ui_entry_missing");
        }

        var assets = new List<MaterializedUiAsset>();
        long total = 0;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonElement item in surface.GetProperty("assets").EnumerateArray())
        {
            ct.ThrowIfCancellationRequested();
            string relative = item.GetProperty("path").GetString()!;
            string mediaType = item.GetProperty("mediaType").GetString()!;
            string assetDigest = item.GetProperty("digest").GetString()!;
            // The count check runs before adding, so the 33rd asset is rejected; a repeated path
            // is rejected too.
            if (!seen.Add(relative) || assets.Count >= 32 || !MediaTypes.Contains(mediaType))
            {
                throw new InvalidOperationException("ui_asset_invalid");
            }

            // The containment check and RejectLinks together keep both relative path tricks and
            // filesystem links from leaving the install root.
            string absolute = RunnerArtifactResolver.ResolveContainedFile(authority.InstallRoot, relative);
            RejectLinks(authority.InstallRoot, absolute);
            var info = new FileInfo(absolute);
            // Short-circuiting means total only grows for a file that exists and is within 1 MiB;
            // for example, three 900 KiB files reach 1800 KiB after two and 2700 KiB on the third,
            // exceeding 2048 KiB.
            if (!info.Exists || info.Length > 1024 * 1024 || ((total += info.Length) > MaximumAssetBytes))
            {
                throw new InvalidOperationException("payload_too_large");
            }

            byte[] encoded = await File.ReadAllBytesAsync(absolute, ct);
            // The length comparison catches a file that changed between the stat and the read; the
            // digest is compared in parsed form rather than as text.
            if (encoded.Length != info.Length || !PackageDigest.Compute(encoded)
                .Equals(PackageDigest.Parse(assetDigest)))
            {
                throw new InvalidOperationException("ui_asset_digest_mismatch");
            }

            assets.Add(new MaterializedUiAsset(relative, mediaType, assetDigest,
                Convert.ToBase64String(encoded)));
        }

        // The seen set allows at most one asset per path, so this fails only when no HTML asset
        // matches the entry.
        MaterializedUiAsset entryAsset = assets.SingleOrDefault(asset => asset.Path == entry &&
            asset.MediaType == "text/html") ?? throw new InvalidOperationException("ui_entry_missing");
        // The component digest is optional; when given it is compared as a raw string with the
        // entry asset's declared digest.
        if (component.TryGetProperty("digest", out JsonElement componentDigest) &&
            componentDigest.GetString() != entryAsset.Digest)
        {
            throw new InvalidOperationException("ui_component_digest_mismatch");
        }

        // Rechecked after the reads so the returned assets belong to a package that is still
        // authoritative and still installed at the same digest.
        if (!broker.IsAuthoritative(request.PackageId, digest) ||
            InstalledContributionInvoker.ResolveAuthority(options.HomeDirectory, request.PackageId).State.PackageDigest != digest)
        {
            throw new InvalidOperationException("digest_not_active");
        }

        // Grants are resolved again so a grant revoked during asset reading is caught, and the
        // revision below reflects the grants at snapshot time.
        CapabilityBundle bundle = await capabilities.ResolveAsync(context, template, ct);
        DemandGrant(bundle, context.AccountId, request.ContributionId, request.Placement);
        byte[] digestBytes = SHA256.HashData(Encoding.UTF8.GetBytes(digest +
            JsonSerializer.Serialize(bundle.Grants)));
        // Masking keeps bits 1 to 52 and clears bit 0, so adding one yields an odd value from 1 to
        // 2^53 - 1; the same digest and grants always give the same revision.
        long revision = ((long)BitConverter.ToUInt64(digestBytes) & 0x1F_FFFF_FFFF_FFFE) + 1;
        // The caller must return this nonce when staging; the policy lets only nonce-bearing
        // scripts and styles run and allows only data: images.
        string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var snapshot = new InstalledUiSnapshot(request.PackageId, request.ContributionId, digest, request.Placement,
            revision, Guid.NewGuid().ToString("N"), nonce, entry, assets, "allow-scripts",
            $"default-src 'none'; connect-src 'none'; script-src 'nonce-{nonce}'; style-src 'nonce-{nonce}'; img-src data:; frame-src 'none'; worker-src 'none'; object-src 'none'; base-uri 'none'; form-action 'none'");
        // Pruning first keeps expired entries from counting toward the 64-frame cap.
        PruneFrames();
        if (pendingFrames.Count >= 64)
        {
            throw new InvalidOperationException("ui_frame_limit_reached");
        }
        pendingFrames[snapshot.InstanceId] = (snapshot, context, DateTimeOffset.UtcNow.Add(FrameLifetime));
        return snapshot;
    }

    public async Task<string> StageFrameDocumentAsync(UiFrameDocumentRequest request,
        ExtensionExecutionContext actor,
        int localPort,
        CancellationToken ct)
    {
        PruneFrames();
        // TryRemove sits inside the check, so the pending entry is consumed by the first attempt
        // even when a later check fails; a retry needs a new MaterializeAsync.
        if (localPort is < 1 or > 65_535 || request.Document is null ||
            Encoding.UTF8.GetByteCount(request.Document) > MaximumFrameDocumentBytes ||
            !pendingFrames.TryRemove(request.InstanceId, out var pending) || pending.Expires <= DateTimeOffset.UtcNow)
        {
            throw new InvalidOperationException("ui_frame_invalid");
        }
        InstalledUiSnapshot snapshot = pending.Snapshot;
        // The stager must echo the nonce and be the same account and calling application that
        // materialized the snapshot.
        if (snapshot.PackageId != request.PackageId || snapshot.ContributionId != request.ContributionId ||
            snapshot.Nonce != request.Nonce || pending.Execution.AccountId != actor.AccountId ||
            pending.Execution.CallingApplicationId != actor.CallingApplicationId ||
            !broker.IsAuthoritative(snapshot.PackageId, snapshot.PackageDigest))
        {
            throw new InvalidOperationException("ui_frame_invalid");
        }
        // Entitlement and grant checks use the stored materializing context, not the actor.
        ExtensionExecutionContext context = pending.Execution;
        if (!await entitlements.IsEntitledAsync(context, snapshot.PackageId, snapshot.PackageDigest,
            snapshot.ContributionId, ct))
        {
            throw new InvalidOperationException("application-not-entitled");
        }

        VerifiedPackageAuthority authority = InstalledContributionInvoker.ResolveAuthority(options.HomeDirectory, snapshot.PackageId);
        if (authority.State.PackageDigest != snapshot.PackageDigest)
        {
            throw new InvalidOperationException("digest_not_active");
        }
        InstalledPackageCapabilities declared = InstalledPackageBundles.Build(authority);
        var template = new InstalledCapabilityTemplate(snapshot.PackageId, snapshot.PackageDigest,
            snapshot.ContributionId, declared.Declared, declared.InstallAccepted);
        CapabilityBundle bundle = await capabilities.ResolveAsync(context, template, ct);
        DemandGrant(bundle, context.AccountId, snapshot.ContributionId, snapshot.Placement);
        if (frameDocuments.Count >= 64)
        {
            throw new InvalidOperationException("ui_frame_limit_reached");
        }
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        frameDocuments[token] = new UiFrameDocument(request.Document, snapshot.Csp, snapshot.PackageId,
            snapshot.PackageDigest, DateTimeOffset.UtcNow.Add(FrameLifetime));
        // The URL points at loopback on the given port and ends with the token that
        // TryReadFrameDocument expects.
        return $"http://127.0.0.1:{localPort}/api/extensions/ui/frame/{token}";
    }

    public bool TryReadFrameDocument(string token, out UiFrameDocument? document)
    {
        document = null;
        // Anything other than 64 hex characters is rejected before lookup; stored tokens are
        // lowercase and lookup is ordinal, so an uppercase token misses.
        if (token.Length != 64 || !token.All(Uri.IsHexDigit) || !frameDocuments.TryGetValue(token, out UiFrameDocument? value))
        {
            return false;
        }
        // A successful read does not remove the entry, so a token can be read repeatedly until it
        // expires; expired or non-authoritative entries are removed here.
        if (value.ExpiresAt <= DateTimeOffset.UtcNow ||
            !broker.IsAuthoritative(value.PackageId, value.PackageDigest))
        {
            frameDocuments.TryRemove(token, out _);
            return false;
        }
        document = value;
        return true;
    }

    /// <summary>
    /// Removing while enumerating is permitted for ConcurrentDictionary, so both maps are swept in
    /// place.
    /// </summary>
    private void PruneFrames()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        foreach (KeyValuePair<string, (InstalledUiSnapshot Snapshot, ExtensionExecutionContext Execution,
            DateTimeOffset Expires)> pair in pendingFrames)
        {
            if (pair.Value.Expires <= now)
            {
                pendingFrames.TryRemove(pair.Key, out _);
            }
        }
        foreach (KeyValuePair<string, UiFrameDocument> pair in frameDocuments)
        {
            if (pair.Value.ExpiresAt <= now)
            {
                frameDocuments.TryRemove(pair.Key, out _);
            }
        }
    }

    /// <summary>
    /// Both the package's ui.surface declaration and the account's grant must each list this
    /// contribution and this placement in their scope.
    /// </summary>
    internal static void DemandGrant(CapabilityBundle bundle, string account, string contribution, string placement)
    {
        if (!bundle.TryFindDeclaration("ui.surface", out var capability) ||
            !bundle.TryFindGrant("ui.surface", account, out JsonElement grant) ||
            !ScopeAllows(capability, contribution, placement) || !ScopeAllows(grant, contribution, placement))
        {
            throw new InvalidOperationException("missing_grant");
        }
    }

    /// <summary>
    /// A missing scope, a non-array list or an absent value all return false; only exact string
    /// matches count.
    /// </summary>
    private static bool ScopeAllows(JsonElement capability, string contribution, string placement) =>
        capability.TryGetProperty("scope", out JsonElement scope) &&
        scope.TryGetProperty("contributions", out JsonElement contributions) &&
        contributions.ValueKind == JsonValueKind.Array &&
        contributions.EnumerateArray().Any(item => item.GetString() == contribution) &&
        scope.TryGetProperty("placements", out JsonElement placements) &&
        placements.ValueKind == JsonValueKind.Array &&
        placements.EnumerateArray().Any(item => item.GetString() == placement);

    /// <summary>
    /// Walks from the file up toward root, checking each path component for a reparse point; root
    /// itself is not checked, the comparison ignores case, and reaching the top of the filesystem
    /// without meeting root throws ui_asset_path_forbidden.
    /// </summary>
    internal static void RejectLinks(string root, string absolute)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string current = Path.GetFullPath(absolute);
        while (!string.Equals(current, root, StringComparison.OrdinalIgnoreCase))
        {
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("ui_asset_link_forbidden");
            }
            current = Path.GetDirectoryName(current) ?? throw new InvalidOperationException("ui_asset_path_forbidden");
        }
    }
}

internal static class UiJsonExtensions
{
    /// <summary>
    /// Tests presence only; a property whose value is null still counts as present.
    /// </summary>
    public static bool TryGetPropertyName(this JsonElement element, string name) =>
        element.TryGetProperty(name, out _);
}
