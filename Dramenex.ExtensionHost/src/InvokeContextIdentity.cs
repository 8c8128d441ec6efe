/*
 * Builds the InvokeContextMessage identities the extension host attaches to calls and converts
 * them into ExtensionExecutionContext values. Every message built here is stamped with
 * IdentitySource "host", whatever the input held. The entry points cover the host acting as
 * itself, event delivery, client callers and capability bundles. StampInvocation and
 * BindHostAssigned rebuild a message field by field for a concrete session and invocation, and
 * ToExecution projects it for the runtime. Handle maps are copied with ordinal comparison, and a
 * parent event id survives only through TrustedParentEventId.
 */
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Broker;

namespace Dramenex.ExtensionHost;

public static class InvokeContextIdentity
{
    /// <summary>
    /// These are the leading codes in the messages built by Evicted and GrantRevoked, so a failure
    /// can be recognised by the text before the first colon.
    /// </summary>
    public const string AccountEvicted = "account_evicted";
    public const string GrantRevokedCode = "grant_revoked";

    /// <summary>
    /// Describes the host acting as itself: the calling application and principal are the fixed
    /// host id with kind extension-service, while the extension id and digest name the extension
    /// being served.
    /// </summary>
    public static InvokeContextMessage ForExtensionHost(
        string? accountId = null,
        string invocationKind = "event-handle",
        string? extensionId = null,
        string? packageDigest = null) =>
        new()
        {
            IdentitySource = "host",
            AccountId = accountId,
            ExtensionId = extensionId,
            PackageDigest = packageDigest,
            CallingApplicationId = "app.dramenex-extension-host",
            CallingPrincipalKind = "extension-service",
            CallingPrincipalId = "app.dramenex-extension-host",
            InvocationKind = invocationKind
        };

    public static InvokeContextMessage ForEventDelivery(string accountId, string packageId, string packageDigest,
        string? contributionId = null, string? parentEventId = null)
    {
        // The kind is fixed to event-handle so that the HostParentEventId set below passes
        // TrustedParentEventId when the message is later restamped or converted.
        var context = ForExtensionHost(accountId, "event-handle", packageId, packageDigest);
        context.ContributionId = contributionId;
        context.HostParentEventId = parentEventId;
        return context;
    }

    /// <summary>
    /// Unlike FromCaller, a blank application, principal kind or principal id is an error here,
    /// raised as InvalidOperationException with the message missing_calling_application.
    /// </summary>
    public static InvokeContextMessage ForClient(string accountId, string applicationId, string principalId,
        string invocationKind = "contribution-invoke", string principalKind = "client") =>
        FromCaller(accountId, applicationId, principalKind, principalId, invocationKind) ??
        throw new InvalidOperationException("missing_calling_application");

    public static InvokeContextMessage? FromCaller(string? accountId, string? applicationId,
        string? principalKind, string? principalId, string? invocationKind)
    {
        // All three caller fields must be non-blank; the account and the invocation kind may be
        // null.
        if (string.IsNullOrWhiteSpace(applicationId) || string.IsNullOrWhiteSpace(principalKind) ||
            string.IsNullOrWhiteSpace(principalId))
            return null;
        return new()
        {
            IdentitySource = "host",
            AccountId = accountId,
            CallingApplicationId = applicationId,
            CallingPrincipalKind = principalKind,
            CallingPrincipalId = principalId,
            InvocationKind = invocationKind
        };
    }

    /// <summary>
    /// A kind recorded in the bundle takes priority, and the invocationKind argument is used only
    /// when the bundle's kind is null. An empty bundle handle map becomes null.
    /// </summary>
    public static InvokeContextMessage FromCapabilityBundle(CapabilityBundle bundle,
        string invocationKind = "broker-call") =>
        new()
        {
            IdentitySource = "host",
            ExtensionId = bundle.ExtensionId,
            AccountId = bundle.AccountId,
            ResourceHandles = CloneHandles(bundle.ResourceHandles),
            CallingApplicationId = bundle.CallingApplicationId,
            CallingPrincipalKind = bundle.CallingPrincipalKind,
            CallingPrincipalId = bundle.CallingPrincipalId,
            InvocationKind = bundle.InvocationKind ?? invocationKind
        };

