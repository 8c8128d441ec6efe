/*
 * Declares the contracts for installed extensions: contribution OAuth, semantic validation of
 * configuration, per-account grants of events and capabilities, sidecar processes that deliver
 * events, invocation of installed contributions, and MCP observation. The sidecar manager builds
 * on the event session contract. It adds eviction and admission by package, account and grant,
 * plus idle reaping and crash handling.
 */
using System.Text.Json;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Extensions;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Events;
using Dramenex.Extensions.Broker;

namespace Dramenex.Code.Server;

internal interface IContributionOAuthBroker
{
    ContributionOAuthStartResult Start(ContributionOAuthStartRequest request);
    /// <summary>
    /// Exchange and TryGetPending both key a pending flow on the OAuth state together with the
    /// account id. Refresh passes the original start request along with the refresh token.
    /// </summary>
    ContributionOAuthTokenSet Exchange(string state, string code, string accountId);
    ContributionOAuthTokenSet Refresh(string refreshToken, ContributionOAuthStartRequest request);
    bool TryGetPending(string state, string accountId, out ContributionOAuthStartRequest request);
}
internal interface IContributionSemanticValidator { Task<IReadOnlyList<SemanticConfigurationDiagnostic>> ValidateAsync(SemanticConfigurationRequest request, CancellationToken cancellationToken = default); }
/// <summary>
/// Has the same signature as IContributionSemanticValidator, so either one can validate a
/// SemanticConfigurationRequest.
/// </summary>
internal interface IContributionValidateConfigurationGuest { Task<IReadOnlyList<SemanticConfigurationDiagnostic>> ValidateAsync(SemanticConfigurationRequest request, CancellationToken cancellationToken = default); }

internal interface IExtensionAccountGrantStore
{
    Task<CellExtensionAccountGrant> GrantCapabilityAsync(ExtensionCapabilityGrantWrite write, CancellationToken cancellationToken = default);
    Task<int> RevokeCapabilityAsync(string accountId, string packageId, string digest, string capability, string contributionId, string revokedBy, string reason, CancellationToken cancellationToken = default);
    Task<CellExtensionAccountGrant> GrantAsync(ExtensionAccountGrantWrite write, CancellationToken cancellationToken = default);
    /// <summary>
    /// applicationId comes after cancellationToken, so it can be passed only by name or
    /// positionally after an explicit token.
    /// </summary>
    Task<int> RevokeAsync(string accountId, string packageId, string? digest = null, string? eventType = null, string? contributionId = null, CancellationToken cancellationToken = default, string? applicationId = null);
    Task<int> RevokeAccountAsync(string accountId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CellExtensionAccountGrant>> ListAsync(string? accountId = null, string? packageId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Time is passed in as a long now, here and in HasActiveGrant, so the caller supplies the
    /// clock.
    /// </summary>
    Task<int> SweepExpiredAsync(long now, CancellationToken cancellationToken = default);
    /// <summary>
    /// HasActiveGrant is synchronous, unlike ListAsync, so a grant can be checked without awaiting.
    /// </summary>
    bool HasActiveGrant(string accountId, string packageId, string digest, string eventType, long now, string? contributionId = null);
    void EnableAccount(string accountId);
}
internal interface IExtensionCapabilityGrantReader { Task<IReadOnlyList<CellExtensionAccountGrant>> ListActiveAsync(string accountId, string packageId, string packageDigest, string contributionId, long now, CancellationToken cancellationToken = default); }
internal interface IExtensionEventComponentResolver { bool TryResolve(ExtensionEventDeliveryTarget target, out ExtensionEventComponentBinding binding); }
/// <summary>
/// invoke is optional and follows the token, so a caller passes it by name or after an explicit
/// token.
/// </summary>
internal interface IExtensionEventSidecarSessions { Task<HandlerResult> InvokeAsync(ExtensionEventDeliveryTarget target, ExtensionEventComponentBinding binding, ExtensionEventEnvelope envelope, CancellationToken cancellationToken, InvokeContextMessage? invoke = null); }
/// <summary>
/// EvictAccount and AdmitAccount are a matching pair, as are EvictPackageGrant and
/// AdmitPackageGrant, each keyed the same way; EvictPackage has no admit counterpart.
/// </summary>
internal interface IExtensionSidecarProcessManager : IExtensionEventSidecarSessions, IAsyncDisposable
{
    int ProcessCount { get; }
    void EvictPackage(string packageId, string digest);
    void EvictAccount(string accountId);
    void AdmitAccount(string accountId);
    void EvictPackageGrant(string accountId, string packageId, string digest);
    void AdmitPackageGrant(string accountId, string packageId, string digest);
    void ReapIdle();
    Task CrashAsync(string digest, CancellationToken cancellationToken = default);
}

internal interface IInstalledBackgroundServiceCatalog { IReadOnlyList<InstalledBackgroundService> ListScheduled(); }
public interface IInstalledContributionInvoker
{
    Task<IAsyncDisposable> PrepareAsync(string packageId, string contributionId, string kind, ExtensionExecutionContext context, CancellationToken cancellationToken = default, string? expectedPackageDigest = null);
    Task<IReadOnlyList<InstalledContributionTool>> ListToolsAsync(ExtensionExecutionContext context, CancellationToken cancellationToken = default);
    /// <summary>
    /// The IAsyncDisposable from PrepareAsync can be passed as preparation to InvokeAsync, and the
    /// caller owns it and must dispose it. Both calls accept an optional expectedPackageDigest.
    /// </summary>
    Task<JsonElement> InvokeAsync(string packageId, string contributionId, string kind, JsonElement input, ExtensionExecutionContext context, CancellationToken cancellationToken = default, string? expectedPackageDigest = null, int? maximumResults = null, IAsyncDisposable? preparation = null, InstalledContributionInvocationMaterial? invocationMaterial = null);
}
internal interface IInstalledInvocationConfigurationReader { Task<ContributionInvocationConfiguration> ReadAsync(ExtensionExecutionContext context, CancellationToken cancellationToken); }
internal interface IMcpCollectionObserver { Task<McpObservationPage> ObserveAsync(McpObservationRequest request, CancellationToken cancellationToken = default); }
