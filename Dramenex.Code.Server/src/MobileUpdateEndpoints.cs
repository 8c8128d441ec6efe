/*
 * Serves over-the-air update manifests and asset files for an Expo-style Android client from a
 * directory on disk, and reports whether this host can offer the mobile UI. MapRoutes builds one
 * MobileUpdateReleaseStore over the directory found by ResolveRoot and registers two GET routes.
 * Each route first turns off caching, then requires a bearer token for a client principal with the
 * sessions:read scope. The store reads release.json under root/runtimeVersion and checks it
 * against the manifest file it names. It resolves asset keys to files kept inside that runtime
 * directory. The store keeps no cache, so each call rereads the files from disk.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using Dramenex.Auth;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dramenex.Wire;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Dramenex.Code.Server;

internal static class MobileUpdateEndpoints
{
    internal const string ManifestRoute = "/v3/mobile-updates";
    internal const string AssetRoute = "/v3/mobile-updates/assets/{runtimeVersion}/{assetKey}";

    public static void MapRoutes(WebApplication app)
    {
        // The root is resolved once, at mapping time. If it is null, every manifest and asset
        // request ends in 404. Release files under an existing root are read per request, so new
        // runtime directories are picked up without a restart.
        MobileUpdateReleaseStore store = new(ResolveRoot());
        app.MapGet(
            ManifestRoute,
            async (HttpContext http, DeviceAuthService auth) =>
            {
                NoStore(http.Response);
                IResult? authError = AuthorizeMobileClient(http, auth);
                if (authError is not null)
                    return authError;

                // A missing header becomes an empty string, not null. An empty runtime version
                // then fails the store's token check and returns 404.
                string platform = http.Request.Headers["expo-platform"].ToString();
                string runtimeVersion = http.Request.Headers["expo-runtime-version"].ToString();
                string protocolVersion = http.Request.Headers["expo-protocol-version"].ToString();
                // Only Android clients using protocol 1 get past this check. Anything else gets
                // 406 before the disk is touched.
                if (
                    !string.Equals(platform, "android", StringComparison.Ordinal)
                    || !string.Equals(protocolVersion, "1", StringComparison.Ordinal)
                )
                {
                    return Results.Json(
                        new { error = "unsupported_mobile_update_client" },
                        statusCode: StatusCodes.Status406NotAcceptable
                    );
                }

                if (!store.TryLoad(runtimeVersion, out MobileUpdateRelease? release, out string body))
                {
                    return Results.Json(
                        new { error = "mobile_runtime_not_available", runtimeVersion },
                        statusCode: StatusCodes.Status404NotFound
                    );
                }

                // TryLoad does not look at Platform, so a release for another platform is filtered
                // out here.
                if (!string.Equals(release!.Platform, platform, StringComparison.Ordinal))
                    return Results.NotFound(new { error = "mobile_platform_not_available" });

                http.Response.Headers["expo-protocol-version"] = "1";
                http.Response.Headers["expo-sfv-version"] = "0";
                // The filter is derived from the release. For DesktopVersion 1.4.2 the header is
                // desktopversion="1.4.2".
                http.Response.Headers["expo-manifest-filters"] = ManifestFilter(release!);
                string? currentUpdateId = http.Request.Headers["expo-current-update-id"].ToString();
                // The stored UpdateId is a lowercase UUID, and this comparison ignores case, so an
                // uppercase copy of it also counts as current. A match answers 204 so the client
                // keeps its update; the headers set above still go out.
                if (
                    string.Equals(
                        currentUpdateId,
                        release!.UpdateId,
                        StringComparison.OrdinalIgnoreCase
                    )
                )
                {
                    return Results.NoContent();
                }

                // The stored signature string is copied unchanged; only the runtime listing checks
                // its format.
                if (!string.IsNullOrWhiteSpace(release.ExpoSignature))
                    http.Response.Headers["expo-signature"] = release.ExpoSignature;
                // The body is the manifest file text exactly as read, not re-serialized from the
                // parsed document.
                return Results.Text(body, "application/expo+json");
            }
        );

        app.MapGet(
            AssetRoute,
            (
                string runtimeVersion,
                string assetKey,
                HttpContext http,
                DeviceAuthService auth
            ) =>
            {
                NoStore(http.Response);
                IResult? authError = AuthorizeMobileClient(http, auth);
                if (authError is not null)
                    return authError;
                // Resolving an asset reloads and revalidates release.json and the manifest for
                // that runtime on every download.
                if (
                    !store.TryResolveAsset(
                        runtimeVersion,
                        assetKey,
                        out MobileUpdateAsset? asset,
                        out string filePath
                    )
                )
                    return Results.NotFound(new { error = "mobile_update_asset_not_found" });
                http.Response.Headers["X-Content-Type-Options"] = "nosniff";
                // Range processing lets clients resume or split large bundle downloads.
                return Results.File(
                    filePath,
                    asset!.ContentType,
                    enableRangeProcessing: true
                );
            }
        );
    }

    internal static MobileUiCapability GetUiCapability()
    {
        bool isAndroidTarget = RuntimeHostPlatform.IsNativeAndroid;
        bool isBrowserWasmHost = OperatingSystem.IsBrowser() || OperatingSystem.IsWasi();
        return ResolveUiCapability(ResolveRoot(), isAndroidTarget, isBrowserWasmHost);
    }

    internal static MobileUiCapability ResolveUiCapability(
        string? root,
        bool isAndroidTarget,
        bool isBrowserWasmHost)
    {
        // On a native Android or browser/WASI host the answer is always "no mobile UI", whatever
        // files exist.
        if (isAndroidTarget || isBrowserWasmHost)
            return new MobileUiCapability(false, Array.Empty<string>());

        IReadOnlyList<string> versions = new MobileUpdateReleaseStore(root)
            .GetAvailableAndroidRuntimeVersions();
        // The capability is on only when at least one runtime version passes the full listing
        // audit.
        return new MobileUiCapability(versions.Count > 0, versions);
    }

    /// <summary>
    /// Returns null when the caller may proceed. Otherwise it returns the error result: 401 for a
    /// missing header or a DeviceAuthException, 403 for a non-client principal or one without a
    /// device id, and 403 when sessions:read is missing.
    /// </summary>
    private static IResult? AuthorizeMobileClient(
        HttpContext http,
        DeviceAuthService auth
    )
    {
        string authorization = http.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(authorization))
            return Results.Json(
                new { error = "missing_authorization" },
                statusCode: StatusCodes.Status401Unauthorized
            );

        try
        {
            DeviceAuthClaims claims = auth.ValidateBearer(authorization);
            if (
                !string.Equals(claims.PrincipalKind, "client", StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(claims.ClientDeviceId)
            )
            {
                return Results.Json(
                    new { error = "client_principal_required" },
                    statusCode: StatusCodes.Status403Forbidden
                );
            }

            return claims.Scopes.Contains(
                    "sessions:read",
                    StringComparer.Ordinal
                )
                ? null
                : Results.Json(
                    new { error = "insufficient_scope" },
                    statusCode: StatusCodes.Status403Forbidden
                );
        }
        catch (DeviceAuthException exception)
        {
            // The exception's Code and Message go back to the caller in a 401 body.
            return Results.Json(
                new { error = exception.Code, message = exception.Message },
                statusCode: StatusCodes.Status401Unauthorized
            );
        }
    }

    /// <summary>
    /// The environment variable wins only if it names an existing directory. Otherwise the search
    /// walks up from the application base directory, nearest level first, and returns null if
    /// nothing is found.
    /// </summary>
    private static string? ResolveRoot()
    {
        string? configured = Environment
            .GetEnvironmentVariable("DRAMENEX_MOBILE_UPDATE_DIR")
            ?.Trim();
        if (
            !string.IsNullOrWhiteSpace(configured)
            && Directory.Exists(configured)
        )
        {
            return Path.GetFullPath(configured);
        }

        DirectoryInfo? directory = new(AppContext.BaseDirectory);
        while (directory is not null)
        {
            // At each level the plain mobile-update folder is tried before the nested dist path.
            string[] candidates =
            [
                Path.Combine(directory.FullName, "mobile-update"),
                Path.Combine(directory.FullName, "apps", "code", "standalone", "dist", "mobile-update"),
            ];
            foreach (string candidate in candidates)
            {
                if (Directory.Exists(candidate))
                    return Path.GetFullPath(candidate);
            }

            directory = directory.Parent;
        }

        return null;
    }

    private static void NoStore(HttpResponse response)
    {
        // This runs before authorization, so error responses are marked no-store as well.
        response.Headers.CacheControl = "private, max-age=0, no-store";
        response.Headers.Pragma = "no-cache";
    }

    /// <summary>
    /// DesktopVersion has already matched DesktopVersionToken, which allows no quote characters, so
    /// the quoted value stays well formed.
    /// </summary>
    internal static string ManifestFilter(MobileUpdateRelease release) =>
        $"desktopversion=\"{release.DesktopVersion}\"";
}

internal sealed record MobileUiCapability(
    bool CanServeMobileUi,
    IReadOnlyList<string> RuntimeVersions);

internal sealed partial class MobileUpdateReleaseStore(string? root)
{
    /// <summary>
    /// Property names match release.json keys regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Succeeds only when release.json and the manifest it points to agree on update id, runtime
    /// version and desktop version. On failure both out values are unset and the method returns
    /// false.
    /// </summary>
    public bool TryLoad(
        string? runtimeVersion,
        out MobileUpdateRelease? release,
        out string manifest
    )
    {
        release = null;
        manifest = null!;
        // The token allows one path segment of 1 to 64 characters that starts with a letter or
        // digit, such as "1.0.0". This rules out "..", "." and separators, so the combined path
        // stays directly under root.
        if (root is null || !RuntimeToken().IsMatch(runtimeVersion))
            return false;

        string runtimeRoot = Path.Combine(root, runtimeVersion!);
        string releasePath = Path.Combine(runtimeRoot, "release.json");
        if (!File.Exists(releasePath))
            return false;

        try
        {
            MobileUpdateRelease? parsedRelease = JsonSerializer.Deserialize<MobileUpdateRelease>(
                File.ReadAllText(releasePath),
                JsonOptions
            );
            // release.json must carry the exact schema string and repeat the requested runtime
            // version. It needs a valid desktop version, a lowercase UUID update id and an asset
            // map. Its manifest path must resolve inside the runtime directory and exist.
            if (
                parsedRelease is null
                || parsedRelease.SchemaVersion
                    != "dramenex.mobile-update.v1"
                || parsedRelease.RuntimeVersion != runtimeVersion
                || string.IsNullOrWhiteSpace(parsedRelease.DesktopVersion)
                || !DesktopVersionToken()
                    .IsMatch(parsedRelease.DesktopVersion)
                || string.IsNullOrWhiteSpace(parsedRelease.UpdateId)
                || !UpdateId().IsMatch(parsedRelease.UpdateId)
                || parsedRelease.Assets is null
                || !SafeRelativePath(
                    parsedRelease.Manifest,
                    runtimeRoot,
                    out string manifestPath
                )
                || !File.Exists(manifestPath)
            )
            {
                return false;
            }

            string manifestText = File.ReadAllText(manifestPath);
            using JsonDocument document = JsonDocument.Parse(manifestText);
            // A manifest property that is present but not a string makes GetString throw
            // InvalidOperationException. That is caught below and becomes false.
            if (
                document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("id", out JsonElement id)
                || id.GetString() != parsedRelease.UpdateId
                || !document.RootElement.TryGetProperty(
                    "runtimeVersion",
                    out JsonElement manifestRuntime
                )
                || manifestRuntime.GetString() != runtimeVersion
                || !document.RootElement.TryGetProperty(
                    "metadata",
                    out JsonElement metadata
                )
                || metadata.ValueKind != JsonValueKind.Object
                || !metadata.TryGetProperty(
                    "desktopVersion",
                    out JsonElement manifestDesktopVersion
                )
                || manifestDesktopVersion.GetString()
                    != parsedRelease.DesktopVersion
            )
            {
                return false;
            }

            release = parsedRelease;
            manifest = manifestText;
            return true;
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (JsonException)
        {
        }
        catch (InvalidOperationException)
        {
        }

        // Reached after any caught I/O, access, JSON or element-type failure, so callers see false
        // instead of an exception.
        return false;
    }

    /// <summary>
    /// The asset key must be a 64-character lowercase hex string listed in the release's asset map.
    /// Its Path must resolve to an existing file inside the runtime directory.
    /// </summary>
    public bool TryResolveAsset(
        string runtimeVersion,
        string assetKey,
        out MobileUpdateAsset? asset,
        out string absolutePath
    )
    {
        asset = null;
        absolutePath = null!;
        // A JSON null entry in the asset map yields a null candidate, which is rejected here.
        if (
            !AssetKey().IsMatch(assetKey)
            || !TryLoad(runtimeVersion, out MobileUpdateRelease? release, out _)
            || !release!.Assets.TryGetValue(assetKey, out MobileUpdateAsset? candidate)
            || candidate is null
        )
        {
            return false;
        }

        // TryLoad succeeded above, and it returns true only when root is non-null.
        string runtimeRoot = Path.Combine(root!, runtimeVersion);
        if (
            !SafeRelativePath(candidate.Path, runtimeRoot, out string resolvedPath)
            || !File.Exists(resolvedPath)
        )
        {
            return false;
        }

        asset = candidate;
        absolutePath = resolvedPath;
        return true;
    }

    /// <summary>
    /// Lists runtime directory names whose release is for Android and passes
    /// HasUsableSignedUiAssets.
    /// </summary>
    public IReadOnlyList<string> GetAvailableAndroidRuntimeVersions()
    {
        if (root is null || !Directory.Exists(root))
            return Array.Empty<string>();

        List<string> versions = [];
        try
        {
            foreach (string directory in Directory.EnumerateDirectories(root))
            {
                string? runtimeVersion = Path.GetFileName(directory);
                if (
                    runtimeVersion is not null
                    && RuntimeToken().IsMatch(runtimeVersion)
                    && TryLoad(
                        runtimeVersion,
                        out MobileUpdateRelease? release,
                        out string manifest
                    )
                    && release is not null
                    && string.Equals(release.Platform, "android", StringComparison.Ordinal)
                    && HasUsableSignedUiAssets(runtimeVersion, release, manifest)
                )
                {
                    versions.Add(runtimeVersion);
                }
            }

            // Ordinal ordering compares characters, so "10.0.0" sorts before "9.0.0".
            return versions
                .OrderBy(
                    version => version,
                    StringComparer.Ordinal
                )
                .ToArray();
        }
        catch (IOException)
        {
            // A failure while enumerating discards versions already collected and reports none.
            return Array.Empty<string>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Requires a well-formed signature and a manifest whose launch asset plus asset list covers
    /// exactly the release's asset map, with each key unique. Every asset must resolve to a file
    /// whose length matches the recorded size.
    /// </summary>
    private bool HasUsableSignedUiAssets(
        string runtimeVersion,
        MobileUpdateRelease release,
        string manifestText
    )
    {
        if (
            release.Assets.Count == 0
            || string.IsNullOrWhiteSpace(release.ExpoSignature)
            || !HasWellFormedExpoSignature(release.ExpoSignature)
        )
        {
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(manifestText);
            JsonElement root = document.RootElement;
            if (
                root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("launchAsset", out JsonElement launchAsset)
                || launchAsset.ValueKind != JsonValueKind.Object
                || !launchAsset.TryGetProperty("key", out JsonElement launchKey)
                || launchKey.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("assets", out JsonElement assets)
                || assets.ValueKind != JsonValueKind.Array
            )
            {
                return false;
            }

            HashSet<string> reachableKeys = new(StringComparer.Ordinal);
            string? launchAssetKey = launchKey.GetString();
            // The launch key goes in first, so an asset entry that repeats it fails the uniqueness
            // check below.
            if (!reachableKeys.Add(launchAssetKey!))
                return false;

            foreach (JsonElement asset in assets.EnumerateArray())
            {
                // A non-object entry, a missing or non-string key, or a duplicate key makes the
                // whole runtime unusable.
                if (
                    asset.ValueKind != JsonValueKind.Object
                    || !asset.TryGetProperty("key", out JsonElement assetKey)
                    || assetKey.ValueKind != JsonValueKind.String
                    || !reachableKeys.Add(assetKey.GetString()!)
                )
                {
                    return false;
                }
            }

            // Both sets must match exactly. A manifest with a launch asset and two assets needs
            // exactly those three keys in Assets, no more and no fewer.
            if (
                reachableKeys.Count != release.Assets.Count
                || !reachableKeys.SetEquals(release.Assets.Keys)
            )
            {
                return false;
            }

            foreach (string assetKey in reachableKeys)
            {
                // For each key, the recorded Sha256 string must equal the key, SizeBytes must be
                // positive and ContentType present. The file length on disk must equal SizeBytes.
                if (
                    !AssetKey().IsMatch(assetKey)
                    || !TryResolveAsset(runtimeVersion, assetKey, out MobileUpdateAsset? asset, out string filePath)
                    || asset is null
                    || !string.Equals(asset.Sha256, assetKey, StringComparison.Ordinal)
                    || asset.SizeBytes <= 0
                    || string.IsNullOrWhiteSpace(asset.ContentType)
                    || new FileInfo(filePath).Length != asset.SizeBytes
                )
                {
                    return false;
                }
            }

            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts only the form sig="&lt;base64&gt;", keyid="main", where the base64 text decodes to
    /// at least one byte.
    /// </summary>
    private static bool HasWellFormedExpoSignature(string signature)
    {
        Match match = ExpoSignature().Match(signature);
        if (!match.Success)
            return false;

        try
        {
            return Convert.FromBase64String(match.Groups["signature"].Value).Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Rejects empty or rooted values and converts forward slashes to the platform separator. The
    /// path must still lie under baseDirectory after normalization. For example, with base
    /// /data/1.0.0 the value ../2.0.0/x becomes /data/2.0.0/x and fails.
    /// </summary>
    private static bool SafeRelativePath(string? value, string baseDirectory, out string absolutePath)
    {
        absolutePath = string.Empty;
        if (string.IsNullOrWhiteSpace(value) || Path.IsPathRooted(value))
            return false;

        // The trailing separator keeps a sibling such as /data/1.0.0-old from passing the prefix
        // test for /data/1.0.0.
        string fullBase = Path.GetFullPath(baseDirectory).TrimEnd(
            Path.DirectorySeparatorChar
        ) + Path.DirectorySeparatorChar;
        string candidate = Path.GetFullPath(
            Path.Combine(baseDirectory, value.Replace('/', Path.DirectorySeparatorChar))
        );
        if (!candidate.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
            return false;

        absolutePath = candidate;
        return true;
    }

    [GeneratedRegex(@"^[a-zA-Z0-9][a-zA-Z0-9._-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex RuntimeToken();

    /// <summary>
    /// 64 lowercase hex characters, the text form of a SHA-256 digest, which is also what each
    /// asset's Sha256 must equal.
    /// </summary>
    [GeneratedRegex(@"^[a-f0-9]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex AssetKey();

    [GeneratedRegex(@"^sig=""(?<signature>[A-Za-z0-9+/]+={0,2})"", keyid=""main""$", RegexOptions.CultureInvariant)]
    private static partial Regex ExpoSignature();

    /// <summary>
    /// The lowercase hyphenated UUID form only; uppercase ids in release.json are rejected.
    /// </summary>
    [GeneratedRegex(@"^[a-f0-9]{8}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{12}$", RegexOptions.CultureInvariant)]
    private static partial Regex UpdateId();

    [GeneratedRegex(@"^\d+\.\d+\.\d+(?:\.[1-9]\d*)?(?:[-+][0-9A-Za-z.-]+)?$", RegexOptions.CultureInvariant)]
    private static partial Regex DesktopVersionToken();
}
