using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Resolves the native-work binding of a target scope for the signed-in machine: asks the server
/// (through <see cref="ExecutionNativeHttpTransport"/>) for the scope's binding and, when it is
/// ready, binds the worker to a transport pinned to that binding generation.
/// </summary>
public sealed class ExecutionNativeMachineBindingSource : IDurableNativeExecutionBindingSource
{
    private readonly ServerAuthTokenSource _credentials;
    private readonly SettingsStore _settings;
    private readonly IHttpClientFactory _httpFactory;
    private readonly IOptions<DramenexOptions> _options;
    private readonly DramenexPaths _paths;

    public ExecutionNativeMachineBindingSource(
        ServerAuthTokenSource credentials,
        SettingsStore settings,
        IHttpClientFactory httpFactory,
        IOptions<DramenexOptions> options,
        DramenexPaths paths)
    {
        _credentials = credentials;
        _settings = settings;
        _httpFactory = httpFactory;
        _options = options;
        _paths = paths;
    }

    public async Task<DurableNativeExecutionBindingResolution> ResolveAsync(
        DurableNativeExecutionTargetScope authenticatedScope,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authenticatedScope);
        cancellationToken.ThrowIfCancellationRequested();
        // Without machine credentials no request is made, and the reason says a signed-in machine
        // is needed.
        if (await _credentials.GetCredentialsAsync(cancellationToken).ConfigureAwait(false) is null)
        {
            return DurableNativeExecutionBindingResolution.Unavailable(DurableNativeExecutionBindingReason.AuthenticatedMachineRequired);
        }
        try
        {
            // The first transport has no generation, so it can only look the binding up. The
            // worker gets a second transport pinned to the generation this lookup returns.
            var lookup = CreateTransport(authenticatedScope, null);
            var binding = await lookup.ResolveBindingAsync(cancellationToken).ConfigureAwait(false);
            // A binding that is not ready is reported without a reason.
            if (!binding.Ready)
            {
                return DurableNativeExecutionBindingResolution.Unavailable();
            }
            var bound = CreateTransport(authenticatedScope, binding.BindingGeneration);
            // Each target gets its own work directory under the daemon home, e.g.
            // <home>/native-work/<TargetId>.
            var options = new DurableNativeExecutionWorkerOptions(
                Path.Combine(_paths.HomeDir, "native-work", authenticatedScope.TargetId),
                new HashSet<string>(StringComparer.Ordinal),
                MachineBindingGeneration: binding.BindingGeneration,
                // The target's isolation as the cell's policy names it is the binding the pinned start uses.
                IsolationBinding: binding.TargetPolicy is { IsolationProfile.Length: > 0 } policy
                    ? new ExecutionNativeIsolationBinding(policy.IsolationProfile, policy.IsolationPolicyRevision, policy.IsolationCapabilityDigest)
                    : null,
                ContainerImageDigest: binding.TargetPolicy?.ContainerImageDigest);
            // One pinned transport fills both transport roles of the binding.
            return DurableNativeExecutionBindingResolution.Ready(new DurableNativeExecutionWorkerBinding(
                authenticatedScope, binding.BindingGeneration, bound, bound, options, BindingGeneration: binding.BindingGeneration));
        }
        catch (Exception ex) when (ex is HttpRequestException or ExecutionNativeMachineTransportException or ExecutionNativeMachineProtocolException)
        {
            return DurableNativeExecutionBindingResolution.Unavailable();
        }
    }

    private ExecutionNativeHttpTransport CreateTransport(DurableNativeExecutionTargetScope scope, string? bindingGeneration) => new(
        _httpFactory.CreateClient(ExecutionNativeHttpTransport.HttpClientName),
        async ct => await _credentials.GetCredentialsAsync(ct).ConfigureAwait(false)
            ?? throw new ExecutionNativeMachineTransportException("machine_credentials_required"),
        async ct => (await _settings.ReadAsync(ct).ConfigureAwait(false)).MachineId
            ?? throw new ExecutionNativeMachineTransportException("machine_id_required"),
        new Uri(new Uri(_options.Value.EffectiveServerUrl).GetLeftPart(UriPartial.Authority) + "/"),
        scope,
        bindingGeneration);

    /// <summary>The server origin native work talks to: an absolute http(s) URL with no path, query or credentials.</summary>
    internal static Uri RequireServerOrigin(Uri serverOrigin)
    {
        ArgumentNullException.ThrowIfNull(serverOrigin);
        if (!serverOrigin.IsAbsoluteUri
            || serverOrigin.Scheme is not ("http" or "https")
            || !string.IsNullOrEmpty(serverOrigin.UserInfo)
            || serverOrigin.AbsolutePath != "/"
            || !string.IsNullOrEmpty(serverOrigin.Query)
            || !string.IsNullOrEmpty(serverOrigin.Fragment))
        {
            throw new ArgumentException("native_machine_server_origin_invalid", nameof(serverOrigin));
        }
        return serverOrigin;
    }
}
