using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;

namespace Dramenex.Code.Server;

/// <summary>
/// Installed-extension capability-grant surface. A grant makes an ACCEPTED
/// manifest-declared capability effective for one installed contribution. It
/// records what the package DECLARED and what the account CHOSE; it is never
/// what makes a contribution execute, and it never ships bytes or runs work —
/// runtime execution is a separate fail-closed gate over the recorded bytes.
///
/// Account-scoped, distinct from the chat-authority surface, not a device
/// allowlist.
///
/// Granting nothing over this surface can turn a dangerous capability into a
/// grant, widen an accepted manifest, or run anything — the clients prove it by
/// attempting exactly that: an undeclared capability, a cross-account grant, a
/// forged authority id, and a widened scope are all refused server-side.
/// </summary>
internal static class ExtensionCapabilityGrantEndpoints
{
    /// <summary>
    /// Web defaults give camelCase names. These options shape responses only; request binding uses
    /// the host's JSON settings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The strings are declared non-nullable, but a body that omits a field still binds it as null
    /// at runtime. The request mapping below covers that.
    /// </summary>
    internal sealed record CapabilityGrantBody(
        string PackageId,
        string PackageDigest,
        string ContributionId,
        string Capability,
        JsonElement? Scope = null,
        long? ExpiresAt = null,
        bool Temporary = false);

    public static void MapRoutes(WebApplication app)
    {
        // GET — the account's grants for the packages it has installed.
        // A `packageId` narrows it to one package; absent, it reports all.
        app.MapGet("/v1/extensions/capability-grants", async (
            HttpContext http,
            DeviceAuthService auth,
            ExtensionCapabilityGrantService grants,
            string? packageId,
            CancellationToken cancellationToken) =>
        {
            // The context is used only after the unauthorized result has been returned as null,
            // which is what the null-forgiving operator below relies on.
            var (unauthorized, context) = ContributionConfigurationEndpoints.Authenticate(http, auth);
            if (unauthorized is not null) return unauthorized;

            var result = await grants.ListAsync(context!, packageId, cancellationToken);
            return Results.Json(result, Json);
        });

        // PUT — upsert a grant. 404 for a package this account has not
        // installed, 409 when the contribution's current lifecycle truth is
        // not accepted (a blocked/hidden/superseded contribution grants
        // nothing), 403 for an undeclared capability, 400 for a malformed
        // scope. A grant is idempotent for identical input and replaces the
        // prior row for the key other values.
        app.MapPut("/v1/extensions/capability-grants", async (
            HttpContext http,
            DeviceAuthService auth,
            ExtensionCapabilityGrantService grants,
            CapabilityGrantBody body,
            CancellationToken cancellationToken) =>
        {
            var (unauthorized, context) = ContributionConfigurationEndpoints.Authenticate(http, auth);
            if (unauthorized is not null) return unauthorized;

            JsonObject? scope = null;
            // Only an object scope survives. An array, string, JSON null or absent scope reaches
            // the service as no scope at all, not as a malformed one.
            if (body.Scope is { ValueKind: JsonValueKind.Object } element)
            {
                // Re-parsing the raw text gives a JsonObject that does not depend on the request's
                // JsonElement.
                scope = JsonNode.Parse(element.GetRawText()) as JsonObject;
            }
            // Missing fields become empty strings, so the service never receives null identifiers.
            var request = new CapabilityGrantRequest(
                body.PackageId ?? "",
                body.PackageDigest ?? "",
                body.ContributionId ?? "",
                body.Capability ?? "",
                scope,
                body.ExpiresAt,
                body.Temporary);

            var outcome = await grants.GrantAsync(context!, request, cancellationToken);

            return ToResult(outcome);
        });

        // DELETE — revoke a grant EXPLICITLY, recording an auditable reason.
        // Never reachable by an expiry timer: the caller must name the grant.
        app.MapDelete("/v1/extensions/capability-grants", async (
            HttpContext http,
            DeviceAuthService auth,
            ExtensionCapabilityGrantService grants,
            string packageId,
            string packageDigest,
            string capability,
            string contributionId,
            string reason,
            CancellationToken cancellationToken) =>
        {
            var (unauthorized, context) = ContributionConfigurationEndpoints.Authenticate(http, auth);
            if (unauthorized is not null) return unauthorized;

            // Every identifier and the reason are non-nullable query parameters, so the request
            // must supply them.
            var outcome = await grants.RevokeAsync(
                context!, packageId, packageDigest, capability,
                contributionId, reason, cancellationToken);
            return ToResult(outcome);
        });
    }

    private static IResult ToResult(CapabilityGrantOutcome outcome)
    {
        // Success always replies 200 with the code and the grant. Refusals carry a message instead
        // and never a grant.
        if (outcome.Ok)
            return Results.Json(new { code = outcome.Code, grant = outcome.Grant }, Json);

        // Any code not listed here, including one added later, falls through to 400.
        int status = outcome.Code switch
        {
            "package_not_installed" or "package_not_active" or "grant_not_found" => 404,
            "digest_not_active" or "manifest_authority_refused" => 409,
            "contribution_not_declared" or "capability_not_declared"
                or "capability_not_accepted" or "scope_widened" or "package_not_verifiable" => 403,
            _ => 400,
        };
        return Results.Json(new { code = outcome.Code, message = outcome.Message }, Json, statusCode: status);
    }
}

/// <summary>
/// This is the service-facing form of a grant, with the scope already converted to a JsonObject.
/// </summary>
internal sealed record CapabilityGrantRequest(
    string PackageId,
    string PackageDigest,
    string ContributionId,
    string Capability,
    JsonObject? Scope = null,
    long? ExpiresAt = null,
    bool Temporary = false);
