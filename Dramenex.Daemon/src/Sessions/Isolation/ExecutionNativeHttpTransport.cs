/*
 * Runs durable native execution store, authority and isolation-proof calls as JSON POSTs to one
 * server origin, for a single account, machine and target scope. Most public methods go through
 * SendOperationAsync. It checks that the identity fits the scope and that a binding generation
 * exists, builds and validates the request, and sends it via SendAsync. SendAsync checks
 * credentials and the local machine id, builds the URL and confirms it stays on the configured
 * origin. Responses are then checked for origin and status, read as size-capped JSON, validated
 * against scope and generation, and cross-checked against the requested execution. The two binding
 * lookups skip identity and generation and validate a binding response instead.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Auth;
using Dramenex.Daemon.Persistence;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Without an isolation binding, process authorization and started-isolation proof recording return
/// false. Without a local process binding check, that binding is always treated as current.
/// </summary>
internal sealed class ExecutionNativeHttpTransport(
	HttpClient http,
	Func<CancellationToken, Task<Credentials>> credentials,
	Func<CancellationToken, Task<string>> machineId,
	Uri serverOrigin,
	DurableNativeExecutionTargetScope scope,
	string? bindingGeneration,
	Func<CancellationToken, Task<bool>>? localProcessBindingIsCurrent = null,
	ExecutionNativeIsolationBinding? isolationBinding = null)
	: IDurableNativeExecutionStore, IDurableNativeExecutionPinnedStartStore, IDurableNativeExecutionControllerCancellationStore, IDurableNativeExecutionAuthority, IDurableNativeExecutionStartedIsolationProofClient
{
	public const string HttpClientName = "ExecutionNativeMachine";
	/// <summary>
	/// The cap is 327680 bytes (320 KiB). ReadJsonAsync enforces it twice: on a declared
	/// Content-Length, and on the bytes actually streamed.
	/// </summary>
	private const int MaximumResponseBytes = 327680;
	/// <summary>
	/// This version is stamped on every request, wire identity, process descriptor and environment
	/// binding built below.
	/// </summary>
	private const string ContractVersion = "dramenex.native-work.v1";
	private readonly HttpClient _http = http ?? throw new ArgumentNullException(nameof(http));
	private readonly Func<CancellationToken, Task<Credentials>> _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
	private readonly Func<CancellationToken, Task<string>> _machineId = machineId ?? throw new ArgumentNullException(nameof(machineId));
	/// <summary>
	/// The origin is validated once here. SendAsync builds every request URI from it, and both
	/// SendAsync and EnsureSameOriginResponse compare URIs against it.
	/// </summary>
	private readonly Uri _serverOrigin = ExecutionNativeMachineBindingSource.RequireServerOrigin(serverOrigin);
	private readonly DurableNativeExecutionTargetScope _scope = scope ?? throw new ArgumentNullException(nameof(scope));
	private readonly string? _bindingGeneration = bindingGeneration;
	/// <summary>
	/// When no check is supplied, the local process binding is always reported as current.
	/// </summary>
	private readonly Func<CancellationToken, Task<bool>> _localProcessBindingIsCurrent = localProcessBindingIsCurrent ?? (_ => Task.FromResult(true));
	/// <summary>
	/// A supplied binding is normalized through the isolation policy, so the comparison in
	/// RecordStartedIsolationProofAsync uses the normalized value.
	/// </summary>
	private readonly ExecutionNativeIsolationBinding? _isolationBinding = isolationBinding is null
		? null
		: ExecutionNativeIsolationPolicy.Require(isolationBinding);

	/// <summary>
	/// Sends only the operation name, with no identity or generation, so this works before a
	/// binding generation is known.
	/// </summary>
	internal async Task<ExecutionNativeMachineBindingResponse> ResolveBindingAsync(CancellationToken cancellationToken)
	{
		await EnsureLocalMachineAsync(cancellationToken).ConfigureAwait(false);
		var payload = NewRequest("binding");
		ExecutionNativeMachineProtocol.Require(payload, "binding");
		using var response = await SendAsync(payload, cancellationToken).ConfigureAwait(false);
		EnsureSameOriginResponse(response);
		// A 503 passes the status check so the body can still be decoded. Authorization failures
		// and other error statuses throw instead.
		EnsureBindingStatus(response);
		var binding = ExecutionNativeMachineProtocol.RequireBindingResponse(
			await ReadJsonAsync<ExecutionNativeMachineBindingResponse>(response, cancellationToken).ConfigureAwait(false),
			_scope.AccountId,
			_scope.MachineId,
			_scope.TargetId);
		// A binding that claims to be ready alongside an error status, such as 503, is treated as
		// inconsistent and rejected.
		if (!response.IsSuccessStatusCode && binding.Ready)
		{
			throw new ExecutionNativeMachineTransportException("ready_binding_has_error_status");
		}
		return binding;
	}

	/// <summary>
	/// Carries the expected generation. Unlike ResolveBindingAsync, a 409 is tolerated as well as a
	/// 503, so a generation conflict still yields a decoded binding.
	/// </summary>
	internal async Task<ExecutionNativeMachineBindingResponse> ResolveMaintenanceBindingAsync(
		string expectedBindingGeneration,
		CancellationToken cancellationToken)
	{
		// Rejects a null, empty or whitespace generation before any machine check or network call.
		ArgumentException.ThrowIfNullOrWhiteSpace(expectedBindingGeneration);
		await EnsureLocalMachineAsync(cancellationToken).ConfigureAwait(false);
		var payload = NewRequest("binding-maintenance", generation: expectedBindingGeneration);
		ExecutionNativeMachineProtocol.Require(payload, "binding-maintenance", expectedBindingGeneration);
		using var response = await SendAsync(payload, cancellationToken).ConfigureAwait(false);
		EnsureSameOriginResponse(response);
		EnsureBindingStatus(response, allowGenerationConflict: true);
		var binding = ExecutionNativeMachineProtocol.RequireBindingResponse(
			await ReadJsonAsync<ExecutionNativeMachineBindingResponse>(response, cancellationToken).ConfigureAwait(false),
			_scope.AccountId,
			_scope.MachineId,
			_scope.TargetId);
		if (!response.IsSuccessStatusCode && binding.Ready)
		{
			throw new ExecutionNativeMachineTransportException("ready_maintenance_binding_has_error_status");
		}
		return binding;
	}

	internal async Task<ExecutionNativeColdCleanupRecoveryDescriptor?> ResolveColdCleanupRecoveryDescriptorAsync(
		DurableNativeExecutionIdentity identity,
		ExecutionNativeAtStartCleanupPin recoveryPin,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(recoveryPin);
		var response = await SendOperationAsync(
			operation: "cold-cleanup-recovery",
			identity: identity,
			cancellationToken: cancellationToken,
			recoveryPin: recoveryPin).ConfigureAwait(false);
		// A rejected request yields null rather than an exception. An accepted one may still carry
		// no descriptor.
		return response.Accepted ? response.RecoveryDescriptor : null;
	}

	public async Task<DurableNativeExecutionRecord?> GetAsync(
		DurableNativeExecutionIdentity identity,
		CancellationToken cancellationToken)
	{
		var response = await SendOperationAsync(
			operation: "get",
			identity: identity,
			cancellationToken: cancellationToken).ConfigureAwait(false);
		// Returns null both when the server declines and when it accepts without a record.
		return response.Accepted && response.Record is not null ? ToRecord(response.Record) : null;
	}

	/// <summary>
	/// Sends the claim id and lease expiry the caller observed. Only the server's accepted flag
	/// comes back.
	/// </summary>
	public async Task<bool> ReconcileExpiredClaimAsync(
		DurableNativeExecutionIdentity identity,
		string observedClaimId,
		long observedLeaseExpiresAt,
		CancellationToken cancellationToken)
	{
		var response = await SendOperationAsync(
			operation: "reconcile",
			identity: identity,
			cancellationToken: cancellationToken,
			observedClaimId: observedClaimId,
			observedClaimLeaseExpiresAtUnixMilliseconds: observedLeaseExpiresAt).ConfigureAwait(false);
		return response.Accepted;
	}

	public async Task<DurableNativeExecutionClaim?> ClaimAsync(
		DurableNativeExecutionIdentity identity,
		TimeSpan lease,
		CancellationToken cancellationToken)
	{
		// The lease must lie between 1 second and 15 minutes, or ArgumentOutOfRangeException is
		// thrown before any request is built.
		var response = await SendOperationAsync(
			operation: "claim",
			identity: identity,
			cancellationToken: cancellationToken,
			leaseMilliseconds: ToLeaseMilliseconds(lease)).ConfigureAwait(false);
		if (!response.Accepted || response.Claim is null)
		{
			return null;
		}
		// SendOperationAsync has already checked that the claim's record matches this execution,
		// claim id and lease expiry.
		return new DurableNativeExecutionClaim(
			ToRecord(response.Claim.Record),
			response.Claim.ClaimId,
			response.Claim.LeaseExpiresAtUnixMilliseconds);
	}

	public async Task<bool> MarkStartIntentAsync(
		DurableNativeExecutionIdentity identity,
		string claimId,
		CancellationToken cancellationToken)
	{
		var response = await SendOperationAsync(
			operation: "start-intent",
			identity: identity,
			cancellationToken: cancellationToken,
			claimId: claimId).ConfigureAwait(false);
		return response.Accepted;
	}

	/// <summary>
	/// Sends the same "start-intent" operation as MarkStartIntentAsync, but also passes the
	/// response through the start-intent protocol. That check uses this identity, claim id and
	/// scope, so the returned pin has been validated.
	/// </summary>
	public async Task<DurableNativeExecutionStartIntentResult> MarkStartIntentWithPinAsync(
		DurableNativeExecutionIdentity identity,
		string claimId,
		CancellationToken cancellationToken)
	{
		var response = await SendOperationAsync(
			operation: "start-intent",
			identity: identity,
			cancellationToken: cancellationToken,
			claimId: claimId).ConfigureAwait(false);
		var validated = ExecutionNativeMachineStartIntentResultProtocol.RequireResult(
			new ExecutionNativeMachineStartIntentResult
			{
				Accepted = response.Accepted,
				UnavailableReason = response.UnavailableReason,
				AtStartCleanupPin = response.AtStartCleanupPin
			},
			ToWireIdentity(identity),
			claimId,
			_scope.AccountId,
			_scope.MachineId,
			_scope.TargetId);
		return new DurableNativeExecutionStartIntentResult(validated.Accepted, validated.AtStartCleanupPin);
	}

	public async Task<bool> RenewClaimAsync(
		DurableNativeExecutionIdentity identity,
		string claimId,
		TimeSpan lease,
		CancellationToken cancellationToken)
	{
		var response = await SendOperationAsync(
			operation: "renew",
			identity: identity,
			cancellationToken: cancellationToken,
			claimId: claimId,
			leaseMilliseconds: ToLeaseMilliseconds(lease)).ConfigureAwait(false);
		return response.Accepted;
	}

	public async Task<bool> AppendOutputAsync(
		DurableNativeExecutionIdentity identity,
		string claimId,
		string stream,
		string text,
		bool truncated,
		CancellationToken cancellationToken)
	{
		var response = await SendOperationAsync(
			operation: "append",
			identity: identity,
			cancellationToken: cancellationToken,
			claimId: claimId,
			stream: stream,
			text: text,
			truncated: truncated).ConfigureAwait(false);
		return response.Accepted;
	}

	public async Task<DurableNativeExecutionRecord?> CompleteAsync(
		DurableNativeExecutionIdentity identity,
		string claimId,
		string state,
		int? exitCode,
		string? errorCode,
		CancellationToken cancellationToken)
	{
		var response = await SendOperationAsync(
			operation: "complete",
			identity: identity,
			cancellationToken: cancellationToken,
			claimId: claimId,
			state: state,
			exitCode: exitCode,
			errorCode: errorCode).ConfigureAwait(false);
		return response.Accepted && response.Record is not null ? ToRecord(response.Record) : null;
	}

	public async Task<DurableNativeExecutionRecord?> RequestCancelAsync(
		DurableNativeExecutionIdentity identity,
		CancellationToken cancellationToken)
	{
		var response = await SendOperationAsync(
			operation: "cancel",
			identity: identity,
			cancellationToken: cancellationToken).ConfigureAwait(false);
		return response.Accepted && response.Record is not null ? ToRecord(response.Record) : null;
	}

	public async Task<DurableNativeExecutionRecord?> CancelFromControllerAsync(
		DurableNativeExecutionIdentity identity,
		string controllerOwner,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(identity);
		// An invalid controller owner returns null without contacting the server.
		if (!DurableNativeExecutionControllerOwner.IsValid(controllerOwner))
		{
			return null;
		}
		var response = await SendOperationAsync(
			operation: "cancel-from-controller",
			identity: identity,
			cancellationToken: cancellationToken,
			controllerOwner: controllerOwner).ConfigureAwait(false);
		// A record only counts if all four ids match this identity, it carries a non-empty claim
		// id and cancellation is marked requested. Anything else returns null.
		if (response.Accepted &&
			response.Record is
			{
				AccountId: var responseAccount,
				MachineId: var responseMachine,
				TargetId: var responseTarget,
				ExecutionId: var responseExecution,
				ClaimId: { Length: > 0 },
				CancelRequested: true
			} responseRecord &&
			string.Equals(responseAccount, identity.AccountId, StringComparison.Ordinal) &&
			string.Equals(responseMachine, identity.MachineId, StringComparison.Ordinal) &&
			string.Equals(responseTarget, identity.TargetId, StringComparison.Ordinal) &&
			string.Equals(responseExecution, identity.ExecutionId, StringComparison.Ordinal))
		{
			return ToRecord(responseRecord);
		}
		return null;
	}

	public async Task<DurableNativeExecutionOutputPage> ReadOutputAsync(
		DurableNativeExecutionIdentity identity,
		int cursor,
		CancellationToken cancellationToken)
	{
		var response = await SendOperationAsync(
			operation: "output",
			identity: identity,
			cancellationToken: cancellationToken,
			cursor: cursor).ConfigureAwait(false);
		// Unlike most operations, a missing output page throws. The server's unavailable reason is
		// used if it sent one, otherwise "output_page_unavailable".
		if (!response.Accepted || response.OutputPage is null)
		{
			throw new ExecutionNativeMachineTransportException(response.UnavailableReason ?? "output_page_unavailable");
		}
		// Chunks are copied into a new array, so the page does not keep the deserialized wire
		// list.
		return new DurableNativeExecutionOutputPage(
			response.OutputPage.Chunks.Select(chunk => new DurableNativeExecutionOutputChunk(
				chunk.Stream,
				chunk.Cursor,
				chunk.Text,
				chunk.Truncated)).ToArray(),
			response.OutputPage.NextCursor,
			response.OutputPage.Truncated,
			response.OutputPage.Complete);
	}

	public async ValueTask<bool> IsAuthorizedAsync(
		DurableNativeExecutionIdentity identity,
		DurableNativeExecutionOperation operation,
		CancellationToken cancellationToken)
	{
		var response = await SendOperationAsync(
			operation: "authorize",
			identity: identity,
			cancellationToken: cancellationToken,
			authorizationOperation: ToAuthorizationOperation(operation)).ConfigureAwait(false);
		// Only an explicit true counts. SendOperationAsync has already thrown if an accepted
		// response left Authorized unset.
		return response.Accepted && response.Authorized == true;
	}

	public async ValueTask<bool> IsProcessAuthorizedAsync(
		DurableNativeExecutionIdentity identity,
		DurableNativeExecutionProcessDescriptor process,
		DurableNativeExecutionOperation operation,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(process);
		// Without a configured isolation binding, this returns false with no network call.
		if (_isolationBinding is null)
		{
			return false;
		}
		EnsureIdentityScope(identity);
		await EnsureLocalProcessBindingAsync(cancellationToken).ConfigureAwait(false);
		// The descriptor uses this transport's configured isolation binding, not anything from the
		// caller's process descriptor.
		var response = await SendOperationAsync(
			operation: "authorize-process",
			identity: identity,
			cancellationToken: cancellationToken,
			authorizationOperation: ToAuthorizationOperation(operation),
			process: ToProcess(process, _isolationBinding)).ConfigureAwait(false);
		return response.Accepted && response.Authorized == true;
	}

	/// <summary>
	/// Passes no container evidence. This overload, the two below and the full one form a chain,
	/// each filling the next missing evidence argument with null.
	/// </summary>
	public ValueTask<bool> RecordStartedIsolationProofAsync(
		DurableNativeExecutionIdentity identity,
		string claimId,
		ExecutionNativeAtStartCleanupPin startPin,
		ExecutionNativeIsolationBinding actualIsolationBinding,
		string processScopeId,
		int processId,
		long processStartedAtUnixMilliseconds,
		CancellationToken cancellationToken)
		=> RecordStartedIsolationProofAsync(
			identity,
			claimId,
			startPin,
			actualIsolationBinding,
			processScopeId,
			processId,
			processStartedAtUnixMilliseconds,
			cancellationToken,
			containerScopeEvidence: null);

	public async ValueTask<bool> RecordStartedIsolationProofAsync(
		DurableNativeExecutionIdentity identity,
		string claimId,
		ExecutionNativeAtStartCleanupPin startPin,
		ExecutionNativeIsolationBinding actualIsolationBinding,
		string processScopeId,
		int processId,
		long processStartedAtUnixMilliseconds,
		CancellationToken cancellationToken,
		ExecutionNativeStartedContainerScopeEvidence? containerScopeEvidence)
		=> await RecordStartedIsolationProofAsync(
			identity,
			claimId,
			startPin,
			actualIsolationBinding,
			processScopeId,
			processId,
			processStartedAtUnixMilliseconds,
			cancellationToken,
			containerScopeEvidence,
			mxcScopeEvidence: null).ConfigureAwait(false);

	public async ValueTask<bool> RecordStartedIsolationProofAsync(
		DurableNativeExecutionIdentity identity,
		string claimId,
		ExecutionNativeAtStartCleanupPin startPin,
		ExecutionNativeIsolationBinding actualIsolationBinding,
		string processScopeId,
		int processId,
		long processStartedAtUnixMilliseconds,
		CancellationToken cancellationToken,
		ExecutionNativeStartedContainerScopeEvidence? containerScopeEvidence,
		ExecutionNativeStartedMxcScopeEvidence? mxcScopeEvidence)
		=> await RecordStartedIsolationProofAsync(
			identity,
			claimId,
			startPin,
			actualIsolationBinding,
			processScopeId,
			processId,
			processStartedAtUnixMilliseconds,
			cancellationToken,
			containerScopeEvidence,
			mxcScopeEvidence,
			windowsLpacScopeEvidence: null).ConfigureAwait(false);

	public async ValueTask<bool> RecordStartedIsolationProofAsync(
		DurableNativeExecutionIdentity identity,
		string claimId,
		ExecutionNativeAtStartCleanupPin startPin,
		ExecutionNativeIsolationBinding actualIsolationBinding,
		string processScopeId,
		int processId,
		long processStartedAtUnixMilliseconds,
		CancellationToken cancellationToken,
		ExecutionNativeStartedContainerScopeEvidence? containerScopeEvidence,
		ExecutionNativeStartedMxcScopeEvidence? mxcScopeEvidence,
		ExecutionNativeStartedWindowsLpacScopeEvidence? windowsLpacScopeEvidence)
	{
		// Checks run in a fixed order: arguments, identity scope, local machine, local process
		// binding, isolation match, pin, generation. Only after all of them is a request sent.
		ArgumentNullException.ThrowIfNull(startPin);
		ArgumentNullException.ThrowIfNull(actualIsolationBinding);
		EnsureIdentityScope(identity);
		await EnsureLocalMachineAsync(cancellationToken).ConfigureAwait(false);
		await EnsureLocalProcessBindingAsync(cancellationToken).ConfigureAwait(false);
		// The caller's binding is normalized the same way as the configured one before the two are
		// compared. A mismatch, or no configured binding, returns false instead of throwing.
		if (_isolationBinding is null ||
			ExecutionNativeIsolationPolicy.Require(actualIsolationBinding) != _isolationBinding)
		{
			return false;
		}
		// The pin is validated against this scope first, so the field comparisons below run on a
		// checked pin.
		var pin = ExecutionNativeAtStartCleanupPinProtocol.RequirePin(startPin, _scope.AccountId, _scope.MachineId, _scope.TargetId);
		var generation = _bindingGeneration ?? throw new ExecutionNativeMachineTransportException("binding_generation_required");
		// The pin must describe this exact execution attempt, claim and binding generation. Any
		// difference returns false.
		if (pin.ExecutionId != identity.ExecutionId ||
			pin.RunId != identity.RunId ||
			pin.AttemptId != identity.AttemptId ||
			pin.OperationId != identity.OperationId ||
			pin.Fence != identity.Fence ||
			!string.Equals(pin.ClaimId, claimId, StringComparison.Ordinal) ||
			!string.Equals(pin.MachineBindingGeneration, generation, StringComparison.Ordinal))
		{
			return false;
		}
		// The proof ties the running process to the pin through the pin's digest and its canonical
		// work plan digest, together with the process scope id, pid and start time.
		var proof = ExecutionNativeStartedIsolationProofProtocol.Create(
			ToWireIdentity(identity),
			claimId,
			generation,
			ExecutionNativeAtStartCleanupPinProtocol.ComputePinDigest(pin),
			pin.CanonicalWorkPlanDigest,
			actualIsolationBinding,
			processScopeId,
			processId,
			processStartedAtUnixMilliseconds,
			containerScopeEvidence,
			mxcScopeEvidence,
			windowsLpacScopeEvidence);
		var response = await SendOperationAsync(
			operation: "started-isolation-proof",
			identity: identity,
			cancellationToken: cancellationToken,
			claimId: claimId,
			startedIsolationProof: proof).ConfigureAwait(false);
		return response.Accepted;
	}

	/// <summary>
	/// Each argument left null is sent as null, so a single request shape serves every operation.
	/// </summary>
	private async Task<ExecutionNativeMachineResponse> SendOperationAsync(
		string operation,
		DurableNativeExecutionIdentity identity,
		CancellationToken cancellationToken,
		string? claimId = null,
		string? observedClaimId = null,
		long? observedClaimLeaseExpiresAtUnixMilliseconds = null,
		int? leaseMilliseconds = null,
		string? stream = null,
		string? text = null,
		bool? truncated = null,
		string? state = null,
		int? exitCode = null,
		string? errorCode = null,
		int? cursor = null,
		string? authorizationOperation = null,
		string? controllerOwner = null,
		ExecutionNativeMachineProcessDescriptor? process = null,
		ExecutionNativeStartedIsolationProof? startedIsolationProof = null,
		ExecutionNativeAtStartCleanupPin? recoveryPin = null)
	{
		EnsureIdentityScope(identity);
		// Every operation that carries an identity needs a binding generation. Without one it
		// throws before anything is built or sent.
		var generation = _bindingGeneration ?? throw new ExecutionNativeMachineTransportException("binding_generation_required");
		// The with expression copies the base request made by NewRequest and fills in the
		// operation-specific fields.
		var payload = NewRequest(operation, ToWireIdentity(identity), generation) with
		{
			ClaimId = claimId,
			ObservedClaimId = observedClaimId,
			ObservedClaimLeaseExpiresAtUnixMilliseconds = observedClaimLeaseExpiresAtUnixMilliseconds,
			LeaseMilliseconds = leaseMilliseconds,
			Stream = stream,
			Text = text,
			Truncated = truncated,
			State = state,
			ExitCode = exitCode,
			ErrorCode = errorCode,
			Cursor = cursor,
			AuthorizationOperation = authorizationOperation,
			ControllerOwner = controllerOwner,
			Process = process,
			StartedIsolationProof = startedIsolationProof,
			RecoveryPin = recoveryPin
		};
		// The payload is validated locally for this operation and generation before it is sent.
		ExecutionNativeMachineProtocol.Require(payload, operation, generation);
		using var response = await SendAsync(payload, cancellationToken).ConfigureAwait(false);
		EnsureSameOriginResponse(response);
		// 409 and 503 pass through so the body's typed denial can be read. Other failures throw: a
		// 500, for example, becomes HttpRequestException "execution_native_http_500".
		EnsureSuccessOrTypedDenial(response);
		var decoded = await ReadJsonAsync<ExecutionNativeMachineResponse>(response, cancellationToken).ConfigureAwait(false);
		var validated = ExecutionNativeMachineProtocol.RequireResponse(
			decoded,
			_scope.AccountId,
			_scope.MachineId,
			_scope.TargetId,
			generation);
		// An error status paired with an accepted body is treated as contradictory.
		if (!response.IsSuccessStatusCode && validated.Accepted)
		{
			throw new ExecutionNativeMachineTransportException("accepted_response_has_error_status");
		}
		// The response must concern the requested execution. A claim must also agree with its own
		// record on the claim id and the lease expiry.
		if ((validated.Record is not null && !string.Equals(
				validated.Record.ExecutionId,
				identity.ExecutionId,
				StringComparison.Ordinal)) ||
			(validated.Claim is not null &&
			(!string.Equals(validated.Claim.Record.ExecutionId, identity.ExecutionId, StringComparison.Ordinal) ||
			 !string.Equals(validated.Claim.Record.ClaimId, validated.Claim.ClaimId, StringComparison.Ordinal) ||
			 validated.Claim.Record.ClaimLeaseExpiresAtUnixMilliseconds !=
			 validated.Claim.LeaseExpiresAtUnixMilliseconds)))
		{
			throw new ExecutionNativeMachineTransportException("response_execution_scope_mismatch");
		}
		// Authorization operations must answer explicitly when accepted, so a missing Authorized
		// value cannot be read as true or false.
		if ((operation is "authorize" or "authorize-process") &&
			validated.Accepted &&
			validated.Authorized is null)
		{
			throw new ExecutionNativeMachineTransportException("authorization_response_missing");
		}
		return validated;
	}

	private async Task<HttpResponseMessage> SendAsync(
		ExecutionNativeMachineRequest payload,
		CancellationToken cancellationToken)
	{
		// Credentials are fetched fresh for each request. A null result throws
		// UnauthorizedAccessException.
		var credentials = await _credentials(cancellationToken).ConfigureAwait(false)
			?? throw new UnauthorizedAccessException("execution_native_machine_credentials_unavailable");
		var claims = CoreAuthTokenContextParser.ParseToken(credentials.Token);
		// Only data-key credentials with a 32-byte DPoP signing seed, whose token's account
		// matches the scope account, are accepted.
		if (!credentials.IsDataKey ||
			credentials.MachineDpopSigningSeed is not { Length: 32 } ||
			!string.Equals(claims.AccountId, _scope.AccountId, StringComparison.Ordinal))
		{
			throw new UnauthorizedAccessException("execution_native_machine_credentials_mismatch");
		}
		// The machine id is checked again on each send, so a machine change between calls stops
		// the request.
		await EnsureLocalMachineAsync(cancellationToken).ConfigureAwait(false);
		// The target id is escaped but the operation name is not. With target "a/b" and operation
		// "get", the path is /v1/execution-native/daemon/a%2Fb/get.
		var path = $"/v1/execution-native/daemon/{Uri.EscapeDataString(_scope.TargetId)}/{payload.Operation}";
		// Any trailing slash on the origin is trimmed so the path does not get a doubled slash.
		var uri = new Uri(_serverOrigin.AbsoluteUri.TrimEnd('/') + path, UriKind.Absolute);
		// The origin is checked on the built URI as well, since string concatenation with an
		// escaped target still produces a new URI.
		if (!SameOrigin(uri, _serverOrigin))
		{
			throw new ExecutionNativeMachineTransportException("server_origin_changed");
		}
		// The request message is disposed after sending. With ResponseHeadersRead the body is
		// streamed later by ReadJsonAsync, and callers dispose the response with using.
		using var request = new HttpRequestMessage(HttpMethod.Post, uri)
		{
			Content = JsonContent.Create(payload, mediaType: null, Json)
		};
		request.AddDramenexAuthorization(credentials);
		return await _http.SendAsync(
			request,
			HttpCompletionOption.ResponseHeadersRead,
			cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Compares the current local machine id with the scope's, using exact ordinal comparison.
	/// </summary>
	private async Task EnsureLocalMachineAsync(CancellationToken cancellationToken)
	{
		var machine = await _machineId(cancellationToken).ConfigureAwait(false);
		if (!string.Equals(machine, _scope.MachineId, StringComparison.Ordinal))
		{
			throw new UnauthorizedAccessException("execution_native_machine_scope_changed");
		}
	}

	private async Task EnsureLocalProcessBindingAsync(CancellationToken cancellationToken)
	{
		if (!await _localProcessBindingIsCurrent(cancellationToken).ConfigureAwait(false))
		{
			throw new UnauthorizedAccessException("execution_native_local_binding_changed");
		}
	}

	/// <summary>
	/// A null identity throws ArgumentNullException. An identity from another account, machine or
	/// target throws UnauthorizedAccessException before any network work.
	/// </summary>
	private void EnsureIdentityScope(DurableNativeExecutionIdentity identity)
	{
		ArgumentNullException.ThrowIfNull(identity);
		if (!string.Equals(identity.AccountId, _scope.AccountId, StringComparison.Ordinal) ||
			!string.Equals(identity.MachineId, _scope.MachineId, StringComparison.Ordinal) ||
			!string.Equals(identity.TargetId, _scope.TargetId, StringComparison.Ordinal))
		{
			throw new UnauthorizedAccessException("execution_native_identity_scope_mismatch");
		}
	}

	private void EnsureSameOriginResponse(HttpResponseMessage response)
	{
		// Uses the URI recorded on the response's request message. A missing URI or a different
		// origin throws.
		var requested = response.RequestMessage?.RequestUri;
		if (requested is null || !SameOrigin(requested, _serverOrigin))
		{
			throw new ExecutionNativeMachineTransportException("server_response_origin_mismatch");
		}
	}

	/// <summary>
	/// Success returns at once and 401 or 403 throws UnauthorizedAccessException. 503, and 409 only
	/// when allowGenerationConflict is set, return so the body can be decoded. Everything else
	/// throws HttpRequestException carrying the status.
	/// </summary>
	private static void EnsureBindingStatus(
		HttpResponseMessage response,
		bool allowGenerationConflict = false)
	{
		if (response.IsSuccessStatusCode)
		{
			return;
		}
		if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
		{
			throw new UnauthorizedAccessException("execution_native_server_denied");
		}
		if (response.StatusCode == HttpStatusCode.ServiceUnavailable ||
			(allowGenerationConflict && response.StatusCode == HttpStatusCode.Conflict))
		{
			return;
		}
		throw new HttpRequestException($"execution_native_http_{(int)response.StatusCode}", null, response.StatusCode);
	}

	/// <summary>
	/// Like EnsureBindingStatus, except that 409 is always allowed through.
	/// </summary>
	private static void EnsureSuccessOrTypedDenial(HttpResponseMessage response)
	{
		if (response.IsSuccessStatusCode)
		{
			return;
		}
		if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
		{
			throw new UnauthorizedAccessException("execution_native_server_denied");
		}
		if (response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.ServiceUnavailable)
		{
			return;
		}
		throw new HttpRequestException($"execution_native_http_{(int)response.StatusCode}", null, response.StatusCode);
	}

	private static async Task<T> ReadJsonAsync<T>(
		HttpResponseMessage response,
		CancellationToken cancellationToken)
	{
		// A declared length over the cap fails before any byte is read. Bodies with no
		// Content-Length are still bounded by the loop below.
		if (response.Content.Headers.ContentLength is { } contentLength &&
			contentLength > MaximumResponseBytes)
		{
			throw new ExecutionNativeMachineTransportException("response_too_large");
		}
		await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
		using var bounded = new MemoryStream();
		var buffer = new byte[8192];
		while (true)
		{
			var read = await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
			if (read == 0)
			{
				break;
			}
			// The check runs before writing. With 327000 bytes buffered and 8192 more read, the
			// total 335192 exceeds 327680 and the read throws without storing the chunk.
			if (bounded.Length + read > MaximumResponseBytes)
			{
				throw new ExecutionNativeMachineTransportException("response_too_large");
			}
			await bounded.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
		}
		try
		{
			// A body of JSON null becomes "response_body_missing". Malformed JSON becomes
			// "response_json_invalid", so both surface as transport exceptions.
			return JsonSerializer.Deserialize<T>(bounded.ToArray(), Json)
				?? throw new ExecutionNativeMachineTransportException("response_body_missing");
		}
		catch (JsonException)
		{
			throw new ExecutionNativeMachineTransportException("response_json_invalid");
		}
	}

	/// <summary>
	/// The base request carries only the contract version, operation, optional wire identity and
	/// optional generation. SendOperationAsync adds the rest.
	/// </summary>
	private static ExecutionNativeMachineRequest NewRequest(
		string operation,
		ExecutionNativeMachineIdentity? identity = null,
		string? generation = null)
	=> new()
	{
		ContractVersion = ContractVersion,
		Operation = operation,
		Identity = identity,
		BindingGeneration = generation
	};

	/// <summary>
	/// Copies every identity field, including the fence, so the server and the protocol checks see
	/// the full execution attempt.
	/// </summary>
	private static ExecutionNativeMachineIdentity ToWireIdentity(DurableNativeExecutionIdentity identity)
		=> new()
		{
			ContractVersion = ContractVersion,
			AccountId = identity.AccountId,
			MachineId = identity.MachineId,
			TargetId = identity.TargetId,
			RunId = identity.RunId,
			AttemptId = identity.AttemptId,
			OperationId = identity.OperationId,
			ExecutionId = identity.ExecutionId,
			Fence = identity.Fence
		};

	/// <summary>
	/// Arguments, toolchain directories and environment bindings are copied into new read-only
	/// arrays. The isolation fields come from the binding argument, not from the process
	/// descriptor.
	/// </summary>
	private static ExecutionNativeMachineProcessDescriptor ToProcess(
		DurableNativeExecutionProcessDescriptor process,
		ExecutionNativeIsolationBinding isolationBinding)
		=> new()
		{
			ContractVersion = ContractVersion,
			PayloadHash = process.PayloadHash,
			Executable = process.Executable,
			Arguments = Array.AsReadOnly(process.Arguments.ToArray()),
			WorkingDirectory = process.WorkingDirectory,
			TimeoutMs = process.TimeoutMs,
			ToolchainDirectories = Array.AsReadOnly(process.ToolchainDirectories.ToArray()),
			EnvironmentBindings = Array.AsReadOnly(process.EnvironmentBindings.Select(binding => new ExecutionNativeMachineEnvironmentBinding
			{
				ContractVersion = ContractVersion,
				Name = binding.Name,
				LiteralValue = binding.LiteralValue,
				OpaqueHandle = binding.OpaqueHandle
			}).ToArray()),
			IsolationProfile = isolationBinding.IsolationProfile,
			IsolationPolicyRevision = isolationBinding.IsolationPolicyRevision,
			IsolationCapabilityDigest = isolationBinding.IsolationCapabilityDigest
		};

	private static DurableNativeExecutionRecord ToRecord(ExecutionNativeMachineRecord record)
		=> new(
			record.ExecutionId,
			record.AccountId,
			record.MachineId,
			record.TargetId,
			record.PayloadHash,
			record.State,
			record.CancelRequested,
			record.AttemptCount,
			record.ClaimId,
			record.ClaimLeaseExpiresAtUnixMilliseconds,
			record.StartedAtUnixMilliseconds,
			record.ExitCode,
			record.ErrorCode,
			record.OutputTruncated);

	/// <summary>
	/// The range is inclusive: 1 s to 15 min. The ceiling rounds up, so 1000.4 ms becomes 1001. The
	/// upper bound of 900000 ms fits easily in int.
	/// </summary>
	private static int ToLeaseMilliseconds(TimeSpan lease)
	{
		if (lease < TimeSpan.FromSeconds(1) || lease > TimeSpan.FromMinutes(15))
		{
			throw new ArgumentOutOfRangeException(nameof(lease));
		}
		return checked((int)Math.Ceiling(lease.TotalMilliseconds));
	}

	/// <summary>
	/// Any enum value outside the six listed throws ArgumentOutOfRangeException instead of sending
	/// an unknown name.
	/// </summary>
	private static string ToAuthorizationOperation(DurableNativeExecutionOperation operation)
		=> operation switch
		{
			DurableNativeExecutionOperation.Read => "read",
			DurableNativeExecutionOperation.Start => "start",
			DurableNativeExecutionOperation.Output => "output",
			DurableNativeExecutionOperation.Continue => "continue",
			DurableNativeExecutionOperation.Cancel => "cancel",
			DurableNativeExecutionOperation.Complete => "complete",
			_ => throw new ArgumentOutOfRangeException(nameof(operation))
		};

	private static bool SameOrigin(Uri left, Uri right)
		=> string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase) &&
			string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase) &&
			left.Port == right.Port;

	/// <summary>
	/// Web defaults give camelCase property names and case-insensitive matching. The same options
	/// are used both to serialize requests and to deserialize responses.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
