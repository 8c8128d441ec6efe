/*
 * Serves the HTTP routes through which an authenticated account proposes, approves, adopts, lists,
 * audits, reads, updates, enables, disables and deletes its MCP servers. Every handler first calls
 * ContributionConfigurationEndpoints.Authenticate and returns its failure result unchanged.
 * Otherwise it hands the account and the body fields to UserMcpServerService, or to
 * McpApprovalService for approvals. Service outcomes become JSON through the two ToResult
 * overloads, which turn error codes into HTTP status codes. The list and audit routes return their
 * rows directly instead.
 */
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db.Entities;
using Dramenex.ServiceCatalog;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Dramenex.Code.Server;

internal static class UserMcpServerEndpoints
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; every response in
    /// this class is serialized with these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The Source value chooses the path in the propose handler: exactly "custom" sends Custom to
    /// ProposeCustomAsync, and any other value, including null, goes to ProposeAsync with the
    /// registry fields.
    /// </summary>
    internal sealed record McpProposeBody(
        string Source,
        string Name,
        string Version,
        string PackageId,
        McpCustomBody? Custom = null,
        string? ProviderId = null,
        string? ResourceBindingId = null,
        string? IntegrationAccountId = null,
        Dictionary<string, string>? ProviderAccounts = null,
        Dictionary<string, string>? Arguments = null);

    /// <summary>
    /// Describes a server the account defines itself rather than one taken from a registry.
    /// </summary>
    internal sealed record McpCustomBody(
        string Transport,
        string? Command,
        string[]? Args,
        string[]? EnvNames,
        string DisplayName,
        string VersionLabel)
    {
        /// <summary>
        /// Copies the fields positionally, so the parameter order here must match
        /// CustomMcpServerSpec's constructor.
        /// </summary>
        public CustomMcpServerSpec ToSpec() =>
            new(Transport, Command, Args, EnvNames, DisplayName, VersionLabel);
    }

    /// <summary>
    /// These fields reach McpApprovalIssueRequest unchanged; this layer does no validation of the
    /// digest, expiry, nonce or proof.
    /// </summary>
    internal sealed record McpApprovalBody(
        string ProposalDigest,
        long? ExpiresAt,
        string Nonce,
        string Proof);

    /// <summary>
    /// Env is non-nullable here, unlike in McpUpdateBody, and the custom spec is passed alongside
    /// the registry fields rather than chosen by Source.
    /// </summary>
    internal sealed record McpAdoptBody(
        string Source,
        string Name,
        string Version,
        string PackageId,
        string ProposalDigest,
        string ServerName,
        Dictionary<string, string> Env,
        McpCustomBody? Custom = null,
        string? Confirmation = null,
        string? ApprovalTicket = null,
        Dictionary<string, string>? Headers = null,
        Dictionary<string, string>? ProviderAccounts = null,
        string? ProviderId = null,
        string? ResourceBindingId = null,
        string? IntegrationAccountId = null,
        Dictionary<string, string>? Arguments = null);

    /// <summary>
    /// Every field is optional, and nulls are passed straight through to UpdateAsync.
    /// </summary>
    internal sealed record McpUpdateBody(
        bool? Enabled,
        Dictionary<string, string>? Env,
        Dictionary<string, string>? Headers = null,
        Dictionary<string, string>? ProviderAccounts = null);

    public static void MapRoutes(WebApplication app)
    {
        app.MapPost("/v1/mcp/servers/propose", async (
            HttpContext http,
            DeviceAuthService auth,
            UserMcpServerService servers,
            McpProposeBody body,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = ContributionConfigurationEndpoints.Authenticate(http, auth);
            if (failure is not null) return failure;
            // The comparison is ordinal and case-sensitive, so "Custom" or "CUSTOM" falls through
            // to the registry path. A null Source also fails this test, because string.Equals
            // returns false.
            if (string.Equals(body.Source, "custom", StringComparison.Ordinal))
            {
                // If Custom is missing, a null spec is passed and ProposeCustomAsync decides how
                // to reject it.
                var custom = await servers.ProposeCustomAsync(account!, body.Custom?.ToSpec(), cancellationToken);
                return ToResult(custom);
            }
            // A JSON null for Source reaches here despite the non-nullable declaration, so it
            // defaults to "registry".
            var outcome = await servers.ProposeAsync(
                account!, body.Source ?? "registry", body.Name, body.Version, body.PackageId, body.ProviderId, body.ResourceBindingId, body.IntegrationAccountId, body.ProviderAccounts, body.Arguments, cancellationToken);
            return ToResult(outcome);
        });

        app.MapPost("/v1/mcp/approvals", async (
            HttpContext http,
            DeviceAuthService auth,
            McpApprovalBody body,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = ContributionConfigurationEndpoints.Authenticate(http, auth);
            if (failure is not null) return failure;
            // The service is resolved optionally rather than injected as a parameter. Hosts that
            // don't register it still serve this route and answer local_approval_unavailable,
            // which ToResult maps to 503.
            var approvals = http.RequestServices.GetService<McpApprovalService>();
            if (approvals is null)
            {
                return ToResult(McpApprovalOutcome.Refused(
                    "local_approval_unavailable",
                    "This host cannot approve custom servers."));
            }
            var outcome = await approvals.IssueAsync(
                account!,
                new McpApprovalIssueRequest(
                    body.ProposalDigest,
                    body.ExpiresAt,
                    body.Nonce,
                    body.Proof),
                cancellationToken);
            return ToResult(outcome);
        });

        app.MapPost("/v1/mcp/servers", async (
            HttpContext http,
            DeviceAuthService auth,
            UserMcpServerService servers,
            McpAdoptBody body,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = ContributionConfigurationEndpoints.Authenticate(http, auth);
            if (failure is not null) return failure;
            // Source defaults to "registry" the same way as in the propose handler.
            var outcome = await servers.AdoptAsync(
                account!,
                new McpAdoptRequest(
                    body.Source ?? "registry",
                    body.Name,
                    body.Version,
                    body.PackageId,
                    body.ProposalDigest,
                    body.ServerName,
                    body.Env,
                    body.Custom?.ToSpec(),
                    body.Confirmation,
                    body.ApprovalTicket,
                    body.Headers,
                    body.ProviderAccounts,
                    body.ProviderId,
                    body.ResourceBindingId,
                    body.IntegrationAccountId,
                    body.Arguments),
                cancellationToken);
            return ToResult(outcome);
        });

        app.MapGet("/v1/mcp/servers", async (
            HttpContext http, DeviceAuthService auth, UserMcpServerService servers, CancellationToken cancellationToken) =>
        {
            var (failure, account) = ContributionConfigurationEndpoints.Authenticate(http, auth);
            if (failure is not null) return failure;
            var views = await servers.ListAsync(account!, cancellationToken);
            // The views are serialized as a bare array, without the code/server/proposal wrapper
            // that ToResult adds.
            return Results.Json(views, Json);
        });

        app.MapGet("/v1/mcp/servers/audit", async (
            HttpContext http, DeviceAuthService auth, UserMcpServerService servers, CancellationToken cancellationToken) =>
        {
            var (failure, account) = ContributionConfigurationEndpoints.Authenticate(http, auth);
            if (failure is not null) return failure;
            var rows = await servers.AuditAsync(account!, cancellationToken);
            return Results.Json(rows, Json);
        });

        // ASP.NET Core routing ranks literal segments above parameters, so "/v1/mcp/servers/audit"
        // reaches the audit route and never arrives here as an id.
        app.MapGet("/v1/mcp/servers/{id}", async (
            HttpContext http, DeviceAuthService auth, UserMcpServerService servers, string id, CancellationToken cancellationToken) =>
        {
            var (failure, account) = ContributionConfigurationEndpoints.Authenticate(http, auth);
            if (failure is not null) return failure;
            var outcome = await servers.GetAsync(account!, id, cancellationToken);
            return ToResult(outcome);
        });

        app.MapPatch("/v1/mcp/servers/{id}", async (
            HttpContext http,
            DeviceAuthService auth,
            UserMcpServerService servers,
            string id,
            McpUpdateBody body,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = ContributionConfigurationEndpoints.Authenticate(http, auth);
            if (failure is not null) return failure;
            // cancellationToken sits before Headers and ProviderAccounts because those are
            // trailing optional parameters of UpdateAsync.
            var outcome = await servers.UpdateAsync(account!, id, body.Enabled, body.Env, cancellationToken, body.Headers, body.ProviderAccounts);
            return ToResult(outcome);
        });

        app.MapPost("/v1/mcp/servers/{id}/disable", async (
            HttpContext http, DeviceAuthService auth, UserMcpServerService servers, string id, CancellationToken cancellationToken) =>
        {
            var (failure, account) = ContributionConfigurationEndpoints.Authenticate(http, auth);
            if (failure is not null) return failure;
            // Shares UpdateAsync with PATCH, with enabled fixed to false, env null, and headers
            // and provider accounts left at their defaults.
            var outcome = await servers.UpdateAsync(account!, id, false, null, cancellationToken);
            return ToResult(outcome);
        });

        app.MapPost("/v1/mcp/servers/{id}/enable", async (
            HttpContext http, DeviceAuthService auth, UserMcpServerService servers, string id, CancellationToken cancellationToken) =>
        {
            var (failure, account) = ContributionConfigurationEndpoints.Authenticate(http, auth);
            if (failure is not null) return failure;
            // Mirrors the disable route with enabled set to true.
            var outcome = await servers.UpdateAsync(account!, id, true, null, cancellationToken);
            return ToResult(outcome);
        });

        app.MapDelete("/v1/mcp/servers/{id}", async (
            HttpContext http, DeviceAuthService auth, UserMcpServerService servers, string id, CancellationToken cancellationToken) =>
        {
            var (failure, account) = ContributionConfigurationEndpoints.Authenticate(http, auth);
            if (failure is not null) return failure;
            var outcome = await servers.DeleteAsync(account!, id, cancellationToken);
            return ToResult(outcome);
        });
    }

    /// <summary>
    /// Success gives 200 with code, server and proposal. Failure keeps code and proposal but sends
    /// message in place of server, so a client can still see the current proposal on a conflict
    /// such as proposal_changed.
    /// </summary>
    private static IResult ToResult(McpOutcome outcome)
    {
        if (outcome.Ok)
        {
            return Results.Json(new { code = outcome.Code, server = outcome.Server, proposal = outcome.Proposal }, Json);
        }

        // Known codes map by kind: missing items give 404, state conflicts and replays give 409,
        // upstream registry or binding faults give 502, unavailable providers or local approval
        // give 503, and approval problems give 403. For example "name_taken" gives 409 and
        // "approval_used" gives 403. Any unlisted code falls to 400.
        var status = outcome.Code switch
        {
            "not_found" or "synthetic_not_found" => 404,
            "proposal_changed" or "name_taken" or "approval_replayed" or "provider_account_selection_changed"
                or "provider_account_reconsent_required" => 409,
            "registry_unavailable" or "provider_binding_invalid" => 502,
            "provider_unavailable" => 503,
            "local_approval_unavailable" => 503,
            "approval_invalid" or "approval_expired" or "approval_mismatch"
                or "local_approval_required" or "local_approval_invalid" or "approval_used" => 403,
            _ => 400,
        };
        return Results.Json(new { code = outcome.Code, message = outcome.Message, proposal = outcome.Proposal }, Json, statusCode: status);
    }

    /// <summary>
    /// This overload is used for the approvals route and its local_approval_unavailable refusal. On
    /// success it returns code and ticket.
    /// </summary>
    private static IResult ToResult(McpApprovalOutcome outcome)
    {
        if (outcome.Ok)
        {
            return Results.Json(new { code = outcome.Code, ticket = outcome.Ticket }, Json);
        }
        // The default here is 403 rather than 400, so any unlisted approval error is treated as
        // forbidden. For example "approval_expired" gives 403 through the default, while
        // "approval_lifetime_invalid" is listed and gives 400.
        var status = outcome.Code switch
        {
            "approval_replayed" => 409,
            "local_approval_unavailable" => 503,
            "approval_request_invalid" or "approval_lifetime_invalid" => 400,
            _ => 403,
        };
        return Results.Json(new { code = outcome.Code, message = outcome.Message }, Json, statusCode: status);
    }
}
