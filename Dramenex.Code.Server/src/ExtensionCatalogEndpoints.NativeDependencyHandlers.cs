/*
 * Serves the HTTP handlers that preview, activate, roll back and revoke consent for an extension's
 * native dependency graph. Each handler first finds the consumer manifest, from the catalog or
 * from installed state, then builds a graph plan through BuildNativeDependencyGraphPlanAsync.
 * Activation and rollback share MutateNativeDependencyGraphAsync, which checks the caller's
 * consent against the plan before any change. Mutations and revocations for the same account and
 * calling application queue on one semaphore in NativeDependencyGraphMutationGates. Inside that
 * gate, each handler runs recovery first, then reads the graph pointer, applies the change, and
 * retires the previously active graph.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Code.Server.NativeServices;
using Dramenex.ServiceCatalog;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

internal static partial class ExtensionCatalogEndpoints
{
  /// <summary>
  /// Requires an installable catalog entry and returns 404 otherwise. The response combines the
  /// install preview, the capability rows and the native graph preview, all built from the same
  /// manifest path.
  /// </summary>
  private static async Task<IResult> PreviewInstallAsync(
    string homeDir,
    string extensionId,
    INativeDependencyApprovalRegistry approvals,
    CancellationToken ct)
  {
    var resolved = await ResolveCatalogItemAsync(homeDir, extensionId, ct, requireInstallable: true).ConfigureAwait(false);
    if (resolved is null)
      return Results.Json(new { error = "extension_not_found" }, JsonOptions, statusCode: 404);

    var planner = CreatePreviewPlanner(homeDir);
    var preview = await planner.PreviewAsync(resolved.Value.ManifestPath, ct).ConfigureAwait(false);
    var manifest = await ModuleManifestReader.ReadFileAsync(resolved.Value.ManifestPath, ct).ConfigureAwait(false);
    var capabilityPreview = await BuildCapabilityPreviewAsync(resolved.Value.ManifestPath, manifest, preview, ct).ConfigureAwait(false);
    // A capability inspection error does not fail the request. It is folded into the preview as a
    // block, so the caller still gets the rows and the native plan.
    if (capabilityPreview.Error is not null)
      preview = BlockPreviewForPermissionInspection(preview, capabilityPreview.Error);
    var nativePlan = await BuildNativeDependencyGraphPlanAsync(homeDir, manifest, approvals, ct).ConfigureAwait(false);

    return Results.Json(new ExtensionInstallPreviewResponse(
      resolved.Value.Item,
      preview,
      capabilityPreview.Rows,
      ToNativeDependencyGraphPreview(extensionId, nativePlan)), JsonOptions);
  }

  /// <summary>
  /// Unlike PreviewInstallAsync, this falls back to an installed extension's recorded manifest path
  /// when the catalog cannot resolve the id. That keeps the graph previewable for installed
  /// extensions that are no longer installable from the catalog.
  /// </summary>
  private static async Task<IResult> PreviewNativeDependencyGraphAsync(
    string homeDir,
    string extensionId,
    INativeDependencyApprovalRegistry approvals,
    CancellationToken cancellationToken)
  {
    var resolved = await ResolveCatalogItemAsync(
      homeDir, extensionId, cancellationToken, requireInstallable: true).ConfigureAwait(false);
    // The lifecycle lookup only runs when the catalog lookup returned null. It is created without
    // an HttpContext because no caller identity is needed to read details.
    var installed = resolved is null
      ? await CreateLifecycle(homeDir, null)
          .GetDetailsAsync(extensionId, ct: cancellationToken)
          .ConfigureAwait(false)
      : null;
    var manifestPath = resolved?.ManifestPath ?? installed?.State.ManifestPath;
    if (string.IsNullOrWhiteSpace(manifestPath))
      return Results.Json(new { error = "extension_not_found" }, JsonOptions, statusCode: 404);

    ModuleManifest consumerManifest;
    // Only these four exception types become a 409 that carries the exception message. Any other
    // exception propagates to the caller.
    try
    {
      consumerManifest = await ModuleManifestReader.ReadFileAsync(manifestPath, cancellationToken)
        .ConfigureAwait(false);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
      or InvalidOperationException)
    {
      return Results.Json(
        new { error = "native_dependency_consumer_manifest_unavailable", detail = ex.Message },
        JsonOptions, statusCode: StatusCodes.Status409Conflict);
    }
    var plan = await BuildNativeDependencyGraphPlanAsync(
      homeDir, consumerManifest, approvals, cancellationToken).ConfigureAwait(false);
    return Results.Json(
      ToNativeDependencyGraphPreview(extensionId, plan),
      JsonOptions);
  }

  /// <summary>
  /// Passing a null target generation tells the shared mutation path to install or activate rather
  /// than roll back.
  /// </summary>
  private static async Task<IResult> ActivateNativeDependencyGraphAsync(
    string homeDir,
    HttpContext http,
    string extensionId,
    NativeDependencyGraphConsentRequest request,
    CancellationToken cancellationToken)
  {
    return await MutateNativeDependencyGraphAsync(
      homeDir, http, extensionId, request, null, cancellationToken).ConfigureAwait(false);
  }

  private static async Task<IResult> RollbackNativeDependencyGraphAsync(
    string homeDir,
    HttpContext http,
    string extensionId,
    NativeDependencyGraphRollbackRequest request,
    CancellationToken cancellationToken)
  {
    // A missing, empty or whitespace target is rejected before the actor or manifest is resolved.
    // The nested consent object is forwarded as-is, and a null consent later fails the digest
    // check.
    if (string.IsNullOrWhiteSpace(request.TargetGenerationId))
      return Results.Json(new { error = "rollback_generation_required" }, JsonOptions, statusCode: 400);
    return await MutateNativeDependencyGraphAsync(
      homeDir, http, extensionId, request.Consent, request.TargetGenerationId, cancellationToken)
      .ConfigureAwait(false);
  }

  /// <summary>
  /// Shared by activation (targetGenerationId null) and rollback. The checks run in this order:
  /// caller identity, consumer manifest, manifest id against the route id, declared native
  /// dependencies, calling application, plan admission, consent. Only after all of them pass does
  /// it open a database context and take the per-account, per-application gate.
  /// </summary>
  private static async Task<IResult> MutateNativeDependencyGraphAsync(
    string homeDir,
    HttpContext http,
    string extensionId,
    NativeDependencyGraphConsentRequest request,
    string? targetGenerationId,
    CancellationToken cancellationToken)
  {
    var actor = ResolveNativeDependencyActor(http);
    if (actor.Error is not null)
      return actor.Error;
    var identity = actor.Identity!;
    var installed = await CreateLifecycle(homeDir, http)
      .GetDetailsAsync(extensionId, ct: cancellationToken)
      .ConfigureAwait(false);
    ModuleManifest consumerManifest;
    // Activation prefers the catalog manifest and falls back to the installed state's manifest
    // path, the same way the preview handler does.
    if (targetGenerationId is null)
    {
      var resolved = await ResolveCatalogItemAsync(
        homeDir, extensionId, cancellationToken, requireInstallable: true).ConfigureAwait(false);
      var manifestPath = resolved?.ManifestPath ?? installed?.State.ManifestPath;
      if (string.IsNullOrWhiteSpace(manifestPath))
        return Results.Json(new { error = "extension_not_found" }, JsonOptions, statusCode: 404);
      try
      {
        consumerManifest = await ModuleManifestReader.ReadFileAsync(manifestPath, cancellationToken)
          .ConfigureAwait(false);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
        or InvalidOperationException)
      {
        return Results.Json(
          new { error = "native_dependency_consumer_manifest_unavailable", detail = ex.Message },
          JsonOptions, statusCode: StatusCodes.Status409Conflict);
      }
    }
    else
    {
      // Rollback never consults the catalog. It only trusts the installed manifest of record, and
      // only if inspecting that record does not block.
      if (installed is null)
        return Results.Json(new { error = "extension_not_installed" }, JsonOptions, statusCode: 404);
      var authority = InstalledManifestOfRecord.Inspect(installed.State, installed.InstallDirectory);
      if (authority.Blocks)
      {
        return Results.Json(new
        {
          error = "installed_consumer_authority_invalid",
          detail = authority.Code
        }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
      }
      try
      {
        consumerManifest = await ModuleManifestReader
          .ReadFileAsync(installed.State.ManifestPath, cancellationToken)
          .ConfigureAwait(false);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
        or InvalidOperationException)
      {
        return Results.Json(
          new { error = "native_dependency_consumer_manifest_unavailable", detail = ex.Message },
          JsonOptions, statusCode: StatusCodes.Status409Conflict);
      }
      // The rollback manifest must still describe exactly the installed module id and version
      // (ordinal comparison), so a manifest file replaced on disk is refused.
      if (!string.Equals(consumerManifest.Id, installed.State.ModuleId, StringComparison.Ordinal)
        || !string.Equals(
          consumerManifest.Version, installed.State.Version, StringComparison.Ordinal))
      {
        return Results.Json(
          new { error = "native_dependency_consumer_manifest_mismatch" },
          JsonOptions, statusCode: StatusCodes.Status409Conflict);
      }
    }
    // Applies to both branches: the manifest actually read must belong to the extension named in
    // the route.
    if (!string.Equals(consumerManifest.Id, extensionId, StringComparison.Ordinal))
    {
      return Results.Json(
        new { error = "native_dependency_consumer_manifest_mismatch" },
        JsonOptions, statusCode: StatusCodes.Status409Conflict);
    }
    // A manifest without native dependencies has no graph to activate or roll back, so the request
    // is refused here rather than reaching the coordinator.
    if (consumerManifest.NativeDependencies.Count == 0)
    {
      return Results.Json(
        new { error = "native_dependencies_not_declared" },
        JsonOptions, statusCode: StatusCodes.Status409Conflict);
    }
    // The request is dereferenced with ?. here, so a null body reaches the support check as a null
    // id and is rejected with 400.
    var callingApplicationId = request?.ApplicationId?.Trim();
    if (!IsNativeDependencyCallingApplicationSupported(callingApplicationId))
    {
      return Results.Json(
        new { error = "native_dependency_application_unsupported" },
        JsonOptions, statusCode: StatusCodes.Status400BadRequest);
    }
    var graphApplicationId = callingApplicationId!;
    var approvals = http.RequestServices.GetRequiredService<INativeDependencyApprovalRegistry>();
    var plan = await BuildNativeDependencyGraphPlanAsync(homeDir, consumerManifest, approvals, cancellationToken)
      .ConfigureAwait(false);
    // A plan that is not admitted, has no nodes or has no digest is returned as the preview body
    // with 409, so the caller can see why the graph cannot be applied.
    if (!plan.Admitted || plan.Nodes.Count == 0 || plan.GraphDigest is null)
    {
      return Results.Json(
        ToNativeDependencyGraphPreview(extensionId, plan), JsonOptions,
        statusCode: StatusCodes.Status409Conflict);
    }
    // The caller must echo the plan's current digest and capability set. Consent given for an
    // earlier plan therefore cannot activate a changed graph.
    var consentError = ValidateNativeDependencyConsent(request, plan);
    if (consentError is not null)
      return consentError;
    var dbFactory = http.RequestServices.GetRequiredService<IDbContextFactory<CellDbContext>>();
    var stager = http.RequestServices.GetRequiredService<NativeDependencyArtifactStager>();
    var evidenceStore = http.RequestServices
      .GetRequiredService<NativeDependencyManifestEvidenceStore>();
    // One context serves the coordinator, the repository and the consent query below. All of them
    // therefore work through the same database connection state.
    await using var db = await dbFactory.CreateDbContextAsync(cancellationToken)
      .ConfigureAwait(false);
    var coordinator = new NativeDependencyGraphTransactionCoordinator(
      db, stager, homeDir, evidenceStore);
    var rid = plan.Rid;
    // Activate, rollback and revoke for the same account and application share this key. They run
    // one at a time in this process, while other pairs proceed in parallel.
    var mutationGateKey = NativeDependencyGraphMutationGateKey(identity.AccountId, graphApplicationId);
    var mutationGate = NativeDependencyGraphMutationGates.GetOrAdd(
      mutationGateKey,
      static _ => new SemaphoreSlim(1, 1));
    // The wait happens before the try block, so Release in finally only runs once the semaphore
    // was actually acquired.
    await mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      var latestGrantedAt = await db.NativeDependencyConsents
        .Where(consentRow => consentRow.AccountId == identity.AccountId
          && consentRow.ApplicationId == graphApplicationId)
        .MaxAsync(consentRow => (long?)consentRow.GrantedAt, cancellationToken)
        .ConfigureAwait(false);
      // The new grant time is forced to be strictly later than every stored grant for this pair.
      // For example, latest 1000 and clock 1000 give grantedAt 1001, and now becomes max(clock,
      // 1001). This keeps the newest consent unique, which revocation depends on, and checked
      // throws rather than wrapping at long.MaxValue.
      var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
      var grantedAt = now;
      if (latestGrantedAt is long latest && latest >= grantedAt)
        grantedAt = checked(latest + 1);
      now = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), grantedAt);
      var consent = new NativeDependencyConsentRecord(
        plan.GraphDigest, plan.CapabilitySet, $"{identity.PrincipalKind}:{identity.PrincipalId}",
        DateTimeOffset.FromUnixTimeMilliseconds(grantedAt));
      // Recovery runs before the pointer is read, so previousPointer reflects any interrupted
      // transaction that recovery has settled.
      var recovery = await coordinator.RecoverAsync(
        identity.AccountId, graphApplicationId, now, cancellationToken).ConfigureAwait(false);
      var repository = new NativeDependencyGraphRepository(db);
      // The pointer is captured before the install or rollback, because afterwards it would name
      // the new generation instead of the one to retire.
      var previousPointer = await repository
        .GetPointerAsync(identity.AccountId, graphApplicationId, cancellationToken)
        .ConfigureAwait(false);
      var result = targetGenerationId is null
        ? await coordinator.InstallOrActivateAsync(
            identity.AccountId, graphApplicationId, consumerManifest, plan.DependencyManifests, rid,
            approvals, consent, 1, now, cancellationToken).ConfigureAwait(false)
        : await coordinator.RollbackAsync(
            identity.AccountId, graphApplicationId, targetGenerationId, consumerManifest, plan.DependencyManifests,
            rid, approvals, consent, 1, now, cancellationToken).ConfigureAwait(false);
      var retiredPriorGraph = false;
      var retirementPending = false;
      // Retirement only happens when this call activated a new generation and the prior pointer
      // was active, with a generation id and a revision above zero.
      if (result.Outcome == NativeDependencyInstallOutcome.Activated
        && previousPointer is not null
        && previousPointer.Phase == "active"
        && previousPointer.ActiveGenerationId is not null
        && previousPointer.Revision > 0)
      {
        // A retirement failure does not undo the activation. It is reported as retirementPending,
        // and the response status becomes 202.
        try
        {
          await http.RequestServices.GetRequiredService<NativeServiceBindingActivationCoordinator>()
            .RetireGraphAsync(
              identity.AccountId,
              graphApplicationId,
              previousPointer.ActiveGenerationId,
              previousPointer.Revision)
            .ConfigureAwait(false);
          retiredPriorGraph = true;
        }
        catch (Exception)
        {
          retirementPending = true;
        }
      }
      // For example, a retirement failure gives 202, Installed or AlreadyActive gives 200, and any
      // other outcome gives 409. A pending retirement can only occur after Activated, so 202
      // always implies a successful activation.
      var statusCode = retirementPending
        ? StatusCodes.Status202Accepted
        : result.Installed
          || result.Outcome == NativeDependencyInstallOutcome.AlreadyActive
            ? StatusCodes.Status200OK
            : StatusCodes.Status409Conflict;
      return Results.Json(new
      {
        installed = result.Installed
          || result.Outcome == NativeDependencyInstallOutcome.AlreadyActive,
        outcome = result.Outcome.ToString(),
        code = result.Code,
        message = result.Message,
        generationId = result.GenerationId,
        graphDigest = result.GraphDigest,
        applicationId = graphApplicationId,
        rid,
        visibility = "on-demand-per-owner-binding",
        selection = "retain",
        retiredPriorGraph,
        retirementPending,
        recoveryOutcome = recovery.Outcome.ToString()
      }, JsonOptions, statusCode: statusCode);
    }
    finally
    {
      mutationGate.Release();
    }
  }

  /// <summary>
  /// Revokes only the newest consent for the caller's account and application, and only when the
  /// request names it by id. It then retires the active graph under the same gate that activation
  /// and rollback use.
  /// </summary>
  private static async Task<IResult> RevokeNativeDependencyConsentAsync(
    HttpContext http,
    NativeDependencyConsentRevokeRequest request,
    CancellationToken cancellationToken)
  {
    var actor = ResolveNativeDependencyActor(http);
    if (actor.Error is not null)
      return actor.Error;
    var identity = actor.Identity!;
    var callingApplicationId = request.ApplicationId?.Trim();
    if (!IsNativeDependencyCallingApplicationSupported(callingApplicationId))
    {
      return Results.Json(
        new { error = "native_dependency_application_unsupported" },
        JsonOptions, statusCode: StatusCodes.Status400BadRequest);
    }
    var graphApplicationId = callingApplicationId!;
    var consentId = request.ConsentId?.Trim();
    if (string.IsNullOrWhiteSpace(consentId))
    {
      return Results.Json(
        new { error = "native_dependency_consent_id_required" },
        JsonOptions, statusCode: StatusCodes.Status400BadRequest);
    }
    var dbFactory = http.RequestServices.GetRequiredService<IDbContextFactory<CellDbContext>>();
    await using var db = await dbFactory.CreateDbContextAsync(cancellationToken)
      .ConfigureAwait(false);
    var mutationGateKey = NativeDependencyGraphMutationGateKey(identity.AccountId, graphApplicationId);
    var mutationGate = NativeDependencyGraphMutationGates.GetOrAdd(
      mutationGateKey,
      static _ => new SemaphoreSlim(1, 1));
    await mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      var repository = new NativeDependencyGraphRepository(db);
      var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
      // As in the mutation path, recovery runs first, so the pointer and the consent rows read
      // below reflect settled state.
      var recovery = await repository.RecoverAsync(
        identity.AccountId, graphApplicationId, now, cancellationToken).ConfigureAwait(false);
      var activePointer = await repository
        .GetPointerAsync(identity.AccountId, graphApplicationId, cancellationToken)
        .ConfigureAwait(false);
      // The newest consent is the one with the highest GrantedAt. The count check that follows
      // refuses to guess when two rows share that timestamp.
      var latestConsent = await db.NativeDependencyConsents.AsNoTracking()
        .Where(consent => consent.AccountId == identity.AccountId
          && consent.ApplicationId == graphApplicationId)
        .OrderByDescending(consent => consent.GrantedAt)
        .FirstOrDefaultAsync(cancellationToken)
        .ConfigureAwait(false);
      if (latestConsent is null)
      {
        return Results.Json(
          new { error = "native_dependency_consent_not_found" },
          JsonOptions, statusCode: StatusCodes.Status404NotFound);
      }
      var latestAtCount = await db.NativeDependencyConsents.AsNoTracking()
        .CountAsync(consent => consent.AccountId == identity.AccountId
          && consent.ApplicationId == graphApplicationId
          && consent.GrantedAt == latestConsent.GrantedAt,
          cancellationToken)
        .ConfigureAwait(false);
      if (latestAtCount != 1)
      {
        return Results.Json(
          new { error = "native_dependency_consent_order_ambiguous" },
          JsonOptions, statusCode: StatusCodes.Status409Conflict);
      }
      // An already revoked newest consent, or a request naming an older consent, yields
      // not_current rather than revoking anything.
      if (latestConsent.RevokedAt is not null
        || !string.Equals(latestConsent.Id, consentId, StringComparison.Ordinal))
      {
        return Results.Json(
          new { error = "native_dependency_consent_not_current" },
          JsonOptions, statusCode: StatusCodes.Status409Conflict);
      }
      // The consent is revoked before retirement is attempted. A retirement failure therefore
      // still reports revoked true, with status 202.
      await repository.RevokeConsentAsync(
        identity.AccountId, latestConsent.Id, now, cancellationToken).ConfigureAwait(false);
      var retiredActiveGraph = false;
      var retirementPending = false;
      // Uses the same active-pointer conditions as retirement after activation, but applied to the
      // pointer read after recovery.
      if (activePointer is not null
        && activePointer.Phase == "active"
        && activePointer.ActiveGenerationId is not null
        && activePointer.Revision > 0)
      {
        try
        {
          await http.RequestServices.GetRequiredService<NativeServiceBindingActivationCoordinator>()
            .RetireGraphAsync(
              identity.AccountId,
              graphApplicationId,
              activePointer.ActiveGenerationId,
              activePointer.Revision)
            .ConfigureAwait(false);
          retiredActiveGraph = true;
        }
        catch (Exception)
        {
          retirementPending = true;
        }
      }
      return Results.Json(new
      {
        revoked = true,
        consentId = latestConsent.Id,
        applicationId = graphApplicationId,
        retiredActiveGraph,
        retirementPending,
        recoveryOutcome = recovery.Outcome.ToString()
      }, JsonOptions, statusCode: retirementPending
        ? StatusCodes.Status202Accepted
        : StatusCodes.Status200OK);
    }
    finally
    {
      mutationGate.Release();
    }
  }

  /// <summary>
  /// The length prefix keeps different pairs from colliding after concatenation. For example,
  /// ("ab","c") gives "2:abc", while ("a","bc") gives "1:abc".
  /// </summary>
  private static string NativeDependencyGraphMutationGateKey(
    string accountId,
    string applicationId) => $"{accountId.Length}:{accountId}{applicationId}";

  /// <summary>
  /// Returns null when the consent matches the plan, otherwise a 409 result carrying the plan's
  /// digest (and capability set) for the caller to retry with. A null request fails at the digest
  /// check.
  /// </summary>
  private static IResult? ValidateNativeDependencyConsent(
    NativeDependencyGraphConsentRequest? request,
    NativeDependencyGraphPlan plan)
  {
    if (request is null
      || !string.Equals(request.GraphDigest, plan.GraphDigest, StringComparison.Ordinal))
    {
      return Results.Json(
        new
        {
          error = "native_dependency_consent_digest_mismatch",
          graphDigest = plan.GraphDigest
        }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
    }
    // A null capability set counts as empty, so it only matches a plan with no capabilities.
    // Duplicates are rejected outright: ["a","a"] against a plan {"a"} gives 2 entries but 1
    // distinct, which is a mismatch.
    var requestedCapabilities = request.CapabilitySet ?? Array.Empty<string>();
    var distinctRequestedCapabilities = requestedCapabilities.Distinct(StringComparer.Ordinal).ToArray();
    if (requestedCapabilities.Count != distinctRequestedCapabilities.Length
      || !new HashSet<string>(distinctRequestedCapabilities, StringComparer.Ordinal)
        .SetEquals(plan.CapabilitySet))
    {
      return Results.Json(
        new
        {
          error = "native_dependency_consent_capability_set_mismatch",
          graphDigest = plan.GraphDigest,
          capabilitySet = plan.CapabilitySet
        }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
    }
    return null;
  }

  /// <summary>
  /// Trims again, so callers may pass untrimmed ids. The id must be non-blank, known to
  /// RegisteredApplications, and present in NativeDependencyCallingApplications; all three checks
  /// must pass.
  /// </summary>
  internal static bool IsNativeDependencyCallingApplicationSupported(string? applicationId)
  {
    var normalized = applicationId?.Trim();
    return !string.IsNullOrWhiteSpace(normalized)
      && RegisteredApplications.TryGet(normalized, out _)
      && NativeDependencyCallingApplications.Contains(normalized);
  }
}
