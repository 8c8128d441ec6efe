using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace Dramenex.Code.Server;

internal sealed class ExecutionTargetRegistry
{
    private readonly ExecutionEnvironmentStore _environments;
    private readonly Dictionary<string, IExecutionTargetProvider> _providers;

    public ExecutionTargetRegistry(IEnumerable<IExecutionTargetProvider> providers, ExecutionEnvironmentStore environments)
    {
        this._environments = environments;
        // ToDictionary throws if two providers report the same Kind, so kinds must be unique at
        // construction.
        this._providers = providers.ToDictionary(static provider => provider.Kind, StringComparer.Ordinal);
    }

    public IReadOnlyCollection<string> RegisteredKinds => this._providers.Keys;
    public IExecutionTargetProvider? TryGet(string kind) => this._providers.TryGetValue(kind, out var provider) ? provider : null;
    public IExecutionTargetProvider Require(string kind) => this.TryGet(kind) ?? throw new ExecutionTargetException("unknown_target_kind", $"No execution-target provider is registered for kind '{kind}'.", StatusCodes.Status422UnprocessableEntity);
    public void RequireCapability(ExecutionTargetDescriptor target, string capability)
    {
        // Capability is checked before liveness, so an offline target that lacks the capability
        // reports 422 unsupported_operation rather than 503.
        if (!target.Capabilities.Contains(capability)) throw new ExecutionTargetException("unsupported_operation", $"Target '{target.TargetId}' kind '{target.Kind}' does not advertise '{capability}'.", StatusCodes.Status422UnprocessableEntity);
        if (!target.Online) throw new ExecutionTargetException("target_offline", $"Target '{target.TargetId}' is offline.", StatusCodes.Status503ServiceUnavailable);
    }

    public async Task<IReadOnlyList<ExecutionTargetDescriptor>> DiscoverAsync(string accountId, IReadOnlyCollection<string> machineIds, bool includeBrowser, CancellationToken cancellationToken = default)
    {
        var discovered = new Dictionary<string, ExecutionTargetDescriptor>(StringComparer.Ordinal);
        // Stored environments are written first with the indexer and providers use TryAdd, so on a
        // duplicate id the stored environment's descriptor wins over a provider's.
        foreach (var environment in await this._environments.ListAsync(accountId, machineIds, includeBrowser, cancellationToken).ConfigureAwait(false)) discovered[environment.Id] = this.Describe(accountId, environment);
        foreach (var provider in this._providers.Values)
            foreach (var target in await provider.DiscoverAsync(accountId, cancellationToken).ConfigureAwait(false)) discovered.TryAdd(target.TargetId, target with { AccountId = accountId });
        return [.. discovered.Values];
    }

    public async Task<ExecutionTargetDescriptor> ResolveAsync(string accountId, string targetOrAliasId, string requiredCapability, CancellationToken cancellationToken = default)
    {
        var target = await this.TryResolveAsync(accountId, targetOrAliasId, cancellationToken).ConfigureAwait(false) ?? throw new ExecutionTargetException("target_not_found", "No execution target matches the supplied id.", StatusCodes.Status404NotFound);
        this.RequireCapability(target, requiredCapability);
        return target;
    }

    public async Task<ExecutionTargetDescriptor?> TryResolveAsync(string accountId, string targetOrAliasId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(targetOrAliasId)) return null;
        var id = targetOrAliasId.Trim();
        // Lookup order is environment id, then machine id, then providers, with the first match
        // returned.
        if (await this._environments.FindAsync(accountId, id, cancellationToken).ConfigureAwait(false) is { } environment) return this.Describe(accountId, environment);
        // A machine id resolves only to that machine's first "host" environment. A machine with
        // none falls through to the providers.
        if (await this._environments.HasMachineAsync(accountId, id, cancellationToken).ConfigureAwait(false))
        {
            if ((await this._environments.ListForMachineAsync(accountId, id, cancellationToken).ConfigureAwait(false)).FirstOrDefault(static item => item.Kind == "host") is { } machineEnvironment)
                return this.Describe(accountId, machineEnvironment);
        }
        // Providers are asked one by one, and the first non-null answer wins.
        foreach (var provider in this._providers.Values)
            if (await provider.GetAsync(accountId, id, cancellationToken).ConfigureAwait(false) is { } target) return target with { AccountId = accountId };
        return null;
    }

    public ExecutionTargetGrantBinding BindGrant(ExecutionTargetDescriptor target)
    {
        var provider = this.TryGet(target.Kind);
        // If no provider is registered for the kind, the binding uses the target id as the
        // environment id, always requires the writer fence and allows only "session.accept".
        return provider?.BindGrant(target) ?? new ExecutionTargetGrantBinding(
            target.TargetId, target.Kind, target.MachineId, target.ExecutionEnvironmentId ?? target.TargetId, RequiresWriterFence: true,
            new HashSet<string>(StringComparer.Ordinal) { "session.accept" });
    }

    public async Task<IExecutionTargetSession> OpenSessionAsync(ExecutionTargetDescriptor target, string requiredCapability, CancellationToken cancellationToken = default)
    {
        this.RequireCapability(target, requiredCapability);
        // The capability check runs before the provider lookup, so a missing provider is only
        // reported for targets that already pass it.
        var provider = this.TryGet(target.Kind) ?? throw new ExecutionTargetException("unknown_target_kind", $"No execution-target provider is registered for kind '{target.Kind}'.", StatusCodes.Status422UnprocessableEntity);
        return await provider.OpenSessionAsync(target, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Error body shape is { ok: false, error: Code, detail: Message }, with the exception's own
    /// status code.
    /// </summary>
    internal static IResult ToHttpResult(ExecutionTargetException exception) => Results.Json(new { ok = false, error = exception.Code, detail = exception.Message }, statusCode: exception.StatusCode);

    internal ExecutionTargetDescriptor Describe(string accountId, ExecutionEnvironmentSnapshot environment)
    {
        var provider = this.TryGet(environment.Kind);
        // An environment whose kind has no provider gets an empty capability set and transport
        // "unknown", so RequireCapability always rejects it.
        return ExecutionTargetMapping.From(accountId, environment, provider?.Capabilities ?? new HashSet<string>(StringComparer.Ordinal), provider?.TransportProtocol ?? "unknown");
    }
}