    /// <summary>
    /// Merges a template message with an optional bundle for one invocation. The account, session
    /// and invocation ids always come from the arguments. String identity fields prefer the
    /// template unless it is blank: a template CallingApplicationId of " " with a bundle value of
    /// "app.x" yields "app.x". The provider account is kept only when the template itself claims
    /// the host source. Resource handles fall back to the bundle when the template's map is null or
    /// empty. All remaining fields come from the template alone, so a null template leaves them
    /// null.
    /// </summary>
    public static InvokeContextMessage StampInvocation(InvokeContextMessage? template, string accountId,
        string sessionId, string invocationId, CapabilityBundle? bundle = null) =>
        new()
        {
            IdentitySource = "host",
            AccountId = accountId,
            ExtensionId = FirstNonBlank(template?.ExtensionId, bundle?.ExtensionId),
            PackageDigest = template?.PackageDigest,
            ProviderAccountId = template?.IdentitySource == "host" ? template.ProviderAccountId : null,
            CapabilityGrantGeneration = template?.CapabilityGrantGeneration,
            ProviderContextJson = template?.ProviderContextJson,
            ContributionId = template?.ContributionId,
            Placement = template?.Placement,
            CallingApplicationId = FirstNonBlank(template?.CallingApplicationId, bundle?.CallingApplicationId),
            CallingPrincipalKind = FirstNonBlank(template?.CallingPrincipalKind, bundle?.CallingPrincipalKind),
            CallingPrincipalId = FirstNonBlank(template?.CallingPrincipalId, bundle?.CallingPrincipalId),
            InvocationKind = FirstNonBlank(template?.InvocationKind, bundle?.InvocationKind),
            HostParentEventId = TrustedParentEventId(template),
            SessionId = sessionId,
            InvocationId = invocationId,
            Budgets = template?.Budgets,
            ResourceHandles = CloneHandles(template?.ResourceHandles) ?? CloneHandles(bundle?.ResourceHandles),
            NativeServiceHandles = CloneHandles(template?.NativeServiceHandles),
            NativeServiceCredentialScope = template?.NativeServiceCredentialScope,
            NativeServiceCredentialBinding = template?.NativeServiceCredentialBinding
        };

    /// <summary>
    /// Every field is taken from host: the parent event id is filtered and the handle maps are
    /// cloned. With a null host, the result carries only the host identity source.
    /// </summary>
    public static InvokeContextMessage BindHostAssigned(InvokeContextMessage? guest, InvokeContextMessage? host) =>
        host is null
            ? new() { IdentitySource = "host" }
            : new()
            {
                IdentitySource = "host",
                AccountId = host.AccountId,
                ExtensionId = host.ExtensionId,
                PackageDigest = host.PackageDigest,
                ProviderAccountId = host.ProviderAccountId,
                CapabilityGrantGeneration = host.CapabilityGrantGeneration,
                ProviderContextJson = host.ProviderContextJson,
                ContributionId = host.ContributionId,
                Placement = host.Placement,
                CallingApplicationId = host.CallingApplicationId,
                CallingPrincipalKind = host.CallingPrincipalKind,
                CallingPrincipalId = host.CallingPrincipalId,
                InvocationKind = host.InvocationKind,
                HostParentEventId = TrustedParentEventId(host),
                SessionId = host.SessionId,
                InvocationId = host.InvocationId,
                Budgets = host.Budgets,
                ResourceHandles = CloneHandles(host.ResourceHandles),
                NativeServiceHandles = CloneHandles(host.NativeServiceHandles),
                NativeServiceCredentialScope = host.NativeServiceCredentialScope,
                NativeServiceCredentialBinding = host.NativeServiceCredentialBinding
            };

