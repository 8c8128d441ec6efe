/*
 * Stores suite setup steps in the Cell database, one row per (scope, stepId, accountId,
 * applicationId) tuple. Declaring a step creates a pending row or promotes an existing one.
 * PutAsync checks a JSON document and moves a step between pending, completed, skipped and failed,
 * with a stricter schema and a workspace ownership check for the Workflow Designer canvas step.
 * ReconcileAuthenticatedCoreReadinessAsync first checks the caller and its account profile, then
 * forces the host and account core steps to completed. Each operation opens and disposes its own
 * context, and the synchronous members block on their async counterparts.
 */
using System.Text.Json.Nodes;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Auth;

public sealed class SuiteSetupStore
{
    /// <summary>
    /// When null, OptionsFor resolves database options from the home directory on every call; when
    /// set, these options are used whatever home directory is passed.
    /// </summary>
    private readonly CellDatabaseOptions? _options;

    public SuiteSetupStore(CellDatabaseOptions? options = null) => _options = options;

    /// <summary>
    /// Blocks on DeclareAsync and passes no accountId, so account-scope steps declared this way
    /// fall back to the "acct_suite" account.
    /// </summary>
    public IReadOnlyList<SuiteSetupStepRecord> Declare(string homeDirectory, string scope, IReadOnlyList<SuiteSetupStepRecord> steps, string? applicationId = null) => DeclareAsync(homeDirectory, scope, steps, applicationId).GetAwaiter().GetResult();

    public async Task<IReadOnlyList<SuiteSetupStepRecord>> DeclareAsync(string homeDirectory, string scope, IReadOnlyList<SuiteSetupStepRecord> steps, string? applicationId = null, string? accountId = null, CancellationToken cancellationToken = default)
    {
        // Only three scopes pass this check after canonicalising, so "suite-core" rows, which the
        // list methods read, cannot be declared here.
        scope = SuiteSetupManifests.Canonical(scope);
        if (scope is not ("host" or "account" or "application-account")) throw new AccountAuthorizationException("invalid_scope", "setup scope is required");
        if (scope == "application-account" && string.IsNullOrWhiteSpace(applicationId)) throw new AccountAuthorizationException("missing_application", "application setup requires applicationId");
        if (scope == "account" && string.IsNullOrWhiteSpace(accountId)) accountId = "acct_suite";
        var result = new List<SuiteSetupStepRecord>();
        foreach (var step in steps)
        {
            // Normalises each step's tuple. For example, with scope "host" both ids become empty;
            // with scope "account" and no accountId the id is "acct_suite" and applicationId is
            // empty; with "application-account" and no accountId, AccountId becomes "".
            var normalized = step with { Scope = scope, ApplicationId = scope == "application-account" ? applicationId! : "", AccountId = scope == "host" ? "" : accountId ?? "" };
            // Steps are checked one at a time. Each upsert commits in its own context, so earlier
            // steps stay saved if a later step fails.
            SuiteOpaqueKeys.RequireOpaque(normalized.StepId, "missing_step", "stepId is required");
            if (normalized.Version < 1) throw new AccountAuthorizationException("invalid_version", "version must be >= 1");
            result.Add(await UpsertDeclaredAsync(homeDirectory, normalized, cancellationToken).ConfigureAwait(false));
        }
        return result;
    }

    /// <summary>
    /// Blocks on PutAsync with no caller context, so the account id can only come from the document
    /// and the Designer canvas step is always rejected by the authority check.
    /// </summary>
    public SuiteSetupStepRecord Put(string homeDirectory, JsonObject document) => PutAsync(homeDirectory, document).GetAwaiter().GetResult();

