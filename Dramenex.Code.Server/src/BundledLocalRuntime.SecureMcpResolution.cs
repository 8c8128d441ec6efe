/*
 * Checks a session's MCP server configuration against the servers the account has registered, and
 * re-verifies the live Git provider connection before granting credentials to any server with
 * provider bindings. ResolveSecureMcpAsync applies the user-owned policy to the incoming
 * resolution. For each provider binding it then authenticates the request, resolves the
 * integration account, compares descriptor digest, resource and live binding with the adopted
 * registration, and appends an "mcp:" credential binding. Every failed check, including caught
 * provider and authorization exceptions, returns a resolution with null config, no credential
 * bindings and an error code.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.ControlPlane;
using Dramenex.Daemon.Mcp;
using Dramenex.Extensions.Abstractions.Git;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    private static async Task<SecureMcpResolution> ResolveSecureMcpAsync(HttpContext http, SecureMcpResolution resolution, string accountId)
    {
        // An earlier error passes through unchanged, and no registered servers are loaded.
        if (resolution.Error is not null) return resolution;

        var registered = await LoadUserOwnedMcpAsync(http, accountId).ConfigureAwait(false);
        var policy = UserOwnedMcpPolicy.ApplyToSession(resolution.Config, registered);
        if (policy.Error is not null)
            return new(null, [], policy.Error, policy.Detail);
        if (policy.Config is null)
            return resolution with { Config = null };
        // Copied so that new credential bindings appear only in the returned resolution.
        var credentialBindings = resolution.CredentialBindings.ToList();
        // Iterates a snapshot because entries are replaced in the loop body.
        foreach (var (name, server) in policy.Config.Servers.ToArray())
        {
            // Servers without provider bindings keep whatever the policy produced.
            if (server.ProviderBindings.Length == 0) continue;
            // The loop below walks the adopted registration's bindings, so a session server is
            // refused unless its registered counterpart exists with the same binding count.
            if (!registered.TryGetValue(name, out var adopted)
                || adopted.ProviderBindings.Length != server.ProviderBindings.Length)
                return new(null, [], "unadopted_provider_mcp_binding");
            var adoptedProviderBindings = new List<McpProviderAccountBinding>();
            foreach (var providerBinding in adopted.ProviderBindings)
            {
                // Authentication repeats for each binding, and the caller must still be the
                // account the resolution belongs to.
                var (problem, account) = ContributionConfigurationEndpoints.Authenticate(
                    http, http.RequestServices.GetRequiredService<DeviceAuthService>());
                if (problem is not null || account!.AccountId != accountId)
                    return new(null, [], "mcp_account_authorization_required");
                try
                {
                    var connection = await http.RequestServices
                        .GetRequiredService<GitProviderAccountService>()
                        .ResolveAsync(account, providerBinding.IntegrationAccountId, http.RequestAborted);
                    if (connection.Connection.ProviderId != providerBinding.ProviderId)
                        return new(null, [], "mcp_provider_account_mismatch");
                    // The digest is "sha256:" plus lowercase hex of the descriptor's UTF-8 JSON
                    // under ControlPlaneJson.Options. It must match the stored digest exactly, so
                    // any descriptor change forces reconsent.
                    var currentDescriptorDigest = "sha256:" + Convert.ToHexString(SHA256.HashData(
                        Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
                            connection.Provider.Descriptor, ControlPlaneJson.Options)))).ToLowerInvariant();
                    if (!string.Equals(currentDescriptorDigest, adopted.ProviderDescriptorDigest, StringComparison.Ordinal))
                        return new(null, [], "mcp_provider_reconsent_required");
                    // A descriptor with no MCP section yields null here and is reported as
                    // unavailable.
                    var liveResource = connection.Provider.Descriptor.Mcp?.ResourceBindings.SingleOrDefault(
                        resource => resource.Id == providerBinding.ResourceBindingId);
                    if (liveResource is null || liveResource.ResourceType != providerBinding.ResourceType)
                        return new(null, [], "mcp_provider_resource_unavailable");
                    var liveBinding = connection.Provider.ResolveMcp(connection.Connection, providerBinding.ResourceBindingId);
                    // The live binding must match the stored binding and the live resource field
                    // by field. Header names ignore case, and scopes are compared after ordinal
                    // sorting, so ["repo","read"] equals ["read","repo"]. The URL must also pass
                    // IsSafeMcpCredentialEndpoint and equal the adopted URL, which must parse as
                    // absolute.
                    if (liveBinding.ProviderId != providerBinding.ProviderId
                        || liveBinding.IntegrationAccountId != providerBinding.IntegrationAccountId
                        || liveBinding.ResourceBindingId != providerBinding.ResourceBindingId
                        || liveBinding.ResourceType != providerBinding.ResourceType
                        || liveBinding.CredentialBinding != providerBinding.CredentialBinding
                        || !string.Equals(liveBinding.HeaderName, providerBinding.HeaderName, StringComparison.OrdinalIgnoreCase)
                        || liveBinding.HeaderValuePrefix != providerBinding.HeaderValuePrefix
                        || !liveBinding.RequiredScopes.Order(StringComparer.Ordinal).SequenceEqual(providerBinding.RequiredScopes.Order(StringComparer.Ordinal))
                        || liveBinding.Audience != providerBinding.Audience
                        || liveResource.CredentialBinding != liveBinding.CredentialBinding
                        || !string.Equals(liveResource.HeaderName, liveBinding.HeaderName, StringComparison.OrdinalIgnoreCase)
                        || liveResource.HeaderValuePrefix != liveBinding.HeaderValuePrefix
                        || !liveResource.RequiredScopes.Order(StringComparer.Ordinal).SequenceEqual(liveBinding.RequiredScopes.Order(StringComparer.Ordinal))
                        || liveResource.Audience != liveBinding.Audience
                        || !IsSafeMcpCredentialEndpoint(liveBinding.Url)
                        || !Uri.TryCreate(adopted.Url, UriKind.Absolute, out var adoptedEndpoint)
                        || Uri.Compare(liveBinding.Url, adoptedEndpoint, UriComponents.AbsoluteUri, UriFormat.SafeUnescaped, StringComparison.Ordinal) != 0)
                        return new(null, [], "mcp_provider_endpoint_mismatch");
                    // One capability per resource binding id. A repeat is rejected, even if the
                    // capability came from the incoming resolution.
                    if (credentialBindings.Any(binding =>
                            binding.Capability == "mcp:" + providerBinding.ResourceBindingId))
                        return new(null, [], "duplicate_mcp_credential_binding");
                    credentialBindings.Add(new(
                        providerBinding.IntegrationAccountId,
                        "mcp:" + providerBinding.ResourceBindingId));
                    adoptedProviderBindings.Add(providerBinding);
                }
                catch (GitProviderException exception)
                {
                    return new(null, [], exception.Code);
                }
                catch (AccountAuthorizationException authException)
                {
                    return new(null, [], authException.Code);
                }
            }
            // The session's entry is replaced by the adopted registration. CredentialAccountId is
            // set only for exactly one binding: with two it is null.
            policy.Config.Servers[name] = adopted with
            {
                ProviderBindings = adoptedProviderBindings.ToArray(),
                CredentialAccountId = adoptedProviderBindings.Count == 1 ? adoptedProviderBindings[0].IntegrationAccountId : null
            };
        }
        // The policy config, with its replaced entries, goes out with the extended credential
        // list.
        return resolution with { Config = policy.Config, CredentialBindings = credentialBindings };
    }
}
