using System.Runtime.CompilerServices;
using System.Text.Json;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Llm;
using Dramenex.Extensions.Broker;

namespace Dramenex.ExtensionHost;

/// <summary>
/// An installed Wasm LLM component, reached through the extension host session of its binding.
/// Every call re-checks the installed identity, entitlement and grants, like WasmStorageProvider.
/// The bound secret reaches the guest only as a broker lease handle, never as its value.
/// </summary>
public sealed class WasmLlmProvider(WasmLlmBinding binding, ExtensionExecutionContext context)
    : IDramenexLlmProvider, IDramenexLlmAccountStatusProvider, IHostBoundLlmProvider
{
    private readonly WasmLlmBinding _binding = binding ?? throw new ArgumentNullException(nameof(binding));
    private readonly ExtensionExecutionContext _context = context ?? throw new ArgumentNullException(nameof(context));
    private LlmSecretLease _lease = LlmSecretLease.Empty;

    public void BindHost(LlmSecretLease lease) => _lease = lease ?? LlmSecretLease.Empty;

    public async Task<ProviderDescriptor> DescribeAsync(CancellationToken cancellationToken = default)
    {
        var raw = await InvokeAsync("describe", null, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<ProviderDescriptor>(raw, HostProtocol.Json)
            ?? throw new InvalidOperationException("invalid_provider_descriptor");
    }

    public async Task<ConfigurationReport> ValidateConfigurationAsync(string configJson, CancellationToken cancellationToken = default)
    {
        var raw = await InvokeAsync("validate-configuration", string.IsNullOrWhiteSpace(configJson) ? "{}" : configJson,
            cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<ConfigurationReport>(raw, HostProtocol.Json)
            ?? new ConfigurationReport(false, ["invalid_configuration_report"]);
    }

    public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken cancellationToken = default)
    {
        var raw = await InvokeAsync("list-models", null, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<string[]>(raw, HostProtocol.Json) ?? [];
    }

    /// <summary>
    /// Streams the guest's provider events. An item that is not a provider event ends the stream
    /// with the codec's failure event.
    /// </summary>
    public async IAsyncEnumerable<ProviderEvent> StartAsync(string requestJson, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (session, bundle) = await OpenSessionAsync(cancellationToken).ConfigureAwait(false);
        using (session)
        {
            await foreach (var item in session.StreamPromptEventsAsync(requestJson, 0, cancellationToken, HostInvoke(), bundle)
                .ConfigureAwait(false))
            {
                if (LlmEventCodec.TryParse(item, out var ev, out var failure))
                {
                    yield return ev;
                    continue;
                }
                yield return failure!;
                yield break;
            }
        }
    }

    public async Task<LlmAccountStatusCapabilities> DescribeAccountStatusAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_binding.AccountStatusInterfaceVersion)) return new LlmAccountStatusCapabilities([]);
        var raw = await InvokeAsync("describe-account-status", null, cancellationToken).ConfigureAwait(false);
        return WasmLlmAccountStatusProtocol.ParseCapabilities(raw);
    }

    public async Task<LlmAccountStatusSnapshot> ReadAccountStatusAsync(LlmAccountStatusContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        var raw = await InvokeAsync("read-account-status", JsonSerializer.Serialize(context, HostProtocol.Json),
            cancellationToken).ConfigureAwait(false);
        return WasmLlmAccountStatusProtocol.ParseSnapshot(raw, _binding.ImplementationId, context);
    }

    /// <summary>Same secret shapes the storage provider refuses to pass on.</summary>
    internal static bool LooksLikeSecret(string? value) =>
        !string.IsNullOrEmpty(value)
        && (value.Contains("sk-", StringComparison.OrdinalIgnoreCase)
            || value.Contains("Bearer ", StringComparison.Ordinal)
            || value.Contains("access_token", StringComparison.OrdinalIgnoreCase)
            || value.Contains("token=", StringComparison.OrdinalIgnoreCase)
            || SecretRedaction.ContainsSecretMaterial(value));

    private async Task<string> InvokeAsync(string operation, string? payload, CancellationToken cancellationToken)
    {
        var (session, bundle) = await OpenSessionAsync(cancellationToken).ConfigureAwait(false);
        using (session)
        {
            IProviderInvocationContextLease? providerContext = null;
            try
            {
                if (_binding.ProviderInvocationContextIssuer is { } issuer)
                {
                    providerContext = await issuer.AcquireAsync(bundle ?? CapabilityBundle.Empty,
                        _context with { IdentitySource = "host" }, cancellationToken).ConfigureAwait(false);
                    if (providerContext.CapabilityGrantGeneration <= 0)
                        throw new InvalidOperationException("provider_context_generation_invalid");
                }
                return await session.InvokeLlmAsync(operation, cancellationToken, payload, HostInvoke(providerContext), bundle)
                    .ConfigureAwait(false);
            }
            finally
            {
                if (providerContext is not null) await providerContext.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private async Task<(ExtensionHostSession Session, CapabilityBundle? Bundle)> OpenSessionAsync(CancellationToken cancellationToken)
    {
        EnsureInstalledWasmAuthority();
        if (!await _binding.Entitlement.IsEntitledAsync(_context, _binding.PackageId, _binding.Digest, _binding.ContributionId,
                cancellationToken).ConfigureAwait(false))
            throw new UnauthorizedAccessException("application-not-entitled");
        var bundle = _binding.Capabilities is { } resolver && _binding.Bundle is not null
            ? await resolver.ResolveAsync(_context, new InstalledCapabilityTemplate(_binding.PackageId, _binding.Digest,
                _binding.ContributionId, _binding.Bundle, _binding.InstallAccepted), cancellationToken).ConfigureAwait(false)
            : _binding.Bundle;
        var session = await _binding.Supervisor.GetSessionAsync(_context.AccountId, _context.SessionId ?? "", _binding.PackageId,
            _binding.PackageVersion, cancellationToken, bundle).ConfigureAwait(false);
        return (session, bundle);
    }

    private InvokeContextMessage HostInvoke(IProviderInvocationContextLease? providerContext = null)
    {
        var handles = new Dictionary<string, string>(_context.ResourceHandles, StringComparer.Ordinal);
        // The secret value goes to the broker's lease store; the guest gets only the handle.
        if (_binding.Supervisor.Broker is ExtensionCapabilityBroker broker &&
            _lease.TryGet(_binding.SecretHandle, out var secret))
            handles[_binding.SecretHandle] = broker.Secrets.Issue(_binding.PackageId, _context.AccountId, _binding.SecretHandle, secret);
        return new InvokeContextMessage
        {
            IdentitySource = "host",
            ExtensionId = _binding.PackageId,
            AccountId = _context.AccountId,
            ContributionId = _binding.ContributionId,
            PackageDigest = _binding.Digest,
            ProviderAccountId = string.IsNullOrWhiteSpace(_lease.Scope) ? null : _lease.Scope,
            CallingApplicationId = _context.CallingApplicationId,
            CallingPrincipalKind = _context.CallingPrincipalKind,
            CallingPrincipalId = _context.CallingPrincipalId,
            InvocationKind = _context.InvocationKind,
            SessionId = _context.SessionId,
            InvocationId = _context.InvocationId,
            ProviderContextJson = providerContext?.ProviderContextJson,
            CapabilityGrantGeneration = providerContext?.CapabilityGrantGeneration ?? _context.CapabilityGrantGeneration,
            ResourceHandles = handles,
            Budgets = _binding.Supervisor.DefaultBudgets,
        };
    }

    private void EnsureInstalledWasmAuthority()
    {
        if (!_context.HasCompleteInstalledNativeServiceIdentity
            || !string.Equals(_context.ExtensionId, _binding.PackageId, StringComparison.Ordinal)
            || !string.Equals(_context.PackageDigest, _binding.Digest, StringComparison.Ordinal)
            || !string.Equals(_context.ContributionId, _binding.ContributionId, StringComparison.Ordinal))
            throw new MissingInstalledWasmIdentityException();
        if (_binding.Supervisor.Broker is { } broker && !broker.IsAuthoritative(_binding.PackageId, _binding.Digest))
            throw new InvalidOperationException("authorization-ticket-stale");
    }
}