    public async Task<SuiteSetupStepRecord> PutAsync(string homeDirectory, JsonObject document, SuiteCallerContext? context = null, CancellationToken cancellationToken = default)
    {
        // Only top-level property names are checked; nested objects are not searched.
        if (document.ContainsKey("secret") || document.ContainsKey("password") || document.ContainsKey("token")) throw new AccountAuthorizationException("secret_forbidden", "Secrets stay in the secret system.");
        var scope = SuiteSetupManifests.Canonical(ReadString(document, "scope") ?? "");
        var applicationId = ReadString(document, "applicationId");
        if (scope is not ("host" or "account" or "application-account")) throw new AccountAuthorizationException("invalid_scope", "setup scope is required");
        if (scope == "application-account" && string.IsNullOrWhiteSpace(applicationId)) throw new AccountAuthorizationException("missing_application", "application setup requires applicationId");
        // A missing or non-integer version reads as null, defaults to 0 and fails the next check.
        var version = ReadInt32(document, "version") ?? 0;
        if (version < 1) throw new AccountAuthorizationException("invalid_version", "version must be >= 1");
        // A missing state means "pending". A state that is present but is not a string reads as
        // null and fails the state check.
        var requested = document.ContainsKey("state") ? ReadString(document, "state") : "pending";
        if (requested is not ("pending" or "completed" or "skipped" or "failed")) throw new AccountAuthorizationException("invalid_state", "setup state is required");
        // Validation runs in a fixed order (scope, application, version, state, contract, stepId),
        // which decides which error code a document with several faults reports.
        if (ReadString(document, "contractKind") != "suite-setup-step") throw new AccountAuthorizationException("wrong_contract", "Expected suite-setup-step.");
        var stepId = SuiteOpaqueKeys.RequireOpaque(ReadString(document, "stepId"), "missing_step", "stepId is required");
        // The Designer canvas step is matched only on these exact application and step ids; every
        // other step takes the general path and may not carry completionData.
        var isWorkflowDesignerCanvas = scope == "application-account" && applicationId == "app.dramenex-workflow-designer" && stepId == "design.canvas";
        SuiteSetupCompletionData? completionData = null;
        if (isWorkflowDesignerCanvas)
        {
            // Designer canvas setup v2 carries completion data only.  The
            // schema is still strict because an unknown property could
            // otherwise become an unbounded metadata channel.
            var allowedKeys = new HashSet<string>(StringComparer.Ordinal) { "contractKind", "stepId", "scope", "applicationId", "version", "state", "completionData" };
            // Reports the first key outside the allowed set. This means keys like required,
            // retryable, dependencies and accountId are rejected for the canvas step, so its
            // record takes their defaults below.
            var unknown = document.Select(item => item.Key).FirstOrDefault(key => !allowedKeys.Contains(key));
            if (unknown is not null) throw new AccountAuthorizationException("unknown_property", $"/{unknown} is not allowed for Designer setup.");
            if (version != 2) throw new AccountAuthorizationException("invalid_version", "Designer canvas setup requires version 2.");
            if (document.ContainsKey("completionData"))
            {
                // completionData must be an object with exactly one property, workspaceId, holding
                // a non-blank string of at most 200 characters. For example,
                // {"workspaceId":"w1","x":1} fails on Count even though workspaceId is valid.
                if (document["completionData"] is not JsonObject payload || payload.Count != 1 || payload["workspaceId"] is not JsonValue workspaceValue || !workspaceValue.TryGetValue<string>(out var workspaceId) || string.IsNullOrWhiteSpace(workspaceId) || workspaceId.Length > 200)
                    throw new AccountAuthorizationException("invalid_completion_data", "completionData must contain only a valid workspaceId.");
                completionData = new SuiteSetupCompletionData(workspaceId);
            }
            // Completed and completionData go together: completing requires a workspace, and any
            // other state must not carry one.
            if (requested == "completed" && completionData is null) throw new AccountAuthorizationException("completion_data_required", "Designer canvas completion requires an owned workspace.");
            if (requested != "completed" && completionData is not null) throw new AccountAuthorizationException("invalid_completion_data", "completionData is only valid when completing Designer canvas setup.");
        }
        else if (document.ContainsKey("completionData")) throw new AccountAuthorizationException("completion_data_forbidden", "completionData is only supported for Workflow Designer canvas setup.");

        // Builds the requested record. required defaults to false and retryable to true; a
        // non-boolean value makes GetValue throw. The generation of 0 is a placeholder and is
        // never written. For non-host scopes, the caller context's account id takes precedence
        // over the document's.
        var record = new SuiteSetupStepRecord(
            stepId,
            scope,
            scope == "application-account" ? SuiteOpaqueKeys.RequireApplicationId(applicationId!) : "",
            version,
            requested!,
            document["required"]?.GetValue<bool>() ?? false,
            document["retryable"]?.GetValue<bool>() ?? true,
            document["dependencies"]?.ToJsonString(),
            0,
            scope == "host" ? "" : context?.AccountId ?? ReadString(document, "accountId") ?? "",
            completionData);
        // Runs before any database access, so the canvas step is only ever touched by an
        // authenticated Workflow Designer account.
        if (isWorkflowDesignerCanvas && (context is null || string.IsNullOrWhiteSpace(context.AccountId) || context.ApplicationId != "app.dramenex-workflow-designer")) throw new AccountAuthorizationException("designer_setup_authority_required", "Designer canvas setup requires an authenticated Workflow Designer account.");
        var options = OptionsFor(homeDirectory);
        await using var db = NewContext(options);
        // FindAsync uses a tracking query, so changes made to the returned row are persisted by
        // the SaveChangesAsync calls below.
        var existing = await FindAsync(db, record, cancellationToken).ConfigureAwait(false);
        if (isWorkflowDesignerCanvas)
        {
            // Put cannot create the canvas row. It must already have been declared at version 2
            // and required, for example through DeclareAsync.
            if (existing is null || existing.Version != 2 || !existing.Required) throw new AccountAuthorizationException("setup_step_not_declared", "Declare the required Designer canvas v2 setup step before updating it.");
        }
        if (isWorkflowDesignerCanvas && requested == "completed")
        {
            // Completion must never attest another account's workspace.  The
            // write is scoped to the same authenticated account as the setup
            // tuple, so a guessed workspace id cannot cross that boundary.
            var ownerAccountId = context!.AccountId;
            var workspaceId = completionData!.WorkspaceId;
            // The workspace must belong to the same account as the setup row's authority. Checking
            // only that the id exists would let a guessed id pass.
            var owns = await db.Workspaces.AsNoTracking().AnyAsync(row => row.Id == workspaceId && row.AccountId == ownerAccountId, cancellationToken).ConfigureAwait(false);
            if (!owns) throw new AccountAuthorizationException("workspace_not_owned", "The selected workspace is not owned by the authenticated account.");
        }
        // An existing row's Required flag overrides the one in the document, so a document cannot
        // lift the mandatory status of a declared step by sending required:false.
        if ((existing?.Required ?? record.Required) && requested == "skipped") throw new AccountAuthorizationException("mandatory_step", "A mandatory setup step cannot be skipped.");
        if (existing is not null && existing.State == "completed" && requested == "completed")
        {
            // Re-completing a completed step writes nothing and returns the stored row. For the
            // canvas step this applies only when the workspace is unchanged.
            if (!isWorkflowDesignerCanvas || existing.CompletionWorkspaceId == completionData!.WorkspaceId) return ToRecord(existing);
            // Re-completing the same step may correct explicit owned completion
            // data without forging the existing completion generation.
            existing.CompletionWorkspaceId = completionData!.WorkspaceId;
            // A different owned workspace replaces the stored one and increases the generation by
            // one, for example 1 to 2.
            existing.CompletionGeneration += 1;
            existing.UpdatedAt = UnixMs();
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return ToRecord(existing);
        }
        if (existing is null)
        {
            // The id is "sst_" plus the first 16 hex characters of a new GUID. A row created
            // directly as completed starts at generation 1, otherwise 0.
            existing = new CellSuiteSetupStep { Id = "sst_" + Guid.NewGuid().ToString("N")[..16], Scope = record.Scope, AccountId = record.AccountId, ApplicationId = record.ApplicationId, StepId = record.StepId, Version = record.Version, Required = record.Required, Retryable = record.Retryable, DependenciesJson = record.DependenciesJson ?? "[]", State = requested!, CompletionGeneration = requested == "completed" ? 1 : 0, CompletionWorkspaceId = completionData?.WorkspaceId, CreatedAt = UnixMs(), UpdatedAt = UnixMs() };
            db.SuiteSetupSteps.Add(existing);
        }
        else
        {
            if (existing.Required && requested == "skipped") throw new AccountAuthorizationException("mandatory_step", "A mandatory setup step cannot be skipped.");
            // The document's version overwrites the stored one. The workspace is kept only when
            // the canvas step is being completed and is cleared in every other case.
            existing.State = requested!;
            existing.Version = record.Version;
            existing.CompletionWorkspaceId = isWorkflowDesignerCanvas && requested == "completed" ? completionData!.WorkspaceId : null;
            // The generation only grows on completion. For example, pending to completed to failed
            // to completed leaves it at 2.
            if (requested == "completed") existing.CompletionGeneration += 1;
            existing.UpdatedAt = UnixMs();
        }
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return ToRecord(existing);
    }

