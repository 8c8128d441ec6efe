namespace Dramenex.Extensions.Abstractions.Context;

/// <summary>
/// Exception thrown when an extension tries to operate without an account context.
/// </summary>
public sealed class MissingExecutionAccountException : InvalidOperationException
{
    /// <summary>
    /// Thrown by ForAccount, ForSession and FromHost when the account id matches the reserved host
    /// id in any letter case. Only ForTrustedHost may carry that account.
    /// </summary>
    public MissingExecutionAccountException() 
        : base("An authenticated account context is required; synthetic host fallback is not allowed.") 
    {
    }
}

/// <summary>
/// Exception thrown when an installed WASM extension runs without complete host-provided identity.
/// </summary>
public sealed class MissingInstalledWasmIdentityException : InvalidOperationException
{
    /// <summary>
    /// Its message refers to ForAccount contexts. Those lack the caller, session and invocation
    /// fields that HasCompleteInstalledWasmIdentity requires.
    /// </summary>
    public MissingInstalledWasmIdentityException()
        : base("Installed WASM requires a complete host-issued identity; ForAccount is not sufficient.")
    {
    }
}

/// <summary>
/// Represents the context of execution for an extension.
/// </summary>
/// <param name="AccountId">The account that initiated the execution.</param>
/// <param name="SessionId">An optional session identifier.</param>
/// <param name="InvocationId">An optional invocation identifier.</param>
/// <param name="ResourceHandles">Resource handles (such as workspace:code) available to the execution.</param>
/// <param name="CallingApplicationId">Host-assigned immutable application launched for this request.</param>
/// <param name="CallingPrincipalKind">Host-assigned immutable principal type, such as user-session or external-plugin.</param>
/// <param name="CallingPrincipalId">Host-assigned immutable principal identifier for audit attribution.</param>
/// <param name="InvocationKind">Host-assigned command, extension-api, ui-command, event-handle, or broker-call classification.</param>
/// <param name="IdentitySource">Immutable source marker proving the calling fields were assigned by the host.</param>
/// <param name="RegistrationToken">Cancellation token for extension registration, allowing registered invocations to be released on shutdown or clear.</param>
public sealed record ExtensionExecutionContext(
    string AccountId,
    string? SessionId,
    string? InvocationId,
    IReadOnlyDictionary<string, string> ResourceHandles,
    string? CallingApplicationId = null,
    string? CallingPrincipalKind = null,
    string? CallingPrincipalId = null,
    string? InvocationKind = null,
    string? IdentitySource = null,
    [property: System.Text.Json.Serialization.JsonIgnore] CancellationToken RegistrationToken = default)
{
    /// <summary>
    /// The trusted account identifier reserved for host-only tasks.
    /// </summary>
    public const string TrustedHostAccountId = "host";

    /// <summary>
    /// The extension identifier for native service contributions.
    /// </summary>
    public string? ExtensionId { get; init; }
    /// <summary>
    /// The package digest for native service contributions.
    /// </summary>
    public string? PackageDigest { get; init; }
    /// <summary>
    /// The contribution identifier for native service contributions.
    /// </summary>
    public string? ContributionId { get; init; }
    /// <summary>
    /// Host-bound provider account for native service contributions.
    /// </summary>
    [property: System.Text.Json.Serialization.JsonIgnore]
    public string? ProviderAccountId { get; init; }
    /// <summary>
    /// Monotonic host-projected grant generation for native service contributions.
    /// </summary>
    public long? CapabilityGrantGeneration { get; init; }
    /// <summary>
    /// Host-only parent event identifier. This is intentionally not deserialized
    /// from JSON contributions so native extensions cannot supply lineage.
    /// </summary>
    [property: System.Text.Json.Serialization.JsonIgnore]
    public string? HostParentEventId { get; init; }
    /// <summary>
    /// Host-only, bounded provider context: the guest reference is supplied at
    /// invocation time, while catalog/generation/dependency provenance stays here.
    /// </summary>
    [property: System.Text.Json.Serialization.JsonIgnore]
    public string? ProviderContextJson { get; init; }
    /// <summary>
    /// Host-only bounded project context for model orchestration.
    /// </summary>
    [property: System.Text.Json.Serialization.JsonIgnore]
    public string? ProjectId { get; init; }
    /// <summary>
    /// Host-only and left out of JSON like ProjectId. WithoutCallAuthority clears it together with
    /// the other provider and project fields.
    /// </summary>
    [property: System.Text.Json.Serialization.JsonIgnore]
    public string? WorkspaceId { get; init; }
    /// <summary>
    /// Host-issued, extension-independent credential scope used to derive the
    /// authenticated kernel session for native-service brokered HTTP work.
    /// </summary>
    [property: System.Text.Json.Serialization.JsonIgnore]
    public string? NativeServiceCredentialScope { get; init; }
    /// <summary>
    /// Non-secret, host-issued identity for durable credential derivation.
    /// </summary>
    [property: System.Text.Json.Serialization.JsonIgnore]
    public NativeServiceCredentialBinding? NativeServiceCredentialBinding { get; init; }
    /// <summary>
    /// Resident-session material referenced only by <see cref="NativeServiceCredentialBinding"/>.
    /// It is never serialized.
    /// </summary>
    [property: System.Text.Json.Serialization.JsonIgnore]
    public NativeServiceCredentialMaterial? NativeServiceCredentialMaterial { get; init; }
    /// <summary>
    /// Fresh host-issued native service handles.
    /// </summary>
    public IReadOnlyDictionary<string, string> NativeServiceHandles { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Creates a context for an authenticated account.
    /// </summary>
    /// <param name="accountId">The account identifier.</param>
    /// <returns>A new <see cref="ExtensionExecutionContext"/>.</returns>
    public static ExtensionExecutionContext ForAccount(string accountId)
    {
        // A null, empty or whitespace id throws an ArgumentException here, before the reserved-id
        // check. Such ids therefore never surface as MissingExecutionAccountException.
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        // The comparison ignores case, so "Host" and "HOST" are rejected as well as "host".
        if (IsSyntheticHostAccount(accountId))
        {
            throw new MissingExecutionAccountException();
        }

        // No calling identity or source is set, so HasHostCallingIdentity and
        // HasCompleteInstalledWasmIdentity are false for this context. A new dictionary per call
        // keeps contexts from sharing resource handles.
        return new ExtensionExecutionContext(
            accountId,
            SessionId: null,
            InvocationId: null,
            ResourceHandles: new Dictionary<string, string>());
    }

    /// <summary>
    /// Creates a context for an authenticated account session.
    /// </summary>
    /// <param name="accountId">The account identifier.</param>
    /// <param name="sessionId">The session identifier.</param>
    /// <returns>A new <see cref="ExtensionExecutionContext"/>.</returns>
    public static ExtensionExecutionContext ForSession(string accountId, string sessionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        // Unlike ForAccount, a non-blank session is required. Both arguments are validated before
        // the reserved-account check.
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        if (IsSyntheticHostAccount(accountId))
        {
            throw new MissingExecutionAccountException();
        }

        // This context still has no calling identity or InvocationId, so it is not a complete
        // installed WASM identity either.
        return new ExtensionExecutionContext(
            accountId,
            sessionId,
            InvocationId: null,
            ResourceHandles: new Dictionary<string, string>());
    }

    /// <summary>
    /// Creates the only context accepted for host-only tasks.
    /// </summary>
    /// <param name="sessionId">An optional session identifier.</param>
    /// <param name="invocationId">An optional invocation identifier.</param>
    /// <param name="invocationKind">A symbolic invocation kind (default is "host-only").</param>
    /// <param name="resourceHandles">Optional resource handles for the trusted host context.</param>
    /// <returns>A new <see cref="ExtensionExecutionContext"/> configured for trusted host execution.</returns>
    public static ExtensionExecutionContext ForTrustedHost(
        string? sessionId = null,
        string? invocationId = null,
        string invocationKind = "host-only",
        IReadOnlyDictionary<string, string>? resourceHandles = null) =>
        new(
            TrustedHostAccountId,
            sessionId,
            invocationId,
            resourceHandles ?? new Dictionary<string, string>(),
            InvokeCallingIdentity.ExtensionHostApplicationId,
            TrustedHostAccountId,
            InvokeCallingIdentity.ExtensionHostApplicationId,
            invocationKind,
            TrustedHostAccountId);

    /// <summary>
    /// Creates a host-assigned caller identity from immutable runtime metadata.
    /// The host marks the source and caller fields must never be copied from requests.
    /// </summary>
    /// <param name="accountId">The calling account identifier.</param>
    /// <param name="callingApplicationId">The host-assigned calling application identifier.</param>
    /// <param name="callingPrincipalKind">The host-assigned principal type.</param>
    /// <param name="callingPrincipalId">The host-assigned principal identifier.</param>
    /// <param name="sessionId">An optional session identifier.</param>
    /// <param name="invocationId">An optional invocation identifier.</param>
    /// <param name="invocationKind">A symbolic invocation kind.</param>
    /// <param name="resourceHandles">Optional resource handles.</param>
    /// <param name="identitySource">A symbolic source marker (default is "host").</param>
    /// <returns>A new <see cref="ExtensionExecutionContext"/> configured with the host-assigned calling identity.</returns>
    public static ExtensionExecutionContext FromHost(
        string accountId,
        string callingApplicationId,
        string callingPrincipalKind,
        string callingPrincipalId,
        string? sessionId = null,
        string? invocationId = null,
        string? invocationKind = null,
        IReadOnlyDictionary<string, string>? resourceHandles = null,
        string identitySource = InvokeCallingIdentity.HostSource)
    {
        // All four identity parts must be non-blank. Session, invocation and kind stay optional
        // here; HasCompleteInstalledWasmIdentity checks them later.
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(callingApplicationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(callingPrincipalKind);
        ArgumentException.ThrowIfNullOrWhiteSpace(callingPrincipalId);
        // The reserved host account cannot be created through FromHost, so a context returned from
        // here is never a trusted host operation.
        if (IsSyntheticHostAccount(accountId))
        {
            throw new MissingExecutionAccountException();
        }

        // identitySource is stored as given. Any value other than an exact ordinal match of
        // HostSource leaves HasHostCallingIdentity false, even with all caller fields set.
        return new ExtensionExecutionContext(
            accountId,
            sessionId,
            invocationId,
            resourceHandles ?? new Dictionary<string, string>(),
            callingApplicationId,
            callingPrincipalKind,
            callingPrincipalId,
            invocationKind,
            identitySource);
    }

    /// <summary>
    /// Copies an already host-issued identity into a nested call.  Caller arguments are ignored.
    /// </summary>
    /// <param name="host">The host-issued execution context.</param>
    /// <param name="callerAccountId">Ignored.</param>
    /// <param name="callerApplicationId">Ignored.</param>
    /// <param name="callerPrincipalKind">Ignored.</param>
    /// <param name="callerPrincipalId">Ignored.</param>
    /// <param name="callerSessionId">Ignored.</param>
    /// <param name="callerInvocationId">Ignored.</param>
    /// <param name="callerResourceHandles">Ignored.</param>
    /// <returns>The host execution context unchanged.</returns>
    public static ExtensionExecutionContext BindHostIssued(
        ExtensionExecutionContext host,
        string? callerAccountId = null,
        string? callerApplicationId = null,
        string? callerPrincipalKind = null,
        string? callerPrincipalId = null,
        string? callerSessionId = null,
        string? callerInvocationId = null,
        IReadOnlyDictionary<string, string>? callerResourceHandles = null)
    {
        // Returns the same instance, not a copy. The caller arguments are never read, so a nested
        // call cannot replace the account, caller, session, invocation or handles.
        ArgumentNullException.ThrowIfNull(host);
        return host;
    }

    /// <summary>
    /// Determines whether an account identifier is the reserved synthetic host account.
    /// </summary>
    /// <param name="accountId">The account identifier.</param>
    /// <returns><c>true</c> if the account identifier is the synthetic host account; otherwise, <c>false</c>.</returns>
    public static bool IsSyntheticHostAccount(string accountId) =>
        string.Equals(accountId, TrustedHostAccountId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gets a value indicating whether the caller identity was explicitly assigned by the host.
    /// </summary>
    public bool HasHostCallingIdentity =>
        InvokeCallingIdentity.HasHostAssigned(
            IdentitySource,
            CallingApplicationId,
            CallingPrincipalKind,
            CallingPrincipalId);

    /// <summary>
    /// Gets a value indicating whether an installed WASM caller has a complete
    /// immutable host-assigned authority tuple.
    /// </summary>
    public bool HasCompleteInstalledWasmIdentity =>
        HasHostCallingIdentity
        && !IsTrustedHostOperation
        && !string.IsNullOrWhiteSpace(AccountId)
        && !string.IsNullOrWhiteSpace(SessionId)
        && !string.IsNullOrWhiteSpace(InvocationId)
        && !string.IsNullOrWhiteSpace(InvocationKind);

    /// <summary>
    /// Host-native service operations additionally require immutable package and
    /// contribution identity so a contribution identifier cannot cross providers.
    /// </summary>
    public bool HasCompleteInstalledNativeServiceIdentity =>
        HasCompleteInstalledWasmIdentity
        && !string.IsNullOrWhiteSpace(ExtensionId)
        && !string.IsNullOrWhiteSpace(PackageDigest)
        && !string.IsNullOrWhiteSpace(ContributionId);

    /// <summary>
    /// Gets a value indicating whether the context is the trusted host account.
    /// </summary>
    public bool IsTrustedHostOperation =>
        string.Equals(IdentitySource, InvokeCallingIdentity.HostSource, StringComparison.Ordinal) &&
        IsSyntheticHostAccount(AccountId) &&
        HasHostCallingIdentity;

    /// <summary>
    /// Returns an account-only copy with caller and capability authority removed.
    /// Use this for nested reads or provider-independent account operations.
    /// </summary>
    public ExtensionExecutionContext WithoutCallAuthority() =>
        this with
        {
            CallingApplicationId = null,
            CallingPrincipalKind = null,
            CallingPrincipalId = null,
            InvocationId = null,
            InvocationKind = null,
            HostParentEventId = null,
            ExtensionId = null,
            PackageDigest = null,
            ContributionId = null,
            ProviderAccountId = null,
            CapabilityGrantGeneration = null,
            ProviderContextJson = null,
            ProjectId = null,
            WorkspaceId = null,
            NativeServiceCredentialScope = null,
            NativeServiceCredentialBinding = null,
            NativeServiceCredentialMaterial = null,
            ResourceHandles = new Dictionary<string, string>(),
            NativeServiceHandles = new Dictionary<string, string>(StringComparer.Ordinal)
        };

    /// <summary>
    /// Returns a copy bound to an extension registration token.
    /// </summary>
    public ExtensionExecutionContext WithRegistrationToken(CancellationToken registrationToken) =>
        this with { RegistrationToken = registrationToken };
}

/// <summary>
/// Host-owned invocation calling identity markers.
/// </summary>
public static class InvokeCallingIdentity
{
    /// <summary>
    /// Matched ordinally, so only the exact lowercase text counts. It has the same text as
    /// TrustedHostAccountId, but the account check ignores case while source checks do not.
    /// </summary>
    public const string HostSource = "host";
    public const string CodeApplicationId = "app.dramenex-code";
    public const string OsApplicationId = "app.dramenex-os";
    /// <summary>
    /// ForTrustedHost uses this value for both the calling application and the calling principal
    /// id.
    /// </summary>
    public const string ExtensionHostApplicationId = "app.dramenex-extension-host";
    /// <summary>
    /// These are InvocationKind values. HasCompleteInstalledWasmIdentity accepts any non-blank kind
    /// and does not check it against these constants.
    /// </summary>
    public const string ContributionInvoke = "contribution-invoke";
    public const string EventHandle = "event-handle";
    public const string BrokerCall = "broker-call";

    /// <summary>
    /// True only when the source is exactly HostSource and all three caller fields are non-blank;
    /// whitespace-only counts as missing. For example, source "Host" with every field set gives
    /// false.
    /// </summary>
    public static bool HasHostAssigned(
        string? identitySource,
        string? callingApplicationId,
        string? callingPrincipalKind,
        string? callingPrincipalId) =>
        string.Equals(identitySource, HostSource, StringComparison.Ordinal) &&
        !string.IsNullOrWhiteSpace(callingApplicationId) &&
        !string.IsNullOrWhiteSpace(callingPrincipalKind) &&
        !string.IsNullOrWhiteSpace(callingPrincipalId);

    /// <summary>
    /// Determines whether the operation is one of the host-brokered HTTP, state,
    /// workspace file, secret, or event operations.
    /// </summary>
    public static bool IsPrivilegedOperation(string operation) =>
        operation is
            "http.fetch" or "http.start" or "http.client" or "http.status" or "http.cancel"
                or "http.response-headers" or "http.read" or "http.drop" or "state.get" or "state.set" or "state.delete"
                or "state.list" or "fs.workspace.search" or "fs.workspace.read"
                or "fs.watch" or "fs.unwatch" or "fs.handle" or "secret.use" or "secret.reveal"
                or "events.publish";
}
