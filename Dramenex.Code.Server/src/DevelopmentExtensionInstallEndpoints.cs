/*
 * Maps a POST endpoint that installs an uploaded extension package for local development after
 * authorizing the caller for "integrations.manage". Input is checked in stages: required fields
 * and consent, size bounds on the base64 text and the decoded bytes, and the SHA-256 digest
 * against both the body and the module manifest. Next come the archive's entry count and total
 * size, and its single dramenex.extension.json, which must pass V2 contract validation and match
 * the manifest's id and version. Only then are the manifest and archive written to a fresh
 * directory, previewed and installed; that directory is removed in finally on every outcome.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Dramenex.Auth;
using Dramenex.ServiceCatalog;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dramenex.Code.Server;

internal static class DevelopmentExtensionInstallEndpoints
{
    /// <summary>
    /// Cap on the decoded archive: 16 MiB, or 16,777,216 bytes.
    /// </summary>
    private const int MaximumArtifact = 16 * 1024 * 1024;

    public static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        // The route's request body is limited to 24 MiB by the metadata attached below.
        app.MapPost("/api/extensions/development/install", async (
            HttpContext http, Body body, InstalledContributionInvocationOptions options, CancellationToken ct) =>
        {
            // Declared outside the try so finally can delete the directory; it stays null for
            // requests rejected before anything is written.
            string? upload = null;
            try
            {
                // The returned actor's AccountId is reported as reviewedBy in the response.
                var actor = ExtensionContributionEndpoints.Authorize(http, "integrations.manage");
                if (body.ManifestJson is null || body.ArtifactBase64 is null || body.Sha256 is null)
                    return Results.BadRequest(new { error = "package_invalid" });
                if (!body.DevelopmentConsent)
                    return Results.BadRequest(new { error = "development_consent_required" });
                // Checked before decoding: base64 of n bytes is ceil(n/3)*4 characters, so
                // (16777216+2)/3*4 = 22,369,624 characters.
                if (body.ArtifactBase64.Length > (MaximumArtifact + 2) / 3 * 4
                    || body.ManifestJson.Length > 128 * 1024)
                    return Results.BadRequest(new { error = "package_too_large" });
                byte[] archiveBytes;
                try { archiveBytes = Convert.FromBase64String(body.ArtifactBase64); }
                catch (FormatException) { return Results.BadRequest(new { error = "package_invalid" }); }
                // The character bound still admits up to 16,777,218 decoded bytes, so the exact
                // cap is checked again after decoding.
                if (archiveBytes.Length > MaximumArtifact)
                    return Results.BadRequest(new { error = "package_too_large" });
                // The digest is lowercase hex with no prefix, so body.Sha256 must use that form;
                // the response adds "sha256:" itself.
                var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(archiveBytes)).ToLowerInvariant();
                if (body.Sha256 != digest)
                    return Results.BadRequest(new { error = "archive_digest_mismatch" });
                var manifest = JsonSerializer.Deserialize<ModuleManifest>(body.ManifestJson)
                    ?? throw new InvalidOperationException("package_manifest_invalid");
                // Requires exactly one artifact, for rid "any" and named package.zip, whose digest
                // equals the uploaded bytes' digest. package.zip is also the name the archive is
                // written under below.
                if (manifest.Artifacts.Count != 1
                    || manifest.Artifacts[0].Rid != "any"
                    || manifest.Artifacts[0].Url != "package.zip"
                    || manifest.Artifacts[0].Sha256 != digest)
                    return Results.BadRequest(new { error = "artifact_manifest_mismatch" });
                using (var archive = new System.IO.Compression.ZipArchive(new MemoryStream(archiveBytes), System.IO.Compression.ZipArchiveMode.Read))
                {
                    // Limits the archive to 256 entries and 32 MiB in total, based on the lengths
                    // the archive reports for its entries.
                    if (archive.Entries.Count > 256 || archive.Entries.Sum(entry => entry.Length) > 32L * 1024 * 1024)
                        return Results.BadRequest(new { error = "package_too_large" });
                    // Matches on the full entry name, so the extension manifest must sit at the
                    // archive root.
                    var manifests = archive.Entries.Where(entry => entry.FullName == "dramenex.extension.json").ToArray();
                    if (manifests.Length != 1 || manifests[0].Length > 128 * 1024)
                        return Results.BadRequest(new { error = "extension_manifest_required" });
                    using var reader = new StreamReader(manifests[0].Open());
                    var extensionManifestJson = await reader.ReadToEndAsync(ct);
                    using var document = JsonDocument.Parse(extensionManifestJson);
                    var contract = Dramenex.Contracts.Extensions.ExtensionContractValidation.ValidateManifestV2(document.RootElement);
                    if (!contract.Ok) return Results.BadRequest(new { error = "extension_manifest_invalid", message = contract.Message });
                    // Ties the inner extension manifest to the outer module manifest, so the
                    // validated contract belongs to the package being installed.
                    if (document.RootElement.GetProperty("id").GetString() != manifest.Id
                        || document.RootElement.GetProperty("version").GetString() != manifest.Version)
                        return Results.BadRequest(new { error = "package_identity_mismatch" });
                }
                // Each request gets its own 32-hex-character directory, so concurrent uploads do
                // not share files.
                upload = Path.Combine(options.HomeDirectory, "catalog", "development-uploads", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(upload);
                // The planner and the runner receive the manifest path; package.zip is written
                // beside it, matching the artifact Url checked above.
                var manifestPath = Path.Combine(upload, "dramenex.module.json");
                await File.WriteAllTextAsync(manifestPath, body.ManifestJson, ct);
                await File.WriteAllBytesAsync(Path.Combine(upload, "package.zip"), archiveBytes, ct);
                var planner = new PackageInstallPreviewPlanner(Path.Combine(options.HomeDirectory, "modules"), Path.Combine(options.HomeDirectory, "catalog", "staging"));
                var preview = await planner.PreviewAsync(manifestPath, ct);
                // A blocked preview returns 409 with the preview's errors; finally still removes
                // the upload directory.
                if (!preview.CanPrepare) return Results.Json(new { error = "install_preview_blocked", preview.Errors }, statusCode: StatusCodes.Status409Conflict);
                var result = await new ModuleInstallRunner().InstallAsync(new ModuleInstallRequest(
                    preview, manifestPath, "Authenticated development upload", "development-upload", "local-development"), ct);
                // A failed install also returns this body, with status 409 and the runner's
                // errors.
                return Results.Json(new
                {
                    succeeded = result.Succeeded,
                    manifest.Id,
                    manifest.Version,
                    sha256 = "sha256:" + digest,
                    sourceTrust = "local-development",
                    reviewedBy = actor.AccountId,
                    releaseSigned = false,
                    developmentOnly = true,
                    result.Errors
                }, statusCode: result.Succeeded ? StatusCodes.Status200OK : StatusCodes.Status409Conflict);
            }
            catch (DeviceAuthException error) { return Results.Json(new { error = error.Code }, statusCode: StatusCodes.Status401Unauthorized); }
            catch (AccountAuthorizationException error) { return Results.Json(new { error = error.Code }, statusCode: StatusCodes.Status403Forbidden); }
            catch (Exception error) when (error is FormatException or JsonException or System.IO.InvalidDataException)
            {
                // Malformed base64, JSON or zip data maps to a 400 package_invalid response.
                return Results.BadRequest(new { error = "package_invalid" });
            }
            finally { if (upload is not null && Directory.Exists(upload)) Directory.Delete(upload, recursive: true); }
        }).WithMetadata(new RequestSizeLimitAttribute(24L * 1024 * 1024));
    }

    /// <summary>
    /// The nullable fields let missing input be answered with package_invalid instead of failing
    /// during binding.
    /// </summary>
    internal sealed record Body(string? ManifestJson, string? ArtifactBase64, string? Sha256, bool DevelopmentConsent);
}
