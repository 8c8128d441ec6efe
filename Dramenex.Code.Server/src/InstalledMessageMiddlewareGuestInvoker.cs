/*
 * Guards host calls into installed message-middleware contributions. PrepareAsync and InvokeAsync
 * first require a complete host calling identity. They then copy the context, stamped with the
 * contribution's package id, digest and contribution id, and run ResolveAuthorizedBundleAsync.
 * That checks the active digest and version, the declared hook, the enabled local component,
 * entitlement and the grants the operation needs. Only then is the installed contribution invoker
 * called with the "messageMiddleware" kind. InvokeAsync also strips message text when the
 * content-read grant is absent, and authorizes again after the guest returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Middleware;
using Dramenex.Extensions.Broker;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>
/// No state is cached between calls: each call resolves authority again from options.HomeDirectory
/// and the broker, so an uninstall or upgrade takes effect on the next call.
/// </summary>
internal sealed class InstalledMessageMiddlewareGuestInvoker : IMessageMiddlewareGuestInvoker
{
    private readonly InstalledMessageMiddlewareHostOptions options;
    private readonly IInstalledContributionInvoker installedInvoker;
    private readonly IInvocationCapabilityResolver capabilities;
    private readonly IInvocationEntitlement entitlement;
    private readonly IExtensionCapabilityBroker broker;

    public InstalledMessageMiddlewareGuestInvoker(
        InstalledMessageMiddlewareHostOptions options,
        IInstalledContributionInvoker installedInvoker,
        IInvocationCapabilityResolver capabilities,
        IInvocationEntitlement entitlement,
        IExtensionCapabilityBroker broker)
    {
        this.options = options;
        this.installedInvoker = installedInvoker;
        this.capabilities = capabilities;
        this.entitlement = entitlement;
        this.broker = broker;
    }

    public async ValueTask<IAsyncDisposable> PrepareAsync(
        InstalledMessageMiddleware contribution,
        MessageMiddlewareOperation operation,
        ExtensionExecutionContext context,
        CancellationToken cancellationToken)
    {
        DemandHostIdentity(context);
        // Unlike InvokeAsync, this copy keeps the caller's InvocationId and ResourceHandles.
        var stamped = context with
        {
            ExtensionId = contribution.PackageId,
            PackageDigest = contribution.PackageDigest,
            ContributionId = contribution.ContributionId,
            InvocationKind = "contribution-invoke",
        };
        // Authorization runs before preparing, so a contribution that fails any check is never
        // prepared; failures surface as exceptions.
        var bundle = await ResolveAuthorizedBundleAsync(contribution, operation, stamped, cancellationToken)
            .ConfigureAwait(false);
        return await installedInvoker.PrepareAsync(
            contribution.PackageId,
            contribution.ContributionId,
            "messageMiddleware",
            stamped,
            cancellationToken,
            contribution.PackageDigest).ConfigureAwait(false);
    }

    public async ValueTask<JsonElement> InvokeAsync(
        InstalledMessageMiddleware contribution,
        MessageMiddlewareOperation operation,
        JsonElement request,
        ExtensionExecutionContext context,
        CancellationToken cancellationToken,
        IAsyncDisposable? preparation = null)
    {
        DemandHostIdentity(context);
        // Each invocation gets a fresh 32-hex-digit id ("N" format has no hyphens) and an empty
        // ordinal handle map, so no resource handles from the caller's context reach the guest.
        var stamped = context with
        {
            ExtensionId = contribution.PackageId,
            PackageDigest = contribution.PackageDigest,
            ContributionId = contribution.ContributionId,
            InvocationId = Guid.NewGuid().ToString("N"),
            InvocationKind = "contribution-invoke",
            ResourceHandles = new Dictionary<string, string>(StringComparer.Ordinal),
        };
        var bundle = await ResolveAuthorizedBundleAsync(contribution, operation, stamped, cancellationToken)
            .ConfigureAwait(false);
        // The full request is cloned so it does not depend on the caller's JsonDocument.
        // BeforeProviderRequest and TransformAssistantResponse already demand
        // message.content.read, so stripping can only happen for CommittedInput or
        // ProviderCompleted.
        var boundedRequest = HasPermission(bundle, stamped, "message.content.read")
            ? request.Clone()
            : RemoveObserverContent(request, operation);
        var response = await installedInvoker.InvokeAsync(
            contribution.PackageId,
            contribution.ContributionId,
            "messageMiddleware",
            boundedRequest,
            stamped,
            cancellationToken,
            contribution.PackageDigest,
            preparation: preparation).ConfigureAwait(false);
        // The result is discarded; only the throw matters. If the digest changes, the hook is
        // removed, or entitlement or a grant is revoked while the guest runs, the caller gets an
        // exception instead of the response.
        await ResolveAuthorizedBundleAsync(contribution, operation, stamped, cancellationToken)
            .ConfigureAwait(false);
        return response;
    }

    /// <summary>
    /// A null context throws ArgumentNullException. Any blank account, session, application,
    /// principal kind or principal id, or a synthetic host account, throws
    /// "middleware_host_identity_required".
    /// </summary>
    private static void DemandHostIdentity(ExtensionExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!context.HasHostCallingIdentity || string.IsNullOrWhiteSpace(context.AccountId) ||
            ExtensionExecutionContext.IsSyntheticHostAccount(context.AccountId) ||
            string.IsNullOrWhiteSpace(context.SessionId) || string.IsNullOrWhiteSpace(context.CallingApplicationId) ||
            string.IsNullOrWhiteSpace(context.CallingPrincipalKind) || string.IsNullOrWhiteSpace(context.CallingPrincipalId))
        {
            throw new InvalidOperationException("middleware_host_identity_required");
        }
    }

    /// <summary>
    /// Checks run from cheapest to costliest: broker and installed state, then the declared hook,
    /// the component, entitlement, capability resolution and required grants. Each failure throws
    /// InvalidOperationException with its own code.
    /// </summary>
    private async Task<CapabilityBundle> ResolveAuthorizedBundleAsync(
        InstalledMessageMiddleware contribution,
        MessageMiddlewareOperation operation,
        ExtensionExecutionContext context,
        CancellationToken cancellationToken)
    {
        var authority = InstalledContributionInvoker.ResolveAuthority(options.HomeDirectory, contribution.PackageId);
        // Both the broker and the installed state must agree on the digest, and the version must
        // match too. The comparisons are ordinal, so a difference in case alone counts as a
        // mismatch.
        if (!broker.IsAuthoritative(contribution.PackageId, contribution.PackageDigest) ||
            !string.Equals(authority.State.PackageDigest, contribution.PackageDigest, StringComparison.Ordinal) ||
            !string.Equals(authority.State.Version, contribution.PackageVersion, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("middleware_digest_not_active");
        }
        var declaration = InstalledContributionInvoker.Declaration(
            authority,
            "messageMiddleware",
            contribution.ContributionId);
        // A hook removed from the declaration after the contribution was resolved is caught here.
        var hooks = InstalledMessageMiddlewareResolver.ParseHooks(declaration);
        if (!hooks.Contains(operation))
        {
            throw new InvalidOperationException("middleware_hook_revoked");
        }
        // JsonElement.GetProperty throws if the declaration has no "component" property; a JSON
        // null yields a null id, which falls through to the unavailable error below.
        var componentId = declaration.GetProperty("component").GetString();
        var component = componentId is null ? null : authority.ComponentFor(componentId);
        var installedComponent = componentId is null
            ? null
            : authority.State.Components.SingleOrDefault(item => item.ComponentId == componentId);
        // The component must be enabled, run on the local server and target exactly the
        // contribution world string shown.
        if (component is null || installedComponent is null || !installedComponent.Enabled ||
            !InstalledMessageMiddlewareResolver.IsLocalServer(installedComponent) ||
            !string.Equals(
                component.World,
                "dramenex:contribution/contribution@1.0.0",
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException("middleware_component_unavailable");
        }
        // Entitlement is checked per calling context, after the package-level checks pass.
        if (!await entitlement.IsEntitledAsync(
                context, contribution.PackageId, contribution.PackageDigest, contribution.ContributionId,
                cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException("application-not-entitled");
        }
        // The template combines the package's declared capabilities with those accepted at
        // install. The resolver then narrows them to this context.
        var snapshot = InstalledPackageBundles.Build(authority);
        var template = new InstalledCapabilityTemplate(
            contribution.PackageId,
            contribution.PackageDigest,
            contribution.ContributionId,
            snapshot.Declared,
            snapshot.InstallAccepted);
        var bundle = await capabilities.ResolveAsync(context, template, cancellationToken).ConfigureAwait(false);
        foreach (var required in RequiredPermissions(operation))
        {
            DemandPermission(bundle, context, required);
        }
        return bundle;
    }

    /// <summary>
    /// For example, BeforeProviderRequest needs both message.content.read and
    /// message.input.transform, while ProviderCompleted needs only message.metadata.read. Any other
    /// enum value throws ArgumentOutOfRangeException.
    /// </summary>
    private static IReadOnlyList<string> RequiredPermissions(MessageMiddlewareOperation operation) =>
        operation switch
        {
            MessageMiddlewareOperation.CommittedInput or MessageMiddlewareOperation.ProviderCompleted =>
                ["message.metadata.read"],
            MessageMiddlewareOperation.BeforeProviderRequest => ["message.content.read", "message.input.transform"],
            MessageMiddlewareOperation.TransformAssistantResponse => ["message.content.read", "message.output.transform"],
            _ => throw new ArgumentOutOfRangeException(nameof(operation)),
        };

    private static void DemandPermission(
        CapabilityBundle bundle,
        ExtensionExecutionContext context,
        string permission)
    {
        if (!HasPermission(bundle, context, permission))
        {
            throw new InvalidOperationException("middleware_grant_missing");
        }
    }

    /// <summary>
    /// The context is passed along so a grant is judged for the current caller, not only for the
    /// package.
    /// </summary>
    private static bool HasPermission(
        CapabilityBundle bundle,
        ExtensionExecutionContext context,
        string permission) => InstalledMessageMiddlewareResolver.HasCurrentGrant(bundle, context, permission);

    private static JsonElement RemoveObserverContent(
        JsonElement request,
        MessageMiddlewareOperation operation)
    {
        // Every part of every message keeps its position and other fields; only Text becomes null.
        static MessageMiddlewareConversation Strip(MessageMiddlewareConversation conversation) => conversation with
        {
            Messages = conversation.Messages.Select(message => message with
            {
                Parts = message.Parts.Select(part => part with { Text = null }).ToArray(),
            }).ToArray(),
        };
        // Names are matched as camelCase and case-sensitively, so a differently cased property
        // stays unbound. A JSON null request throws "middleware_request_invalid".
        var decoded = request.Deserialize<MessageMiddlewareRequest>(new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = false,
        }) ?? throw new InvalidOperationException("middleware_request_invalid");
        // CommittedInput strips only the committed message. Any other operation strips only the
        // completion response, leaving other fields as sent.
        var bounded = operation == MessageMiddlewareOperation.CommittedInput
            ? decoded with
            {
                CommittedMessage = decoded.CommittedMessage is null
                    ? null
                    : decoded.CommittedMessage with
                    {
                        Parts = decoded.CommittedMessage.Parts?.Select(part => part with { Text = null }).ToArray(),
                    },
            }
            : decoded with
            {
                Completion = decoded.Completion is null
                    ? null
                    : decoded.Completion with
                    {
                        Response = decoded.Completion.Response is null ? null : Strip(decoded.Completion.Response),
                    },
            };
        // The same camelCase policy is used on the way out, so the guest sees the field names it
        // would have received unstripped.
        return JsonSerializer.SerializeToElement(
            bounded,
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
    }
}