    /// <summary>
    /// Filters the full list in memory, so only pending and failed steps count as incomplete.
    /// </summary>
    public IReadOnlyList<SuiteSetupStepRecord> Incomplete(string homeDirectory) => List(homeDirectory).Where(item => item.State is not ("completed" or "skipped")).ToArray();

    public IReadOnlyList<SuiteSetupStepRecord> List(string homeDirectory) => ListAsync(homeDirectory).GetAwaiter().GetResult();

    public async Task<IReadOnlyList<SuiteSetupStepRecord>> ListAsync(string homeDirectory, CancellationToken cancellationToken = default)
    {
        var options = OptionsFor(homeDirectory);
        await using var db = NewContext(options);
        // Returns rows for every account, without any caller filter.
        var rows = await db.SuiteSetupSteps.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        return rows.Select(ToRecord).ToArray();
    }

    public async Task<IReadOnlyList<SuiteSetupStepRecord>> ListForAccountAsync(string homeDirectory, string accountId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accountId)) throw new AccountAuthorizationException("missing_account", "An authenticated account is required.");
        var options = OptionsFor(homeDirectory);
        await using var db = NewContext(options);
        // Host/Suite-core rows are global by construction.  Account rows are
        // deliberately filtered by the authenticated caller's account id; URLs,
        // storage paths and route names are never authority.
        var rows = await db.SuiteSetupSteps.AsNoTracking()
            .Where(row => row.Scope == "host" || row.Scope == "suite-core" || row.AccountId == accountId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return rows.Select(ToRecord).ToArray();
    }

    public async Task<IReadOnlyList<SuiteSetupStepRecord>> ReconcileAuthenticatedCoreReadinessAsync(
        string homeDirectory,
        SuiteCallerContext caller,
        string verifiedDisplayName,
        string hostInstanceId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(caller);
        // Every condition must hold. The caller must be the Workflow Designer application with an
        // account id and a non-blank verified display name, and the host instance id must equal
        // the caller's and be valid.
        if (caller.ApplicationId != "app.dramenex-workflow-designer"
            || string.IsNullOrWhiteSpace(caller.AccountId)
            || string.IsNullOrWhiteSpace(verifiedDisplayName)
            || caller.HostInstanceId != hostInstanceId
            || !HostInstanceIdentity.IsValid(hostInstanceId))
            throw new AccountAuthorizationException("core_setup_proof_required", "Authenticated account and initialized host identity are required.");

        var options = OptionsFor(homeDirectory);
        await using var db = NewContext(options);
        // The stored profile must already carry exactly this display name (ordinal comparison);
        // otherwise no core step is changed.
        var account = await db.Accounts.AsNoTracking().SingleOrDefaultAsync(row => row.Id == caller.AccountId, cancellationToken).ConfigureAwait(false);
        if (account is null || string.IsNullOrWhiteSpace(account.DisplayName) || !string.Equals(account.DisplayName, verifiedDisplayName, StringComparison.Ordinal))
            throw new AccountAuthorizationException("core_setup_proof_required", "The authenticated account profile is not ready.");

        // Single throws unless the manifest defines exactly one step for each of these scopes.
        var hostDefinition = SuiteSetupManifests.ForScope("host").Single();
        var accountDefinition = SuiteSetupManifests.ForScope("account").Single();
        var definitions = new[]
        {
            hostDefinition with { AccountId = "", ApplicationId = "" },
            accountDefinition with { AccountId = caller.AccountId, ApplicationId = "" }
        };
        var completed = new List<CellSuiteSetupStep>(definitions.Length);
        foreach (var definition in definitions)
        {
            var existing = await FindAsync(db, definition, cancellationToken).ConfigureAwait(false);
            // Set to true for a new row, and for an existing row when any of its Required,
            // Retryable or dependency values differ from the manifest.
            var hadDependencySchema = existing is null;
            if (existing is null)
            {
                existing = new CellSuiteSetupStep { Id = "sst_" + Guid.NewGuid().ToString("N")[..16], Scope = definition.Scope, AccountId = definition.AccountId, ApplicationId = definition.ApplicationId, StepId = definition.StepId, Version = definition.Version, Required = definition.Required, Retryable = definition.Retryable, DependenciesJson = definition.DependenciesJson ?? "[]", State = "pending", CreatedAt = UnixMs(), UpdatedAt = UnixMs() };
                db.SuiteSetupSteps.Add(existing);
            }
            else
            {
                // The core rows themselves are the trusted manifest; classify
                // any unsupported historical row before mutating a dependency.
                if (existing.Version != definition.Version) throw new AccountAuthorizationException("unsupported_core_setup_version", "The core setup version requires a trusted migration.");
                hadDependencySchema = existing.Required != definition.Required || existing.Retryable != definition.Retryable || existing.DependenciesJson != (definition.DependenciesJson ?? "[]");
                existing.Required = definition.Required;
                existing.Retryable = definition.Retryable;
                existing.DependenciesJson = definition.DependenciesJson ?? "[]";
            }
            // Decides whether UpdatedAt moves. An already completed row with generation at least
            // 1, no workspace and an unchanged schema keeps its timestamp.
            var refreshable = existing.State != "completed" || existing.CompletionGeneration < 1 || existing.CompletionWorkspaceId is not null || hadDependencySchema;
            // The generation is raised to at least 1 and never lowered. A completed row at
            // generation 3 stays at 3.
            if (existing.State != "completed" || existing.CompletionGeneration < 1) { existing.State = "completed"; existing.CompletionGeneration = Math.Max(existing.CompletionGeneration, 1); }
            existing.CompletionWorkspaceId = null;
            if (refreshable) existing.UpdatedAt = UnixMs();
            completed.Add(existing);
        }
        // Both core rows are committed together in one save.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return completed.Select(ToRecord).ToArray();
    }

    /// <summary>
    /// Returns host and suite-core rows for all accounts, read through the blocking List.
    /// </summary>
    public IReadOnlyList<SuiteSetupStepRecord> ListCore(string homeDirectory) => List(homeDirectory).Where(item => item.Scope is "host" or "suite-core").ToArray();

    private async Task<SuiteSetupStepRecord> UpsertDeclaredAsync(string homeDirectory, SuiteSetupStepRecord record, CancellationToken cancellationToken)
    {
        var options = OptionsFor(homeDirectory);
        await using var db = NewContext(options);
        var existing = await FindAsync(db, record, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            // Promoting the canvas step to a higher version resets it to pending and clears its
            // workspace, but CompletionGeneration is left unchanged.
            if (record.StepId == "design.canvas" && record.ApplicationId == "app.dramenex-workflow-designer" && record.Version > existing.Version)
            {
                // Promote an existing declaration without relying on repair
                // order.  The prior v1 predicate is versioned in the step and
                // therefore cannot complete the v2 inventory gate.
                existing.Version = record.Version;
                existing.Required = record.Required;
                existing.Retryable = record.Retryable;
                existing.DependenciesJson = record.DependenciesJson ?? "[]";
                existing.State = "pending";
                existing.CompletionWorkspaceId = null;
                existing.UpdatedAt = UnixMs();
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
            else if (record.StepId == "design.canvas" && record.ApplicationId == "app.dramenex-workflow-designer" && record.Version == existing.Version && record.Required && !existing.Required)
            {
                existing.Required = true;
                existing.UpdatedAt = UnixMs();
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
            // Any other existing row is returned unchanged. A repeated declaration does not
            // overwrite state or schema.
            return ToRecord(existing);
        }
        // New declared rows always start pending, but any CompletionData carried on the declared
        // step is stored as the workspace.
        existing = new CellSuiteSetupStep { Id = "sst_" + Guid.NewGuid().ToString("N")[..16], Scope = record.Scope, AccountId = record.AccountId, ApplicationId = record.ApplicationId, StepId = record.StepId, Version = record.Version, Required = record.Required, Retryable = record.Retryable, DependenciesJson = record.DependenciesJson ?? "[]", State = "pending", CompletionWorkspaceId = record.CompletionData?.WorkspaceId, CreatedAt = UnixMs(), UpdatedAt = UnixMs() };
        db.SuiteSetupSteps.Add(existing);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return ToRecord(existing);
    }

    /// <summary>
    /// The four-field tuple identifies a row. SingleOrDefaultAsync throws if more than one row
    /// matches.
    /// </summary>
    private static Task<CellSuiteSetupStep?> FindAsync(CellDbContext db, SuiteSetupStepRecord record, CancellationToken cancellationToken) =>
        db.SuiteSetupSteps.SingleOrDefaultAsync(row => row.Scope == record.Scope && row.StepId == record.StepId && row.AccountId == record.AccountId && row.ApplicationId == record.ApplicationId, cancellationToken);

    /// <summary>
    /// Non-application rows store an empty ApplicationId, which this mapping turns into null.
    /// AccountId is passed through as stored, including an empty value.
    /// </summary>
    private static SuiteSetupStepRecord ToRecord(CellSuiteSetupStep row) => new(
        row.StepId,
        row.Scope,
        string.IsNullOrEmpty(row.ApplicationId) ? null : row.ApplicationId,
        row.Version,
        row.State,
        row.Required,
        row.Retryable,
        row.DependenciesJson,
        row.CompletionGeneration,
        row.AccountId,
        row.CompletionWorkspaceId is null ? null : new SuiteSetupCompletionData(row.CompletionWorkspaceId));

    /// <summary>
    /// Returns null when the key is missing, holds JSON null, or holds a value that is not a
    /// string.
    /// </summary>
    private static string? ReadString(JsonObject document, string key) => document.TryGetPropertyValue(key, out var value) && value is JsonValue item && item.TryGetValue<string>(out var result) ? result : null;

    /// <summary>
    /// Returns null when the value is not an integer, for example 2.5 or "2".
    /// </summary>
    private static int? ReadInt32(JsonObject document, string key) => document.TryGetPropertyValue(key, out var value) && value is JsonValue item && item.TryGetValue<int>(out var result) ? result : null;

    private CellDatabaseOptions OptionsFor(string homeDirectory) => _options ?? CellDatabaseOptions.Resolve(homeDirectory);
    private static CellDbContext NewContext(CellDatabaseOptions options) => new(CellDbContextFactory.CreateOptions(options));
    /// <summary>
    /// Timestamps are Unix milliseconds in UTC, and CreatedAt and UpdatedAt are read separately.
    /// </summary>
    private static long UnixMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
