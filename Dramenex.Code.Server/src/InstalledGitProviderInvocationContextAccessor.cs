/*
 * Two cooperating pieces tie installed WASM git providers to the host. The accessor keeps an
 * async-flowing chain of call scopes, each binding a verified actor to one connection and one
 * credential object, and `Require` hands that binding back only when the caller presents the same
 * provider, connection fields and credential instance. The factory builds an
 * `InstalledWasmGitProvider` only for an extension whose installed authority is a non-apm
 * "shipped-v2" package that has accepted the provider-registration capability and declares a
 * descriptor identical to the one requested. The factory also gives the provider the accessor and
 * a callback that re-checks the installed authority on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Dramenex.Auth;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Git;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>Binds an installed-WASM provider call to a verified, host-authorized account context.</summary>
internal sealed class InstalledGitProviderInvocationContextAccessor
{
    /// <summary>
    /// AsyncLocal makes each pushed scope follow the current async flow, so concurrent calls on
    /// other flows never see it.
    /// </summary>
    private readonly AsyncLocal<Scope?> _current = new();
    public IDisposable Push(
        AuthorizedAccountContext actor,
        GitProviderConnection connection,
        GitProviderCredentialProfile credentials)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(credentials);
        // All four identity fields must be present before a host execution context is built from
        // them, otherwise the call is refused.
        if (string.IsNullOrWhiteSpace(actor.AccountId)
            || string.IsNullOrWhiteSpace(actor.ApplicationId)
            || string.IsNullOrWhiteSpace(actor.PrincipalId)
            || string.IsNullOrWhiteSpace(actor.PrincipalKind))
            throw new MissingInstalledWasmIdentityException();
        // With provider "gh" and a blank integration account the id is "git-provider:gh:connect";
        // with account "a1" it is "git-provider:gh:a1".
        var operationId = "git-provider:" + connection.ProviderId + ":"
            + (string.IsNullOrWhiteSpace(connection.IntegrationAccountId) ? "connect" : connection.IntegrationAccountId);
        var executionActor = ExtensionExecutionContext.FromHost(
            actor.AccountId, actor.ApplicationId, actor.PrincipalKind, actor.PrincipalId,
            operationId, null, "contribution-invoke", null, "host");
        // Routing through the other overload applies its host-identity and synthetic-account
        // checks to this context too.
        return Push(executionActor, connection, credentials);
    }
    public IDisposable Push(
        ExtensionExecutionContext actor,
        GitProviderConnection connection,
        GitProviderCredentialProfile credentials)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(credentials);
        // Contexts without a host calling identity, or carrying a synthetic host account, cannot
        // open a scope.
        if (!actor.HasHostCallingIdentity || string.IsNullOrWhiteSpace(actor.AccountId)
            || ExtensionExecutionContext.IsSyntheticHostAccount(actor.AccountId))
            throw new MissingInstalledWasmIdentityException();
        // The value current at push time is captured so the lease can put it back on dispose,
        // which lets scopes nest.
        var previous = _current.Value;
        _current.Value = new Scope(actor, connection, credentials, previous);
        return new ScopeLease(this, previous);
    }
    public (ExtensionExecutionContext Actor, GitProviderConnection Connection, GitProviderCredentialProfile Credentials) Require(
        string providerId, GitProviderConnection connection, GitProviderCredentialProfile credentials)
    {
        var scope = _current.Value;
        // Credentials must be the very instance that was pushed; an equal copy fails. The
        // connection is matched field by field through SameConnection, and any mismatch or an
        // absent scope raises "provider_invocation_context_missing".
        if (scope is null || !string.Equals(scope.Connection.ProviderId, providerId, StringComparison.Ordinal)
            || !SameConnection(scope.Connection, connection) || !ReferenceEquals(scope.Credentials, credentials))
            throw new GitProviderException("provider_invocation_context_missing",
                "The installed provider call has no matching host-authorized account context.");
        return (scope.Actor, scope.Connection, scope.Credentials);
    }
    /// <summary>
    /// Four ordinal comparisons; a null Instance on both sides counts as equal, as does a null
    /// Instance against an Instance whose URL is null.
    /// </summary>
    private static bool SameConnection(GitProviderConnection left, GitProviderConnection right)
        => string.Equals(left.ProviderId, right.ProviderId, StringComparison.Ordinal)
            && string.Equals(left.IntegrationAccountId, right.IntegrationAccountId, StringComparison.Ordinal)
            && string.Equals(left.AuthMethodId, right.AuthMethodId, StringComparison.Ordinal)
            && string.Equals(left.Instance?.InstanceUrl, right.Instance?.InstanceUrl, StringComparison.Ordinal);
    /// <summary>
    /// Parent records the enclosing scope; restoring on dispose uses the lease's own captured
    /// value.
    /// </summary>
    private sealed record Scope(
        ExtensionExecutionContext Actor,
        GitProviderConnection Connection,
        GitProviderCredentialProfile Credentials,
        Scope? Parent);
    private sealed class ScopeLease(InstalledGitProviderInvocationContextAccessor owner, Scope? previous) : IDisposable
    {
        /// <summary>
        /// 0 until the first Dispose, then 1.
        /// </summary>
        private int _disposed;
        public void Dispose()
        {
            // Interlocked.Exchange lets only the first Dispose, even a concurrent one, restore the
            // captured scope; later calls do nothing.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) owner._current.Value = previous;
        }
    }
}

/// <summary>
/// A fixed-contract view over one catalog-verified, host-activated shipped WASM module.
/// User input and persistent binaries never select an entrypoint or callable export.
/// </summary>
internal sealed class InstalledWasmGitProviderFactory
{
    /// <summary>
    /// Web defaults plus omitted nulls; used only to serialize descriptors for SameDescriptor.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
    private readonly string _homeDirectory;
    private readonly IInstalledContributionInvoker _invoker;
    private readonly InstalledGitProviderInvocationContextAccessor _contexts;
    public InstalledWasmGitProviderFactory(
        string homeDirectory, IInstalledContributionInvoker invoker, InstalledGitProviderInvocationContextAccessor contexts)
    {
        _homeDirectory = homeDirectory;
        _invoker = invoker;
        _contexts = contexts;
    }
    public IDramenexGitProvider? Create(GitProviderDescriptor requested)
    {
        ArgumentNullException.ThrowIfNull(requested);
        // A descriptor without a component or extension id is not an installed WASM provider, so
        // no provider is made.
        if (requested.Component is null || string.IsNullOrWhiteSpace(requested.ExtensionId)) return null;
        var authority = InstalledContributionInvoker.ResolveAuthority(_homeDirectory, requested.ExtensionId);
        var accepted = InstalledPackageBundles.Build(authority).InstallAccepted;
        // The package must come from a "shipped-v2" manifest, must not be an "apm" source, and
        // must have accepted the provider-registration capability.
        if (!string.Equals(authority.State.ManifestOrigin, "shipped-v2", StringComparison.OrdinalIgnoreCase)
            || string.Equals(authority.State.SourceKind, "apm", StringComparison.OrdinalIgnoreCase)
            || !accepted.Contains("capability.dramenex.gitProviders.register")) return null;
        // SingleOrDefault throws if the authority declares more than one provider with this id.
        var verified = authority.GitProviders.SingleOrDefault(candidate => string.Equals(candidate.Id, requested.Id, StringComparison.Ordinal));
        // Equality is by serialized JSON, so every non-null property, including collection order,
        // must match the verified declaration.
        if (verified is null || !SameDescriptor(verified, requested)) return null;
        var origins = ReadHttpHosts(authority.Record.Json);
        // The closure captures the descriptor and digest seen now, so later checks fail if the
        // installed package changes.
        var provider = new InstalledWasmGitProvider(
            verified, authority.State.PackageDigest, _invoker, _contexts, origins,
            accepted.Contains("http.client"),
            () => IsCurrentAuthority(_homeDirectory, verified, authority.State.PackageDigest));
        // A provider with no usable network origin is an error rather than a silent null.
        if (!provider.HasAcceptedNetworkOrigin) throw new GitProviderException("provider_network_grant_missing",
            "The installed provider has no accepted HTTPS network origin.");
        // A provider that supports no capabilities is treated as unavailable.
        return provider.Descriptor.SupportedCapabilities.Count == 0 ? null : provider;
    }
    private static IReadOnlySet<string> ReadHttpHosts(string manifestJson)
    {
        using var doc = JsonDocument.Parse(manifestJson);
        var root = doc.RootElement;
        // A manifest without a "permissions.requested" array yields an empty host set.
        if (!root.TryGetProperty("permissions", out var permissions) || !permissions.TryGetProperty("requested", out var permissionItems)
            || permissionItems.ValueKind != JsonValueKind.Array) return new HashSet<string>(StringComparer.Ordinal);
        var hosts = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in permissionItems.EnumerateArray())
        {
            // Only "http.client" entries with a "scope.hosts" array contribute hosts; other
            // entries are skipped.
            if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("id", out var id)
                || id.GetString() != "http.client" || !item.TryGetProperty("scope", out var scope)
                || !scope.TryGetProperty("hosts", out var allowedHosts) || allowedHosts.ValueKind != JsonValueKind.Array) continue;
            foreach (var host in allowedHosts.EnumerateArray())
            {
                if (host.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(host.GetString())) continue;
                var value = host.GetString()!;
                // Patterns are dropped, so "*.example.com" is skipped while "api.example.com" is
                // kept; the set is ordinal, so differently cased hosts stay separate.
                if (!value.Contains('*', StringComparison.Ordinal) && !value.Contains('?', StringComparison.Ordinal)) hosts.Add(value);
            }
        }
        return hosts;
    }
    private static bool SameDescriptor(GitProviderDescriptor left, GitProviderDescriptor right)
        => JsonSerializer.Serialize(left, JsonOptions) == JsonSerializer.Serialize(right, JsonOptions);
    /// <summary>
    /// Stricter than Create: it also requires the package to be activatable, both the package and
    /// active digests to equal the expected one, "http.client" to be accepted, and the component to
    /// be enabled, locally placed and built for the contribution world.
    /// </summary>
    private static bool IsCurrentAuthority(string homeDirectory, GitProviderDescriptor expected, string expectedDigest)
    {
        try
        {
            var authority = InstalledContributionInvoker.ResolveAuthority(homeDirectory, expected.ExtensionId);
            var accepted = InstalledPackageBundles.Build(authority).InstallAccepted;
            if (!InstalledPackageAuthority.IsActivatable(authority.State)
                || !string.Equals(authority.State.PackageDigest, expectedDigest, StringComparison.Ordinal)
                || !string.Equals(authority.State.ActiveDigest, expectedDigest, StringComparison.Ordinal)
                || !string.Equals(authority.State.ManifestOrigin, "shipped-v2", StringComparison.OrdinalIgnoreCase)
                || string.Equals(authority.State.SourceKind, "apm", StringComparison.OrdinalIgnoreCase)
                || !accepted.Contains("capability.dramenex.gitProviders.register")
                || !accepted.Contains("http.client")) return false;
            var declaration = authority.GitProviders.SingleOrDefault(item => string.Equals(item.Id, expected.Id, StringComparison.Ordinal));
            if (declaration is null || !SameDescriptor(declaration, expected) || declaration.Component is null) return false;
            // The component must resolve in the authority and also appear in the installed state's
            // component list.
            var resolved = authority.ComponentFor(declaration.Component);
            var component = authority.State.Components.SingleOrDefault(item => string.Equals(item.ComponentId, declaration.Component, StringComparison.Ordinal));
            return resolved is not null && component is not null && component.Enabled
                && InstalledContributionInvoker.IsLocalPlacement(component)
                && string.Equals(resolved.World, "dramenex:contribution/contribution@1.0.0", StringComparison.Ordinal);
        }
        catch { return false; }
    }
}
