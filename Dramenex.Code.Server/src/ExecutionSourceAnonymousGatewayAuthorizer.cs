/*
 * Issues and checks short-lived bearer leases that let an anonymous Git fetch pass through a
 * gateway route. AuthorizeAsync hands off to Mint. Mint checks the repository grant, the workspace
 * request and the ambient machine operation context. It then protects a JSON payload under Purpose
 * and returns a gateway URL plus a "Bearer " header value. Read reverses this for the route: it
 * checks the header shape and the base64url form, unprotects, deserializes strictly and re-checks
 * every field, the origin and the timing. Both sides share the protector, the configured origin
 * and the time provider, so a lease reads back only where the same DataProtection keys and origin
 * are in effect.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dramenex.Contracts;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace Dramenex.Code.Server;

/// <summary>
/// Mints and validates the hidden anonymous Git gateway lease.
/// </summary>
public sealed class ExecutionSourceAnonymousGatewayAuthorizer
	: IExecutionSourceGitGatewayAuthorizer
{
	/// <summary>
	/// DataProtection isolates payloads by purpose string, so changing this value makes every
	/// outstanding lease fail to unprotect.
	/// </summary>
	public const string Purpose = "Dramenex.Code.Server.ExecutionSourceAnonymousGateway.Lease.v1";
	public const string RoutePrefix = "/v1/execution/source-gateway";
	public const string RepositorySegment = "repo.git";
	/// <summary>
	/// Expands to "/v1/execution/source-gateway/{leaseId}/repo.git". Mint builds the same path by
	/// concatenation, so the two must stay in step.
	/// </summary>
	public const string RouteTemplate = RoutePrefix + "/{leaseId}/" + RepositorySegment;

	/// <summary>
	/// Mint caps expiry at issue time plus 60 seconds, and Read rejects any payload whose expiry
	/// minus issue time exceeds 60.
	/// </summary>
	public static readonly TimeSpan MaximumGrantLifetime = TimeSpan.FromSeconds(60);

	private const int PayloadVersion = 1;
	private const string BearerPrefix = "Bearer ";
	private const string LeaseIdPrefix = "sgl_";
	private const int MaxAuthorizationValueChars = 8192;
	/// <summary>
	/// 8192 minus the seven characters of "Bearer ", so a header at the size limit leaves exactly
	/// this much room for the token.
	/// </summary>
	private const int MaxTokenChars = 8185;
	private const int MaxPayloadBytes = 8192;
	/// <summary>
	/// A well-formed commit value, used only to build the probe authorization in
	/// IsCanonicalAnonymousRepositoryUrl.
	/// </summary>
	private const string ProbeCommitSha = "0000000000000000000000000000000000000000";
	private const int MaxIdentifierChars = 128;
	private const int MaxOriginChars = 255;
	private const string AnonymousCredentialMode = "anonymous";
	/// <summary>
	/// Read accepts an issue time up to five seconds ahead of its own clock; anything later is
	/// refused.
	/// </summary>
	private static readonly TimeSpan MaxIssuedAtSkew = TimeSpan.FromSeconds(5);
	/// <summary>
	/// DateTimeOffset.FromUnixTimeSeconds throws beyond this value, so timestamps are range-checked
	/// before conversion.
	/// </summary>
	private static readonly long MaxUnixSeconds = DateTimeOffset.MaxValue.ToUnixTimeSeconds();
	/// <summary>
	/// One alphanumeric character, then up to 127 letters, digits, dots, underscores or hyphens,
	/// giving 1 to 128 characters in total.
	/// </summary>
	private static readonly Regex Identifier = new(
		@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,127}\z",
		RegexOptions.CultureInvariant);
	/// <summary>
	/// Matches what Mint generates: "sgl_" plus 16 random bytes written as 32 lowercase hex
	/// characters.
	/// </summary>
	private static readonly Regex LeaseIdShape = new(
		@"\Asgl_[0-9a-f]{32}\z", RegexOptions.CultureInvariant);
	private static readonly Regex CommitShape = new(
		@"\A[0-9a-f]{40}\z", RegexOptions.CultureInvariant);
	private static readonly Regex TokenShape = new(
		@"\A[A-Za-z0-9_-]+\z", RegexOptions.CultureInvariant);
	/// <summary>
	/// Unknown JSON properties make deserialization throw JsonException, which Read turns into a
	/// null result.
	/// </summary>
	private static readonly JsonSerializerOptions PayloadJson = new()
	{
		MaxDepth = 4,
		UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
	};

	private readonly IDataProtector _protector;
	private readonly TimeProvider _timeProvider;
	private readonly string? _origin;
	/// <summary>
	/// Holds the denial code Mint throws when the gateway is disabled or the origin is unusable. It
	/// is null exactly when _origin is set.
	/// </summary>
	private readonly string? _configurationDenial;

	public ExecutionSourceAnonymousGatewayAuthorizer(
		IDataProtectionProvider dataProtection,
		IOptions<ExecutionSourceAnonymousGatewayOptions> options,
		TimeProvider? timeProvider = null)
	{
		ArgumentNullException.ThrowIfNull(dataProtection);
		ArgumentNullException.ThrowIfNull(options);
		_protector = dataProtection.CreateProtector(Purpose);
		_timeProvider = timeProvider ?? TimeProvider.System;
		var configured = options.Value;
		// The property pattern also treats a null options value as disabled.
		if (configured is not { Enabled: true })
		{
			_configurationDenial = "source_gateway_anonymous_disabled";
			return;
		}
		if (!TryCanonicalizeOrigin(configured.Origin, out var origin))
		{
			_configurationDenial = "source_gateway_configuration_missing";
			return;
		}
		_origin = origin;
	}

	public bool IsAvailable => _origin is not null;
	public string? GatewayOrigin => _origin;

	public static bool IsLeaseId(string? value) =>
		value is not null && LeaseIdShape.IsMatch(value);

	/// <summary>
	/// The work is synchronous. Cancellation is checked once before minting, and the grant is
	/// returned as an already completed task.
	/// </summary>
	public Task<ExecutionSourceGitGatewayGrant> AuthorizeAsync(
		ExecutionSourceRepositoryGrant repository,
		ExecutionSourceWorkspaceRequest request,
		string? scopedHttpAuthorization,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(repository);
		ArgumentNullException.ThrowIfNull(request);
		cancellationToken.ThrowIfCancellationRequested();
		return Task.FromResult(Mint(repository, request, scopedHttpAuthorization));
	}

	/// <summary>
	/// Exact, read-only verification used by the gateway route. The
	/// DataProtection unprotect call is the integrity boundary.
	/// </summary>
	public ExecutionSourceAnonymousGatewayLease? Read(
		string? authorizationHeader, string? routeLeaseId)
	{
		// Every failure below returns null rather than throwing, so the caller cannot tell which
		// check failed.
		var origin = _origin;
		if (origin is null || !IsLeaseId(routeLeaseId))
			return null;
		// The header must be strictly longer than the prefix, so the token is never empty. The
		// prefix match is case-sensitive.
		if (authorizationHeader is null
			|| authorizationHeader.Length <= BearerPrefix.Length
			|| authorizationHeader.Length > MaxAuthorizationValueChars
			|| !authorizationHeader.StartsWith(BearerPrefix, StringComparison.Ordinal))
			return null;
		var encoded = authorizationHeader[BearerPrefix.Length..];
		// TokenShape rejects '=' padding and any non-URL-safe character before decoding is
		// attempted.
		if (encoded.Length > MaxTokenChars
			|| !TokenShape.IsMatch(encoded)
			|| !TryDecodeBase64Url(encoded, out var protectedBytes))
			return null;
		byte[] payloadBytes;
		try
		{
			// Tampered bytes, bytes from another key ring and bytes protected under another
			// purpose all throw CryptographicException here.
			payloadBytes = _protector.Unprotect(protectedBytes);
		}
		catch (CryptographicException)
		{
			return null;
		}
		if (payloadBytes.Length is 0 or > MaxPayloadBytes)
			return null;
		ExecutionSourceAnonymousGatewayPayload? payload;
		try
		{
			payload = JsonSerializer.Deserialize<ExecutionSourceAnonymousGatewayPayload>(
				payloadBytes, PayloadJson);
		}
		catch (JsonException)
		{
			return null;
		}
		// Deserialization can leave required strings null, so each one is checked before the shape
		// checks use it.
		if (payload is null
			|| payload.Version != PayloadVersion
			|| payload.LeaseId is null
			|| payload.AccountId is null
			|| payload.ProjectId is null
			|| payload.WorkId is null
			|| payload.AttemptId is null
			|| payload.WorkspaceId is null
			|| payload.RepositoryId is null
			|| payload.RepositoryUrl is null
			|| payload.CommitSha is null
			|| payload.MachineId is null
			|| payload.TargetId is null
			|| payload.PrincipalId is null
			|| payload.Origin is null)
		{
			return null;
		}
		// The lease id inside the token must equal the route segment, so a token is accepted only
		// on its own lease path. Its origin must also match this instance's configured origin.
		if (!string.Equals(payload.LeaseId, routeLeaseId, StringComparison.Ordinal)
			|| !string.Equals(payload.Origin, origin, StringComparison.Ordinal)
			|| !Identifier.IsMatch(payload.AccountId)
			|| !Identifier.IsMatch(payload.ProjectId)
			|| !Identifier.IsMatch(payload.WorkId)
			|| !Identifier.IsMatch(payload.AttemptId)
			|| !Identifier.IsMatch(payload.WorkspaceId)
			|| !Identifier.IsMatch(payload.RepositoryId)
			|| !IsBoundedPrintable(payload.MachineId)
			|| !IsBoundedPrintable(payload.TargetId)
			|| !IsBoundedPrintable(payload.PrincipalId)
			|| payload.AccountSecurityVersion < 1
			|| payload.CredentialVersion < 1
			|| payload.PolicyVersion < 1
			|| !CommitShape.IsMatch(payload.CommitSha)
			|| !IsCanonicalAnonymousRepositoryUrl(payload.RepositoryUrl))
		{
			return null;
		}
		// Out-of-range values would make FromUnixTimeSeconds throw, so they are rejected first.
		if (!IsUnixSecondsInRange(payload.IssuedAt)
			|| !IsUnixSecondsInRange(payload.ExpiresAt))
		{
			return null;
		}
		var lifetime = payload.ExpiresAt - payload.IssuedAt;
		var issuedAt = DateTimeOffset.FromUnixTimeSeconds(payload.IssuedAt);
		var expiresAt = DateTimeOffset.FromUnixTimeSeconds(payload.ExpiresAt);
		var now = _timeProvider.GetUtcNow();
		// For example, IssuedAt 1000 and ExpiresAt 1060 give a lifetime of 60, which passes, while
		// ExpiresAt 1061 fails. A lease is also refused once now reaches 1060, or if now is 994 or
		// earlier because the issue time is then more than five seconds ahead.
		if (lifetime < 1
			|| lifetime > (long)MaximumGrantLifetime.TotalSeconds
			|| now >= expiresAt
			|| issuedAt - now > MaxIssuedAtSkew)
			return null;
		return new ExecutionSourceAnonymousGatewayLease(
			payload.LeaseId,
			payload.AccountId,
			payload.ProjectId,
			payload.WorkId,
			payload.AttemptId,
			payload.WorkspaceId,
			payload.RepositoryId,
			payload.RepositoryUrl,
			payload.CommitSha,
			payload.MachineId,
			payload.TargetId,
			payload.PrincipalId,
			payload.AccountSecurityVersion,
			payload.CredentialVersion,
			payload.PolicyVersion,
			payload.Origin,
			issuedAt,
			expiresAt);
	}

	private ExecutionSourceGitGatewayGrant Mint(
		ExecutionSourceRepositoryGrant repository,
		ExecutionSourceWorkspaceRequest request,
		string? scopedHttpAuthorization)
	{
		var origin = _origin;
		// Throws through Denied, carrying the constructor's stored code when one was set.
		if (_configurationDenial is not null || origin is null)
			throw Denied(_configurationDenial ?? "source_gateway_configuration_missing");
		// Anonymous requests must not carry a credential handle. Even a
		// future generic handle is deliberately not turned into a credential.
		var anonymousRequest = new ExecutionSourceWorkspaceRequest
		{
			ContractVersion = request.ContractVersion,
			AccountId = request.AccountId,
			WorkId = request.WorkId,
			AttemptId = request.AttemptId,
			WorkspaceId = request.WorkspaceId,
			RepositoryId = request.RepositoryId,
			RepositoryUrl = request.RepositoryUrl,
			CommitSha = request.CommitSha,
			CredentialHandle = request.CredentialHandle,
			SubmodulePolicy = request.SubmodulePolicy,
			LfsPolicy = request.LfsPolicy
		};
		// The mode must be exactly "anonymous", and no credential handle, credential revision or
		// scoped authorization may be present on either input.
		if (!string.Equals(repository.CredentialMode, AnonymousCredentialMode, StringComparison.Ordinal)
			|| repository.CredentialHandle is not null
			|| repository.CredentialRevision is not null
			|| anonymousRequest.CredentialHandle is not null
			|| scopedHttpAuthorization is not null)
		{
			throw Denied("source_gateway_credential_mode_unsupported");
		}
		if (!IsCanonicalAnonymousRepositoryUrl(repository.CanonicalRepositoryUrl))
			throw Denied("source_gateway_repository_invalid");
		// A null commit becomes the empty string, which fails the 40-hex shape.
		if (!CommitShape.IsMatch(anonymousRequest.CommitSha ?? string.Empty))
			throw Denied("source_gateway_commit_invalid");
		// Any entry returned by the policy validation denies the grant.
		if (ExecutionSourcePolicy.Validate(anonymousRequest).Count > 0)
			throw Denied("source_gateway_request_invalid");
		// The grant and the request must agree ordinally on account, repository id and URL.
		// ProjectId must fit the Identifier shape because it is copied into the payload, which
		// Read checks again.
		if (!string.Equals(repository.AccountId, anonymousRequest.AccountId, StringComparison.Ordinal)
			|| !string.Equals(repository.RepositoryId, anonymousRequest.RepositoryId, StringComparison.Ordinal)
			|| !string.Equals(repository.CanonicalRepositoryUrl, anonymousRequest.RepositoryUrl, StringComparison.Ordinal)
			|| !Identifier.IsMatch(repository.ProjectId ?? string.Empty))
		{
			throw Denied("source_gateway_scope_mismatch");
		}
		// Mint only succeeds inside an ambient machine operation scope that carries authorization
		// claims. The context, scope and claims must agree on account, principal, machine and all
		// three versions, and the claims must carry an expiry.
		var context = ExecutionNativeMachineOperationContext.Current;
		var scope = ExecutionNativeMachineOperationContext.CurrentScope;
		var claims = scope?.MachineAuthorization;
		if (context is null
			|| scope is null
			|| claims is null
			|| !context.IsMachine
			|| claims.PrincipalKind != "machine"
			|| string.IsNullOrWhiteSpace(context.MachineId)
			|| context.ApplicationId != "app.dramenex-daemon"
			|| context.AccountId != anonymousRequest.AccountId
			|| scope.AccountId != context.AccountId
			|| scope.PrincipalId != context.PrincipalId
			|| scope.MachineId != context.MachineId
			|| claims.AccountId != context.AccountId
			|| claims.PrincipalId != context.PrincipalId
			|| claims.MachineId != context.MachineId
			|| claims.AccountSecurityVersion != context.AccountSecurityVersion
			|| claims.CredentialVersion != context.CredentialVersion
			|| claims.PolicyVersion != context.PolicyVersion
			|| claims.ExpiresAt is not { } machineExpiresAt)
		{
			throw Denied("source_machine_context_unavailable");
		}
		// These are the bounds Read applies to the same payload fields, so a minted token is not
		// rejected later for them.
		if (!IsBoundedPrintable(context.MachineId)
			|| !IsBoundedPrintable(context.PrincipalId)
			|| !IsBoundedPrintable(scope.TargetId)
			|| context.AccountSecurityVersion < 1
			|| context.CredentialVersion < 1
			|| context.PolicyVersion < 1)
		{
			throw Denied("source_machine_context_unavailable");
		}
		var issuedAtSeconds = _timeProvider.GetUtcNow().ToUnixTimeSeconds();
		if (!IsUnixSecondsInRange(issuedAtSeconds))
			throw Denied("source_gateway_grant_unavailable");
		var maximumExpirySeconds = issuedAtSeconds + (long)MaximumGrantLifetime.TotalSeconds;
		// For example, with now at 1000 and a machine expiry of 1030, the lease expires at 1030. A
		// machine expiry of 2000 gives 1060. A machine expiry at or before 1000 is denied.
		var expiresAtSeconds = Math.Min(maximumExpirySeconds, machineExpiresAt.ToUnixTimeSeconds());
		if (expiresAtSeconds <= issuedAtSeconds)
			throw Denied("source_machine_context_unavailable");
		if (!IsUnixSecondsInRange(expiresAtSeconds))
			throw Denied("source_gateway_grant_unavailable");
		var leaseId = LeaseIdPrefix
			+ Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
		var payload = new ExecutionSourceAnonymousGatewayPayload
		{
			Version = PayloadVersion,
			LeaseId = leaseId,
			AccountId = anonymousRequest.AccountId,
			ProjectId = repository.ProjectId,
			WorkId = anonymousRequest.WorkId,
			AttemptId = anonymousRequest.AttemptId,
			WorkspaceId = anonymousRequest.WorkspaceId,
			RepositoryId = anonymousRequest.RepositoryId,
			RepositoryUrl = anonymousRequest.RepositoryUrl,
			CommitSha = anonymousRequest.CommitSha,
			MachineId = context.MachineId,
			TargetId = scope.TargetId,
			PrincipalId = context.PrincipalId,
			AccountSecurityVersion = context.AccountSecurityVersion,
			CredentialVersion = context.CredentialVersion,
			PolicyVersion = context.PolicyVersion,
			Origin = origin,
			IssuedAt = issuedAtSeconds,
			ExpiresAt = expiresAtSeconds
		};
		var bytes = _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(
			payload, PayloadJson));
		var encoded = EncodeBase64Url(bytes);
		// Keeps the token within the length Read will accept.
		if (encoded.Length > MaxTokenChars)
			throw Denied("source_gateway_grant_unavailable");
		// The third value is the gateway repository URL: origin, route prefix, lease id, then
		// "repo.git".
		return new ExecutionSourceGitGatewayGrant(
			anonymousRequest.RepositoryUrl,
			anonymousRequest.CommitSha,
			origin + RoutePrefix + "/" + leaseId + "/" + RepositorySegment,
			BearerPrefix + encoded)
		{
			GatewayOrigin = origin
		};
	}

	/// <summary>
	/// Requires the same parser identity mapping on submit and gateway.
	/// </summary>
	private static bool IsCanonicalAnonymousRepositoryUrl(string repositoryUrl)
	{
		// The constructor of ExecutionSourceHttpGatewayAuthorization serves as a validator: any
		// ExecutionSourceHttpGatewayException it throws rejects the URL. Both Mint and Read call
		// this.
		if (!ExecutionSourceRepositoryAuthority.IsCanonicalHttpsRepository(repositoryUrl)
			|| !Uri.TryCreate(repositoryUrl, UriKind.Absolute, out var uri))
			return false;
		try
		{
			_ = new ExecutionSourceHttpGatewayAuthorization(uri, ProbeCommitSha, null);
			return true;
		}
		catch (ExecutionSourceHttpGatewayException)
		{
			return false;
		}
	}

	private static bool TryCanonicalizeOrigin(
		string? value, out string origin)
	{
		origin = string.Empty;
		if (string.IsNullOrEmpty(value)
			|| value.Length > MaxOriginChars
			|| value.Any(character => character <= ' ' || character >= 127)
			|| !Uri.TryCreate(value, UriKind.Absolute, out var uri)
			|| uri.Scheme != Uri.UriSchemeHttps
			|| uri.UserInfo.Length > 0
			|| uri.Query.Length > 0
			|| uri.Fragment.Length > 0
			|| uri.AbsolutePath != "/"
			|| uri.HostNameType is not
				(UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6))
		{
			return false;
		}

		var candidate = uri.GetLeftPart(UriPartial.Authority);
		if (!string.Equals(value, candidate, StringComparison.Ordinal)
			&& !string.Equals(value, candidate + "/", StringComparison.Ordinal))
		{
			return false;
		}
		origin = candidate;
		return true;
	}

	private static bool IsUnixSecondsInRange(long value) =>
		value >= 0 && value <= MaxUnixSeconds;

	/// <summary>Accepts 1 to 128 printable ASCII characters.</summary>
	private static bool IsBoundedPrintable(string? value) =>
		value is { Length: > 0 and <= MaxIdentifierChars }
		&& value.All(character => character is > ' ' and < (char)127);

	/// <summary>
	/// Standard Base64 converted to the URL-safe alphabet with padding stripped, matching
	/// TokenShape.
	/// </summary>
	private static string EncodeBase64Url(byte[] value) =>
		Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

	private static bool TryDecodeBase64Url(string value, out byte[] decoded)
	{
		decoded = [];
		// A remainder of 1 can never come from valid Base64, whatever padding is added.
		if (value.Length % 4 == 1)
			return false;
		var padded = value.Replace('-', '+').Replace('_', '/');
		// Pads to a multiple of four. For example, length 10 gains two '=' and length 12 gains
		// none.
		padded = padded.PadRight(
			padded.Length + ((4 - (padded.Length % 4)) % 4),
			'=');
		try
		{
			decoded = Convert.FromBase64String(padded);
		}
		catch (FormatException)
		{
			return false;
		}
		// Re-encoding must reproduce the input, which rejects forms with nonzero trailing bits, so
		// each byte sequence has exactly one accepted token.
		return string.Equals(EncodeBase64Url(decoded), value, StringComparison.Ordinal);
	}

	/// <summary>
	/// All denials share one generic message, and only the code tells them apart.
	/// </summary>
	private static ExecutionSourceWorkspaceException Denied(string code) => new(
		code, "The anonymous source gateway grant was not authorized.");
}
