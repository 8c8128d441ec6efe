/*
 * Records application installs, upgrades, rollbacks and removals per host in the cell database. It
 * keeps generation-numbered receipts and operation rows that move from "started" to "committed" or
 * "aborted". ReconcileStartupAsync runs RecoverCrashedOperationsAsync first, which settles this
 * host's leftover "started" operations, then either seeds from inventory or ensures a host lease,
 * then migrates resource references. ApplyReceiptAsync validates a request and any attestation
 * metadata, then writes the operation, receipt and installed-application row inside one
 * transaction. ApplyWantedAsync calls ApplyReceiptAsync repeatedly to bring seedable products in
 * line with a wanted list. Each database method opens its own short-lived context through
 * NewContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Dramenex.Auth;

public sealed class ProductInstallAuthority
{
  public const string ProductSigner = "dramenex-product";
  public const string TestSigner = "dramenex-test";
  /// <summary>
  /// Accepts only the "sha256:" prefix followed by exactly 64 lowercase hex characters, which is
  /// the form DigestFor produces; uppercase hex is rejected.
  /// </summary>
  private static readonly Regex Digest = new("^sha256:[a-f0-9]{64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
  private readonly CellDatabaseOptions _options;
  private readonly IInstalledApplicationRegistry _registry;
  private readonly IInstalledPackageDigestLookup _digests;

  public ProductInstallAuthority(
    CellDatabaseOptions options,
    IInstalledApplicationRegistry? registry = null,
    IInstalledPackageDigestLookup? digests = null)
  {
    _options = options;
    // The default registry is built with the same digest lookup, so both objects consult one
    // lookup.
    _digests = digests ?? AlwaysMissingPackageDigestLookup.Instance;
    _registry = registry ?? new InstalledApplicationRegistry(options, _digests);
  }

  /// <summary>
  /// Matching is ordinal and case-sensitive, after trimming the input; null or whitespace gives
  /// false. The environment variable is read on every call, and its entries are trimmed with empty
  /// ones dropped. For example, with the value " a, b", the signer " b " is accepted.
  /// </summary>
  public static bool IsTrustedSigner(string signer)
  {
    var value = signer?.Trim() ?? "";
    if (value.Length == 0)
    {
      return false;
    }
    if (string.Equals(value, ProductSigner, StringComparison.Ordinal)
      || string.Equals(value, TestSigner, StringComparison.Ordinal))
    {
      return true;
    }
    var raw = Environment.GetEnvironmentVariable("DRAMENEX_PRODUCT_TRUSTED_SIGNERS");
    return raw is not null && raw
      .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
      .Contains(value, StringComparer.Ordinal);
  }

  /// <summary>
  /// Deterministic: the three values are joined with newlines and are not trimmed, so
  /// ("app","1.0","x") and ("app","1.0"," x") give different digests. The hex is lowered so the
  /// result matches the Digest pattern.
  /// </summary>
  public static string DigestFor(string applicationId, string productVersion, string signer)
  {
    var bytes = System.Security.Cryptography.SHA256.HashData(
      System.Text.Encoding.UTF8.GetBytes($"{applicationId}\n{productVersion}\n{signer}"));
    return "sha256:" + Convert.ToHexString(bytes).ToLowerInvariant();
  }

  /// <summary>
  /// Recovery runs before anything else. In development mode the lease step is replaced by
  /// inventory seeding. The legacy JSON migration runs last on both paths.
  /// </summary>
  public async Task ReconcileStartupAsync(string homeDirectory, CancellationToken cancellationToken = default)
  {
    await RecoverCrashedOperationsAsync(homeDirectory, cancellationToken).ConfigureAwait(false);
    if (SuiteDevelopmentMode.IsEnabled)
    {
      await InstalledApplicationHostBootstrap.SeedFromInventoryAsync(
        _options, homeDirectory, _digests, cancellationToken, preferStalePackageSeed: true).ConfigureAwait(false);
    }
    else
    {
      var identity = await HostInstanceIdentity.GetOrCreateAsync(homeDirectory, cancellationToken).ConfigureAwait(false);
      await GetOrCreateHostLeaseAsync(identity, cancellationToken).ConfigureAwait(false);
    }
    await new SuiteResourceReferenceService(_options).MigrateLegacyJsonAsync(homeDirectory, cancellationToken).ConfigureAwait(false);
  }

  /// <summary>
  /// An operation counts as committed only when its receipt exists at ToGeneration and the app row
  /// is present. Otherwise it is rolled back and marked aborted. All changes are saved together by
  /// the single SaveChanges at the end.
  /// </summary>
  public async Task RecoverCrashedOperationsAsync(string homeDirectory, CancellationToken cancellationToken = default)
  {
    var hostId = await HostInstanceIdentity.GetOrCreateAsync(homeDirectory, cancellationToken).ConfigureAwait(false);
    await using var context = NewContext();
    var startedRows = await context.ProductInstallOperations
      .Where(row => row.HostInstanceId == hostId && row.State == "started")
      .ToListAsync(cancellationToken).ConfigureAwait(false);
    foreach (var operation in startedRows)
    {
      // Removals never set ReceiptId, so a leftover "started" remove always takes the rollback
      // path below.
      CellProductInstallReceipt? receipt = operation.ReceiptId is null ? null : await context.ProductInstallReceipts
        .SingleOrDefaultAsync(row => row.Id == operation.ReceiptId, cancellationToken).ConfigureAwait(false);
      var app = await context.InstalledApplications
        .SingleOrDefaultAsync(row => row.HostInstanceId == hostId && row.ApplicationId == operation.ApplicationId, cancellationToken).ConfigureAwait(false);
      var committed = receipt is not null && receipt.InstallationGeneration == operation.ToGeneration && app is not null;
      if (committed)
      {
        operation.State = "committed";
        operation.UpdatedAt = UnixMs();
        continue;
      }
      // FromGeneration 0 means no app row existed before the operation, so undoing it deletes the
      // row.
      if (operation.FromGeneration == 0 && app is not null)
      {
        context.InstalledApplications.Remove(app);
      }
      else if (app is not null)
      {
        var previousReceipt = await context.ProductInstallReceipts
          .SingleOrDefaultAsync(row => row.HostInstanceId == hostId
            && row.ApplicationId == operation.ApplicationId
            && row.InstallationGeneration == operation.FromGeneration, cancellationToken).ConfigureAwait(false);
        // If no receipt exists at FromGeneration, the app row is left as it is, but the operation
        // is still marked aborted.
        if (previousReceipt is not null)
        {
          app.ProductVersion = previousReceipt.ProductVersion;
          app.Lifecycle = previousReceipt.Lifecycle;
          app.UpdatedAt = UnixMs();
        }
      }
      operation.State = "aborted";
      operation.UpdatedAt = UnixMs();
    }
    await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
  }

  /// <summary>
  /// Makes up to four attempts, each with a fresh context. An existing row is returned unchanged. A
  /// failed insert on attempts 0 to 2 is swallowed and the loop re-reads, so a row inserted
  /// concurrently by another caller is picked up. On attempt 3 the exception filter is false and
  /// the DbUpdateException propagates.
  /// </summary>
  public async Task<SuiteHostLease> GetOrCreateHostLeaseAsync(
    string hostInstanceId,
    CancellationToken cancellationToken = default)
  {
    if (!HostInstanceIdentity.IsValid(hostInstanceId))
    {
      throw new AccountAuthorizationException("invalid_host_instance", "Host instance id must be a durable hst_ identity.");
    }
    for (var attempt = 0; attempt < 4; attempt++)
    {
      SuiteHostLease? lease;
      await using (var context = NewContext())
      {
        var row = await context.SuiteHostLeases
          .SingleOrDefaultAsync(row => row.HostInstanceId == hostInstanceId, cancellationToken).ConfigureAwait(false);
        if (row is not null)
        {
          lease = new SuiteHostLease(row.Id, row.HostInstanceId, row.ProcessGraphId, row.Generation);
        }
        else
        {
          var now = UnixMs();
          row = new CellSuiteHostLease
          {
            Id = $"shl_{Guid.NewGuid():N}"[..20],
            HostInstanceId = hostInstanceId,
            ProcessGraphId = $"spg_{Guid.NewGuid():N}"[..20],
            Generation = 1,
            CreatedAt = now,
            UpdatedAt = now,
          };
          context.SuiteHostLeases.Add(row);
          try
          {
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            lease = new SuiteHostLease(row.Id, row.HostInstanceId, row.ProcessGraphId, row.Generation);
          }
          catch (DbUpdateException) when (attempt < 3)
          {
            lease = null;
          }
        }
      }
      if (lease is not null)
      {
        return lease;
      }
    }
    throw new InvalidOperationException("host_lease_create_failed");
  }

  /// <summary>
  /// All request checks run before any database access. Any rejection is an
  /// AccountAuthorizationException carrying a code.
  /// </summary>
  public async Task<InstalledApplication> ApplyReceiptAsync(
    string homeDirectory,
    ProductInstallReceiptRequest receipt,
    string operation,
    CancellationToken cancellationToken = default,
    string? attestationIdentityDigest = null,
    int? attestationCanonicalizationVersion = null,
    long? verifiedAt = null,
    string? installedRoot = null,
    string? signedAttestationJson = null)
  {
    ValidateReceipt(receipt);
    // The attestation arguments are all-or-nothing: supplying any one of them requires all five to
    // be valid. It also requires product origin and ProductSigner, so TestSigner is refused. The
    // identity digest is a bare 64 hex characters without the "sha256:" prefix. The root path must
    // be fully qualified and at most 2048 characters, and the JSON at most 65536 UTF-8 bytes.
    if (attestationIdentityDigest is not null || attestationCanonicalizationVersion.HasValue || verifiedAt.HasValue || installedRoot is not null || signedAttestationJson is not null)
    {
      if (receipt.Origin != "product" || receipt.TrustedSigner != ProductSigner
        || attestationIdentityDigest is null || !Regex.IsMatch(attestationIdentityDigest, "^[a-f0-9]{64}$", RegexOptions.CultureInvariant)
        || attestationCanonicalizationVersion != 1 || verifiedAt is not > 0
        || string.IsNullOrWhiteSpace(installedRoot) || installedRoot.Length > 2048 || !Path.IsPathFullyQualified(installedRoot)
        || string.IsNullOrWhiteSpace(signedAttestationJson) || System.Text.Encoding.UTF8.GetByteCount(signedAttestationJson) > 65536)
      {
        throw new AccountAuthorizationException("invalid_product_attestation", "Verified product attestation metadata is incomplete or invalid.");
      }
    }
    if (operation is not ("install" or "upgrade" or "rollback" or "remove"))
    {
      throw new AccountAuthorizationException("invalid_install_operation", "Operation must be install, upgrade, rollback, or remove.");
    }
    // Extension-package receipts need a PackageId, and the lookup must report that package's
    // digest as installed.
    if (receipt.Origin == "extension-package" && (
      string.IsNullOrWhiteSpace(receipt.PackageId)
      || !await _digests.IsDigestInstalledAsync(receipt.PackageId, receipt.ArtifactDigest, cancellationToken).ConfigureAwait(false)))
    {
      throw new AccountAuthorizationException("unknown_application", "Extension-backed apps require a verified package digest.");
    }
    var hostId = await HostInstanceIdentity.GetOrCreateAsync(homeDirectory, cancellationToken).ConfigureAwait(false);
    await GetOrCreateHostLeaseAsync(hostId, cancellationToken).ConfigureAwait(false);
    await using var context = NewContext();
    var current = await context.InstalledApplications
      .SingleOrDefaultAsync(row => row.HostInstanceId == hostId && row.ApplicationId == receipt.ApplicationId, cancellationToken).ConfigureAwait(false);
    CellInstalledApplication? removing = null;
    if (operation == "remove")
    {
      if (current is null)
      {
        throw new AccountAuthorizationException("application_not_installed", "The application is not present on this host.");
      }
      removing = current;
    }
    // These checks compare against the current row, so an app cannot switch origin, and an
    // extension app cannot pass to a different package id.
    if (current is not null && !string.Equals(current.Origin, receipt.Origin, StringComparison.Ordinal))
    {
      throw new AccountAuthorizationException("origin_mismatch", "Product and extension-package origins cannot replace each other.");
    }
    if (current is not null && receipt.Origin == "extension-package"
      && !string.Equals(current.PackageId, receipt.PackageId, StringComparison.Ordinal))
    {
      throw new AccountAuthorizationException("package_identity_conflict", "Another package already owns this application id.");
    }
    var tx = await context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      var now = UnixMs();
      // The latest generation is 0 when there are no receipts. Example: with receipts 1 to 3 and a
      // current row, an upgrade runs from 3 to 4 and a remove from 3 to 3. If the row is gone but
      // the receipts remain, FromGeneration is 0, yet a reinstall still writes generation 4.
      var latest = await context.ProductInstallReceipts
        .Where(row => row.HostInstanceId == hostId && row.ApplicationId == receipt.ApplicationId)
        .MaxAsync(row => (long?)row.InstallationGeneration, cancellationToken).ConfigureAwait(false) ?? 0;
      var fromGeneration = current is null ? 0 : latest;
      var toGeneration = operation == "remove" ? fromGeneration : latest + 1;
      var op = new CellProductInstallOperation
      {
        Id = "pio_" + Guid.NewGuid().ToString("N")[..16],
        HostInstanceId = hostId,
        ApplicationId = receipt.ApplicationId,
        Operation = operation,
        State = "started",
        FromGeneration = fromGeneration,
        ToGeneration = toGeneration,
        CreatedAt = now,
        UpdatedAt = now,
      };
      context.ProductInstallOperations.Add(op);
      // The operation row is saved as "started" by its own SaveChanges before any receipt or app
      // change.
      await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
      // A removal deletes the row and writes no receipt. It returns a snapshot of the deleted row
      // with lifecycle "quarantined".
      if (operation == "remove")
      {
        context.InstalledApplications.Remove(removing!);
        op.State = "committed";
        op.UpdatedAt = UnixMs();
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        return ToRemoved(removing!);
      }
      // An incompatible protocol pair still installs, but with lifecycle "disabled"; the value is
      // stored on both the receipt and the app row.
      var lifecycle = ProtocolCompatibilityEvaluator.IsCompatible(receipt.ShellProtocol, receipt.PlatformProtocol)
        ? "installed" : "disabled";
      // The signer is stored trimmed, matching the value IsTrustedSigner accepted. ProductVersion
      // is kept only for product origin, and InstalledRoot is normalised to a full path with no
      // trailing separator.
      var dbReceipt = new CellProductInstallReceipt
      {
        Id = "pir_" + Guid.NewGuid().ToString("N")[..16],
        HostInstanceId = hostId,
        ApplicationId = receipt.ApplicationId,
        Origin = receipt.Origin,
        ArtifactDigest = receipt.ArtifactDigest,
        TrustedSigner = receipt.TrustedSigner.Trim(),
        PackageId = receipt.PackageId,
        ProductVersion = receipt.Origin == "product" ? receipt.ProductVersion : null,
        ShellProtocol = receipt.ShellProtocol,
        PlatformProtocol = receipt.PlatformProtocol,
        InstallationGeneration = toGeneration,
        Lifecycle = lifecycle,
        CreatedAt = now,
        AttestationIdentityDigest = attestationIdentityDigest,
        AttestationCanonicalizationVersion = attestationCanonicalizationVersion,
        VerifiedAt = verifiedAt,
        InstalledRoot = installedRoot is null ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(installedRoot)),
        SignedAttestationJson = signedAttestationJson,
      };
      context.ProductInstallReceipts.Add(dbReceipt);
      op.ReceiptId = dbReceipt.Id;
      if (current is null)
      {
        current = new CellInstalledApplication
        {
          Id = "iap_" + Guid.NewGuid().ToString("N")[..16],
          HostInstanceId = hostId,
          ApplicationId = receipt.ApplicationId,
          Origin = receipt.Origin,
          PackageId = receipt.Origin == "extension-package" ? receipt.PackageId : null,
          PackageDigest = receipt.Origin == "extension-package" ? receipt.ArtifactDigest : null,
          ProductVersion = receipt.Origin == "product" ? receipt.ProductVersion : null,
          Lifecycle = lifecycle,
          CreatedAt = now,
          UpdatedAt = now,
        };
        context.InstalledApplications.Add(current);
      }
      else
      {
        // On an existing row only the field tied to its origin changes: the digest for extensions
        // and the version for products. Origin and PackageId are already known to match from the
        // checks above.
        if (receipt.Origin == "extension-package")
        {
          current.PackageDigest = receipt.ArtifactDigest;
        }
        else
        {
          current.ProductVersion = receipt.ProductVersion;
        }
        current.Lifecycle = lifecycle;
        current.UpdatedAt = now;
      }
      op.State = "committed";
      op.UpdatedAt = UnixMs();
      await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
      await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
      // The result is re-read through the registry after commit rather than mapped from the
      // tracked entity; a null result throws.
      return await _registry.GetAsync(hostId, receipt.ApplicationId, cancellationToken).ConfigureAwait(false)
        ?? throw new InvalidOperationException("install_row_missing");
    }
    finally
    {
      // Disposing a transaction that was never committed rolls back every write made since
      // BeginTransactionAsync.
      if (tx is not null)
      {
        await tx.DisposeAsync();
      }
    }
  }

  /// <summary>
  /// Each seedable wanted item goes through "install" with TestSigner and a computed digest. For an
  /// app that is already present, ApplyReceiptAsync treats this as a new generation, so every call
  /// adds one, and duplicate items add one each. Afterwards, seedable product rows missing from the
  /// list are removed, with default protocol names filling nulls. Non-seedable and extension rows
  /// are never touched.
  /// </summary>
  public async Task ApplyWantedAsync(
    string homeDirectory,
    IReadOnlyList<ProductCompositionPresence> wanted,
    CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(wanted);
    var hostId = await HostInstanceIdentity.GetOrCreateAsync(homeDirectory, cancellationToken).ConfigureAwait(false);
    var seedable = wanted
      .Where(item => RegisteredApplications.IsSeedableProduct(item.ApplicationId))
      .ToArray();
    foreach (var item in seedable)
    {
      await ApplyReceiptAsync(homeDirectory, new ProductInstallReceiptRequest(
        item.ApplicationId, "product", DigestFor(item.ApplicationId, item.ProductVersion, TestSigner),
        TestSigner, item.ProductVersion, item.ShellProtocol, item.PlatformProtocol), "install", cancellationToken).ConfigureAwait(false);
    }
    var hosts = await _registry.ListAsync(hostId, cancellationToken).ConfigureAwait(false);
    foreach (var row in hosts.Where(row => row.Origin == "product"
      && RegisteredApplications.IsSeedableProduct(row.ApplicationId)
      && seedable.All(item => item.ApplicationId != row.ApplicationId)))
    {
      await ApplyReceiptAsync(homeDirectory, new ProductInstallReceiptRequest(
        row.ApplicationId, row.Origin, DigestFor(row.ApplicationId, row.ProductVersion, TestSigner),
        TestSigner, row.ProductVersion, row.ShellProtocol ?? "suite.shell.v1", row.PlatformProtocol ?? "platform.protocol.v1"), "remove", cancellationToken).ConfigureAwait(false);
    }
  }

  /// <summary>
  /// Loads every receipt for the host into memory and keeps the highest generation per application
  /// id, compared ordinally. Removed apps still appear, because removal writes no receipt.
  /// </summary>
  public async Task<IReadOnlyDictionary<string, CellProductInstallReceipt>> LatestReceiptsAsync(
    string hostInstanceId, CancellationToken cancellationToken = default)
  {
    await using var context = NewContext();
    var rows = await context.ProductInstallReceipts.Where(row => row.HostInstanceId == hostInstanceId)
      .ToListAsync(cancellationToken).ConfigureAwait(false);
    return rows.GroupBy(row => row.ApplicationId, StringComparer.Ordinal)
      .ToDictionary(group => group.Key, group => group.OrderByDescending(row => row.InstallationGeneration).First(), StringComparer.Ordinal);
  }

  /// <summary>
  /// Checks run in order and the first failure throws. Reserved ids must be product origin, and
  /// product origin requires an id known to RegisteredApplications.
  /// </summary>
  private void ValidateReceipt(ProductInstallReceiptRequest receipt)
  {
    if (string.IsNullOrWhiteSpace(receipt.ApplicationId))
    {
      throw new AccountAuthorizationException("unknown_application", "The application id is missing.");
    }
    if (!Digest.IsMatch(receipt.ArtifactDigest))
    {
      throw new AccountAuthorizationException("invalid_artifact_digest", "Artifact digest must be sha256:<64 hex>.");
    }
    if (!IsTrustedSigner(receipt.TrustedSigner))
    {
      throw new AccountAuthorizationException("untrusted_signer", "The receipt signer is not trusted.");
    }
    if (receipt.Origin is not ("product" or "extension-package"))
    {
      throw new AccountAuthorizationException("unknown_application", "Origin must be product or extension-package.");
    }
    if (RegisteredApplications.IsReserved(receipt.ApplicationId) && receipt.Origin != "product")
    {
      throw new AccountAuthorizationException("reserved_application", "Reserved first-party application ids remain product-origin only.");
    }
    if (receipt.Origin == "product" && !RegisteredApplications.TryGet(receipt.ApplicationId, out _))
    {
      throw new AccountAuthorizationException("unknown_application", "Product origin requires a registered application id.");
    }
  }

  /// <summary>
  /// Reports the deleted row's stored values with the lifecycle forced to "quarantined".
  /// </summary>
  private static InstalledApplication ToRemoved(CellInstalledApplication row)
    => new(row.Id, row.HostInstanceId, row.ApplicationId, row.Origin, row.PackageId, row.PackageDigest, row.ProductVersion, "quarantined", row.CreatedAt, row.UpdatedAt);
  private CellDbContext NewContext() => new(CellDbContextFactory.CreateOptions(_options));
  /// <summary>
  /// Timestamps are Unix milliseconds in UTC, the same unit used for CreatedAt, UpdatedAt and the
  /// verifiedAt check.
  /// </summary>
  private static long UnixMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
