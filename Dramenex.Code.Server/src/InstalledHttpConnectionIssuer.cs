using System.Net;
using System.Text.Json;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Broker;

namespace Dramenex.Code.Server;

/// <summary>
/// Host-approved local HTTP connections (http.connection) of installed contributions. An account
/// approves a named loopback endpoint for one package contribution; each invocation then gets
/// broker handles for the approved endpoints, carried in its provider context as "endpoints".
/// Approvals are kept in &lt;home&gt;/extensions/http-connections.json.
/// </summary>
internal sealed class InstalledHttpConnectionIssuer(
    InstalledContributionInvocationOptions options,
    IExtensionCapabilityBroker broker) : IProviderInvocationContextIssuer
{
    private const int MaxConnectionsPerContribution = 16;
    private static long s_generation;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<(string, string, string), int> _activeLeases = [];

    private sealed record Approval(
        string AccountId, string PackageId, string ContributionId, string Name,
        string BaseUrl, string[] Methods, string[] Paths);

    private string StorePath => Path.Combine(options.HomeDirectory, "extensions", "http-connections.json");

    public async Task<IReadOnlyList<HttpConnectionView>> ListAsync(
        string packageId, string contributionId, ExtensionExecutionContext context, CancellationToken ct)
    {
        var approvals = await ReadAsync(ct).ConfigureAwait(false);
        return approvals
            .Where(item => Matches(item, context.AccountId, packageId, contributionId))
            .Select(item => new HttpConnectionView(item.Name, item.BaseUrl, item.Methods, item.Paths, true))
            .ToArray();
    }

    public async Task ApproveAsync(
        HttpConnectionApprovalRequest request, ExtensionExecutionContext context, int localPort, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.PackageId) || string.IsNullOrWhiteSpace(request.ContributionId) ||
            string.IsNullOrWhiteSpace(request.Name) || request.Name.Length > 64 ||
            request.Name.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('_' or '-' or '.')))
            throw new InvalidOperationException("http_connection_invalid");
        // Only loopback http(s) endpoints with no query, fragment or user info can be approved.
        if (!Uri.TryCreate(request.BaseUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") || !string.IsNullOrEmpty(uri.UserInfo) ||
            uri.Query.Length > 0 || uri.Fragment.Length > 0 ||
            !(uri.IsLoopback || (IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address) && IPAddress.IsLoopback(address))))
            throw new InvalidOperationException("http_connection_not_local");
        // The host's own listener is never a connection target: a guest would reach the host API.
        if (uri.Port == localPort)
            throw new InvalidOperationException("http_connection_host_port");
        var methods = (request.Methods ?? []).Select(method => method.ToUpperInvariant()).Distinct().ToArray();
        if (methods.Any(method => method is not ("GET" or "HEAD" or "POST" or "PUT" or "PATCH" or "DELETE")))
            throw new InvalidOperationException("http_connection_invalid");
        var paths = (request.Paths ?? []).ToArray();
        if (paths.Any(path => !path.StartsWith('/')))
            throw new InvalidOperationException("http_connection_invalid");
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var approvals = (await ReadAsync(ct).ConfigureAwait(false)).ToList();
            approvals.RemoveAll(item => Matches(item, context.AccountId, request.PackageId, request.ContributionId) &&
                                        item.Name == request.Name);
            if (approvals.Count(item => Matches(item, context.AccountId, request.PackageId, request.ContributionId)) >=
                MaxConnectionsPerContribution)
                throw new InvalidOperationException("http_connection_limit");
            approvals.Add(new Approval(context.AccountId, request.PackageId, request.ContributionId, request.Name,
                uri.AbsoluteUri, methods, paths));
            await WriteAsync(approvals, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task RevokeAsync(
        string packageId, string contributionId, string name, ExtensionExecutionContext context, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var approvals = (await ReadAsync(ct).ConfigureAwait(false)).ToList();
            if (approvals.RemoveAll(item => Matches(item, context.AccountId, packageId, contributionId) && item.Name == name) == 0)
                throw new InvalidOperationException("http_connection_not_found");
            await WriteAsync(approvals, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
        // Handles already issued for this package and account stop resolving.
        if (broker is ExtensionCapabilityBroker concrete)
            concrete.LocalHttpEndpoints.RevokeGrant(context.AccountId, packageId, null);
    }

    public async Task<IProviderInvocationContextLease> AcquireAsync(
        CapabilityBundle bundle, ExtensionExecutionContext context, CancellationToken cancellationToken)
    {
        var generation = Interlocked.Increment(ref s_generation);
        var endpoints = new Dictionary<string, object>(StringComparer.Ordinal);
        (string, string, string)? key = null;
        if (bundle.TryFindDeclaration("http.connection", out _) && broker is ExtensionCapabilityBroker concrete &&
            context.ExtensionId is { } packageId && context.PackageDigest is { } digest)
        {
            var approvals = (await ReadAsync(cancellationToken).ConfigureAwait(false))
                .Where(item => Matches(item, context.AccountId, packageId, context.ContributionId ?? ""))
                .ToArray();
            if (approvals.Length > 0)
            {
                key = (context.AccountId, packageId, digest);
                lock (_activeLeases) _activeLeases[key.Value] = _activeLeases.GetValueOrDefault(key.Value) + 1;
                foreach (var approval in approvals)
                {
                    var uri = new Uri(approval.BaseUrl);
                    // Loopback only: the address is pinned, so no DNS lookup happens at request time.
                    IPAddress[] pinned = IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address)
                        ? [address]
                        : [IPAddress.Loopback, IPAddress.IPv6Loopback];
                    var info = concrete.LocalHttpEndpoints.Grant(context.AccountId, packageId, digest,
                        new ApprovedLocalHttpEndpoint(approval.Name, approval.BaseUrl,
                            new HashSet<string>(approval.Methods, StringComparer.OrdinalIgnoreCase),
                            new HashSet<string>(approval.Paths, StringComparer.Ordinal), pinned));
                    endpoints[info.Name] = new { handle = info.Handle, baseUrl = info.BaseUrl };
                }
            }
        }
        var json = JsonSerializer.Serialize(new { endpoints });
        return new Lease(this, key, generation, json);
    }

    private void Release((string AccountId, string PackageId, string Digest) key)
    {
        lock (_activeLeases)
        {
            var count = _activeLeases.GetValueOrDefault(key) - 1;
            if (count > 0) { _activeLeases[key] = count; return; }
            _activeLeases.Remove(key);
        }
        // The last invocation of this package for the account releases its endpoint handles.
        if (broker is ExtensionCapabilityBroker concrete)
            concrete.LocalHttpEndpoints.RevokeGrant(key.AccountId, key.PackageId, key.Digest);
    }

    private static bool Matches(Approval item, string accountId, string packageId, string contributionId) =>
        item.AccountId == accountId && item.PackageId == packageId && item.ContributionId == contributionId;

    private async Task<IReadOnlyList<Approval>> ReadAsync(CancellationToken ct)
    {
        if (!File.Exists(StorePath)) return [];
        await using var stream = File.OpenRead(StorePath);
        return await JsonSerializer.DeserializeAsync<List<Approval>>(stream, cancellationToken: ct).ConfigureAwait(false) ?? [];
    }

    private async Task WriteAsync(IReadOnlyList<Approval> approvals, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        var temporary = StorePath + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(approvals), ct).ConfigureAwait(false);
        File.Move(temporary, StorePath, overwrite: true);
    }

    private sealed class Lease(
        InstalledHttpConnectionIssuer owner, (string, string, string)? key, long generation, string json)
        : IProviderInvocationContextLease
    {
        private int _disposed;
        public long CapabilityGrantGeneration { get; } = generation;
        public string? ProviderContextJson { get; } = json;

        public ValueTask DisposeAsync()
        {
            if (key is { } held && Interlocked.Exchange(ref _disposed, 1) == 0) owner.Release(held);
            return ValueTask.CompletedTask;
        }
    }
}
