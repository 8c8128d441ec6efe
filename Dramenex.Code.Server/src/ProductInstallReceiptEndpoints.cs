/*
 * Turns a pending install handoff, named by receipt id, into a durable product install receipt.
 * The caller must be the code client holding account.manage on its own account, and the body must
 * be a three-property JSON contract of at most 4 KiB. Under a shared static semaphore, the handoff
 * is read from the home directory and its bundle attestation is verified against the installed
 * directory. The publisher, application and launch artifact are then checked. If the latest stored
 * receipt already matches in every field, that receipt is replayed; otherwise a new receipt is
 * applied and read back before the handoff is removed and the account's catalog is invalidated.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Installation.Products;
using Dramenex.ServiceCatalog;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dramenex.Code.Server;

/// <summary>
/// Consumes a pending product install handoff, verifies the installed bundle attestation and records a
/// local product install receipt.
/// </summary>
internal static class ProductInstallReceiptEndpoints
{
    private const string Route = "/v1/suite/product-install-receipts/consume";

    // Receipt consumption is serialized across requests.
    private static readonly SemaphoreSlim ReceiptGate = new(1, 1);
    /// <summary>
    /// Web defaults plus camelCase enum names, with integer enum values also accepted. These
    /// options also produce signedAttestationJson, so changing them changes the stored attestation
    /// text and stops the replay equality check from matching receipts that were already persisted.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) } };

    /// <summary>
    /// Ordinal comparison, so case variants are rejected. A new id here also needs a case in
    /// RequireSupportedApplication's switch; otherwise its expected product is empty and the
    /// identity check throws.
    /// </summary>
    private static readonly HashSet<string> ProductApplications = new(StringComparer.Ordinal)
    {
        "app.dramenex-code",
        "app.dramenex-workflow-designer"
    };

    /// <summary>
    /// Applies both to the declared Content-Length and to the bytes actually read, so a body
    /// without a length is still capped.
    /// </summary>
    private const int MaximumRequestBytes = 4 * 1024;

    public static void MapRoutes(WebApplication app) =>
        app.MapPost(Route, ConsumeAsync);

    private static async Task<IResult> ConsumeAsync(
        HttpContext http,
        DeviceAuthService auth,
        [FromServices] CellDatabaseOptions options,
        CancellationToken cancellationToken)
    {
        (var failure, AuthorizedAccountContext? caller) = AuthorizeCodeAccountManager(http, auth);
        // Authorization failures are returned unchanged, with their own 401 or 403 status.
        if (failure is not null)
        {
            return failure;
        }

        // The caller is non-null whenever failure is null, by the helper's contract.
        var accountId = caller!.AccountId;
        JsonObject? document;
        try
        {
            // Oversized bodies throw InvalidDataException and malformed JSON throws JsonException;
            // both map to the same 400 below.
            document = await ReadRequestAsync(http, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is InvalidDataException or JsonException)
        {
            return Error("invalid_receipt_request", StatusCodes.Status400BadRequest);
        }
        // Count must be exactly 3, so any extra property fails even if the three required ones are
        // valid. An empty body or a non-object body arrives here as null and also gives 400.
        if (document is null ||
            document.Count != 3 ||
            !TryText(document, "contractKind", out var contract) ||
            contract != "product-install-receipt-consume" ||
            !TryInt32(document, "contractVersion", out var version) ||
            version != 1 ||
            !TryText(document, "receiptId", out var receiptId) ||
            !ProductInstallReceiptInbox.IsReceiptId(receiptId))
        {
            return Error("invalid_receipt_request", StatusCodes.Status400BadRequest);
        }
        // The gate is taken only after cheap validation, so bad requests never queue. If WaitAsync
        // is canceled it throws before the try, so the finally never releases a gate that was not
        // acquired.
        await ReceiptGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var home = options.HomeDirectory;
            byte[]? serialized;
            try
            {
                serialized = await ProductInstallReceiptInbox
                    .ReadPendingAsync(receiptId, home, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or
                InvalidOperationException)
            {
                // Read failures of the handoff map to 409 rather than 404, because the receipt may
                // exist but cannot be read now.
                return Error("receipt_unavailable", StatusCodes.Status409Conflict);
            }
            if (serialized is null)
            {
                // Null means no pending handoff exists for this id.
                return Error("receipt_not_found", StatusCodes.Status404NotFound);
            }

            PendingProductInstallReceiptEnvelope pending;
            VerifiedProductInstallBundleAttestation verified;
            string applicationId;
            string launchArtifactDigest;
            string installedRoot;
            string signedAttestationJson;
            try
            {
                pending = ProductInstallReceiptInbox.Deserialize(serialized, receiptId);
                // Normalized to a full path without a trailing separator, for example "/opt/code/"
                // becomes "/opt/code". SamePath normalizes stored roots the same way, so the
                // comparison matches. Roots longer than 2048 characters are rejected.
                installedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(pending.InstallationDirectory));
                if (installedRoot.Length > 2048)
                {
                    throw new InvalidDataException("product_install_root_invalid");
                }
                // The verification result supplies the publisher, manifest, manifest digest and
                // artifacts that every later check and the receipt itself use.
                verified = ProductInstallBundleAttestationVerifier.VerifyInstalledDirectory(
                    installedRoot, pending.Manifest);
                if (!string.Equals(verified.PublisherId, "dramenex-product", StringComparison.Ordinal))
                {
                    throw new InvalidDataException("product_publisher_not_authorized");
                }
                applicationId = RequireSupportedApplication(verified.Manifest);
                ProductLaunchEntryPointManifest? launch = verified.Manifest.LaunchEntryPoint;
                if (launch is null || launch.ApplicationId != applicationId)
                {
                    throw new InvalidDataException("launch_entrypoint_invalid");
                }
                // Exactly one artifact must match both the id and the Binary kind the verifier
                // demands of a launch artifact. More than one throws InvalidOperationException,
                // which ends as a 400.
                VerifiedProductArtifact launchArtifact = verified.Artifacts.SingleOrDefault(
                    artifact => artifact.ArtifactId == launch.ArtifactId &&
                                artifact.Kind == ProductArtifactKind.Binary)
                    ?? throw new InvalidDataException("launch_artifact_invalid");
                // The stored digest carries the "sha256:" prefix, and both receipt comparisons
                // below compare against this prefixed form.
                launchArtifactDigest = "sha256:" + launchArtifact.Sha256;
                // This exact serialized text is stored with the receipt and compared verbatim on
                // replay. It is capped at 65536 UTF-8 bytes, not characters.
                signedAttestationJson = JsonSerializer.Serialize(
                    pending.Manifest, Json);
                if (Encoding.UTF8.GetByteCount(signedAttestationJson) >
                    65536)
                {
                    throw new InvalidDataException("product_attestation_size_invalid");
                }
            }
            catch (Exception error) when (error is InvalidDataException or ArgumentException or
                InvalidOperationException or JsonException or CryptographicException or IOException or
                UnauthorizedAccessException)
            {
                // Every listed exception from deserializing, verifying or checking collapses into
                // one 400 code, so the response does not say which check failed.
                return Error("product_install_receipt_invalid", StatusCodes.Status400BadRequest);
            }

            // The host identity scopes the receipt lookup, both before and after the apply.
            var hostId = await HostInstanceIdentity.GetOrCreateAsync(home, cancellationToken)
                .ConfigureAwait(false);
            var authority = new ProductInstallAuthority(options);
            var receiptsBefore = await authority.LatestReceiptsAsync(hostId, cancellationToken)
                .ConfigureAwait(false);
            // A replay needs every field to match, including the exact attestation text and a
            // positive verifiedAt. A partial match falls through to a fresh apply instead.
            if (receiptsBefore.TryGetValue(applicationId, out var existing) &&
                existing.Lifecycle == "installed" &&
                existing.ProductVersion == verified.Manifest.Version &&
                existing.ArtifactDigest == launchArtifactDigest &&
                existing.AttestationIdentityDigest == verified.ManifestDigest &&
                existing.AttestationCanonicalizationVersion == 1 &&
                SamePath(existing.InstalledRoot, installedRoot) &&
                existing.SignedAttestationJson == signedAttestationJson &&
                existing.VerifiedAt is > 0L)
            {
                // A prior request interrupted before removing the handoff replays the completed install
                // idempotently. A mismatched receipt is never accepted here.
                TryConsumePending(receiptId, home);
                // Invalidation errors are only logged, so a replay still succeeds even if
                // publishing fails.
                await InvalidateCatalogAsync(http, accountId, applicationId, cancellationToken)
                    .ConfigureAwait(false);
                return PersistedResult(existing);
            }

            // verifiedAt is the current Unix time in milliseconds, which lets the VerifiedAt > 0
            // check on readback pass. The pending operation is passed through unchanged.
            await authority.ApplyReceiptAsync(
                    home,
                    new ProductInstallReceiptRequest(
                        applicationId,
                        "product",
                        launchArtifactDigest,
                        "dramenex-product",
                        verified.Manifest.Version,
                        "suite.shell.v1",
                        "platform.protocol.v1",
                        null),
                    pending.Operation,
                    cancellationToken,
                    attestationIdentityDigest: verified.ManifestDigest,
                    attestationCanonicalizationVersion: 1,
                    verifiedAt: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    installedRoot: installedRoot,
                    signedAttestationJson: signedAttestationJson)
                .ConfigureAwait(false);
            // The receipt is read back instead of trusting the apply. The handoff is removed only
            // after the stored receipt matches what was verified.
            var receiptsAfter = await authority.LatestReceiptsAsync(hostId, cancellationToken)
                .ConfigureAwait(false);
            if (receiptsAfter.TryGetValue(applicationId, out var receipt) &&
                receipt.Lifecycle == "installed" &&
                receipt.ProductVersion == verified.Manifest.Version &&
                receipt.ArtifactDigest == launchArtifactDigest &&
                receipt.AttestationIdentityDigest == verified.ManifestDigest &&
                receipt.AttestationCanonicalizationVersion == 1 &&
                SamePath(receipt.InstalledRoot, installedRoot) &&
                receipt.VerifiedAt is > 0L)
            {
                // This removal runs only after a matching readback, so a crash before it leaves
                // the handoff for the replay path above.
                try { ProductInstallReceiptInbox.RemovePending(receiptId, home); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or
                    InvalidOperationException)
                {
                    // The durable receipt is authoritative; a leftover handoff is ignored.
                }
                await InvalidateCatalogAsync(http, accountId, applicationId, cancellationToken)
                    .ConfigureAwait(false);
                return PersistedResult(receipt);
            }
            // On a mismatch the handoff stays pending, so the same receipt id can be retried.
            return Error("product_install_receipt_persistence_failed", StatusCodes.Status500InternalServerError);
        }
        finally
        {
            // Released on every exit path after acquisition, including each early error return
            // inside the try.
            ReceiptGate.Release();
        }
    }

    /// <summary>
    /// Requires a bearer token, account.manage on the caller's own account, and the
    /// app.dramenex-code client. Exactly one tuple element is non-null.
    /// </summary>
    private static (IResult? Failure, AuthorizedAccountContext? Authority) AuthorizeCodeAccountManager(
        HttpContext http,
        DeviceAuthService auth)
    {
        // An absent header yields an empty string, which is treated as missing.
        var authorization = http.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(authorization))
        {
            return (Error("missing_authorization", StatusCodes.Status401Unauthorized), null);
        }
        try
        {
            // ValidateBearer failures map to 401 and Authorize failures map to 403. The resource
            // is the account taken from the caller's own claims.
            var claims = auth.ValidateBearer(authorization);
            ApplicationAuthorizationService authorizer = http.RequestServices
                .GetRequiredService<ApplicationAuthorizationService>();
            AuthorizedAccountContext context = authorizer.Authorize(
                claims, "account.manage", AuthorizationResource.ForAccount(claims.AccountId));
            // A valid account manager is still refused unless the token is a client token issued
            // to the code application.
            if (!context.IsClient || context.ApplicationId != "app.dramenex-code")
            {
                return (Error("code_client_required", StatusCodes.Status403Forbidden), null);
            }
            return (null, context);
        }
        catch (DeviceAuthException error)
        {
            return (Error(error.Code, StatusCodes.Status401Unauthorized), null);
        }
        catch (AccountAuthorizationException error)
        {
            return (Error(error.Code, StatusCodes.Status403Forbidden), null);
        }
    }

    private static async Task<JsonObject?> ReadRequestAsync(HttpContext http, CancellationToken cancellationToken)
    {
        // A null ContentLength, as with chunked bodies, skips this check; the read loop still
        // enforces the cap.
        if (http.Request.ContentLength is > MaximumRequestBytes)
        {
            // Reject an oversized body before reading it.
            throw new InvalidDataException("request_too_large");
        }
        await using var buffer = new MemoryStream();
        var scratch = new byte[1024];
        while (true)
        {
            var count = await http.Request.Body.ReadAsync(scratch, cancellationToken).ConfigureAwait(false);
            if (count == 0)
            {
                break;
            }
            // The check runs before writing, so the buffer never exceeds 4096 bytes. For example,
            // 4000 bytes buffered plus 200 read gives 4200, which throws.
            if (buffer.Length + count > MaximumRequestBytes)
            {
                throw new InvalidDataException("request_too_large");
            }
            await buffer.WriteAsync(scratch.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
        }
        // An empty body gives null, and valid JSON that is not an object, such as an array, also
        // gives null through the as cast.
        return buffer.Length == 0
            ? null
            : JsonNode.Parse(buffer.ToArray()) as JsonObject;
    }

    /// <summary>
    /// The launch application id must be in the local allow-list and also registered. Both the
    /// manifest Id and Product must equal the mapped name; for example, "app.dramenex-code"
    /// requires both to be "dramenex-code".
    /// </summary>
    private static string RequireSupportedApplication(ProductInstallManifest manifest)
    {
        var applicationId = manifest.LaunchEntryPoint?.ApplicationId;
        if (string.IsNullOrWhiteSpace(applicationId) ||
            !ProductApplications.Contains(applicationId) ||
            !RegisteredApplications.TryGet(applicationId, out _))
        {
            throw new InvalidDataException("product_application_invalid");
        }
        var expectedProduct = applicationId switch
        {
            "app.dramenex-code" => "dramenex-code",
            "app.dramenex-workflow-designer" => "dramenex-workflow-designer",
            _ => string.Empty
        };
        if (manifest.Id != expectedProduct || manifest.Product != expectedProduct)
        {
            throw new InvalidDataException("product_identity_invalid");
        }
        return applicationId;
    }

    /// <summary>
    /// Only JSON string values succeed. Numbers, objects, arrays and JSON null all return false,
    /// leaving value empty.
    /// </summary>
    private static bool TryText(JsonObject document, string propertyName, out string value)
    {
        value = string.Empty;
        if (document[propertyName] is not JsonValue property ||
            !property.TryGetValue<string>(out var parsed) ||
            parsed is null)
        {
            return false;
        }
        value = parsed;
        return true;
    }

    /// <summary>
    /// Fails for non-numeric values and for numbers that do not fit an Int32; value is then 0.
    /// </summary>
    private static bool TryInt32(JsonObject document, string propertyName, out int value)
    {
        value = 0;
        return document[propertyName] is JsonValue property && property.TryGetValue(out value);
    }

    /// <summary>
    /// Publishes an invalidation for the account's installed-application entity. It runs after the
    /// receipt is committed, so failures are logged and never change the response. Cancellation is
    /// logged at debug level and other errors as warnings, and only if a logger factory is
    /// registered.
    /// </summary>
    private static async Task InvalidateCatalogAsync(
        HttpContext http,
        string accountId,
        string applicationId,
        CancellationToken cancellationToken)
    {
        try
        {
            var publisher = http.RequestServices.GetRequiredService<ControlEventPublisher>();
            await publisher.InvalidateAccountAsync(
                accountId,
                "entities",
                ("installed-application", applicationId, "product-install-receipt-consumed"),
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException error)
        {
            ILoggerFactory? factory = http.RequestServices.GetService<ILoggerFactory>();
            factory?.CreateLogger(nameof(ProductInstallReceiptEndpoints)).LogDebug(
                error, "Catalog invalidation was canceled after receipt commit for {ApplicationId}", applicationId);
        }
        catch (Exception error)
        {
            ILoggerFactory? factory = http.RequestServices.GetService<ILoggerFactory>();
            factory?.CreateLogger(nameof(ProductInstallReceiptEndpoints)).LogWarning(
                error, "Catalog invalidation failed after receipt commit for {ApplicationId}", applicationId);
        }
    }

    /// <summary>
    /// Used only on the replay path, where the receipt already exists, so a leftover handoff is
    /// harmless.
    /// </summary>
    private static void TryConsumePending(string receiptId, string home)
    {
        try { ProductInstallReceiptInbox.RemovePending(receiptId, home); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
            InvalidOperationException)
        {
            // Best-effort cleanup.
        }
    }

    /// <summary>
    /// The stored path is normalized like installedRoot before comparing, and a null stored root
    /// never matches. The comparison ignores case only on Windows.
    /// </summary>
    private static bool SamePath(string? left, string right) =>
        left is not null && string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            right,
            OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);

    /// <summary>
    /// Fields come from the persisted receipt, not the request, so replay and a fresh apply return
    /// the same shape.
    /// </summary>
    private static IResult PersistedResult(CellProductInstallReceipt receipt) =>
        Results.Json(new
        {
            contractKind = "product-install-receipt-result",
            contractVersion = 1,
            completed = true,
            receipt.ApplicationId,
            receipt.ProductVersion,
            receipt.InstallationGeneration,
            receipt.ArtifactDigest
        }, Json);
    /// <summary>
    /// Every failure body is a single error code, with the HTTP status carrying the category.
    /// </summary>
    private static IResult Error(string code, int status) =>
        Results.Json(new { error = code }, Json, statusCode: status);
}
