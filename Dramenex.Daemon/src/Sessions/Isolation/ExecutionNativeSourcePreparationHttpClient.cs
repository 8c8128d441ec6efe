using System.Net.Http.Headers;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// The HTTP client native source preparation talks to the server through (the authenticated
/// "ExecutionNativeMachine" client): the preparation authorization and the verified receipt go to
/// the server's source-preparation routes under the machine's target, the target's policy comes
/// from its native-work binding.
/// </summary>
public sealed class ExecutionNativeSourcePreparationHttpClient
{
    private readonly ServerAuthTokenSource _credentials;
    private readonly SettingsStore _settings;
    private readonly IOptions<DramenexOptions> _options;

    public ExecutionNativeSourcePreparationHttpClient(
        IHttpClientFactory httpFactory,
        ServerAuthTokenSource credentials,
        SettingsStore settings,
        IOptions<DramenexOptions> options)
    {
        // One named client serves the posts here and the binding lookups in
        // ResolveTargetPolicyAsync.
        Http = httpFactory.CreateClient("ExecutionNativeMachine");
        _credentials = credentials;
        _settings = settings;
        _options = options;
    }

    internal HttpClient Http { get; }

    private Uri ServerOrigin => new(new Uri(_options.Value.EffectiveServerUrl).GetLeftPart(UriPartial.Authority) + "/");

    internal async Task<ExecutionNativeSourcePreparationAuthorization> AuthorizeAsync(
        ExecutionNativeSourcePreparationRequest request,
        CancellationToken cancellationToken)
    {
        var body = await PostAsync(request.Scope.TargetId, "authorize", ExecutionNativeSourcePreparationProtocol.SerializeRequestJson(request), cancellationToken).ConfigureAwait(false);
        // The authorization is parsed against the request it answers and the current Unix time in
        // milliseconds.
        return ExecutionNativeSourcePreparationProtocol.ParseAuthorizationJson(body, request, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    internal async Task RecordEvidenceAsync(
        ExecutionNativeSourcePreparationEvidenceRefresh refresh,
        CancellationToken cancellationToken)
    {
        var json = ExecutionNativeSourcePreparationProtocol.SerializeEvidenceRefreshJson(refresh, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Only the success status matters; the response body is not used.
        await PostAsync(refresh.Request.Scope.TargetId, "evidence", json, cancellationToken).ConfigureAwait(false);
    }

    internal async Task<ExecutionNativeMachineTargetPolicy?> ResolveTargetPolicyAsync(
        DurableNativeExecutionTargetScope scope,
        CancellationToken cancellationToken)
    {
        // An unpinned transport (null generation) is enough here, since only the binding lookup is
        // made.
        var transport = new ExecutionNativeHttpTransport(
            Http,
            async ct => await _credentials.GetCredentialsAsync(ct).ConfigureAwait(false)
                ?? throw new ExecutionNativeMachineTransportException("machine_credentials_required"),
            async ct => (await _settings.ReadAsync(ct).ConfigureAwait(false)).MachineId
                ?? throw new ExecutionNativeMachineTransportException("machine_id_required"),
            ServerOrigin,
            scope,
            null);
        var binding = await transport.ResolveBindingAsync(cancellationToken).ConfigureAwait(false);
        // Null both when the binding is not ready and when a ready binding carries no policy.
        return binding.Ready ? binding.TargetPolicy : null;
    }

    private async Task<byte[]> PostAsync(string targetId, string operation, byte[] json, CancellationToken cancellationToken)
    {
        // Missing credentials fail before any request is built.
        var credentials = await _credentials.GetCredentialsAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new ExecutionNativeMachineTransportException("machine_credentials_required");
        // The target id is escaped into a single path segment, e.g. "a/b" becomes "a%2Fb".
        // Operation is "authorize" or "evidence".
        var uri = new Uri(ServerOrigin, $"v1/execution-native/daemon/{Uri.EscapeDataString(targetId)}/source-preparation/{operation}");
        using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new ByteArrayContent(json) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.AddDramenexAuthorization(credentials);
        using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Any non-success status throws, e.g. "source_preparation_authorize_refused". The body of
        // a refusal is not read.
        if (!response.IsSuccessStatusCode)
            throw new ExecutionNativeMachineTransportException("source_preparation_" + operation + "_refused");
        return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }
}