    public static ExtensionExecutionContext ToExecution(InvokeContextMessage? invoke, string? fallbackAccount,
        string sessionId, string invocationId,
        IReadOnlyDictionary<string, string> fallbackHandles)
    {
        // A non-null value from invoke always wins over the matching fallback. So a non-null but
        // empty ResourceHandles map replaces fallbackHandles. Native service handles default to a
        // new empty ordinal map, so the context never holds null there.
        return new(invoke?.AccountId ?? fallbackAccount,
                invoke?.SessionId ?? sessionId,
                invoke?.InvocationId ?? invocationId,
                invoke?.ResourceHandles ?? fallbackHandles,
                invoke?.CallingApplicationId,
                invoke?.CallingPrincipalKind,
                invoke?.CallingPrincipalId,
                invoke?.InvocationKind,
                invoke?.IdentitySource)
            {
                HostParentEventId = TrustedParentEventId(invoke),
                ExtensionId = invoke?.ExtensionId,
                PackageDigest = invoke?.PackageDigest,
                ProviderAccountId = invoke?.ProviderAccountId,
                CapabilityGrantGeneration = invoke?.CapabilityGrantGeneration,
                ProviderContextJson = invoke?.ProviderContextJson,
                ContributionId = invoke?.ContributionId,
                NativeServiceCredentialScope = invoke?.NativeServiceCredentialScope,
                NativeServiceCredentialBinding = invoke?.NativeServiceCredentialBinding,
                NativeServiceHandles = invoke?.NativeServiceHandles ?? new Dictionary<string, string>(StringComparer.Ordinal)
            };
    }

    /// <summary>
    /// Requires a non-blank bundle account that equals accountId under ordinal comparison, so a
    /// null or blank accountId never matches.
    /// </summary>
    public static bool BundleMatchesAccount(CapabilityBundle? bundle, string? accountId) =>
        bundle is not null && !string.IsNullOrWhiteSpace(bundle.AccountId)
                           && string.Equals(bundle.AccountId, accountId, StringComparison.Ordinal);

    /// <summary>
    /// When the accounts differ, this falls back to the bundle's own grant check; a null bundle is
    /// never authorized.
    /// </summary>
    public static bool BundleAuthorizesAccount(CapabilityBundle? bundle, string? accountId) =>
        BundleMatchesAccount(bundle, accountId) || bundle is not null && bundle.HasGrantForAccount(accountId);

    public static InvalidOperationException Evicted(string accountId) =>
        new($"{AccountEvicted}:{accountId}");

    /// <summary>
    /// The message has the form code:account:package:digest, for example grant_revoked:A:P:D.
    /// </summary>
    public static InvalidOperationException GrantRevoked(string accountId, string packageId, string digest) =>
        new($"{GrantRevokedCode}:{accountId}:{packageId}:{digest}");

    /// <summary>
    /// Only left is tested; when left is blank, right is returned as is, even if right is also null
    /// or blank.
    /// </summary>
    private static string? FirstNonBlank(string? left, string? right) =>
        string.IsNullOrWhiteSpace(left) ? right : left;

    /// <summary>
    /// The parent event id is kept only from a message whose source is host and whose kind is
    /// event-handle; any other message drops it.
    /// </summary>
    private static string? TrustedParentEventId(InvokeContextMessage? invoke) =>
        invoke is not null && invoke.IdentitySource == "host" && invoke.InvocationKind == "event-handle"
            ? invoke.HostParentEventId
            : null;

    /// <summary>
    /// Empty maps collapse to null, which lets the ?? in StampInvocation fall through to the
    /// bundle. Non-empty maps are copied into a new ordinal dictionary, so later changes to the
    /// source do not reach the message.
    /// </summary>
    private static Dictionary<string, string>? CloneHandles(IReadOnlyDictionary<string, string>? handles) =>
        handles is null || handles.Count == 0
            ? null
            : new Dictionary<string, string>(handles, StringComparer.Ordinal);
}
