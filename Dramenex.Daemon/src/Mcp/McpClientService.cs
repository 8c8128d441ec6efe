/*
 * Describes MCP tools and builds an HttpClient that refuses any request leaving the configured
 * endpoint's origin.
 */
using System.Text.Json;
using Dramenex.Contracts;
using Dramenex.Extensions.Abstractions;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace Dramenex.Daemon.Mcp;

/// <summary>
/// Unless stated otherwise, a tool is treated as destructive and not read-only.
/// </summary>
internal sealed record McpToolSpec(string Name,string Description,JsonElement JsonSchema,bool ReadOnly=false,bool Destructive=true,bool?Idempotent=null,bool?OpenWorld=null);

internal static class PinnedMcpHttpClient
{
    public static HttpClient Create(Uri endpoint,HttpMessageHandler? inner=null)
    {
        var origin=endpoint;
        // The default handler disables redirects and cookies. A supplied inner handler keeps its
        // own settings.
        HttpMessageHandler effective=inner??new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false};
        // The client owns the handler chain and disposes it.
        return new HttpClient(new OriginHandler(origin,effective),true);
    }
    private sealed class OriginHandler(Uri endpoint,HttpMessageHandler inner):DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken cancellationToken)
        {
            var target=request.RequestUri;
            // Scheme, IDN host form and port must all match, and user info is rejected. Only the
            // path and query may differ, so the same host on port 8443 is refused when the
            // endpoint uses 443.
            if(target is null||!target.IsAbsoluteUri||target.Scheme!=endpoint.Scheme||target.IdnHost!=endpoint.IdnHost||target.Port!=endpoint.Port||!string.IsNullOrEmpty(target.UserInfo)) throw new InvalidOperationException("MCP request attempted to leave its configured origin.");
            return base.SendAsync(request,cancellationToken);
        }
    }
}
