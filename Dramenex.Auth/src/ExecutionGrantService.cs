/*
 * Issues, checks, renews and revokes short-lived bearer capabilities that let a machine or the
 * workflow runtime act on an execution target. There are four kinds: client session grants with a
 * "grt_" token, workflow-run bootstrap grants, native-work grants and result-consumer grants, the
 * last three with a "wgrt_" token. Each token is 32 random bytes, Base64-encoded and prefixed; the
 * database keeps only SHA-256 hex hashes of the token and of a separate nonce. Workflow-based
 * grants are first resolved through an injected authority and persisted, then checked again with
 * that authority, and revoked if that later check fails. Most check paths follow the same order:
 * read the stored record, resolve the current binding, compare them field by field, then read the
 * record again by id so a concurrent revoke or renewal is seen. Issue and Validate methods throw
 * ExecutionGrantException with a code; Resolve, Renew and IsCurrent methods return null or false
 * instead.
 */
using Dramenex.Contracts.Execution;
using Dramenex.Crypto;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.Auth;

/// <summary>
/// The three authorities are optional constructor arguments. Methods that need one throw an
/// "authority unavailable" ExecutionGrantException or return null/false when it is missing or does
/// not implement the subinterface they require. The database is the only store of grant state; this
/// class keeps no mutable fields.
/// </summary>
public sealed class ExecutionGrantService(
  DeviceAuthDatabase database,
  IWorkflowRunCapabilityAuthority? workflowRunAuthority = null,
  IWorkflowRunNativeWorkCapabilityAuthority? nativeWorkAuthority = null,
  IWorkflowRunResultConsumerCapabilityAuthority? resultConsumerAuthority = null)
{
    /// <summary>
    /// Five-minute lifetime shared by client grants, workflow-run bootstrap grants and both
    /// session-renewal branches of RenewSessionAsync. Each renewal sets expiry to now plus this
    /// value.
    /// </summary>
    private static readonly TimeSpan Lifetime=TimeSpan.FromMinutes(5);
    /// <summary>
    /// Fixed operation list stored with every workflow-run bootstrap grant; the caller cannot widen
    /// it. ValidateResolvedBinding also checks that it still holds exactly two entries.
    /// </summary>
    private static readonly string[] WorkflowBootstrapOperations=["session.accept","provider-lease.claim"];
    /// <summary>
    /// Native-work grants are issued with this lifetime, and a renewal only writes when now plus
    /// this value is later than the stored expiry.
    /// </summary>
    private static readonly TimeSpan NativeWorkLifetime=TimeSpan.FromMinutes(5);
    /// <summary>
    /// Ordinal set of operations a native-work grant may carry. NormalizeNativeWorkOperations and
    /// ToNativeWorkContext require "terminal.use" to be present, and "files.read" is the only
    /// optional extra.
    /// </summary>
    private static readonly HashSet<string> NativeWorkOperations=new(StringComparer.Ordinal){"terminal.use","files.read"};
    /// <summary>
    /// Upper bound on a result-consumer grant's issued-to-expiry span; IsResultConsumerRecord
    /// rejects any stored record whose span is longer.
    /// </summary>
    private static readonly TimeSpan ResultConsumerLifetime=TimeSpan.FromMinutes(5);
    /// <summary>
    /// Reference kind required for "result.reference" bindings and one of the two kinds accepted
    /// for "result.revoke".
    /// </summary>
    private const string ResultConsumerDependencyKind="dependency";
    /// <summary>
    /// Reference kind required for "result.pin" bindings and the other kind accepted for
    /// "result.revoke".
    /// </summary>
    private const string ResultConsumerPinKind="pin";
    /// <summary>
    /// RevokeWorkflowRunResultConsumerGrantAsync rejects revocation reasons longer than this many
    /// characters.
    /// </summary>
    private const int ResultConsumerMaxReasonLength=120;
    /// <summary>
    /// Lets an unlocked client device issue a session grant and returns the raw token once; only
    /// its hash is persisted.
    /// </summary>
    public async Task<IssueExecutionGrantResponse> IssueAsync(AuthorizedAccountContext client, IssueExecutionGrantRequest request, CancellationToken cancellationToken=default)
    {
        // A client must hold "sessions.execute"; Demand is checked before the principal kind, so a
        // missing permission fails with Demand's own error first.
        ArgumentNullException.ThrowIfNull(client);ArgumentNullException.ThrowIfNull(request);client.Demand("sessions.execute");
        if(!client.IsClient||string.IsNullOrWhiteSpace(client.ClientDeviceId))throw new ExecutionGrantException("client_principal_required","Only an unlocked client can issue an execution grant.");
        // Roots become mandatory only when at least one requested operation needs an allowed root.
        // The grant counts as writable when any operation needs a writer fence. Provider lease ids
        // default to an empty list when the request has none.
        var operations=NormalizeOperations(request.AllowedOperations);var roots=NormalizeRoots(request.AllowedRoots,operations.Any(ExecutionOperations.RequiresAllowedRoot));var leases=NormalizeIds(request.ProviderLeaseIds??[],"provider lease");var writable=operations.Any(ExecutionOperations.RequiresWriterFence);
        // A writable grant has to carry the writer fencing token the caller currently holds, so
        // zero or a negative value is refused before anything is persisted.
        if(writable&&request.WriterFencingToken<1)throw new ExecutionGrantException("writer_fence_required","Writable execution requires the current writer fencing token.");
        // The nonce is hashed and stored but never returned; it only makes the stored record
        // unique. The token carries the "grt_" prefix that ValidateAsync and NormalizeToken check
        // for.
        var tokenBytes=RandomNumberGenerator.GetBytes(32);var nonceBytes=RandomNumberGenerator.GetBytes(32);var token="grt_"+Base64Codec.Encode(tokenBytes);var issuedAt=DateTimeOffset.UtcNow;var expiresAt=issuedAt.Add(Lifetime);
        // The database receives only hashes of the token and nonce. The response echoes the
        // request's fencing token and the expiry as Unix milliseconds.
        try { var created=await database.CreateExecutionGrantAsync(client,request,operations,roots,leases,Hash(token),Hash(Base64Codec.Encode(nonceBytes)),writable,issuedAt,expiresAt,cancellationToken).ConfigureAwait(false);return new(created,token,expiresAt.ToUnixTimeMilliseconds(),request.WriterFencingToken); }
        finally { CryptographicOperations.ZeroMemory(tokenBytes);CryptographicOperations.ZeroMemory(nonceBytes); }
    }
    /// <summary>
    /// Lets the workflow runtime obtain a bootstrap grant for one session on a machine. The grant
    /// is limited to the fixed bootstrap operations and the run's workspace root.
    /// </summary>
    public async Task<IssueWorkflowRunExecutionGrantResponse> IssueWorkflowRunAsync(AuthorizedAccountContext workflowCaller, WorkflowRunCapabilityIssueRequest request, IReadOnlyList<string>? providerLeaseIds=null, CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(workflowCaller);ArgumentNullException.ThrowIfNull(request);
        // The caller must be a workflow principal with this exact application id (ordinal
        // compare); any other workflow application is refused.
        if(!workflowCaller.IsWorkflow||!string.Equals(workflowCaller.ApplicationId,"app.dramenex-workflow-runtime",StringComparison.Ordinal))throw new ExecutionGrantException("workflow_principal_required","Only the workflow runtime can issue a workflow-run capability.");
        // The permission demand and the request-shape check both run before the authority is
        // required, so a malformed request fails without contacting it.
        workflowCaller.Demand("sessions.execute");ValidateWorkflowIssueIntent(request);var authority=workflowRunAuthority??throw new ExecutionGrantException("workflow_capability_authority_unavailable","Workflow run authority is unavailable.");
        // The authority decides whether the active run permits this bootstrap; a null binding
        // means it does not.
        var binding=await authority.ResolveForIssueAsync(workflowCaller,request,cancellationToken).ConfigureAwait(false)??throw new ExecutionGrantException("workflow_run_authority_invalid","The active workflow run does not authorize this session bootstrap.");
        // The resolved binding must echo the caller's identity and every request field; this stops
        // an authority answer for a different run, attempt or session from being persisted.
        ValidateResolvedBinding(workflowCaller,request,binding);
        // Lease ids are trimmed, empty entries dropped, duplicates removed, and the list is capped
        // at 32 entries of at most 200 characters.
        var leases=NormalizeIds(providerLeaseIds??[],"provider lease");
        // Same token scheme as IssueAsync except for the "wgrt_" prefix, which routes the token to
        // the workflow validation path.
        var tokenBytes=RandomNumberGenerator.GetBytes(32);var nonceBytes=RandomNumberGenerator.GetBytes(32);var token="wgrt_"+Base64Codec.Encode(tokenBytes);var issuedAt=DateTimeOffset.UtcNow;var expiresAt=issuedAt.Add(Lifetime);
        try
        {
            // The grant's only root is the workspace root from the resolved binding, not anything
            // the caller supplied.
            var grantId=await database.CreateWorkflowRunExecutionGrantAsync(workflowCaller,binding,WorkflowBootstrapOperations,[binding.WorkspaceRoot],leases,Hash(token),Hash(Base64Codec.Encode(nonceBytes)),issuedAt,expiresAt,cancellationToken).ConfigureAwait(false);
            // The authority is asked again after the insert so that a run that changed between
            // resolve and insert cannot keep a live grant.
            if(!await authority.IsCurrentAsync(binding,cancellationToken).ConfigureAwait(false))
            {
                // The revoke uses CancellationToken.None so that a cancelled caller cannot leave
                // the grant persisted without revoking it.
                await database.RevokeWorkflowRunExecutionGrantAsync(binding,grantId,Hash(token),"workflow-authority-changed",DateTimeOffset.UtcNow,CancellationToken.None).ConfigureAwait(false);
                throw new ExecutionGrantException("workflow_run_authority_invalid","The workflow run changed while issuing its session capability.");
            }
            // The fencing token returned is the binding's, which ValidateResolvedBinding has
            // already required to equal the request's.
            return new(grantId,token,expiresAt.ToUnixTimeMilliseconds(),binding.WriterFencingToken);
        }
        finally { CryptographicOperations.ZeroMemory(tokenBytes);CryptographicOperations.ZeroMemory(nonceBytes); }
    }
    /// <summary>
    /// A machine redeems a client-issued "grt_" grant for one operation and receives the grant's
    /// context.
    /// </summary>
    public async Task<ExecutionGrantContext> ValidateAsync(AuthorizedAccountContext machine, ValidateExecutionGrantRequest request, CancellationToken cancellationToken=default)
    {
        // Only a machine principal with a machine id may redeem; the database lookup is also
        // scoped to this machine.
        ArgumentNullException.ThrowIfNull(machine);ArgumentNullException.ThrowIfNull(request);if(!machine.IsMachine||string.IsNullOrWhiteSpace(machine.MachineId))throw new ExecutionGrantException("machine_principal_required","Execution grants can only be claimed by their assigned machine.");
        // The operation is trimmed and must be a recognised execution operation. The machine must
        // then hold the permission that ActionFor maps it to, for example "files.write" maps to
        // "machine.files.write".
        var operation=request.Operation?.Trim()??string.Empty;if(!ExecutionOperations.All.Contains(operation))throw new ExecutionGrantException("operation_not_allowed","The requested machine operation is not recognized.");machine.Demand(ActionFor(operation));
        // Shape check before hashing: with the 4-character prefix, a length of at least 40 leaves
        // a body of at least 36 characters. A wrong prefix or a short token fails without a
        // database query.
        var token=request.GrantToken?.Trim()??string.Empty;if(!token.StartsWith("grt_",StringComparison.Ordinal)||token.Length<40)throw new ExecutionGrantException("invalid_execution_grant","The execution grant is invalid.");
        // The database matches hash, machine, operation, fencing token and the current time.
        // ToContext then checks that the stored operation list contains the requested operation,
        // and ExecutionGrantConstraints applies the grant's other limits for this machine.
        var record=await database.GetActiveExecutionGrantAsync(machine,Hash(token),operation,request.WriterFencingToken,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false)??throw new ExecutionGrantException("invalid_execution_grant","The execution grant is invalid, expired, revoked, stale, or assigned elsewhere.");var context=ToContext(record,operation);ExecutionGrantConstraints.Demand(machine,context);return context;
    }
    /// <summary>
    /// A machine redeems a workflow-run bootstrap grant; unlike ValidateAsync, this also asks the
    /// authority whether the run still permits it.
    /// </summary>
    public async Task<WorkflowRunExecutionGrantContext> ValidateWorkflowRunAsync(AuthorizedAccountContext machine, ValidateExecutionGrantRequest request, CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(machine);ArgumentNullException.ThrowIfNull(request);
        if(!machine.IsMachine||string.IsNullOrWhiteSpace(machine.MachineId))throw new ExecutionGrantException("machine_principal_required","Workflow capabilities can only be claimed by their assigned machine.");
        // NormalizeOperation applies the same trim and known-operation check as ValidateAsync
        // before the permission demand.
        var operation=NormalizeOperation(request.Operation);machine.Demand(ActionFor(operation));
        var token=request.GrantToken?.Trim()??string.Empty;
        // The prefix is one character longer than "grt_", so the minimum of 41 gives the same
        // 36-character minimum body as ValidateAsync.
        if(!token.StartsWith("wgrt_",StringComparison.Ordinal)||token.Length<41)throw new ExecutionGrantException("invalid_workflow_execution_grant","The workflow execution grant is invalid.");
        // If the token hash, machine, operation, fence or expiry do not match, the lookup returns
        // nothing and the call fails with a single generic message.
        var record=await database.GetActiveWorkflowRunExecutionGrantAsync(machine,Hash(token),operation,request.WriterFencingToken,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false)??throw new ExecutionGrantException("invalid_workflow_execution_grant","The workflow execution grant is invalid, expired, revoked, stale, or assigned elsewhere.");
        // The binding is rebuilt from the persisted record, so the authority checks exactly what
        // was granted at issue time.
        var binding=ToBinding(record);
        // The missing-authority error is raised only here, after the database lookup has already
        // succeeded.
        if(!await (workflowRunAuthority??throw new ExecutionGrantException("workflow_capability_authority_unavailable","Workflow run authority is unavailable.")).IsCurrentAsync(binding,cancellationToken).ConfigureAwait(false))
        {
            // A grant whose run is no longer current is revoked at once, with
            // CancellationToken.None so that the revoke still runs.
            await database.RevokeWorkflowRunExecutionGrantAsync(binding,record.Id,Hash(token),"workflow-authority-revoked",DateTimeOffset.UtcNow,CancellationToken.None).ConfigureAwait(false);
            throw new ExecutionGrantException("invalid_workflow_execution_grant","The workflow execution grant is no longer authorized.");
        }
        // ToWorkflowContext checks again that the stored operation list contains the requested
        // operation.
        return ToWorkflowContext(record,operation);
    }
    /// <summary>
    /// The issuing client, rather than a machine, checks a "grt_" grant on behalf of the named
    /// machine, for a broker-forwarded operation.
    /// </summary>
    public async Task<ExecutionGrantContext> ValidateBrokerOperationAsync(AuthorizedAccountContext client, string machineId, ValidateExecutionGrantRequest request, CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(client);ArgumentNullException.ThrowIfNull(request);
        if(!client.IsClient||string.IsNullOrWhiteSpace(client.ClientDeviceId))throw new ExecutionGrantException("client_principal_required","Only the issuing client can authorize a folded broker operation.");
        client.Demand("sessions.execute");
        // NormalizeToken accepts only "grt_" tokens, so workflow grants cannot be used through
        // this path.
        var operation=NormalizeOperation(request.Operation);var token=NormalizeToken(request.GrantToken);
        // The database lookup is keyed by both the client and the target machine id, so a grant
        // assigned to another machine is not found.
        var record=await database.GetActiveBrokerExecutionGrantAsync(client,machineId,Hash(token),operation,request.WriterFencingToken,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false)??throw new ExecutionGrantException("invalid_execution_grant","The execution grant is invalid, expired, revoked, stale, or assigned elsewhere.");
        // Constraints are enforced against a resource built from the client's account and the
        // target machine, not the client device itself.
        var context=ToContext(record,operation);ExecutionGrantConstraints.Demand(client,context,AuthorizationResource.ForTarget(client.AccountId,machineId));return context;
    }
    /// <summary>
    /// Revokes one client grant. The database call receives the client, so which grants it may
    /// revoke is decided there; the result reports whether one was revoked.
    /// </summary>
    public Task<bool> RevokeAsync(AuthorizedAccountContext client,string grantId,CancellationToken cancellationToken=default) { client.Demand("sessions.execute");return database.RevokeExecutionGrantAsync(client,grantId,DateTimeOffset.UtcNow,cancellationToken); }
    /// <summary>
    /// Revokes every workflow grant of a run and returns how many were revoked. No caller check
    /// happens here; callers must have authorised the account and run.
    /// </summary>
    public Task<int> RevokeWorkflowRunAsync(string accountId, string runId, string reason="workflow-run-ended", CancellationToken cancellationToken=default) => database.RevokeWorkflowRunGrantsAsync(accountId,runId,reason,DateTimeOffset.UtcNow,cancellationToken);
    /// <summary>
    /// The caller must still hold the raw token; its hash is passed so only the grant issued with
    /// that token is revoked. A blank token throws ArgumentException.
    /// </summary>
    public Task<bool> RevokeWorkflowRunGrantAsync(WorkflowRunCapabilityBinding binding,string grantId,string grantToken,string reason="workflow-dispatch-not-started",CancellationToken cancellationToken=default){ArgumentException.ThrowIfNullOrWhiteSpace(grantToken);return database.RevokeWorkflowRunExecutionGrantAsync(binding,grantId,Hash(grantToken),reason,DateTimeOffset.UtcNow,cancellationToken);}
    /// <summary>
    /// Same rule as the grant revoke, for a provider credential lease: the lease is matched by id
    /// and by the hash of its token.
    /// </summary>
    public Task<bool> RevokeWorkflowRunProviderLeaseAsync(WorkflowRunCapabilityBinding binding,string leaseId,string leaseToken,string reason="workflow-dispatch-not-started",CancellationToken cancellationToken=default){ArgumentException.ThrowIfNullOrWhiteSpace(leaseToken);return database.RevokeWorkflowRunProviderCredentialLeaseAsync(binding,leaseId,Hash(leaseToken),reason,DateTimeOffset.UtcNow,cancellationToken);}
    /// <summary>
    /// Maps an execution operation to the machine permission that must be held to use it. Several
    /// screen and browser variants share one permission, so "screen.view" and "screen.control" both
    /// need "machine.screen.use". Any operation not listed throws, even if ExecutionOperations.All
    /// contains it.
    /// </summary>
    private static string ActionFor(string operation)=>operation switch{"session.accept"=>"machine.sessions.accept","files.read"=>"machine.files.read","files.write"=>"machine.files.write","terminal.use"=>"machine.terminal.use","screen.control"or"screen.use"or"screen.view"=>"machine.screen.use","browser.use"or"browser.view"or"browser.control"=>"machine.browser.use","media.use"=>"machine.media.use","network-proxy.use"=>"machine.network-proxy.use","provider-lease.claim"=>"machine.provider-lease.claim",_=>throw new ExecutionGrantException("operation_not_allowed","The requested operation is not recognized.")};
    /// <summary>
    /// Trims and checks an operation name against the known set; a null value is trimmed to empty
    /// and then fails the membership check.
    /// </summary>
    private static string NormalizeOperation(string? value)
    {
        var operation=value?.Trim()??string.Empty;
        if(!ExecutionOperations.All.Contains(operation))throw new ExecutionGrantException("operation_not_allowed","The requested machine operation is not recognized.");
        return operation;
    }
    /// <summary>
    /// Used by the broker and client-renewal paths, which accept only client "grt_" tokens with at
    /// least 36 characters after the prefix.
    /// </summary>
    private static string NormalizeToken(string? value)
    {
        var token=value?.Trim()??string.Empty;
        if(!token.StartsWith("grt_",StringComparison.Ordinal)||token.Length<40)throw new ExecutionGrantException("invalid_execution_grant","The execution grant is invalid.");
        return token;
    }
    /// <summary>
    /// Builds the runtime context from a client grant record. The stored operations, roots and
    /// lease ids are JSON string arrays, and a JSON null becomes an empty array.
    /// </summary>
    private static ExecutionGrantContext ToContext(DeviceAuthDatabase.ExecutionGrantRecord record,string operation)
    {
        // The membership check repeats the operation check on the stored list, so a record
        // returned by the database cannot authorise an operation missing from its own list.
        // Allowed operations go into an ordinal set for fast checks.
        var operations=JsonSerializer.Deserialize<string[]>(record.AllowedOperationsJson)??[];if(!operations.Contains(operation,StringComparer.Ordinal))throw new ExecutionGrantException("operation_not_allowed","The grant does not permit this operation.");return new(record.Id,record.AccountId,record.ClientPrincipalId,record.ExecutionEnvironmentId,record.MachineId,record.ProjectId,record.WorkspaceId,record.SessionId,new HashSet<string>(operations,StringComparer.Ordinal),JsonSerializer.Deserialize<string[]>(record.AllowedRootsJson)??[],JsonSerializer.Deserialize<string[]>(record.ProviderLeaseIdsJson)??[],record.WriterFencingToken,record.ExpiresAt);
    }
    /// <summary>
    /// Workflow counterpart of ToContext; it differs only in the error code and in carrying the
    /// run, node, attempt and owner fields.
    /// </summary>
    private static WorkflowRunExecutionGrantContext ToWorkflowContext(DeviceAuthDatabase.WorkflowRunExecutionGrantRecord record,string operation)
    {
        // A missing operation is reported as an invalid workflow grant rather than
        // "operation_not_allowed", so the workflow paths keep one error code.
        var operations=JsonSerializer.Deserialize<string[]>(record.AllowedOperationsJson)??[];if(!operations.Contains(operation,StringComparer.Ordinal))throw new ExecutionGrantException("invalid_workflow_execution_grant","The workflow grant does not permit this operation.");
        // Roots and lease ids are passed through as stored; they are not normalised again here.
        return new(record.Id,record.AccountId,record.WorkflowPrincipalId,record.WorkflowId,record.RunId,record.InstanceId,record.ExecutionSourceKind,record.ExecutionSourceId,record.VersionId,record.ExecutionEnvironmentId,record.MachineId,record.ProjectId,record.WorkspaceId,record.SessionId,record.NodeId,record.AttemptNumber,record.OperationKey,record.ExecutionOwner,new HashSet<string>(operations,StringComparer.Ordinal),JsonSerializer.Deserialize<string[]>(record.AllowedRootsJson)??[],JsonSerializer.Deserialize<string[]>(record.ProviderLeaseIdsJson)??[],record.WriterFencingToken,record.ExpiresAt);
    }
    /// <summary>
    /// Reconstructs the authority binding from persisted columns so IsCurrentAsync and the revoke
    /// both see the binding that was granted.
    /// </summary>
    private static WorkflowRunCapabilityBinding ToBinding(DeviceAuthDatabase.WorkflowRunExecutionGrantRecord record) => new(record.AccountId,record.WorkflowPrincipalId,record.WorkflowId,record.RunId,record.InstanceId,record.ExecutionSourceKind,record.ExecutionSourceId,record.VersionId,record.ProjectId,record.WorkspaceId,record.MachineId,record.ExecutionEnvironmentId,record.SessionId,record.NodeId,record.AttemptNumber,record.OperationKey,record.ExecutionOwner,record.WorkspaceRoot,record.WriterFencingToken);
    /// <summary>
    /// Rejects a bootstrap request before the authority is consulted when any required selector is
    /// blank, or when the attempt number or fencing token is below 1.
    /// </summary>
    private static void ValidateWorkflowIssueIntent(WorkflowRunCapabilityIssueRequest request)
    {
        if(string.IsNullOrWhiteSpace(request.RunId)||string.IsNullOrWhiteSpace(request.NodeId)||request.AttemptNumber<1||string.IsNullOrWhiteSpace(request.SessionId)||string.IsNullOrWhiteSpace(request.MachineId)||string.IsNullOrWhiteSpace(request.ExecutionEnvironmentId)||request.WriterFencingToken<1||string.IsNullOrWhiteSpace(request.ExecutionOwner))throw new ExecutionGrantException("invalid_workflow_capability_request","The workflow capability request is incomplete.");
    }
    /// <summary>
    /// Requires the authority's binding to agree with both the caller and the request, and limits
    /// workflow bootstrap to published versions whose source id equals the version id.
    /// </summary>
    private static void ValidateResolvedBinding(AuthorizedAccountContext workflowCaller,WorkflowRunCapabilityIssueRequest request,WorkflowRunCapabilityBinding binding)
    {
        // Each comparison is ordinal string or numeric equality. Draft-snapshot sources fail here,
        // even though native-work issuance accepts them. The root must be non-blank because it
        // becomes the grant's only root.
        if(binding.AccountId!=workflowCaller.AccountId||binding.WorkflowPrincipalId!=workflowCaller.PrincipalId||binding.RunId!=request.RunId||binding.NodeId!=request.NodeId||binding.AttemptNumber!=request.AttemptNumber||binding.SessionId!=request.SessionId||binding.MachineId!=request.MachineId||binding.ExecutionEnvironmentId!=request.ExecutionEnvironmentId||binding.WriterFencingToken!=request.WriterFencingToken||binding.ExecutionOwner!=request.ExecutionOwner||binding.ExecutionSourceKind!="published-version"||binding.ExecutionSourceId!=binding.VersionId||string.IsNullOrWhiteSpace(binding.WorkflowId)||string.IsNullOrWhiteSpace(binding.InstanceId)||string.IsNullOrWhiteSpace(binding.OperationKey)||string.IsNullOrWhiteSpace(binding.ExecutionOwner)||string.IsNullOrWhiteSpace(request.ExecutionOwner)||string.IsNullOrWhiteSpace(binding.WorkspaceRoot)||WorkflowBootstrapOperations.Length!=2)
            throw new ExecutionGrantException("workflow_run_authority_invalid","The workflow run binding does not match the requested session bootstrap.");
    }
    /// <summary>
    /// Example: [" files.read", "files.read", ""] becomes ["files.read"] after trim, dropping
    /// empties and ordinal dedupe. The result must hold 1 to 16 known operations, so a null or
    /// all-blank list fails. Input order is kept.
    /// </summary>
    private static string[] NormalizeOperations(IReadOnlyList<string> values) { var normalized=(values??[]).Select(value=>value?.Trim()??string.Empty).Where(value=>value.Length>0).Distinct(StringComparer.Ordinal).ToArray();if(normalized.Length is <1 or >16||normalized.Any(value=>!ExecutionOperations.All.Contains(value)))throw new ExecutionGrantException("invalid_operations","An execution grant requires 1 to 16 recognized operations.");return normalized; }
    /// <summary>
    /// Canonicalises requested roots and drops duplicates. Whether at least one root is required
    /// depends on the operations.
    /// </summary>
    private static string[] NormalizeRoots(IReadOnlyList<string> values,bool required)
    {
        // Blank entries are skipped, but a non-blank path that is not absolute or uses parent
        // traversal rejects the whole request. A root is dropped only when it and an earlier root
        // are each within the other, that is, the same location. Nested roots such as a folder and
        // its child are both kept.
        var roots=new List<string>();foreach(var value in values??[]){if(string.IsNullOrWhiteSpace(value))continue;if(!ExecutionTargetPathPolicy.TryNormalizeAbsolute(value,out var canonical))throw new ExecutionGrantException("invalid_roots","Execution roots must be absolute target-machine paths without parent traversal.");if(!roots.Any(existing=>ExecutionTargetPathPolicy.IsWithin(existing,canonical)&&ExecutionTargetPathPolicy.IsWithin(canonical,existing)))roots.Add(canonical);}
        // The count is checked after deduplication: up to 16 distinct roots, and at least one when
        // required. The message differs only in whether roots were mandatory.
        if((required&&roots.Count<1)||roots.Count>16)throw new ExecutionGrantException("invalid_roots",required?"Root-scoped execution operations require explicit paths without parent traversal.":"Execution roots must be explicit paths without parent traversal.");return roots.ToArray();
    }
    /// <summary>
    /// The list itself must not be null; callers pass an empty list in its place. Entries are
    /// trimmed and blank ones dropped, then ordinal duplicates removed. Limits are 32 ids of at
    /// most 200 characters each.
    /// </summary>
    private static string[] NormalizeIds(IReadOnlyList<string> values,string label) { var ids=values.Select(value=>value?.Trim()??string.Empty).Where(value=>value.Length>0).Distinct(StringComparer.Ordinal).ToArray();if(ids.Length>32||ids.Any(value=>value.Length>200))throw new ExecutionGrantException("invalid_execution_grant","Too many or invalid "+label+" identifiers.");return ids; }
    /// <summary>
    /// Lowercase hex of SHA-256 over UTF-8, always 64 characters; IsResultConsumerHash and the
    /// database lookups rely on this exact form.
    /// </summary>
    private static string Hash(string value)=>Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    /// <summary>
    /// A machine asks for the retained native-work grant that allows reporting terminal evidence
    /// for one execution and claim. Any failed check returns null instead of throwing.
    /// </summary>
    public async Task<WorkflowRunNativeWorkExecutionGrantContext?> ResolveNativeTerminalEvidenceGrantForMachineAsync(AuthorizedAccountContext machine,string executionId,string expectedClaimId,CancellationToken cancellationToken=default)
    {
        // The type pattern requires the native-work authority to implement the terminal-evidence
        // subinterface. A failed permission demand is turned into null rather than an exception.
        ArgumentNullException.ThrowIfNull(machine);cancellationToken.ThrowIfCancellationRequested();if(!machine.IsMachine||string.IsNullOrWhiteSpace(machine.MachineId)||string.IsNullOrWhiteSpace(executionId)||executionId.Length>200||string.IsNullOrWhiteSpace(expectedClaimId)||expectedClaimId.Length>200||nativeWorkAuthority is not IWorkflowRunNativeWorkTerminalEvidenceCapabilityAuthority authority)return null;try{machine.Demand(ActionFor("terminal.use"));}catch(AccountAuthorizationException){return null;}
        // The active grant is found by machine, execution id and "terminal.use", which every
        // native-work grant includes.
        var record=await database.GetActiveWorkflowRunNativeWorkExecutionGrantForMachineAsync(machine,executionId,"terminal.use",DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);if(record is null)return null;
        // The authority resolves the binding for this execution and the expected claim; the
        // binding may be null, which the next check rejects.
        var binding=await authority.ResolveTerminalEvidenceAsync(machine.AccountId,executionId,expectedClaimId,cancellationToken).ConfigureAwait(false);
        // Checks run cheapest first: plan version 4 and isolation, then the retained start
        // authority against this record's id, generation and fence, then the full record match,
        // and only then the authority's currency call.
        if(!IsRetainedV4Binding(binding)||!MatchesRetainedStartAuthority(record,binding,expectedClaimId)||!MatchesNativeWorkRecord(record,binding)||!await authority.IsTerminalEvidenceCurrentAsync(binding,expectedClaimId,cancellationToken).ConfigureAwait(false))return null;
        // A second read by id with the record's own fence detects a revoke, renewal or
        // regeneration that happened during the authority calls; a changed GrantGeneration returns
        // null.
        var latest=await database.GetActiveWorkflowRunNativeWorkExecutionGrantByIdAsync(machine,record.Id,"terminal.use",record.WriterFencingToken,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);if(latest is null||latest.GrantGeneration!=record.GrantGeneration||!MatchesNativeWorkRecord(latest,binding))return null;return ToNativeWorkContext(latest,binding);
    }
    /// <summary>
    /// Same flow as the terminal-evidence resolver, for reporting cancellation status; it needs the
    /// cancellation-status subinterface and its own currency check.
    /// </summary>
    public async Task<WorkflowRunNativeWorkExecutionGrantContext?> ResolveNativeCancellationStatusGrantForMachineAsync(AuthorizedAccountContext machine,string executionId,string expectedClaimId,CancellationToken cancellationToken=default)
    {
        // Without the cancellation-status subinterface the method returns null even if a
        // native-work authority is configured.
        ArgumentNullException.ThrowIfNull(machine);cancellationToken.ThrowIfCancellationRequested();if(!machine.IsMachine||string.IsNullOrWhiteSpace(machine.MachineId)||string.IsNullOrWhiteSpace(executionId)||executionId.Length>200||string.IsNullOrWhiteSpace(expectedClaimId)||expectedClaimId.Length>200||nativeWorkAuthority is not IWorkflowRunNativeWorkCancellationStatusCapabilityAuthority authority)return null;try{machine.Demand(ActionFor("terminal.use"));}catch(AccountAuthorizationException){return null;}
        var record=await database.GetActiveWorkflowRunNativeWorkExecutionGrantForMachineAsync(machine,executionId,"terminal.use",DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);if(record is null)return null;
        // The binding comes from the authority's cancellation-status resolver, keyed by account,
        // execution and expected claim.
        var binding=await authority.ResolveCancellationStatusAsync(machine.AccountId,executionId,expectedClaimId,cancellationToken).ConfigureAwait(false);
        // The record must carry the retained start authority for this claim, and the authority
        // must confirm cancellation status is current for it.
        if(!IsRetainedV4Binding(binding)||!MatchesRetainedStartAuthority(record,binding,expectedClaimId)||!MatchesNativeWorkRecord(record,binding)||!await authority.IsCancellationStatusCurrentAsync(binding,expectedClaimId,cancellationToken).ConfigureAwait(false))return null;
        // As in the other resolvers, the grant generation read before the authority calls must
        // still be the generation read after them.
        var latest=await database.GetActiveWorkflowRunNativeWorkExecutionGrantByIdAsync(machine,record.Id,"terminal.use",record.WriterFencingToken,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);if(latest is null||latest.GrantGeneration!=record.GrantGeneration||!MatchesNativeWorkRecord(latest,binding))return null;return ToNativeWorkContext(latest,binding);
    }
    /// <summary>
    /// Same flow again, for completing a cancellation; it needs the cancellation-completion
    /// subinterface.
    /// </summary>
    public async Task<WorkflowRunNativeWorkExecutionGrantContext?> ResolveNativeCancellationCompletionGrantForMachineAsync(AuthorizedAccountContext machine,string executionId,string expectedClaimId,CancellationToken cancellationToken=default)
    {
        // Input limits match the other resolvers: non-blank execution and claim ids of at most 200
        // characters, from a machine principal with a machine id.
        ArgumentNullException.ThrowIfNull(machine);cancellationToken.ThrowIfCancellationRequested();if(!machine.IsMachine||string.IsNullOrWhiteSpace(machine.MachineId)||string.IsNullOrWhiteSpace(executionId)||executionId.Length>200||string.IsNullOrWhiteSpace(expectedClaimId)||expectedClaimId.Length>200||nativeWorkAuthority is not IWorkflowRunNativeWorkCancellationCompletionCapabilityAuthority authority)return null;try{machine.Demand(ActionFor("terminal.use"));}catch(AccountAuthorizationException){return null;}
        var record=await database.GetActiveWorkflowRunNativeWorkExecutionGrantForMachineAsync(machine,executionId,"terminal.use",DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);if(record is null)return null;
        // The binding comes from the authority's cancellation-completion resolver.
        var binding=await authority.ResolveCancellationCompletionAsync(machine.AccountId,executionId,expectedClaimId,cancellationToken).ConfigureAwait(false);
        // The currency call here is the cancellation-completion check; all other checks are the
        // same as in the sibling resolvers.
        if(!IsRetainedV4Binding(binding)||!MatchesRetainedStartAuthority(record,binding,expectedClaimId)||!MatchesNativeWorkRecord(record,binding)||!await authority.IsCancellationCompletionCurrentAsync(binding,expectedClaimId,cancellationToken).ConfigureAwait(false))return null;
        // A null second read, a changed generation or a changed record all return null rather than
        // a stale context.
        var latest=await database.GetActiveWorkflowRunNativeWorkExecutionGrantByIdAsync(machine,record.Id,"terminal.use",record.WriterFencingToken,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);if(latest is null||latest.GrantGeneration!=record.GrantGeneration||!MatchesNativeWorkRecord(latest,binding))return null;return ToNativeWorkContext(latest,binding);
    }
    /// <summary>
    /// General retained-continuation resolver for a machine. Unlike the three above, it accepts any
    /// native-work operation the caller names, so "files.read" can be resolved too.
    /// </summary>
    public async Task<WorkflowRunNativeWorkExecutionGrantContext?> ResolveRetainedNativeWorkGrantForMachineAsync(AuthorizedAccountContext machine,string executionId,string expectedClaimId,string operation,CancellationToken cancellationToken=default)
    {
        // An operation outside NativeWorkOperations returns null before the permission demand;
        // this also keeps ActionFor from throwing on an unknown name.
        ArgumentNullException.ThrowIfNull(machine);cancellationToken.ThrowIfCancellationRequested();if(!machine.IsMachine||string.IsNullOrWhiteSpace(machine.MachineId)||string.IsNullOrWhiteSpace(executionId)||executionId.Length>200||string.IsNullOrWhiteSpace(expectedClaimId)||expectedClaimId.Length>200||!NativeWorkOperations.Contains(operation)||nativeWorkAuthority is not IWorkflowRunNativeWorkContinuationCapabilityAuthority authority)return null;
        // The demand uses the requested operation's permission, for example "files.read" maps to
        // "machine.files.read".
        try{machine.Demand(ActionFor(operation));}catch(AccountAuthorizationException){return null;}
        // The grant lookup is filtered by the same operation, so a grant without "files.read" is
        // not found for that operation.
        var record=await database.GetActiveWorkflowRunNativeWorkExecutionGrantForMachineAsync(machine,executionId,operation,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);if(record is null)return null;
        // The binding comes from the continuation resolver, which the workflow-side resolver below
        // also uses.
        var binding=await authority.ResolveRetainedContinuationAsync(machine.AccountId,executionId,expectedClaimId,cancellationToken).ConfigureAwait(false);
        // The machine path confirms continuation currency; the workflow path confirms the
        // controller owner instead.
        if(!IsRetainedV4Binding(binding)||!MatchesRetainedStartAuthority(record,binding,expectedClaimId)||!MatchesNativeWorkRecord(record,binding)||!await authority.IsRetainedContinuationCurrentAsync(binding,expectedClaimId,cancellationToken).ConfigureAwait(false))return null;
        // The second read passes the requested operation and the record's fence, so a grant
        // re-fenced meanwhile is not found.
        var latest=await database.GetActiveWorkflowRunNativeWorkExecutionGrantByIdAsync(machine,record.Id,operation,record.WriterFencingToken,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);if(latest is null||latest.GrantGeneration!=record.GrantGeneration||!MatchesNativeWorkRecord(latest,binding))return null;return ToNativeWorkContext(latest,binding);
    }
    /// <summary>
    /// Tells a machine whether a context it holds is still exactly the current retained grant.
    /// </summary>
    public async Task<bool> IsRetainedNativeWorkGrantCurrentForMachineAsync(AuthorizedAccountContext machine,WorkflowRunNativeWorkExecutionGrantContext expected,string expectedClaimId,string operation,CancellationToken cancellationToken=default)
    {
        // SameNativeWorkContext needs an equal ExpiresAt, so after any renewal the old context
        // reports false and the caller must resolve again. An already expired expected context
        // returns false without any lookup.
        ArgumentNullException.ThrowIfNull(machine);ArgumentNullException.ThrowIfNull(expected);cancellationToken.ThrowIfCancellationRequested();if(!string.Equals(expected.Purpose,"native-work",StringComparison.Ordinal)||expected.ExpiresAt<=DateTimeOffset.UtcNow||string.IsNullOrWhiteSpace(expectedClaimId))return false;var current=await ResolveRetainedNativeWorkGrantForMachineAsync(machine,expected.Binding.ExecutionId,expectedClaimId,operation,cancellationToken).ConfigureAwait(false);return current is not null&&SameNativeWorkContext(expected,current);
    }
    /// <summary>
    /// The workflow runtime resolves a retained native-work grant for an execution, proving it is
    /// still the controller owner named by controllerOwner.
    /// </summary>
    public async Task<WorkflowRunNativeWorkExecutionGrantContext?> ResolveRetainedNativeWorkGrantForWorkflowAsync(AuthorizedAccountContext workflowCaller,string executionId,string expectedClaimId,string controllerOwner,CancellationToken cancellationToken=default)
    {
        // Unlike the machine resolvers, controllerOwner may be up to 512 characters. The caller
        // check returns false instead of throwing when the permission is missing.
        ArgumentNullException.ThrowIfNull(workflowCaller);cancellationToken.ThrowIfCancellationRequested();if(!IsAuthorizedWorkflowGrantCaller(workflowCaller)||string.IsNullOrWhiteSpace(executionId)||executionId.Length>200||string.IsNullOrWhiteSpace(expectedClaimId)||expectedClaimId.Length>200||string.IsNullOrWhiteSpace(controllerOwner)||controllerOwner.Length>512||nativeWorkAuthority is not IWorkflowRunNativeWorkContinuationCapabilityAuthority authority)return null;
        // The lookup is scoped to the workflow caller and execution, without an operation filter.
        var record=await database.GetActiveWorkflowRunNativeWorkExecutionGrantForWorkflowAsync(workflowCaller,executionId,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);if(record is null)return null;
        // The same continuation binding as the machine path is used, so both sides check one
        // authority record.
        var binding=await authority.ResolveRetainedContinuationAsync(workflowCaller.AccountId,executionId,expectedClaimId,cancellationToken).ConfigureAwait(false);
        // IsRetainedControllerCurrentAsync ties the answer to controllerOwner, so a different
        // controller gets null even with the correct claim id.
        if(!IsRetainedV4Binding(binding)||!MatchesRetainedStartAuthority(record,binding,expectedClaimId)||!MatchesNativeWorkRecord(record,binding)||!await authority.IsRetainedControllerCurrentAsync(binding,expectedClaimId,controllerOwner,cancellationToken).ConfigureAwait(false))return null;
        // The second read by id guards against a generation change between the first read and the
        // authority calls.
        var latest=await database.GetActiveWorkflowRunNativeWorkExecutionGrantByIdForWorkflowAsync(workflowCaller,record.Id,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);if(latest is null||latest.GrantGeneration!=record.GrantGeneration||!MatchesNativeWorkRecord(latest,binding))return null;return ToNativeWorkContext(latest,binding);
    }
    /// <summary>
    /// Extends a retained native-work grant by NativeWorkLifetime from now, on behalf of its
    /// controller. A null result means the grant was not renewed and should be treated as lost.
    /// </summary>
    public async Task<WorkflowRunNativeWorkExecutionGrantContext?> RenewRetainedNativeWorkGrantForWorkflowAsync(AuthorizedAccountContext workflowCaller,WorkflowRunNativeWorkExecutionGrantContext expected,string expectedClaimId,string controllerOwner,CancellationToken cancellationToken=default)
    {
        // Only unexpired native-work contexts are renewed; an expired grant must be re-issued
        // instead.
        ArgumentNullException.ThrowIfNull(expected);if(expected.Purpose!="native-work"||expected.ExpiresAt<=DateTimeOffset.UtcNow)return null;
        // SameRetainedGrantGeneration allows the current expiry to be at or after the expected
        // one, so a renewal by another call does not by itself block this one.
        var current=await ResolveRetainedNativeWorkGrantForWorkflowAsync(workflowCaller,expected.Binding.ExecutionId,expectedClaimId,controllerOwner,cancellationToken).ConfigureAwait(false);if(current is null||!SameRetainedGrantGeneration(expected,current))return null;
        // Read by id again so the renew call below receives the exact record version that was
        // checked.
        var now=DateTimeOffset.UtcNow;var record=await database.GetActiveWorkflowRunNativeWorkExecutionGrantByIdForWorkflowAsync(workflowCaller,expected.GrantId,now,cancellationToken).ConfigureAwait(false);if(record is null||record.GrantGeneration!=expected.GrantGeneration||!MatchesNativeWorkRecord(record,current.Binding)||record.ExpiresAt<=now)return null;
        // Example: if the record expires 5 minutes 30 seconds from now, now plus 5 minutes is
        // earlier, so nothing is written and the current context is returned. The expiry is never
        // shortened.
        var renewedExpiresAt=now.Add(NativeWorkLifetime);if(renewedExpiresAt<=record.ExpiresAt)return current;
        // The database renew also receives controllerOwner and expectedClaimId; a false result
        // means the row no longer matched and nothing is returned.
        if(!await database.RenewWorkflowRunNativeWorkExecutionGrantAsync(workflowCaller,record,now,renewedExpiresAt,cancellationToken,controllerOwner,expectedClaimId).ConfigureAwait(false))return null;
        // Resolved again after the write so the returned context reflects the new expiry and every
        // check has passed after the renewal.
        var renewed=await ResolveRetainedNativeWorkGrantForWorkflowAsync(workflowCaller,expected.Binding.ExecutionId,expectedClaimId,controllerOwner,cancellationToken).ConfigureAwait(false);return renewed is not null&&SameRetainedGrantGeneration(expected,renewed)?renewed:null;
    }
    /// <summary>
    /// Like SameNativeWorkContext, but allows the current expiry to be later than the expected one.
    /// It still requires the same grant id, generation, binding, operations, roots and version
    /// snapshots.
    /// </summary>
    private static bool SameRetainedGrantGeneration(WorkflowRunNativeWorkExecutionGrantContext expected,WorkflowRunNativeWorkExecutionGrantContext current)
        => expected.Purpose==current.Purpose&&expected.GrantId==current.GrantId&&expected.GrantGeneration==current.GrantGeneration&&MatchesNativeWorkBinding(expected.Binding,current.Binding)&&expected.AllowedOperations.SetEquals(current.AllowedOperations)&&expected.AllowedRoots.SequenceEqual(current.AllowedRoots,StringComparer.Ordinal)&&current.ExpiresAt>=expected.ExpiresAt&&expected.AccountSecurityVersion==current.AccountSecurityVersion&&expected.PolicyVersion==current.PolicyVersion&&expected.MachineCredentialVersion==current.MachineCredentialVersion;
    /// <summary>
    /// The NotNullWhen attribute lets callers use the binding as non-null once this check has
    /// passed.
    /// </summary>
    private static bool IsRetainedV4Binding([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] WorkflowRunNativeWorkCapabilityBinding? binding) => IsQualifiedNativeWorkV4Binding(binding);
    /// <summary>
    /// Binds a retained grant to one start claim. The authority must name the expected claim, this
    /// record's id and generation, and a digest-shaped start pin. The fence must equal "native-v1:"
    /// plus the invariant-formatted fencing token, a colon and the generation, for example fencing
    /// token 7 gives "native-v1:7:" followed by the generation.
    /// </summary>
    private static bool MatchesRetainedStartAuthority(DeviceAuthDatabase.WorkflowRunNativeWorkExecutionGrantRecord record,WorkflowRunNativeWorkCapabilityBinding binding,string expectedClaimId)
        => binding.RetainedStartAuthority is {} authority&&string.Equals(authority.ClaimId,expectedClaimId,StringComparison.Ordinal)&&string.Equals(authority.GrantId,record.Id,StringComparison.Ordinal)&&string.Equals(authority.GrantGeneration,record.GrantGeneration,StringComparison.Ordinal)&&ExecutionWorkIdentityPolicy.IsDigest(authority.StartPinDigest)&&string.Equals(authority.Fence,"native-v1:"+record.WriterFencingToken.ToString(CultureInfo.InvariantCulture)+":"+record.GrantGeneration,StringComparison.Ordinal);
    /// <summary>
    /// The workflow runtime issues a native-work grant for one execution. Operations and root come
    /// from the authority's binding, not from the request.
    /// </summary>
    public async Task<IssueWorkflowRunNativeWorkExecutionGrantResponse> IssueWorkflowRunNativeWorkAsync(AuthorizedAccountContext workflowCaller,WorkflowRunNativeWorkCapabilityIssueRequest request,CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(workflowCaller);ArgumentNullException.ThrowIfNull(request);
        // Same runtime-only rule as workflow bootstrap: a workflow principal with the exact
        // runtime application id.
        if(!workflowCaller.IsWorkflow||!string.Equals(workflowCaller.ApplicationId,"app.dramenex-workflow-runtime",StringComparison.Ordinal))throw new ExecutionGrantException("workflow_principal_required","Only the workflow runtime can issue a native-work capability.");
        workflowCaller.Demand("sessions.execute");
        // The execution id is the only selector checked here; everything else is taken from the
        // authority's binding.
        if(string.IsNullOrWhiteSpace(request.ExecutionId)||request.ExecutionId.Length>200)throw new ExecutionGrantException("invalid_native_work_request","The native-work execution selector is invalid.");
        var authority=nativeWorkAuthority??throw new ExecutionGrantException("workflow_native_work_authority_unavailable","Native-work plan authority is unavailable.");
        // A null binding means the current plan does not include this execution.
        var binding=await authority.ResolveForIssueAsync(workflowCaller,request,cancellationToken).ConfigureAwait(false)??throw new ExecutionGrantException("workflow_native_work_authority_invalid","The current native-work plan does not authorize this execution.");
        // ValidateNativeBinding rejects any binding that is incomplete, internally inconsistent or
        // for another caller before anything is persisted.
        ValidateNativeBinding(workflowCaller,request,binding);
        // Operations are sorted ordinally, so the stored list has one fixed order whatever order
        // the authority returned.
        var operations=NormalizeNativeWorkOperations(binding.AllowedOperations);
        // The root is only validated, not rewritten, and must already be canonical for the target
        // operating system.
        var roots=NormalizeNativeWorkspaceRoot(binding.WorkspaceRoot,binding.TargetOperatingSystem);
        var tokenBytes=RandomNumberGenerator.GetBytes(32);var nonceBytes=RandomNumberGenerator.GetBytes(32);
        // Both hashes are computed once because the grant generation is derived from them, and
        // revokes below identify the grant by that generation.
        var token="wgrt_"+Base64Codec.Encode(tokenBytes);var tokenHash=Hash(token);var nonceHash=Hash(Base64Codec.Encode(nonceBytes));var issuedAt=DateTimeOffset.UtcNow;var expiresAt=issuedAt.Add(NativeWorkLifetime);
        try
        {
            // The grant is persisted before the currency re-check, so a failed re-check must
            // revoke it.
            var grantId=await database.CreateWorkflowRunNativeWorkExecutionGrantAsync(workflowCaller,binding,operations,roots,tokenHash,nonceHash,issuedAt,expiresAt,cancellationToken).ConfigureAwait(false);
            bool stillCurrent;
            // If the caller cancels during the re-check, the new grant is revoked and the
            // cancellation rethrown. Any other failure counts as not current.
            try{stillCurrent=await authority.IsCurrentAsync(binding,cancellationToken).ConfigureAwait(false);}catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){await database.RevokeWorkflowRunNativeWorkExecutionGrantAsync(binding.AccountId,binding.RunId,grantId,NativeGrantGeneration(tokenHash,nonceHash),"workflow-authority-recheck-cancelled",DateTimeOffset.UtcNow,CancellationToken.None).ConfigureAwait(false);throw;}catch{stillCurrent=false;}
            if(!stillCurrent)
            {
                // The revoke names the run, grant id and computed generation, so only this
                // issuance is revoked.
                await database.RevokeWorkflowRunNativeWorkExecutionGrantAsync(binding.AccountId,binding.RunId,grantId,NativeGrantGeneration(tokenHash,nonceHash),"workflow-authority-changed",DateTimeOffset.UtcNow,CancellationToken.None).ConfigureAwait(false);
                throw new ExecutionGrantException("workflow_native_work_authority_invalid","The workflow plan changed while issuing its native-work capability.");
            }
            // The generation is returned with the token so later calls can pin this exact
            // issuance.
            return new(grantId,token,expiresAt.ToUnixTimeMilliseconds(),binding.WriterFencingToken,NativeGrantGeneration(tokenHash,nonceHash));
        }
        finally{CryptographicOperations.ZeroMemory(tokenBytes);CryptographicOperations.ZeroMemory(nonceBytes);}
    }
    /// <summary>
    /// A machine redeems a native-work token for one operation. The grant is checked against the
    /// authority's current binding, not the binding stored at issue.
    /// </summary>
    public async Task<WorkflowRunNativeWorkExecutionGrantContext> ValidateWorkflowRunNativeWorkAsync(AuthorizedAccountContext machine,ValidateExecutionGrantRequest request,CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(machine);ArgumentNullException.ThrowIfNull(request);
        if(!machine.IsMachine||string.IsNullOrWhiteSpace(machine.MachineId))throw new ExecutionGrantException("machine_principal_required","Native-work capabilities can only be claimed by their assigned machine.");
        // The permission demand runs before the native-operation check, so a machine lacking, say,
        // "machine.files.write" fails there first.
        var operation=NormalizeOperation(request.Operation);machine.Demand(ActionFor(operation));
        // Only "terminal.use" and "files.read" can be redeemed through a native-work grant.
        if(!NativeWorkOperations.Contains(operation))throw new ExecutionGrantException("operation_not_allowed","The requested operation is not supported for native workflow work.");
        var token=request.GrantToken?.Trim()??string.Empty;
        // Same "wgrt_" shape rule as workflow-run bootstrap tokens: at least 36 characters after
        // the prefix.
        if(!token.StartsWith("wgrt_",StringComparison.Ordinal)||token.Length<41)throw new ExecutionGrantException("invalid_workflow_execution_grant","The workflow execution grant is invalid.");
        // The authority is required before the database lookup, unlike ValidateWorkflowRunAsync.
        var authority=nativeWorkAuthority??throw new ExecutionGrantException("workflow_native_work_authority_unavailable","Native-work plan authority is unavailable.");
        // The lookup is keyed by token hash, machine, operation, supplied fence and current time.
        var record=await database.GetActiveWorkflowRunNativeWorkExecutionGrantByTokenAsync(machine,Hash(token),operation,request.WriterFencingToken,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false)??throw new ExecutionGrantException("invalid_workflow_execution_grant","The workflow execution grant is invalid, expired, revoked, stale, or assigned elsewhere.");
        // The current binding is resolved by the record's execution id, so the token alone selects
        // which execution is checked.
        var currentBinding=await authority.ResolveCurrentAsync(machine.AccountId,record.ExecutionId,cancellationToken).ConfigureAwait(false)??throw new ExecutionGrantException("invalid_workflow_execution_grant","The current workflow native-work authority is unavailable.");
        // A record mismatch or a false currency answer both mean not current. Authority exceptions
        // other than caller cancellation become an invalid-grant error without revoking.
        bool current=false;try{current=MatchesNativeWorkRecord(record,currentBinding)&&await authority.IsCurrentAsync(currentBinding,cancellationToken).ConfigureAwait(false);}catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){throw;}catch{throw new ExecutionGrantException("invalid_workflow_execution_grant","The current workflow native-work authority is unavailable.");}
        // Only a definite "not current" answer revokes, using the record's generation so that a
        // newer issuance is not revoked.
        if(!current){await database.RevokeWorkflowRunNativeWorkExecutionGrantAsync(record.AccountId,record.RunId,record.Id,record.GrantGeneration,"workflow-authority-revoked",DateTimeOffset.UtcNow,CancellationToken.None).ConfigureAwait(false);throw new ExecutionGrantException("invalid_workflow_execution_grant","The workflow native-work grant is no longer authorized.");}
        // The second read uses the request's fence. A changed generation or binding mismatch
        // throws rather than returning a context for a grant that changed during validation.
        var latest=await database.GetActiveWorkflowRunNativeWorkExecutionGrantByIdAsync(machine,record.Id,operation,request.WriterFencingToken,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);if(latest is null||!string.Equals(latest.GrantGeneration,record.GrantGeneration,StringComparison.Ordinal)||!MatchesNativeWorkRecord(latest,currentBinding))throw new ExecutionGrantException("invalid_workflow_execution_grant","The workflow native-work grant changed during validation.");return ToNativeWorkContext(latest,currentBinding);
    }
    /// <summary>
    /// Non-throwing lookup of a machine's current native-work grant for an execution and operation,
    /// used where a null result is easier to handle than an exception.
    /// </summary>
    public async Task<WorkflowRunNativeWorkExecutionGrantContext?> ResolveCurrentNativeWorkGrantForMachineAsync(AuthorizedAccountContext machine,string executionId,string operation,CancellationToken cancellationToken=default)
    {
        // Returns null for a bad principal, blank or long execution id, or a non-native operation
        // before any permission demand.
        ArgumentNullException.ThrowIfNull(machine);cancellationToken.ThrowIfCancellationRequested();if(!machine.IsMachine||string.IsNullOrWhiteSpace(machine.MachineId)||string.IsNullOrWhiteSpace(executionId)||executionId.Length>200||!NativeWorkOperations.Contains(operation))return null;
        try{machine.Demand(ActionFor(operation));}catch(AccountAuthorizationException){return null;}
        // With no native-work authority configured, no grant resolves.
        if(nativeWorkAuthority is not {} authority)return null;
        var record=await database.GetActiveWorkflowRunNativeWorkExecutionGrantForMachineAsync(machine,executionId,operation,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);if(record is null)return null;
        // Resolution failures other than caller cancellation return null without revoking.
        WorkflowRunNativeWorkCapabilityBinding? currentBinding;try{currentBinding=await authority.ResolveCurrentAsync(machine.AccountId,executionId,cancellationToken).ConfigureAwait(false);}catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){throw;}catch{return null;}
        if(currentBinding is null)return null;bool current=false;
        // As above, a failed match or currency call returns null, while caller cancellation is
        // rethrown.
        try{current=MatchesNativeWorkRecord(record,currentBinding)&&await authority.IsCurrentAsync(currentBinding,cancellationToken).ConfigureAwait(false);}catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){throw;}catch{return null;}
        // Unlike the workflow-side resolver, a definite "not current" answer here also revokes the
        // grant.
        if(!current){await database.RevokeWorkflowRunNativeWorkExecutionGrantAsync(record.AccountId,record.RunId,record.Id,record.GrantGeneration,"workflow-authority-revoked",DateTimeOffset.UtcNow,CancellationToken.None).ConfigureAwait(false);return null;}
        var latest=await database.GetActiveWorkflowRunNativeWorkExecutionGrantByIdAsync(machine,record.Id,operation,record.WriterFencingToken,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);
        // A changed generation or mismatch between the two reads returns null without revoking.
        if(latest is null||!string.Equals(latest.GrantGeneration,record.GrantGeneration,StringComparison.Ordinal)||!MatchesNativeWorkRecord(latest,currentBinding))return null;
        // If the persisted operations or root fail ToNativeWorkContext's checks, the stored grant
        // is revoked as invalid and null is returned.
        try{return ToNativeWorkContext(latest,currentBinding);}catch(ExecutionGrantException){await database.RevokeWorkflowRunNativeWorkExecutionGrantAsync(record.AccountId,record.RunId,record.Id,record.GrantGeneration,"workflow-grant-invalid",DateTimeOffset.UtcNow,CancellationToken.None).ConfigureAwait(false);return null;}
    }
    /// <summary>
    /// Workflow-side lookup of the current native-work grant for an execution; it returns null on
    /// any failure.
    /// </summary>
    public async Task<WorkflowRunNativeWorkExecutionGrantContext?> ResolveCurrentNativeWorkGrantForWorkflowAsync(AuthorizedAccountContext workflowCaller,string executionId,CancellationToken cancellationToken=default)
    {
        // IsAuthorizedWorkflowGrantCaller checks runtime identity and permission without throwing.
        ArgumentNullException.ThrowIfNull(workflowCaller);cancellationToken.ThrowIfCancellationRequested();if(!IsAuthorizedWorkflowGrantCaller(workflowCaller)||string.IsNullOrWhiteSpace(executionId)||executionId.Length>200)return null;
        if(nativeWorkAuthority is not {} authority)return null;
        // The lookup is scoped to the workflow caller and execution id.
        var now=DateTimeOffset.UtcNow;var record=await database.GetActiveWorkflowRunNativeWorkExecutionGrantForWorkflowAsync(workflowCaller,executionId,now,cancellationToken).ConfigureAwait(false);if(record is null)return null;
        WorkflowRunNativeWorkCapabilityBinding? currentBinding;
        try
        {
            // The binding is resolved fresh from the authority and is never rebuilt from the
            // record.
            currentBinding=await authority.ResolveCurrentAsync(workflowCaller.AccountId,executionId,cancellationToken).ConfigureAwait(false);
            // A mismatch or "not current" returns null here without revoking; the machine-side
            // resolver does revoke in this case.
            if(currentBinding is null||!MatchesNativeWorkRecord(record,currentBinding)||!await authority.IsCurrentAsync(currentBinding,cancellationToken).ConfigureAwait(false))return null;
        }
        catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){throw;}catch{return null;}
        // As on the machine side, a persisted grant that fails ToNativeWorkContext's checks is
        // revoked as invalid.
        var latest=await database.GetActiveWorkflowRunNativeWorkExecutionGrantByIdForWorkflowAsync(workflowCaller,record.Id,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);if(latest is null||!string.Equals(latest.GrantGeneration,record.GrantGeneration,StringComparison.Ordinal)||!MatchesNativeWorkRecord(latest,currentBinding))return null;try{return ToNativeWorkContext(latest,currentBinding);}catch(ExecutionGrantException){await database.RevokeWorkflowRunNativeWorkExecutionGrantAsync(record.AccountId,record.RunId,record.Id,record.GrantGeneration,"workflow-grant-invalid",DateTimeOffset.UtcNow,CancellationToken.None).ConfigureAwait(false);return null;}
    }
    /// <summary>
    /// Renews the current, non-retained native-work grant that the workflow runtime holds. Returns
    /// null if it cannot renew, including when no extension is needed.
    /// </summary>
    public async Task<WorkflowRunNativeWorkExecutionGrantContext?> RenewCurrentNativeWorkGrantForWorkflowAsync(AuthorizedAccountContext workflowCaller,WorkflowRunNativeWorkExecutionGrantContext expected,CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(workflowCaller);ArgumentNullException.ThrowIfNull(expected);cancellationToken.ThrowIfCancellationRequested();
        // The expected context must belong to this caller's account and principal, still include
        // "terminal.use" and be unexpired, so a context from another account is refused before any
        // lookup.
        if(!IsAuthorizedWorkflowGrantCaller(workflowCaller)||!string.Equals(expected.Purpose,"native-work",StringComparison.Ordinal)||!string.Equals(expected.Binding.AccountId,workflowCaller.AccountId,StringComparison.Ordinal)||!string.Equals(expected.Binding.WorkflowPrincipalId,workflowCaller.PrincipalId,StringComparison.Ordinal)||!expected.AllowedOperations.Contains("terminal.use")||expected.ExpiresAt<=DateTimeOffset.UtcNow)return null;
        if(nativeWorkAuthority is not {} authority)return null;
        // The grant is read by the expected id, and a generation change means the expected context
        // no longer refers to this grant.
        var now=DateTimeOffset.UtcNow;var record=await database.GetActiveWorkflowRunNativeWorkExecutionGrantByIdForWorkflowAsync(workflowCaller,expected.GrantId,now,cancellationToken).ConfigureAwait(false);if(record is null||!string.Equals(record.GrantGeneration,expected.GrantGeneration,StringComparison.Ordinal))return null;
        WorkflowRunNativeWorkCapabilityBinding? currentBinding;
        try
        {
            currentBinding=await authority.ResolveCurrentAsync(workflowCaller.AccountId,record.ExecutionId,cancellationToken).ConfigureAwait(false);
            // ToNativeWorkContext runs inside the try, so a persisted grant it rejects returns
            // null through the catch-all. A mismatch or "not current" revokes the grant first.
            if(currentBinding is null||!MatchesNativeWorkRecord(record,currentBinding)||!SameNativeWorkContext(expected,ToNativeWorkContext(record,currentBinding))||!await authority.IsCurrentAsync(currentBinding,cancellationToken).ConfigureAwait(false))
            {
                // A grant that no longer matches its authority is revoked before returning, so the
                // runtime cannot keep renewing it.
                await RevokeStaleNativeWorkflowGrantAsync(record).ConfigureAwait(false);
                return null;
            }
        }
        catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){throw;}catch{return null;}
        // Read again just before renewing and compared in full with the expected context. The
        // renew call is given this record and not the earlier one.
        var first=await database.GetActiveWorkflowRunNativeWorkExecutionGrantByIdForWorkflowAsync(workflowCaller,record.Id,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);if(first is null||!string.Equals(first.GrantGeneration,expected.GrantGeneration,StringComparison.Ordinal)||!MatchesNativeWorkRecord(first,currentBinding)||!SameNativeWorkContext(expected,ToNativeWorkContext(first,currentBinding)))return null;
        // haveSameOrLaterExpiry is true when the grant is already expired or when now plus 5
        // minutes would not extend it. Example: with 6 minutes left, no renewal happens and null
        // is returned. The retained renewal returns the current context in that case.
        now=DateTimeOffset.UtcNow;var renewedExpiresAt=now.Add(NativeWorkLifetime);var haveSameOrLaterExpiry=first.ExpiresAt<=now||renewedExpiresAt<=first.ExpiresAt;
        // A false result from the database renew returns null without revoking.
        if(haveSameOrLaterExpiry||!await database.RenewWorkflowRunNativeWorkExecutionGrantAsync(workflowCaller,first,now,renewedExpiresAt,cancellationToken).ConfigureAwait(false))return null;
        // Read after the write so the final checks see the renewed row; a generation change here
        // means a new issuance has replaced it.
        var afterRenewal=await database.GetActiveWorkflowRunNativeWorkExecutionGrantByIdForWorkflowAsync(workflowCaller,record.Id,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);if(afterRenewal is null||!string.Equals(afterRenewal.GrantGeneration,expected.GrantGeneration,StringComparison.Ordinal))return null;
        try
        {
            // The authority is checked once more after renewal, so a plan that changed during the
            // renewal does not leave an extended grant.
            var finalBinding=await authority.ResolveCurrentAsync(workflowCaller.AccountId,afterRenewal.ExecutionId,cancellationToken).ConfigureAwait(false);if(finalBinding is null||!MatchesNativeWorkRecord(afterRenewal,finalBinding)||!await authority.IsCurrentAsync(finalBinding,cancellationToken).ConfigureAwait(false))
            {
                // A grant extended under authority that has since changed is revoked, not
                // returned.
                await RevokeStaleNativeWorkflowGrantAsync(afterRenewal).ConfigureAwait(false);
                return null;
            }
            // Returns the context only if it still names the expected grant id and generation.
            var result=ToNativeWorkContext(afterRenewal,finalBinding);return string.Equals(result.GrantId,expected.GrantId,StringComparison.Ordinal)&&string.Equals(result.GrantGeneration,expected.GrantGeneration,StringComparison.Ordinal)?result:null;
        }
        catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){throw;}catch{await RevokeStaleNativeWorkflowGrantAsync(afterRenewal).ConfigureAwait(false);return null;}
    }
    /// <summary>
    /// Non-throwing form of the runtime caller check used by the resolve and renew paths. It also
    /// needs non-blank account and principal ids.
    /// </summary>
    private static bool IsAuthorizedWorkflowGrantCaller(AuthorizedAccountContext caller)
    {
        if(!caller.IsWorkflow||!string.Equals(caller.ApplicationId,"app.dramenex-workflow-runtime",StringComparison.Ordinal)||string.IsNullOrWhiteSpace(caller.AccountId)||string.IsNullOrWhiteSpace(caller.PrincipalId))return false;
        // Only a failed permission demand is turned into false; other exceptions from Demand
        // propagate.
        try{caller.Demand("sessions.execute");return true;}catch(AccountAuthorizationException){return false;}
    }
    /// <summary>
    /// Shared revoke for stale native-work grants. CancellationToken.None lets it finish even when
    /// the caller's token is cancelled.
    /// </summary>
    private Task RevokeStaleNativeWorkflowGrantAsync(DeviceAuthDatabase.WorkflowRunNativeWorkExecutionGrantRecord record)=>database.RevokeWorkflowRunNativeWorkExecutionGrantAsync(record.AccountId,record.RunId,record.Id,record.GrantGeneration,"workflow-authority-revoked",DateTimeOffset.UtcNow,CancellationToken.None);
    /// <summary>
    /// A machine confirms that a native-work context it holds is still exactly current for one
    /// operation.
    /// </summary>
    public async Task<bool> IsWorkflowRunNativeWorkGrantCurrentAsync(AuthorizedAccountContext machine,WorkflowRunNativeWorkExecutionGrantContext expected,string operation,CancellationToken cancellationToken=default)
    {
        // Cheap local checks come first: the context must be native-work, belong to this machine
        // and account, allow the operation, and be unexpired.
        ArgumentNullException.ThrowIfNull(machine);ArgumentNullException.ThrowIfNull(expected);cancellationToken.ThrowIfCancellationRequested();if(!machine.IsMachine||string.IsNullOrWhiteSpace(machine.MachineId)||!string.Equals(expected.Purpose,"native-work",StringComparison.Ordinal)||!string.Equals(machine.AccountId,expected.Binding.AccountId,StringComparison.Ordinal)||!string.Equals(machine.MachineId,expected.Binding.MachineId,StringComparison.Ordinal)||!NativeWorkOperations.Contains(operation)||!expected.AllowedOperations.Contains(operation)||expected.ExpiresAt<=DateTimeOffset.UtcNow)return false;
        try{machine.Demand(ActionFor(operation));}catch(AccountAuthorizationException){return false;}if(nativeWorkAuthority is not {} authority)return false;
        // Lookup uses the expected grant id and the expected binding's fencing token, so a
        // re-fenced grant is not found.
        var record=await database.GetActiveWorkflowRunNativeWorkExecutionGrantByIdAsync(machine,expected.GrantId,operation,expected.Binding.WriterFencingToken,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);if(record is null)return false;
        // Failures while resolving the binding here are not caught and reach the caller; only the
        // currency stage below turns them into false.
        var binding=await authority.ResolveCurrentAsync(machine.AccountId,record.ExecutionId,cancellationToken).ConfigureAwait(false);if(binding is null||!MatchesNativeWorkRecord(record,binding))return false;var current=ToNativeWorkContext(record,binding);if(!SameNativeWorkContext(expected,current))return false;
        // The currency call is the only step in this method that can lead to a revoke.
        try{if(await authority.IsCurrentAsync(current.Binding,cancellationToken).ConfigureAwait(false))
            {
                var latest=await database.GetActiveWorkflowRunNativeWorkExecutionGrantByIdAsync(machine,expected.GrantId,operation,expected.Binding.WriterFencingToken,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);
                // A second read by id must show the same generation and an identical context, so a
                // renewal in between (new ExpiresAt) yields false.
                return latest is not null&&string.Equals(latest.GrantGeneration,expected.GrantGeneration,StringComparison.Ordinal)&&MatchesNativeWorkRecord(latest,current.Binding)&&SameNativeWorkContext(expected,ToNativeWorkContext(latest,current.Binding));
            }
            // A definite "not current" revokes the grant with the record's generation before
            // returning false.
            await database.RevokeWorkflowRunNativeWorkExecutionGrantAsync(record.AccountId,record.RunId,current.GrantId,record.GrantGeneration,"workflow-authority-revoked",DateTimeOffset.UtcNow,CancellationToken.None).ConfigureAwait(false);return false;
        }catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){throw;}catch{return false;}
    }
    /// <summary>
    /// Builds a native-work context from a persisted record combined with the current authority
    /// binding. It throws when the persisted grant breaks the native-work rules.
    /// </summary>
    private static WorkflowRunNativeWorkExecutionGrantContext ToNativeWorkContext(DeviceAuthDatabase.WorkflowRunNativeWorkExecutionGrantRecord record,WorkflowRunNativeWorkCapabilityBinding currentBinding)
    {
        var operations=JsonSerializer.Deserialize<string[]>(record.AllowedOperationsJson)??[];var roots=JsonSerializer.Deserialize<string[]>(record.AllowedRootsJson)??[];
        // A persisted grant must include "terminal.use", contain only native operations, and have
        // exactly one root equal (ordinal) to the current binding's workspace root.
        if(!operations.Contains("terminal.use",StringComparer.Ordinal)||operations.Any(operation=>!NativeWorkOperations.Contains(operation))||roots.Length!=1||!string.Equals(roots[0],currentBinding.WorkspaceRoot,StringComparison.Ordinal))throw new ExecutionGrantException("invalid_workflow_execution_grant","The persisted native-work capability is invalid.");
        // The context carries the current binding, not the record's columns, plus the
        // account-security, policy and machine-credential versions recorded at issue.
        return new("native-work",record.Id,record.GrantGeneration,currentBinding,new HashSet<string>(operations,StringComparer.Ordinal),Array.AsReadOnly(roots),record.ExpiresAt,record.GrantAccountSecurityVersion,record.GrantPolicyVersion,record.GrantMachineCredentialVersion);
    }
    /// <summary>
    /// A persisted record matches a binding only if the binding is a qualified version-4 binding
    /// and every stored field is equal (ordinal for strings), including digests, fence and the
    /// allowed-operation set parsed from JSON.
    /// </summary>
    private static bool MatchesNativeWorkRecord(DeviceAuthDatabase.WorkflowRunNativeWorkExecutionGrantRecord record,WorkflowRunNativeWorkCapabilityBinding binding)
        => IsQualifiedNativeWorkV4Binding(binding)&&string.Equals(binding.AccountId,record.AccountId,StringComparison.Ordinal)&&string.Equals(binding.WorkflowPrincipalId,record.WorkflowPrincipalId,StringComparison.Ordinal)&&string.Equals(binding.WorkflowId,record.WorkflowId,StringComparison.Ordinal)&&string.Equals(binding.RunId,record.RunId,StringComparison.Ordinal)&&string.Equals(binding.InstanceId,record.InstanceId,StringComparison.Ordinal)&&string.Equals(binding.ExecutionSourceKind,record.ExecutionSourceKind,StringComparison.Ordinal)&&string.Equals(binding.ExecutionSourceId,record.ExecutionSourceId,StringComparison.Ordinal)&&string.Equals(binding.VersionId,record.VersionId,StringComparison.Ordinal)&&string.Equals(binding.DraftExecutionSourceId,record.DraftExecutionSourceId,StringComparison.Ordinal)&&string.Equals(binding.ProjectId,record.ProjectId,StringComparison.Ordinal)&&string.Equals(binding.WorkspaceId,record.WorkspaceId,StringComparison.Ordinal)&&string.Equals(binding.MachineId,record.MachineId,StringComparison.Ordinal)&&string.Equals(binding.TargetId,record.TargetId,StringComparison.Ordinal)&&string.Equals(binding.ExecutionEnvironmentId,record.ExecutionEnvironmentId,StringComparison.Ordinal)&&string.Equals(binding.NodeId,record.NodeId,StringComparison.Ordinal)&&binding.AttemptNumber==record.AttemptNumber&&string.Equals(binding.AttemptId,record.AttemptId,StringComparison.Ordinal)&&string.Equals(binding.OperationKey,record.OperationKey,StringComparison.Ordinal)&&string.Equals(binding.ExecutionOwner,record.ExecutionOwner,StringComparison.Ordinal)&&string.Equals(binding.WorkspaceRoot,record.WorkspaceRoot,StringComparison.Ordinal)&&string.Equals(binding.DeclaredWorkspaceRoot,record.DeclaredWorkspaceRoot,StringComparison.Ordinal)&&binding.WriterFencingToken==record.WriterFencingToken&&string.Equals(binding.ExecutionId,record.ExecutionId,StringComparison.Ordinal)&&string.Equals(binding.WorkId,record.WorkId,StringComparison.Ordinal)&&string.Equals(binding.ResultId,record.ResultId,StringComparison.Ordinal)&&string.Equals(binding.InvocationDigest,record.InvocationDigest,StringComparison.Ordinal)&&string.Equals(binding.WorkIdentityDigest,record.WorkIdentityDigest,StringComparison.Ordinal)&&string.Equals(binding.PlanDigest,record.PlanDigest,StringComparison.Ordinal)&&binding.AllowedOperations.SetEquals(JsonSerializer.Deserialize<string[]>(record.AllowedOperationsJson)??[]);
    /// <summary>
    /// Exact equality of two native-work contexts. ExpiresAt must be identical, which is why a
    /// renewal between two reads makes them differ.
    /// </summary>
    private static bool SameNativeWorkContext(WorkflowRunNativeWorkExecutionGrantContext expected,WorkflowRunNativeWorkExecutionGrantContext current) => string.Equals(expected.Purpose,current.Purpose,StringComparison.Ordinal)&&string.Equals(expected.GrantId,current.GrantId,StringComparison.Ordinal)&&string.Equals(expected.GrantGeneration,current.GrantGeneration,StringComparison.Ordinal)&&MatchesNativeWorkBinding(expected.Binding,current.Binding)&&expected.AllowedOperations.SetEquals(current.AllowedOperations)&&expected.AllowedRoots.SequenceEqual(current.AllowedRoots,StringComparer.Ordinal)&&expected.ExpiresAt==current.ExpiresAt&&expected.AccountSecurityVersion==current.AccountSecurityVersion&&expected.PolicyVersion==current.PolicyVersion&&expected.MachineCredentialVersion==current.MachineCredentialVersion;
    /// <summary>
    /// Full binding equality. Beyond the record fields it also compares plan version, retained
    /// start authority, isolation binding, native operation id, target operating system and the
    /// work identity snapshot; the two authority fields use their Equals.
    /// </summary>
    private static bool MatchesNativeWorkBinding(WorkflowRunNativeWorkCapabilityBinding expected,WorkflowRunNativeWorkCapabilityBinding current) => IsQualifiedNativeWorkV4Binding(expected)&&IsQualifiedNativeWorkV4Binding(current)&&expected.PlanVersion==current.PlanVersion&&Equals(expected.RetainedStartAuthority,current.RetainedStartAuthority)&&Equals(expected.IsolationBinding,current.IsolationBinding)&&string.Equals(expected.NativeOperationId,current.NativeOperationId,StringComparison.Ordinal)&&string.Equals(expected.AccountId,current.AccountId,StringComparison.Ordinal)&&string.Equals(expected.WorkflowPrincipalId,current.WorkflowPrincipalId,StringComparison.Ordinal)&&string.Equals(expected.WorkflowId,current.WorkflowId,StringComparison.Ordinal)&&string.Equals(expected.RunId,current.RunId,StringComparison.Ordinal)&&string.Equals(expected.InstanceId,current.InstanceId,StringComparison.Ordinal)&&string.Equals(expected.ExecutionSourceKind,current.ExecutionSourceKind,StringComparison.Ordinal)&&string.Equals(expected.ExecutionSourceId,current.ExecutionSourceId,StringComparison.Ordinal)&&string.Equals(expected.VersionId,current.VersionId,StringComparison.Ordinal)&&string.Equals(expected.DraftExecutionSourceId,current.DraftExecutionSourceId,StringComparison.Ordinal)&&string.Equals(expected.ProjectId,current.ProjectId,StringComparison.Ordinal)&&string.Equals(expected.WorkspaceId,current.WorkspaceId,StringComparison.Ordinal)&&string.Equals(expected.MachineId,current.MachineId,StringComparison.Ordinal)&&string.Equals(expected.TargetId,current.TargetId,StringComparison.Ordinal)&&string.Equals(expected.ExecutionEnvironmentId,current.ExecutionEnvironmentId,StringComparison.Ordinal)&&string.Equals(expected.NodeId,current.NodeId,StringComparison.Ordinal)&&expected.AttemptNumber==current.AttemptNumber&&string.Equals(expected.AttemptId,current.AttemptId,StringComparison.Ordinal)&&string.Equals(expected.OperationKey,current.OperationKey,StringComparison.Ordinal)&&string.Equals(expected.ExecutionOwner,current.ExecutionOwner,StringComparison.Ordinal)&&string.Equals(expected.WorkspaceRoot,current.WorkspaceRoot,StringComparison.Ordinal)&&string.Equals(expected.DeclaredWorkspaceRoot,current.DeclaredWorkspaceRoot,StringComparison.Ordinal)&&expected.WriterFencingToken==current.WriterFencingToken&&string.Equals(expected.ExecutionId,current.ExecutionId,StringComparison.Ordinal)&&string.Equals(expected.WorkId,current.WorkId,StringComparison.Ordinal)&&string.Equals(expected.ResultId,current.ResultId,StringComparison.Ordinal)&&string.Equals(expected.InvocationDigest,current.InvocationDigest,StringComparison.Ordinal)&&string.Equals(expected.WorkIdentityDigest,current.WorkIdentityDigest,StringComparison.Ordinal)&&string.Equals(expected.PlanDigest,current.PlanDigest,StringComparison.Ordinal)&&string.Equals(expected.TargetOperatingSystem,current.TargetOperatingSystem,StringComparison.Ordinal)&&expected.AllowedOperations.SetEquals(current.AllowedOperations)&&SameIdentity(expected.Identity,current.Identity);
    /// <summary>
    /// A binding qualifies only for plan version 4, a native operation id equal to the execution
    /// id, a supported target operating system, and an isolation binding the isolation policy
    /// accepts for that OS.
    /// </summary>
    private static bool IsQualifiedNativeWorkV4Binding(WorkflowRunNativeWorkCapabilityBinding? binding)
    {
        if(binding is null||binding.PlanVersion!=4||!string.Equals(binding.NativeOperationId,binding.ExecutionId,StringComparison.Ordinal)||!ExecutionNativeRemotePaths.IsSupportedOperatingSystem(binding.TargetOperatingSystem))return false;
        // The isolation policy reports rejection by throwing its own exception type; only that
        // type becomes false, and any other exception propagates.
        try{ExecutionNativeIsolationPolicy.Require(binding.IsolationBinding,binding.TargetOperatingSystem);return true;}catch(ExecutionNativeIsolationPolicyException){return false;}
    }
    /// <summary>
    /// Ordinal field-by-field equality of the work identity snapshots, including attempt number and
    /// previous attempt id.
    /// </summary>
    private static bool SameIdentity(ValidatedExecutionWorkIdentitySnapshot expected,ValidatedExecutionWorkIdentitySnapshot current)=>string.Equals(expected.ContractVersion,current.ContractVersion,StringComparison.Ordinal)&&string.Equals(expected.AccountId,current.AccountId,StringComparison.Ordinal)&&string.Equals(expected.WorkId,current.WorkId,StringComparison.Ordinal)&&string.Equals(expected.SourceClosureDigest,current.SourceClosureDigest,StringComparison.Ordinal)&&string.Equals(expected.RecipeId,current.RecipeId,StringComparison.Ordinal)&&string.Equals(expected.RecipeVersion,current.RecipeVersion,StringComparison.Ordinal)&&string.Equals(expected.RecipeDigest,current.RecipeDigest,StringComparison.Ordinal)&&string.Equals(expected.GraphInterfaceId,current.GraphInterfaceId,StringComparison.Ordinal)&&string.Equals(expected.GraphInterfaceVersion,current.GraphInterfaceVersion,StringComparison.Ordinal)&&string.Equals(expected.GraphInterfaceDigest,current.GraphInterfaceDigest,StringComparison.Ordinal)&&string.Equals(expected.ParameterDigest,current.ParameterDigest,StringComparison.Ordinal)&&string.Equals(expected.EnvironmentDigest,current.EnvironmentDigest,StringComparison.Ordinal)&&string.Equals(expected.WorkerTargetId,current.WorkerTargetId,StringComparison.Ordinal)&&string.Equals(expected.WorkerMachineId,current.WorkerMachineId,StringComparison.Ordinal)&&string.Equals(expected.ToolchainId,current.ToolchainId,StringComparison.Ordinal)&&string.Equals(expected.ToolchainDigest,current.ToolchainDigest,StringComparison.Ordinal)&&string.Equals(expected.JobId,current.JobId,StringComparison.Ordinal)&&string.Equals(expected.StageId,current.StageId,StringComparison.Ordinal)&&string.Equals(expected.AttemptId,current.AttemptId,StringComparison.Ordinal)&&expected.AttemptNumber==current.AttemptNumber&&string.Equals(expected.PreviousAttemptId,current.PreviousAttemptId,StringComparison.Ordinal)&&string.Equals(expected.RunId,current.RunId,StringComparison.Ordinal)&&string.Equals(expected.NodeId,current.NodeId,StringComparison.Ordinal)&&string.Equals(expected.OperationKey,current.OperationKey,StringComparison.Ordinal)&&string.Equals(expected.ResultId,current.ResultId,StringComparison.Ordinal);
    /// <summary>
    /// Example: {"terminal.use","files.read"} becomes ["files.read","terminal.use"]. A set without
    /// "terminal.use" or with any other operation throws.
    /// </summary>
    private static string[] NormalizeNativeWorkOperations(IReadOnlySet<string> operations)
        => operations is null||!operations.Contains("terminal.use")||operations.Any(operation=>!NativeWorkOperations.Contains(operation))
            ? throw new ExecutionGrantException("invalid_native_work_operations","Native work may use terminal.use and optionally files.read only.")
            : operations.OrderBy(operation=>operation,StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Returns a one-element root array only when the target OS is supported and the root is
    /// already canonical for it; nothing is rewritten.
    /// </summary>
    private static string[] NormalizeNativeWorkspaceRoot(string workspaceRoot,string targetOperatingSystem)
    {
        if(!ExecutionNativeRemotePaths.IsSupportedOperatingSystem(targetOperatingSystem)||!ExecutionNativeRemotePaths.IsCanonicalAbsolute(workspaceRoot,targetOperatingSystem))throw new ExecutionGrantException("invalid_roots","The native workflow workspace root must be canonical for its assigned target operating system.");return [workspaceRoot];
    }
    /// <summary>
    /// The generation is derived only from the token and nonce hashes, so IsResultConsumerRecord
    /// can recompute it from a stored record and compare.
    /// </summary>
    private static string NativeGrantGeneration(string tokenHash,string nonceHash)=>WorkflowRunNativeWorkGrantGeneration.Compute(tokenHash,nonceHash);
    /// <summary>
    /// Rejects a native-work binding unless it is qualified, complete, belongs to the caller, names
    /// the requested execution, and agrees with its own work identity snapshot.
    /// </summary>
    private static void ValidateNativeBinding(AuthorizedAccountContext workflowCaller,WorkflowRunNativeWorkCapabilityIssueRequest request,WorkflowRunNativeWorkCapabilityBinding binding)
    {
        // A null identity is part of the inconsistency check; the later identity comparisons run
        // only when it is non-null, because inconsistent short-circuits first.
        var identity=binding.Identity;
        // The target id must equal the execution environment id. Both workspace roots must be
        // canonical for the target OS, and the invocation, work-identity and plan digests must be
        // digest-shaped.
        bool inconsistent=!IsQualifiedNativeWorkV4Binding(binding)||identity is null||!string.Equals(binding.AccountId,workflowCaller.AccountId,StringComparison.Ordinal)||!string.Equals(binding.WorkflowPrincipalId,workflowCaller.PrincipalId,StringComparison.Ordinal)||!string.Equals(binding.ExecutionId,request.ExecutionId,StringComparison.Ordinal)||!string.Equals(binding.TargetId,binding.ExecutionEnvironmentId,StringComparison.Ordinal)||string.IsNullOrWhiteSpace(binding.WorkflowId)||string.IsNullOrWhiteSpace(binding.RunId)||string.IsNullOrWhiteSpace(binding.NodeId)||binding.AttemptNumber<1||string.IsNullOrWhiteSpace(binding.AttemptId)||string.IsNullOrWhiteSpace(binding.OperationKey)||string.IsNullOrWhiteSpace(binding.ExecutionOwner)||string.IsNullOrWhiteSpace(binding.ProjectId)||string.IsNullOrWhiteSpace(binding.WorkspaceId)||string.IsNullOrWhiteSpace(binding.MachineId)||string.IsNullOrWhiteSpace(binding.WorkspaceRoot)||string.IsNullOrWhiteSpace(binding.DeclaredWorkspaceRoot)||!ExecutionNativeRemotePaths.IsSupportedOperatingSystem(binding.TargetOperatingSystem)||!ExecutionNativeRemotePaths.IsCanonicalAbsolute(binding.WorkspaceRoot,binding.TargetOperatingSystem)||!ExecutionNativeRemotePaths.IsCanonicalAbsolute(binding.DeclaredWorkspaceRoot,binding.TargetOperatingSystem)||binding.WriterFencingToken<1||!ExecutionWorkIdentityPolicy.IsDigest(binding.InvocationDigest)||!ExecutionWorkIdentityPolicy.IsDigest(binding.WorkIdentityDigest)||!ExecutionWorkIdentityPolicy.IsDigest(binding.PlanDigest);
        // Only "published-version" and "draft-snapshot" sources are allowed.
        if(!inconsistent&&binding.ExecutionSourceKind is not ("published-version" or "draft-snapshot"))inconsistent=true;
        // A published version needs VersionId equal to the source id, an instance id, and no draft
        // source id. A draft snapshot needs no version id and a draft source id equal to the
        // source id. The identity must then agree with the binding's account, work, result,
        // attempt, run, node, operation key, target and machine.
        if(inconsistent||string.IsNullOrWhiteSpace(binding.ExecutionSourceId)||(binding.ExecutionSourceKind=="published-version"&&(binding.VersionId!=binding.ExecutionSourceId||binding.InstanceId is null||binding.DraftExecutionSourceId is not null))||(binding.ExecutionSourceKind=="draft-snapshot"&&(binding.VersionId is not null||binding.DraftExecutionSourceId!=binding.ExecutionSourceId))||!string.Equals(identity.AccountId,binding.AccountId,StringComparison.Ordinal)||!string.Equals(identity.WorkId,binding.WorkId,StringComparison.Ordinal)||!string.Equals(identity.ResultId,binding.ResultId,StringComparison.Ordinal)||!string.Equals(identity.AttemptId,binding.AttemptId,StringComparison.Ordinal)||identity.AttemptNumber!=binding.AttemptNumber||!string.Equals(identity.RunId,binding.RunId,StringComparison.Ordinal)||!string.Equals(identity.NodeId,binding.NodeId,StringComparison.Ordinal)||!string.Equals(identity.OperationKey,binding.OperationKey,StringComparison.Ordinal)||!string.Equals(identity.WorkerTargetId,binding.TargetId,StringComparison.Ordinal)||!string.Equals(identity.WorkerMachineId,binding.MachineId,StringComparison.Ordinal))throw new ExecutionGrantException("workflow_native_work_authority_invalid","The resolved native-work binding is incomplete or inconsistent.");
    }
    /// <summary>
    /// The workflow runtime issues a capability to read, reference, pin or revoke another
    /// execution's result.
    /// </summary>
    public async Task<IssueWorkflowRunResultConsumerExecutionGrantResponse> IssueWorkflowRunResultConsumerAsync(AuthorizedAccountContext workflowCaller,WorkflowRunResultConsumerCapabilityIssueRequest request,CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(workflowCaller);ArgumentNullException.ThrowIfNull(request);
        // The runtime identity and non-blank account and principal are checked before the
        // permission demand.
        if(!IsResultConsumerWorkflowRuntime(workflowCaller))throw new ExecutionGrantException("workflow_principal_required","Only the workflow runtime can issue a result-consumer capability.");
        // This kind uses the "workflows.run" permission instead of "sessions.execute".
        workflowCaller.Demand("workflows.run");
        // The selector must name exactly one of producer attempt or reference id, with well-formed
        // text values.
        if(!HasResultConsumerSelectorShape(request))throw new ExecutionGrantException("invalid_workflow_result_consumer_request","The result-consumer capability request is invalid.");
        var authority=resultConsumerAuthority??throw new ExecutionGrantException("workflow_result_consumer_authority_unavailable","Result-consumer authority is unavailable.");
        var binding=await authority.ResolveForIssueAsync(workflowCaller,request,cancellationToken).ConfigureAwait(false)??throw new ExecutionGrantException("workflow_result_consumer_authority_invalid","The current execution binding cannot use this result operation.");
        // The resolved binding must be well-formed and must echo the caller and the selector
        // before anything is stored.
        if(!IsValidResultConsumerBinding(workflowCaller,request,binding))throw new ExecutionGrantException("workflow_result_consumer_authority_invalid","The resolved result-consumer binding is invalid.");
        // Same token scheme as the other workflow grants, with its own lifetime constant.
        var tokenBytes=RandomNumberGenerator.GetBytes(32);var nonceBytes=RandomNumberGenerator.GetBytes(32);var token="wgrt_"+Base64Codec.Encode(tokenBytes);var tokenHash=Hash(token);var nonceHash=Hash(Base64Codec.Encode(nonceBytes));var issuedAt=DateTimeOffset.UtcNow;var expiresAt=issuedAt.Add(ResultConsumerLifetime);
        try
        {
            // The database creates the grant from the binding and hashes alone; no operation list
            // or roots are passed.
            var grantId=await database.CreateWorkflowRunResultConsumerExecutionGrantAsync(workflowCaller,binding,tokenHash,nonceHash,issuedAt,expiresAt,cancellationToken).ConfigureAwait(false);
            bool stillCurrent;
            // On caller cancellation during the re-check, the unreturned grant is revoked and the
            // cancellation rethrown; any other failure counts as not current.
            try{stillCurrent=await authority.IsCurrentAsync(binding,cancellationToken).ConfigureAwait(false);}catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){await RevokeUnreturnedResultConsumerGrantAsync(binding,tokenHash,nonceHash,"workflow-authority-recheck-cancelled").ConfigureAwait(false);throw;}catch{stillCurrent=false;}
            // The grant is revoked by its token and nonce hashes, because the caller never
            // received it.
            if(!stillCurrent){await RevokeUnreturnedResultConsumerGrantAsync(binding,tokenHash,nonceHash,"workflow-authority-changed").ConfigureAwait(false);throw new ExecutionGrantException("workflow_result_consumer_authority_invalid","The result-operation authority changed while issuing its capability.");}
            // The generation uses the same derivation as native-work grants, so
            // IsResultConsumerRecord can recompute it.
            var responseGeneration=NativeGrantGeneration(tokenHash,nonceHash);
            return new(grantId,token,expiresAt.ToUnixTimeMilliseconds(),binding.WriterFencingToken,responseGeneration);
        }
        finally{CryptographicOperations.ZeroMemory(tokenBytes);CryptographicOperations.ZeroMemory(nonceBytes);}
    }
    /// <summary>
    /// The workflow runtime presents a result-consumer token for one result operation and gets back
    /// the verified current context.
    /// </summary>
    public async Task<WorkflowRunResultConsumerExecutionGrantContext> ValidateWorkflowRunResultConsumerAsync(AuthorizedAccountContext workflowCaller,ValidateWorkflowRunResultConsumerExecutionGrantRequest request,CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(workflowCaller);ArgumentNullException.ThrowIfNull(request);
        if(!IsResultConsumerWorkflowRuntime(workflowCaller))throw new ExecutionGrantException("workflow_principal_required","Only the workflow runtime can use a result-consumer capability.");
        workflowCaller.Demand("workflows.run");
        // The operation is not trimmed here, so surrounding whitespace makes it unrecognised.
        var operation=request.Operation;if(!WorkflowRunResultOperations.IsAllowed(operation))throw new ExecutionGrantException("operation_not_allowed","The requested result operation is not recognized.");
        // The token is not trimmed either: any whitespace, fewer than 41 or more than 256
        // characters, or a fence below 1 rejects it.
        var token=request.GrantToken??string.Empty;if(!token.StartsWith("wgrt_",StringComparison.Ordinal)||token.Length is <41 or >256||token.Any(char.IsWhiteSpace)||request.WriterFencingToken<1)throw new ExecutionGrantException("invalid_workflow_execution_grant","The workflow execution grant is invalid.");
        var authority=resultConsumerAuthority??throw new ExecutionGrantException("workflow_result_consumer_authority_unavailable","Result-consumer authority is unavailable.");
        // The hash is kept so VerifyCurrentResultConsumerGrantAsync can compare it in constant
        // time with the stored hash.
        var tokenHash=Hash(token);
        var record=await database.GetActiveWorkflowRunResultConsumerExecutionGrantByTokenAsync(workflowCaller,tokenHash,operation,request.WriterFencingToken,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false)??throw new ExecutionGrantException("invalid_workflow_execution_grant","The workflow execution grant is invalid, expired, revoked, stale, or assigned elsewhere.");
        // Verification returns null for any stale or mismatched state, and this becomes a single
        // "no longer authorized" error.
        return await VerifyCurrentResultConsumerGrantAsync(workflowCaller,authority,record,operation,tokenHash,request.WriterFencingToken,cancellationToken).ConfigureAwait(false)??throw new ExecutionGrantException("invalid_workflow_execution_grant","The workflow result-consumer grant is no longer authorized.");
    }
    /// <summary>
    /// Looks up the current result-consumer grant by consumer execution, intent and operation,
    /// without a token.
    /// </summary>
    public async Task<WorkflowRunResultConsumerExecutionGrantContext?> ResolveCurrentWorkflowRunResultConsumerAsync(AuthorizedAccountContext workflowCaller,string consumerExecutionId,string resultOperationIntentId,string operation,CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(workflowCaller);cancellationToken.ThrowIfCancellationRequested();
        // A missing authority, unauthorised caller or malformed selector returns null before any
        // lookup.
        var authority=resultConsumerAuthority;if(authority is null||!IsAuthorizedResultConsumerCaller(workflowCaller)||!IsResultConsumerText(consumerExecutionId)||!IsResultConsumerText(resultOperationIntentId)||!WorkflowRunResultOperations.IsAllowed(operation))return null;
        var record=await database.GetActiveWorkflowRunResultConsumerExecutionGrantForOperationAsync(workflowCaller,consumerExecutionId,resultOperationIntentId,operation,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);
        // The stored binding must name the same execution and intent that were requested, not only
        // match the database filter.
        if(record?.Binding is null||!string.Equals(record.Binding.ExecutionId,consumerExecutionId,StringComparison.Ordinal)||!string.Equals(record.Binding.ResultOperationIntentId,resultOperationIntentId,StringComparison.Ordinal))return null;
        // Passing null for token hash and fence skips those two checks in IsResultConsumerRecord.
        return await VerifyCurrentResultConsumerGrantAsync(workflowCaller,authority,record,operation,null,null,cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Revokes a result-consumer grant the runtime holds, but only if the stored grant is still
    /// exactly the one described by the context.
    /// </summary>
    public async Task<bool> RevokeWorkflowRunResultConsumerGrantAsync(AuthorizedAccountContext workflowCaller,WorkflowRunResultConsumerExecutionGrantContext expected,string reason="workflow-result-operation-ended",CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(workflowCaller);ArgumentNullException.ThrowIfNull(expected);cancellationToken.ThrowIfCancellationRequested();
        // The reason is stored with the revocation, so it must be non-blank, at most 120
        // characters and free of control characters. A bad reason throws ArgumentException rather
        // than returning false.
        if(string.IsNullOrWhiteSpace(reason)||reason.Length>ResultConsumerMaxReasonLength||reason.Any(char.IsControl))throw new ArgumentException("A bounded result-consumer revocation reason is required.",nameof(reason));
        // The context must still match the caller's current account-security and policy versions;
        // after either changes this returns false instead of revoking.
        if(!IsAuthorizedResultConsumerCaller(workflowCaller)||!string.Equals(expected.Purpose,"result-consumer",StringComparison.Ordinal)||!IsResultConsumerText(expected.GrantId)||!ExecutionWorkIdentityPolicy.IsDigest(expected.GrantGeneration)||!IsResultConsumerBindingShape(expected.Binding)||!string.Equals(expected.Binding.AccountId,workflowCaller.AccountId,StringComparison.Ordinal)||!string.Equals(expected.Binding.WorkflowPrincipalId,workflowCaller.PrincipalId,StringComparison.Ordinal)||expected.AccountSecurityVersion!=workflowCaller.AccountSecurityVersion||expected.PolicyVersion!=workflowCaller.PolicyVersion)return false;
        var now=DateTimeOffset.UtcNow;var record=await database.GetActiveWorkflowRunResultConsumerExecutionGrantByIdAsync(workflowCaller,expected.GrantId,now,cancellationToken).ConfigureAwait(false);
        // Any difference in the stored record (binding, generation, expiry or machine-credential
        // version) returns false without revoking.
        if(record is null||!IsResultConsumerRecord(workflowCaller,record,expected.Binding.ResultOperation,null,expected.Binding.WriterFencingToken,now)||!string.Equals(record.Id,expected.GrantId,StringComparison.Ordinal)||!string.Equals(record.GrantGeneration,expected.GrantGeneration,StringComparison.Ordinal)||!SameResultConsumerBinding(record.Binding,expected.Binding)||record.ExpiresAt!=expected.ExpiresAt||record.MachineCredentialVersion!=expected.MachineCredentialVersion)return false;
        // The database revoke is keyed by account, run, id and generation, so a newer issuance
        // with the same id is left alone.
        return await database.RevokeWorkflowRunResultConsumerExecutionGrantAsync(record.Binding.AccountId,record.Binding.RunId,record.Id,record.GrantGeneration,reason,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Shared check for result-consumer records. The authority re-resolves the binding from a
    /// selector rebuilt from the stored binding, and the record is read again afterwards.
    /// </summary>
    private async Task<WorkflowRunResultConsumerExecutionGrantContext?> VerifyCurrentResultConsumerGrantAsync(AuthorizedAccountContext workflowCaller,IWorkflowRunResultConsumerCapabilityAuthority authority,DeviceAuthDatabase.WorkflowRunResultConsumerExecutionGrantRecord record,string operation,string? expectedTokenHash,long? suppliedFence,CancellationToken cancellationToken)
    {
        // Token-hash and fence checks apply only when values are supplied. The selector is rebuilt
        // from the stored binding, so the authority answers for what was granted.
        if(!IsResultConsumerRecord(workflowCaller,record,operation,expectedTokenHash,suppliedFence,DateTimeOffset.UtcNow))return null;var selector=ResultConsumerSelectorFor(record.Binding);
        bool stillCurrent;
        // The fresh binding must be valid for the selector, equal to the stored binding and
        // current. Authority failures other than caller cancellation return null without revoking.
        try{var current=await authority.ResolveForIssueAsync(workflowCaller,selector,cancellationToken).ConfigureAwait(false);stillCurrent=current is not null&&IsValidResultConsumerBinding(workflowCaller,selector,current)&&SameResultConsumerBinding(record.Binding,current)&&await authority.IsCurrentAsync(current,cancellationToken).ConfigureAwait(false);}catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){throw;}catch{return null;}
        // A definite mismatch or "not current" revokes by record id and generation.
        if(!stillCurrent){await database.RevokeWorkflowRunResultConsumerExecutionGrantAsync(record.Binding.AccountId,record.Binding.RunId,record.Id,record.GrantGeneration,"workflow-authority-revoked",DateTimeOffset.UtcNow,CancellationToken.None).ConfigureAwait(false);return null;}
        var now=DateTimeOffset.UtcNow;var currentRecord=await database.GetActiveWorkflowRunResultConsumerExecutionGrantByIdAsync(workflowCaller,record.Id,now,cancellationToken).ConfigureAwait(false);
        // SameResultConsumerRecord checks that nothing in the stored row changed between the two
        // reads.
        if(currentRecord is null||!IsResultConsumerRecord(workflowCaller,currentRecord,operation,expectedTokenHash,suppliedFence,now)||!SameResultConsumerRecord(record,currentRecord))return null;
        // The context is built from the second read, so it reflects the latest stored state.
        return new("result-consumer",currentRecord.Id,currentRecord.GrantGeneration,currentRecord.Binding,currentRecord.ExpiresAt,currentRecord.AccountSecurityVersion,currentRecord.PolicyVersion,currentRecord.MachineCredentialVersion);
    }
    /// <summary>
    /// Revokes a grant whose token was never handed out, identifying it by token and nonce hashes.
    /// </summary>
    private async Task RevokeUnreturnedResultConsumerGrantAsync(WorkflowRunResultConsumerCapabilityBinding binding,string tokenHash,string nonceHash,string reason)
    {
        // Exceptions are swallowed so that the cancellation or authority error from the issuing
        // path is the one the caller sees.
        try{await database.RevokeUnreturnedWorkflowRunResultConsumerExecutionGrantAsync(binding.AccountId,binding.RunId,tokenHash,nonceHash,reason,DateTimeOffset.UtcNow,CancellationToken.None).ConfigureAwait(false);}catch{}
    }
    /// <summary>
    /// Result-consumer identity check; it matches IsAuthorizedWorkflowGrantCaller except that the
    /// permission is checked separately.
    /// </summary>
    private static bool IsResultConsumerWorkflowRuntime(AuthorizedAccountContext caller)=>caller.IsWorkflow&&string.Equals(caller.ApplicationId,"app.dramenex-workflow-runtime",StringComparison.Ordinal)&&!string.IsNullOrWhiteSpace(caller.AccountId)&&!string.IsNullOrWhiteSpace(caller.PrincipalId);
    /// <summary>
    /// Uses Allows instead of Demand, so a missing "workflows.run" permission is a false result,
    /// not an exception.
    /// </summary>
    private static bool IsAuthorizedResultConsumerCaller(AuthorizedAccountContext caller)=>IsResultConsumerWorkflowRuntime(caller)&&caller.Allows("workflows.run");
    /// <summary>
    /// Accepts text of 1 to maxLength characters with no leading or trailing whitespace and no
    /// control characters. Whitespace inside the text is allowed.
    /// </summary>
    private static bool IsResultConsumerText(string? value,int maxLength=200)=>value is not null&&value.Length>0&&value.Length<=maxLength&&!char.IsWhiteSpace(value[0])&&!char.IsWhiteSpace(value[^1])&&!value.Any(char.IsControl);
    /// <summary>
    /// Matches the output of Hash exactly: 64 characters, each a digit or a lowercase a–f, so
    /// uppercase hex is rejected.
    /// </summary>
    private static bool IsResultConsumerHash(string? value)=>value is {Length:64}&&value.All(c=>c is >='0' and <='9' or >='a' and <='f');
    /// <summary>
    /// Constant-time comparison of the UTF-8 bytes. Inputs of different length compare unequal, and
    /// both byte copies are zeroed afterwards.
    /// </summary>
    private static bool ResultConsumerHashEquals(string left,string right){var leftBytes=System.Text.Encoding.UTF8.GetBytes(left);var rightBytes=System.Text.Encoding.UTF8.GetBytes(right);try{return CryptographicOperations.FixedTimeEquals(leftBytes,rightBytes);}finally{CryptographicOperations.ZeroMemory(leftBytes);CryptographicOperations.ZeroMemory(rightBytes);}}
    /// <summary>
    /// `is null` binds tighter than `!=`, so this is an exclusive-or: exactly one of producer
    /// attempt id and reference id must be present, and whichever is present must be well-formed
    /// text.
    /// </summary>
    private static bool HasResultConsumerSelectorShape(WorkflowRunResultConsumerCapabilityIssueRequest request)
        => IsResultConsumerText(request.ConsumerExecutionId)&&IsResultConsumerText(request.ResultOperationIntentId)&&request.ProducerAttemptId is null!=(request.ReferenceId is null)&&(request.ProducerAttemptId is null||IsResultConsumerText(request.ProducerAttemptId))&&(request.ReferenceId is null||IsResultConsumerText(request.ReferenceId));
    /// <summary>
    /// "result.revoke" bindings are selected by reference id; all other operations are selected by
    /// producer attempt id.
    /// </summary>
    private static WorkflowRunResultConsumerCapabilityIssueRequest ResultConsumerSelectorFor(WorkflowRunResultConsumerCapabilityBinding binding)
        => string.Equals(binding.ResultOperation,"result.revoke",StringComparison.Ordinal) ? new(binding.ExecutionId,binding.ResultOperationIntentId,null,binding.ReferenceId) : new(binding.ExecutionId,binding.ResultOperationIntentId,binding.ProducerAttemptId,null);
    /// <summary>
    /// A binding is valid for a selector when it is well-formed, belongs to the caller, names the
    /// selector's execution and intent, and carries the selector field that its operation uses.
    /// </summary>
    private static bool IsValidResultConsumerBinding(AuthorizedAccountContext workflowCaller,WorkflowRunResultConsumerCapabilityIssueRequest request,WorkflowRunResultConsumerCapabilityBinding binding)
    {
        if(!IsResultConsumerBindingShape(binding)||!HasResultConsumerSelectorShape(request)||!string.Equals(binding.AccountId,workflowCaller.AccountId,StringComparison.Ordinal)||!string.Equals(binding.WorkflowPrincipalId,workflowCaller.PrincipalId,StringComparison.Ordinal)||!string.Equals(binding.ExecutionId,request.ConsumerExecutionId,StringComparison.Ordinal)||!string.Equals(binding.ResultOperationIntentId,request.ResultOperationIntentId,StringComparison.Ordinal))return false;
        // For "result.revoke" the request must give only the matching reference id; for the other
        // operations it must give only the matching producer attempt id.
        return string.Equals(binding.ResultOperation,"result.revoke",StringComparison.Ordinal)?request.ProducerAttemptId is null&&string.Equals(request.ReferenceId,binding.ReferenceId,StringComparison.Ordinal):request.ReferenceId is null&&string.Equals(request.ProducerAttemptId,binding.ProducerAttemptId,StringComparison.Ordinal);
    }
    /// <summary>
    /// Structural check of a result-consumer binding: text fields, digests, positive counters and
    /// target/environment equality, then per-operation rules for reference fields.
    /// </summary>
    private static bool IsResultConsumerBindingShape(WorkflowRunResultConsumerCapabilityBinding? binding)
    {
        // OperationKey may be up to 512 characters; the other ids allow 200. The workspace root
        // must be canonical for Windows or Linux.
        if(binding is null||!IsResultConsumerText(binding.AccountId)||!IsResultConsumerText(binding.WorkflowPrincipalId)||!IsResultConsumerText(binding.WorkflowId)||!IsResultConsumerText(binding.RunId)||!IsResultConsumerText(binding.InstanceId)||!IsResultConsumerText(binding.VersionId)||!IsResultConsumerText(binding.ProjectId)||!IsResultConsumerText(binding.WorkspaceId)||!IsResultConsumerText(binding.MachineId)||!IsResultConsumerText(binding.TargetId)||!IsResultConsumerText(binding.ExecutionEnvironmentId)||!IsResultConsumerText(binding.NodeId)||!IsResultConsumerText(binding.AttemptId)||!IsResultConsumerText(binding.OperationKey,512)||!IsResultConsumerText(binding.ExecutionOwner)||!IsResultConsumerText(binding.ExecutionId)||!IsResultConsumerText(binding.WorkId)||!IsResultConsumerText(binding.ResultId)||!IsResultConsumerText(binding.ResultOperationIntentId)||!IsResultConsumerText(binding.ProducerIntentId)||!IsResultConsumerText(binding.ProducerExecutionId)||!IsResultConsumerText(binding.ProducerResultId)||!IsResultConsumerText(binding.ProducerAttemptId)||binding.AttemptNumber<1||binding.WriterFencingToken<1||!string.Equals(binding.TargetId,binding.ExecutionEnvironmentId,StringComparison.Ordinal)||!ExecutionWorkIdentityPolicy.IsDigest(binding.InvocationDigest)||!ExecutionWorkIdentityPolicy.IsDigest(binding.WorkIdentityDigest)||!ExecutionWorkIdentityPolicy.IsDigest(binding.PlanDigest)||!ExecutionWorkIdentityPolicy.IsDigest(binding.ProducerManifestDigest)||!ExecutionWorkIdentityPolicy.IsDigest(binding.ResultConsumptionPolicyDigest)||!ExecutionWorkIdentityPolicy.IsDigest(binding.PublishedResultIntentDigest)||!ExecutionWorkIdentityPolicy.IsDigest(binding.PublishedPermissionsDigest)||!WorkflowRunResultOperations.IsAllowed(binding.ResultOperation)||!IsResultConsumerWorkspaceRoot(binding.WorkspaceRoot))return false;
        // The consumer's result, execution and attempt ids must each differ from the producer's,
        // so a binding cannot consume its own result.
        if(string.Equals(binding.ResultId,binding.ProducerResultId,StringComparison.Ordinal)||string.Equals(binding.ExecutionId,binding.ProducerExecutionId,StringComparison.Ordinal)||string.Equals(binding.AttemptId,binding.ProducerAttemptId,StringComparison.Ordinal))return false;
        // Each operation has a fixed reference shape. Reading has no reference, reference and pin
        // create a new one of their kind, and revoke must name an existing reference of either
        // kind.
        return binding.ResultOperation switch
        {
            "result.read"=>binding.ReferenceKind is null&&binding.ReferenceId is null&&binding.ReferenceIntentId is null,
            "result.reference"=>HasNewResultConsumerReferenceShape(binding,ResultConsumerDependencyKind),
            "result.pin"=>HasNewResultConsumerReferenceShape(binding,ResultConsumerPinKind),
            "result.revoke"=>binding.ReferenceKind is ResultConsumerDependencyKind or ResultConsumerPinKind&&IsResultConsumerText(binding.ReferenceId)&&IsResultConsumerText(binding.ReferenceIntentId),
            _=>false
        };
    }
    /// <summary>
    /// A new reference or pin states its kind but has no reference id or intent id yet, because
    /// these exist only after creation.
    /// </summary>
    private static bool HasNewResultConsumerReferenceShape(WorkflowRunResultConsumerCapabilityBinding binding,string kind) => string.Equals(binding.ReferenceKind,kind,StringComparison.Ordinal)&&binding.ReferenceId is null&&binding.ReferenceIntentId is null;
    /// <summary>
    /// The root is accepted if it is canonical for either supported OS; the binding does not say
    /// which.
    /// </summary>
    private static bool IsResultConsumerWorkspaceRoot(string root) => ExecutionNativeRemotePaths.IsCanonicalAbsolute(root,"windows")||ExecutionNativeRemotePaths.IsCanonicalAbsolute(root,"linux");
    /// <summary>
    /// Checks that a stored record is a live, well-formed result-consumer grant for this caller and
    /// operation, with the optional token hash and fence.
    /// </summary>
    private static bool IsResultConsumerRecord(AuthorizedAccountContext workflowCaller,DeviceAuthDatabase.WorkflowRunResultConsumerExecutionGrantRecord? record,string operation,string? expectedTokenHash,long? suppliedFence,DateTimeOffset now)
    {
        // The generation is recomputed from the stored hashes, and the account-security and policy
        // versions must match the caller's. The span is limited to 5 minutes; for example a record
        // issued at T with expiry T+6 minutes is rejected even before it expires. `&&` binds
        // tighter than `||`, so each optional check only applies when its value is supplied.
        if(record is null||!WorkflowRunResultOperations.IsAllowed(operation)||!string.Equals(record.Purpose,"result-consumer",StringComparison.Ordinal)||!IsResultConsumerText(record.Id)||!IsResultConsumerBindingShape(record.Binding)||!string.Equals(record.Binding.AccountId,workflowCaller.AccountId,StringComparison.Ordinal)||!string.Equals(record.Binding.WorkflowPrincipalId,workflowCaller.PrincipalId,StringComparison.Ordinal)||!string.Equals(record.Binding.ResultOperation,operation,StringComparison.Ordinal)||suppliedFence is {} fence&&record.Binding.WriterFencingToken!=fence||!IsResultConsumerHash(record.TokenHash)||!IsResultConsumerHash(record.NonceHash)||expectedTokenHash is not null&&!ResultConsumerHashEquals(record.TokenHash,expectedTokenHash)||!string.Equals(record.GrantGeneration,NativeGrantGeneration(record.TokenHash,record.NonceHash),StringComparison.Ordinal)||record.AccountSecurityVersion!=workflowCaller.AccountSecurityVersion||record.PolicyVersion!=workflowCaller.PolicyVersion||record.MachineCredentialVersion<1||record.IssuedAt>=record.ExpiresAt||record.ExpiresAt-record.IssuedAt>ResultConsumerLifetime)return false;
        // Expiry is checked last, against the time passed in, so both reads in one verification
        // use the clock value taken for each.
        return record.ExpiresAt>now;
    }
    /// <summary>
    /// Null on either side counts as different; otherwise the binding's Equals decides.
    /// </summary>
    private static bool SameResultConsumerBinding(WorkflowRunResultConsumerCapabilityBinding? left,WorkflowRunResultConsumerCapabilityBinding? right)
        => left is not null&&right is not null&&left.Equals(right);
    /// <summary>
    /// Every stored column must be equal between the two reads, including issue and expiry times
    /// and all three version numbers.
    /// </summary>
    private static bool SameResultConsumerRecord(DeviceAuthDatabase.WorkflowRunResultConsumerExecutionGrantRecord expected,DeviceAuthDatabase.WorkflowRunResultConsumerExecutionGrantRecord current)=>string.Equals(expected.Id,current.Id,StringComparison.Ordinal)&&string.Equals(expected.Purpose,current.Purpose,StringComparison.Ordinal)&&string.Equals(expected.TokenHash,current.TokenHash,StringComparison.Ordinal)&&string.Equals(expected.NonceHash,current.NonceHash,StringComparison.Ordinal)&&string.Equals(expected.GrantGeneration,current.GrantGeneration,StringComparison.Ordinal)&&SameResultConsumerBinding(expected.Binding,current.Binding)&&expected.IssuedAt==current.IssuedAt&&expected.ExpiresAt==current.ExpiresAt&&expected.AccountSecurityVersion==current.AccountSecurityVersion&&expected.PolicyVersion==current.PolicyVersion&&expected.MachineCredentialVersion==current.MachineCredentialVersion;
    /// <summary>
    /// The assigned machine renews an active session grant, by a different route for workflow
    /// tokens and client tokens.
    /// </summary>
    public async Task<RenewExecutionGrantResponse> RenewSessionAsync(AuthorizedAccountContext machine,RenewExecutionGrantRequest request,CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(machine);ArgumentNullException.ThrowIfNull(request);
        if(!machine.IsMachine||string.IsNullOrWhiteSpace(machine.MachineId))throw new ExecutionGrantException("machine_principal_required","Only the assigned machine can renew an active session capability.");
        // Renewal needs "machine.sessions.accept" whichever kind of token is presented.
        machine.Demand("machine.sessions.accept");
        // A "wgrt_" prefix selects the workflow branch; null and any other prefix fall through to
        // the client branch, where NormalizeToken rejects anything but "grt_".
        if(request.GrantToken?.StartsWith("wgrt_",StringComparison.Ordinal)??false)
        {
            // Full workflow validation runs first, including the authority check that revokes a
            // grant whose run is no longer current.
            var workflowGrant=await ValidateWorkflowRunAsync(machine,new ValidateExecutionGrantRequest(request.GrantToken,"session.accept",request.WriterFencingToken),cancellationToken).ConfigureAwait(false);
            // The grant id and every session selector in the request must match the validated
            // grant, so a token cannot renew a different session.
            if(workflowGrant.GrantId!=request.GrantId||workflowGrant.ProjectId!=request.ProjectId||workflowGrant.WorkspaceId!=request.WorkspaceId||workflowGrant.SessionId!=request.SessionId||workflowGrant.ExecutionEnvironmentId!=request.ExecutionEnvironmentId)throw RenewalDenied();
            var renewedAt=DateTimeOffset.UtcNow;var expiry=renewedAt.Add(Lifetime);
            // The database returns the writer lease expiry; null means the grant or writer lease
            // could not be renewed.
            var writerExpiry=await database.RenewActiveWorkflowSessionExecutionGrantAsync(machine,workflowGrant,Hash(request.GrantToken),renewedAt,expiry,cancellationToken).ConfigureAwait(false)??throw RenewalDenied();
            // Validation runs again after the write, so a grant that became stale or was revoked
            // during renewal fails before success is reported.
            await ValidateWorkflowRunAsync(machine,new ValidateExecutionGrantRequest(request.GrantToken,"session.accept",request.WriterFencingToken),cancellationToken).ConfigureAwait(false);
            // The returned expiry is computed here; the writer expiry comes from the database.
            return new(workflowGrant.GrantId,expiry.ToUnixTimeMilliseconds(),workflowGrant.WriterFencingToken,writerExpiry);
        }
        // A single timestamp is used for lookup, constraint checks and the new expiry, so the
        // three agree.
        var token=NormalizeToken(request.GrantToken);var now=DateTimeOffset.UtcNow;
        // The grant must allow "session.accept" and match the supplied fence, or renewal is
        // denied.
        var record=await database.GetActiveExecutionGrantAsync(machine,Hash(token),"session.accept",request.WriterFencingToken,now,cancellationToken).ConfigureAwait(false)??throw RenewalDenied();
        var context=ToContext(record,"session.accept");
        // Unlike the workflow branch, the fencing token is also compared directly with the stored
        // grant.
        if(context.GrantId!=request.GrantId||context.ProjectId!=request.ProjectId||context.WorkspaceId!=request.WorkspaceId||context.SessionId!=request.SessionId||context.ExecutionEnvironmentId!=request.ExecutionEnvironmentId||context.WriterFencingToken!=request.WriterFencingToken)throw RenewalDenied();
        // The machine must still hold the permission for every operation the grant allows, not
        // only the session operation.
        foreach(var operation in context.AllowedOperations)machine.Demand(ActionFor(operation));
        // Constraints are checked with no extra resource and at the same timestamp used for the
        // lookup.
        ExecutionGrantConstraints.Demand(machine,context,null,now);
        // The database returns both the renewed grant and the writer lease expiry; null means
        // authority was lost.
        var renewal=await database.RenewActiveSessionExecutionGrantAsync(machine,record,Hash(token),now,now.Add(Lifetime),cancellationToken).ConfigureAwait(false)??throw RenewalDenied();
        // Expiry and fence come from the renewed row, not from the request.
        return new(renewal.Grant.Id,renewal.Grant.ExpiresAt.ToUnixTimeMilliseconds(),renewal.Grant.WriterFencingToken,renewal.WriterLeaseExpiresAtMs);
    }
    /// <summary>
    /// Every renewal failure maps to this one code and message, so the caller cannot tell which
    /// check failed.
    /// </summary>
    private static ExecutionGrantException RenewalDenied()=>new("execution_authority_lost","The active session capability or its original issuer, target, or writer lease is no longer authorized.");
}
