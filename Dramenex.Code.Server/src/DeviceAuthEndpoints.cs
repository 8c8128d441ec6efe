/*
 * Registers the server's HTTP authentication and pairing surface on an endpoint route builder.
 * Retired v1 and v2 routes answer 426 through AuthUpgradeRequired; v3 routes open browser and
 * native sessions and run account recovery, machine and device pairing, LAN pairing beacons,
 * execution grants, signaling tickets and invitations, and provider credential leases. Most
 * handlers follow one shape: mark the response no-store, check the caller, call one service, then
 * turn that service's exception into a JSON body of error and message. Callers are checked in one
 * of three ways: origin checks for public routes, a browser cookie plus proof headers, or a bearer
 * resolved into an AuthorizedAccountContext. A context that middleware already stored in
 * HttpContext.Items is reused. Each exception type has its own mapper that chooses the status
 * code.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Globalization;
using System.Text.Json;
using Dramenex.Auth;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace Dramenex.Code.Server;

/// <summary>
/// Static holder for the route table and the helpers the routes share; it keeps no state of its
/// own, so every value comes from DI services, options, the request or environment variables.
/// </summary>
internal static class DeviceAuthEndpoints
{
    /// <summary>
    /// Adds every route to the builder in one pass. The dev enrollment route is added only if the
    /// host environment and flag allow it at the time Map runs, so changing the flag later has no
    /// effect until the routes are mapped again.
    /// </summary>
    internal static void Map(IEndpointRouteBuilder app)
    {
        // Adds the session authority renewal routes, which live in another class, as part of this
        // same call.
        CodeSessionAuthorityRenewalEndpoints.Map(app);

        // Serves the public JSON Web Key Set from the JWT service without any caller check;
        // no-store makes every fetch reach the server for the current set.
        app.MapGet("/.well-known/dramenex-jwks.json", (HttpContext http, JwtAccessTokenService jwt) =>
        {
            NoStore(http.Response);
            return Results.Ok(jwt.GetPublicJwks());
        });

        // The v2 capabilities document is retired; clients that still ask for it get 426 and must
        // move to v3.
        app.MapGet("/v2/capabilities", () => AuthUpgradeRequired());

        app.MapGet("/v3/capabilities", (
            HttpContext http,
            JwtAccessTokenService jwt,
            IOptions<DeviceAuthOptions> options) =>
        {
            NoStore(http.Response);
            var signalingEndpoint = options.Value.EnableExactPeerTransport
                ? ValidSignalingEndpoint(options.Value.SignalingEndpoint)
                : null;
            var ui = MobileUpdateEndpoints.GetUiCapability();
            return Results.Ok(new
            {
                releasePrepBuildSha = ReleasePrepBuildSha(),
                serverIdentity = jwt.ServerIdentity,
                jwksUri = $"{http.Request.Scheme}://{http.Request.Host}/.well-known/dramenex-jwks.json",
                supportedProtocolVersions = new[] { 3 },
                ownerRelayEndpoint = $"{http.Request.Scheme}://{http.Request.Host}",
                exactPeerSignalingEndpoint = signalingEndpoint,
                pairedTransportEndpoint = "wss://signal.example/connect",
                pairedTransports = AdvertisedPairedAuthV3Transports(),
                transports = AdvertisedAuthV3Transports(options.Value),
                pairedApprovalTargetKinds = new[] { "remote", "browser-local" },
                approvalTargetKinds = new[] { "registered-machine", "browser-sandbox" },
                authenticationProtocolVersion = 1,
                mobileUi = ui.CanServeMobileUi,
                mobileUiRuntimeVersions = ui.RuntimeVersions,
                sessionCredentials = new
                {
                    publicKeyOnly = true,
                    canonicalAlgorithm = "ed25519",
                    sessionPrivateKeyRequired = false
                }
            });
        });

        // Opens a browser session. The origin checks run first, so a rejected origin never reaches
        // the session service. On success the response carries both the session cookie and the
        // service's response body.
        app.MapPost("/v3/auth/browser-sessions", async (
            OpenBrowserSessionRequest? request,
            HttpContext http,
            BrowserSessionService sessions,
            IOptions<DeviceAuthOptions> authOptions,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!IsTrustedPublicAuthRequest(http, out var trustError)) return trustError!;
            try
            {
                var opened = await sessions.OpenAsync(request, cancellationToken);
                // The cookie name depends on whether the request is HTTPS, and the options depend
                // on Origin and HTTPS. TryGetBrowserSession and the DELETE route work out the same
                // name, so a session set here can be found and removed later.
                http.Response.Cookies.Append(
                    BrowserCookieName(http, authOptions.Value),
                    opened.CookieValue,
                    BrowserCookieOptions(http));
                return Results.Ok(opened.Response);
            }
            catch (DeviceAuthException ex)
            {
                // AuthError picks the status from the exception code: 409 for an already
                // registered credential, 400 for bad input, and 401 when the code is not known.
                return AuthError(ex);
            }
        });

        // Creates an account and its browser session in one call, with the same origin checks,
        // cookie setting and error mapping as the open-session route.
        app.MapPost("/v3/auth/accounts", async (
            CreateBrowserAccountRequest? request,
            HttpContext http,
            BrowserSessionService sessions,
            IOptions<DeviceAuthOptions> authOptions,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!IsTrustedPublicAuthRequest(http, out var trustError)) return trustError!;
            try
            {
                var opened = await sessions.CreateAccountAsync(request, cancellationToken);
                http.Response.Cookies.Append(
                    BrowserCookieName(http, authOptions.Value),
                    opened.CookieValue,
                    BrowserCookieOptions(http));
                return Results.Ok(opened.Response);
            }
            catch (DeviceAuthException ex)
            {
                return AuthError(ex);
            }
        });

        // Issues a recovery challenge for a browser client. No cookie is set here; the challenge
        // is only returned, and the caller completes it through the route below.
        app.MapPost("/v3/auth/recovery/challenges", async (
            RecoveryChallengeRequest? request,
            HttpContext http,
            DeviceAuthService auth,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!IsTrustedPublicAuthRequest(http, out var trustError)) return trustError!;
            try
            {
                var challenge = await auth.CreateRecoveryChallengeAsync(request, cancellationToken);
                return Results.Ok(challenge);
            }
            catch (DeviceAuthException ex)
            {
                return AuthError(ex);
            }
        });

        // Completes recovery against a challenge and, on success, sets a fresh browser session
        // cookie the same way account creation does.
        app.MapPost("/v3/auth/recovery/complete", async (
            RecoverBrowserAccountRequest? request,
            HttpContext http,
            BrowserSessionService sessions,
            IOptions<DeviceAuthOptions> authOptions,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!IsTrustedPublicAuthRequest(http, out var trustError)) return trustError!;
            try
            {
                var opened = await sessions.RecoverAccountAsync(request, cancellationToken);
                http.Response.Cookies.Append(
                    BrowserCookieName(http, authOptions.Value),
                    opened.CookieValue,
                    BrowserCookieOptions(http));
                return Results.Ok(opened.Response);
            }
            catch (DeviceAuthException ex)
            {
                return AuthError(ex);
            }
        });

        // Reports who the current browser session belongs to. It needs the session cookie and the
        // proof headers, and the body hash must be that of an empty body.
        app.MapGet("/v3/auth/browser-session", async (
            HttpContext http,
            BrowserSessionService sessions,
            IOptions<DeviceAuthOptions> authOptions,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            // On failure proofError is always set, so returning it with the null-forgiving
            // operator cannot return null.
            if (!TryGetBrowserSession(http, authOptions.Value, out var cookie, out var proof, out var proofError))
                return proofError!;
            // When no middleware context is present, AuthorizeAsync checks the proof itself with
            // scope "account.read". It uses the HTTP method and the full request target (path
            // base, path and query string), so the signature is checked against the exact URL this
            // route was called with.
            try
            {
                // BrowserSessionBffMiddleware has already authorized (and recorded) this proof.
                var authorized = http.Items[BrowserSessionBffMiddleware.AuthorizedContextItemKey] as AuthorizedAccountContext
                    ?? await sessions.AuthorizeAsync(
                    cookie,
                    http.Request.Method,
                    RequestTarget(http),
                    proof!,
                    "account.read",
                    cancellationToken);
                // Returns only identifiers and version counters from the authorized context; no
                // cookie value or proof data goes back to the browser.
                return Results.Ok(new
                {
                    accountId = authorized.AccountId,
                    principalId = authorized.PrincipalId,
                    clientDeviceId = authorized.ClientDeviceId,
                    principalKind = authorized.PrincipalKind,
                    accountSecurityVersion = authorized.AccountSecurityVersion,
                    credentialVersion = authorized.CredentialVersion,
                    policyVersion = authorized.PolicyVersion
                });
            }
            catch (DeviceAuthException ex)
            {
                // A failed session or proof (DeviceAuthException) maps to 401; a session that is
                // valid but lacks the scope (AccountAuthorizationException) maps to 403.
                return Unauthorized(ex);
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
        });

        // Logs a browser session out. The same cookie and proof checks apply, so a logout request
        // must itself be signed.
        app.MapDelete("/v3/auth/browser-session", async (
            HttpContext http,
            BrowserSessionService sessions,
            IOptions<DeviceAuthOptions> authOptions,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!TryGetBrowserSession(http, authOptions.Value, out var cookie, out var proof, out var proofError))
                return proofError!;
            try
            {
                // Authorization is repeated here only when no middleware context is present. When
                // middleware already checked the proof, checking it again is skipped.
                if (http.Items[BrowserSessionBffMiddleware.AuthorizedContextItemKey] is not AuthorizedAccountContext)
                    await sessions.AuthorizeAsync(
                    cookie,
                    http.Request.Method,
                    RequestTarget(http),
                    proof!,
                    "account.read",
                    cancellationToken);
                // The session is revoked on the server, with reason "logout", before the cookie is
                // deleted. If revocation throws, the handler returns an error and the browser
                // keeps its cookie.
                await sessions.RevokeAsync(cookie, "logout", cancellationToken);
                // The cookie is deleted with the same name and options it was set with, so the
                // browser matches the stored cookie (including its SameSite and Secure attributes)
                // and drops it.
                http.Response.Cookies.Delete(
                    BrowserCookieName(http, authOptions.Value),
                    BrowserCookieOptions(http));
                return Results.NoContent();
            }
            catch (DeviceAuthException ex)
            {
                return Unauthorized(ex);
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
        });

        // The retired v1 session, refresh and identity routes all answer 426 with
        // auth_schema_upgrade_required, whatever the request holds.
        app.MapPost("/v1/auth/device/session", () => AuthUpgradeRequired());

        app.MapPost("/v1/auth/refresh", () => AuthUpgradeRequired());

        app.MapGet("/v1/auth/me", () => AuthUpgradeRequired());

        // Native account creation for non-browser clients. Unlike the browser routes there is no
        // origin check and no no-store header, and it sets no cookie; the result goes back in the
        // body only.
        app.MapPost("/v3/auth/native/accounts", async (
            CreateAccountRequest? request,
            DeviceAuthService auth,
            CancellationToken cancellationToken) =>
        {
            try
            {
                var result = await auth.CreateAccountAsync(request, cancellationToken);
                return Results.Ok(result);
            }
            catch (DeviceAuthException ex)
            {
                return AuthError(ex);
            }
        });

        // Opens a native device session. Every DeviceAuthException here becomes 401 with its own
        // code, without AuthError's per-code statuses.
        app.MapPost("/v3/auth/native/sessions", async (
            DeviceSessionRequest? request,
            DeviceAuthService auth,
            CancellationToken cancellationToken) =>
        {
            try
            {
                var result = await auth.OpenDeviceSessionAsync(request, cancellationToken);
                return Results.Ok(result);
            }
            catch (DeviceAuthException ex)
            {
                return Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: 401);
            }
        });

        // Native refresh is mapped through its own internal method, which can also be called on
        // its own.
        MapNativeRefresh(app);

        // Returns the device behind the Authorization header. The full header value, scheme
        // included, is handed to GetCurrentDeviceAsync, which does the parsing.
        app.MapGet("/v3/auth/native/me", async (
            HttpContext http,
            DeviceAuthService auth,
            CancellationToken cancellationToken) =>
        {
            var header = http.Request.Headers.Authorization.ToString();
            if (string.IsNullOrWhiteSpace(header))
                return Results.Json(new { error = "missing_authorization", message = "Authorization header is required." },
                    statusCode: 401);
            try
            {
                var me = await auth.GetCurrentDeviceAsync(header, cancellationToken);
                return Results.Ok(me);
            }
            catch (DeviceAuthException ex)
            {
                return Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: 401);
            }
        });

        // Lists the account's devices. BuildAccountPresence is passed as a callback, so the auth
        // service asks for presence by account id only after it has resolved the bearer.
        app.MapGet("/v1/devices", async (
            HttpContext http,
            DeviceAuthService auth,
            CancellationToken cancellationToken) =>
        {
            if (!TryGetAuthorization(http, out var header)) return MissingAuthorization();
            try
            {
                var list = await auth.ListDevicesAsync(
                    header,
                    BuildAccountPresence,
                    cancellationToken);
                return Results.Ok(list);
            }
            catch (DeviceAuthException ex)
            {
                return Unauthorized(ex);
            }
        });

        // Revokes one device of the caller's account, chosen by route id.
        app.MapDelete("/v1/devices/{deviceId}", async (
            string deviceId,
            HttpContext http,
            DeviceAuthService auth,
            CancellationToken cancellationToken) =>
        {
            if (!TryGetAuthorization(http, out var header)) return MissingAuthorization();
            try
            {
                var removed = await auth.RevokeDeviceAsync(header, deviceId, cancellationToken);
                // False from the service means no matching device, which is answered as 404. A
                // bearer failure is a DeviceAuthException and becomes 401 instead.
                if (!removed)
                    return Results.Json(new { error = "device_not_found", message = "device not found." },
                        statusCode: 404);
                // Invalidation runs only after a confirmed removal. Because the reason is
                // "revoked", it also aborts the device's live control connections.
                PublishDeviceInvalidation(http, auth, header, deviceId, "revoked");
                return Results.Ok(new { deleted = true, deviceId, revoked = true });
            }
            catch (DeviceAuthException ex)
            {
                return Unauthorized(ex);
            }
        });

        // Registers a push token for the calling device itself. The null-conditional access means
        // a missing body sends null token and provider to the service, which then decides.
        app.MapPost("/v1/devices/self/push-token", async (
            DevicePushTokenRequest request,
            HttpContext http,
            DeviceAuthService auth,
            CancellationToken cancellationToken) =>
        {
            if (!TryGetAuthorization(http, out var header)) return MissingAuthorization();
            try
            {
                var ok = await auth.RegisterPushTokenAsync(header, request?.Token, request?.Provider, cancellationToken);
                if (!ok)
                    return Results.Json(new { error = "device_not_found", message = "device not found." },
                        statusCode: 404);
                // No device id is passed because the target is "self"; the published event carries
                // a null deviceId with reason "push-token".
                PublishDeviceInvalidation(http, auth, header, null, "push-token");
                return Results.Ok(new { registered = true });
            }
            catch (DeviceAuthException ex)
            {
                return Unauthorized(ex);
            }
        });

        // Renames a device. The same pattern holds: a false result gives 404, and the invalidation
        // event is published only on success.
        app.MapPatch("/v1/devices/{deviceId}", async (
            string deviceId,
            DeviceRenameRequest request,
            HttpContext http,
            DeviceAuthService auth,
            CancellationToken cancellationToken) =>
        {
            if (!TryGetAuthorization(http, out var header)) return MissingAuthorization();
            try
            {
                var ok = await auth.RenameDeviceAsync(header, deviceId, request?.Label, cancellationToken);
                if (!ok)
                    return Results.Json(new { error = "device_not_found", message = "device not found." },
                        statusCode: 404);
                PublishDeviceInvalidation(http, auth, header, deviceId, "renamed");
                return Results.Ok(new { renamed = true, deviceId });
            }
            catch (DeviceAuthException ex)
            {
                return Unauthorized(ex);
            }
        });

        // The retired enrollment route answers 426 like the other v1 routes.
        app.MapPost("/v1/devices/enroll", () => AuthUpgradeRequired());

        // Native recovery challenge. It calls the same service method as the browser route but
        // without the origin check and no-store header.
        app.MapPost("/v3/auth/native/recovery/challenges", async (RecoveryChallengeRequest request, DeviceAuthService auth,
            CancellationToken cancellationToken) =>
        {
            try { var challenge = await auth.CreateRecoveryChallengeAsync(request, cancellationToken); return Results.Ok(challenge); }
            catch (DeviceAuthException ex) { return AuthError(ex); }
        });

        // Completes native recovery and returns the session in the body rather than as a cookie.
        app.MapPost("/v3/auth/native/recovery/complete", async (RecoverAccountRequest request, DeviceAuthService auth,
            CancellationToken cancellationToken) =>
        {
            try { var session = await auth.RecoverAccountAsync(request, cancellationToken); return Results.Ok(session); }
            catch (DeviceAuthException ex) { return AuthError(ex); }
        });

        // Every retired v2 account, session, refresh and recovery route answers 426.
        app.MapPost("/v2/auth/accounts", () => AuthUpgradeRequired());

        app.MapPost("/v2/auth/device/session", () => AuthUpgradeRequired());

        app.MapPost("/v2/auth/refresh", () => AuthUpgradeRequired());

        app.MapGet("/v2/auth/me", () => AuthUpgradeRequired());

        app.MapPost("/v2/auth/recovery/challenges", () => AuthUpgradeRequired());

        app.MapPost("/v2/auth/recovery/complete", () => AuthUpgradeRequired());

        app.MapPost("/v2/auth/recovery/rotate", () => AuthUpgradeRequired());

        // Both the pairing collection and any deeper path under it, for GET, POST and DELETE,
        // answer 426; the {**path} catch-all covers every nested segment.
        app.MapMethods("/v2/machine-pairings", ["GET", "POST", "DELETE"], () => AuthUpgradeRequired());

        app.MapMethods("/v2/machine-pairings/{**path}", ["GET", "POST", "DELETE"], () => AuthUpgradeRequired());

        // The retired machine credential enrollment route answers 426.
        app.MapPost("/v1/machines/enroll-credential", () => AuthUpgradeRequired());

        // Starts a machine pairing with no caller check at this layer; the request goes straight
        // to the pairing service, and its failures map through PairingError.
        app.MapPost("/v3/machine-pairings", async (
            CreateMachinePairingRequest request,
            MachinePairingService pairings,
            CancellationToken cancellationToken) =>
        {
            try
            {
                var result = await pairings.CreateAsync(request, cancellationToken);
                return Results.Ok(result);
            }
            catch (DevicePairingException ex)
            {
                return PairingError(ex);
            }
        });

        // The approving client claims a machine pairing. It must be a client principal with a
        // device id and hold "machines.manage". The claim is recorded against that context's
        // account and client device.
        app.MapPost("/v3/machine-pairings/{pairingId}/claim", async (
            string pairingId,
            ClaimMachinePairingRequest request,
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            MachinePairingService pairings,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            // On failure TryGetAuthorizedContext always sets error; on success context is
            // non-null, which is why both null-forgiving operators hold.
            if (!TryGetAuthorizedContext(http, auth, policy, out var context, out var error)) return error!;
            try
            {
                context!.Demand("machines.manage");
                var status = await pairings.ClaimAsync(
                    pairingId, context.AccountId, context.ClientDeviceId, request, cancellationToken);
                return Results.Ok(status);
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
            catch (DevicePairingException ex)
            {
                return PairingError(ex);
            }
        });

        // The machine side polls its pairing with a request body and no bearer; any proof of
        // ownership travels in that body for the service to check.
        app.MapPost("/v3/machine-pairings/{pairingId}/poll", async (
            string pairingId,
            PollMachinePairingRequest request,
            MachinePairingService pairings,
            CancellationToken cancellationToken) =>
        {
            try
            {
                var status = await pairings.PollForMachineAsync(pairingId, request, cancellationToken);
                return Results.Ok(status);
            }
            catch (DevicePairingException ex)
            {
                return PairingError(ex);
            }
        });

        // The approver polls a machine pairing. The account and device from the context are passed
        // along, so the service can tie the read to the client that claimed it.
        app.MapGet("/v3/machine-pairings/{pairingId}", async (
            string pairingId,
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            MachinePairingService pairings,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!TryGetAuthorizedContext(http, auth, policy, out var context, out var error)) return error!;
            try
            {
                context!.Demand("machines.manage");
                var status = await pairings.PollForApproverAsync(
                    pairingId, context.AccountId, context.ClientDeviceId, cancellationToken);
                return Results.Ok(status);
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
            catch (DevicePairingException ex)
            {
                return PairingError(ex);
            }
        });

        // Approval needs the separate "pairings.approve" permission, not "machines.manage", so one
        // client may be allowed to manage pairings without the right to approve them.
        app.MapPost("/v3/machine-pairings/{pairingId}/approve", async (
            string pairingId,
            ApproveMachinePairingRequest request,
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            MachinePairingService pairings,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!TryGetAuthorizedContext(http, auth, policy, out var context, out var error)) return error!;
            try
            {
                context!.Demand("pairings.approve");
                var status = await pairings.ApproveAsync(
                    pairingId, context.AccountId, context.ClientDeviceId, request, cancellationToken);
                return Results.Ok(status);
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
            catch (DevicePairingException ex)
            {
                return PairingError(ex);
            }
        });

        // Cancels a machine pairing as the authorized client and answers 204 with no body.
        app.MapDelete("/v3/machine-pairings/{pairingId}", async (
            string pairingId,
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            MachinePairingService pairings,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!TryGetAuthorizedContext(http, auth, policy, out var context, out var error)) return error!;
            try
            {
                context!.Demand("machines.manage");
                await pairings.CancelAsync(pairingId, context.AccountId, context.ClientDeviceId, cancellationToken);
                return Results.NoContent();
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
            catch (DevicePairingException ex)
            {
                return PairingError(ex);
            }
        });

        // Creates a device pairing owned by the calling client's account and device. No request
        // body is read; the result comes only from the context.
        app.MapPost("/v3/device-pairings", async (
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            DevicePairingService pairings,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!TryGetAuthorizedContext(http, auth, policy, out var context, out var error)) return error!;
            try
            {
                context!.Demand("devices.manage");
                var result = await pairings.CreateAsync(
                    context.AccountId,
                    context.ClientDeviceId,
                    cancellationToken);
                return Results.Ok(result);
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
        });

        // Publishes a LAN pairing beacon for a protocol-v3 pairing payload. This needs a client
        // principal holding "devices.manage".
        app.MapPost("/v3/pairing-lan-beacons", async (
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            JwtAccessTokenService jwt,
            PairingLanBeaconStore beacons,
            LanBeaconRequest request,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!TryGetAuthorizedContext(http, auth, policy, out var context, out var error)) return error!;
            try
            {
                context!.Demand("devices.manage");
                // Every string field must be non-blank and the version exactly 3. A missing body,
                // or a missing ProtocolVersion that binds to 0, is rejected with 400.
                if (request is null || string.IsNullOrWhiteSpace(request.ServerUrl) ||
                    string.IsNullOrWhiteSpace(request.ServerIdentity) ||
                    string.IsNullOrWhiteSpace(request.PairingId) ||
                    string.IsNullOrWhiteSpace(request.ClaimSecret) ||
                    request.ProtocolVersion != 3)
                {
                    return Results.Json(new
                    {
                        error = "invalid_request",
                        message = "LAN beacon requires a protocol-v3 pairing payload."
                    }, statusCode: StatusCodes.Status400BadRequest);
                }
                // The beacon may only name this broker. The trimmed identity must match the JWT
                // service's ServerIdentity exactly, case included.
                if (!string.Equals(request.ServerIdentity.Trim(),
                        jwt.ServerIdentity, StringComparison.Ordinal))
                {
                    return Results.Json(new
                    {
                        error = "invalid_request",
                        message = "LAN beacon serverIdentity does not match this broker."
                    }, statusCode: StatusCodes.Status400BadRequest);
                }
                // Expiry is in Unix milliseconds and capped at two minutes from now. For example,
                // with now = 1,000,000 a request for 1,050,000 is kept; 1,500,000 becomes
                // 1,120,000; and a past value or 0 also becomes 1,120,000.
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var expiresAtMs = request.ExpiresAtMs > now
                    ? Math.Min(request.ExpiresAtMs, now + 120_000)
                    : now + 120_000;
                beacons.Publish(new(
                    request.ServerUrl.Trim().TrimEnd('/'),
                    request.ServerIdentity.Trim(),
                    3,
                    request.PairingId.Trim(),
                    request.ClaimSecret.Trim(),
                    expiresAtMs,
                    string.IsNullOrWhiteSpace(request.Label) ? null : request.Label.Trim()));
                return Results.NoContent();
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
        });

        // Lists active LAN beacons to any caller that passes the origin checks; no bearer is
        // needed. Each entry includes the claim secret taken from the stored beacon.
        app.MapGet("/v3/pairing-lan-beacons", (
            HttpContext http,
            PairingLanBeaconStore beacons) =>
        {
            NoStore(http.Response);
            if (!IsTrustedPublicAuthRequest(http, out var trustError)) return trustError!;
            var active = beacons.ListActive();
            return Results.Ok(active.Select(beacon => new
            {
                serverUrl = beacon.ServerUrl,
                serverIdentity = beacon.ServerIdentity,
                protocolVersion = beacon.ProtocolVersion,
                pairingId = beacon.PairingId,
                claimSecret = beacon.ClaimSecret,
                expiresAtMs = beacon.ExpiresAtMs,
                label = beacon.Label
            }));
        });

        // A device claims a pairing on this public route, guarded only by the origin checks.
        // Pairing service errors map through PairingError.
        app.MapPost("/v3/device-pairings/{pairingId}/claim", async (
            string pairingId,
            ClaimDevicePairingRequest request,
            HttpContext http,
            DevicePairingService pairings,
            DeviceAuthDatabase database,
            ControlEventPublisher controlEvents,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!IsTrustedPublicAuthRequest(http, out var trustError)) return trustError!;
            try
            {
                // The pairing owner is looked up before the claim runs; a null result only skips
                // the notification and does not stop the claim.
                var owner = await database.GetDevicePairingAsync(pairingId, cancellationToken);
                var status = await pairings.ClaimAsync(pairingId, request, cancellationToken);
                if (owner is not null)
                {
                    // Publish after the claim commits, using the device
                    // owner's account. The claimant is deliberately unknown
                    // until the approver approves the matching fingerprint.
                    try
                    {
                        // The bare catch drops every failure from the notification, cancellation
                        // included, so the claim's status is still returned to the claimant.
                        await controlEvents.InvalidateAccountAsync(
                            owner.AccountId,
                            "device-pairing",
                            new
                            {
                                pairingId,
                                state = status.State,
                                reason = "pairing-claimed",
                            },
                            cancellationToken);
                    }
                    catch { }
                }
                return Results.Ok(status);
            }
            catch (DevicePairingException ex)
            {
                return PairingError(ex);
            }
        });

        // The claimant polls for its claim status on this public route, origin checks only, and
        // sends its proof in the request body.
        app.MapPost("/v3/device-pairings/{pairingId}/claim-status", async (
            string pairingId,
            PollDevicePairingRequest request,
            HttpContext http,
            DevicePairingService pairings,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!IsTrustedPublicAuthRequest(http, out var trustError)) return trustError!;
            try
            {
                var status = await pairings.PollForClaimantAsync(pairingId, request, cancellationToken);
                return Results.Ok(status);
            }
            catch (DevicePairingException ex)
            {
                return PairingError(ex);
            }
        });

        // The owning client polls a device pairing. This needs "devices.manage"; the service gets
        // the account and device ids to check ownership.
        app.MapGet("/v3/device-pairings/{pairingId}", async (
            string pairingId,
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            DevicePairingService pairings,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!TryGetAuthorizedContext(http, auth, policy, out var context, out var error)) return error!;
            try
            {
                context!.Demand("devices.manage");
                var status = await pairings.PollForApproverAsync(
                    pairingId,
                    context.AccountId,
                    context.ClientDeviceId,
                    cancellationToken);
                return Results.Ok(status);
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
            catch (DevicePairingException ex)
            {
                return PairingError(ex);
            }
        });

        // Approving a device pairing needs "pairings.approve", mirroring the machine pairing
        // approval route.
        app.MapPost("/v3/device-pairings/{pairingId}/approve", async (
            string pairingId,
            ApproveDevicePairingRequest request,
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            DevicePairingService pairings,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!TryGetAuthorizedContext(http, auth, policy, out var context, out var error)) return error!;
            try
            {
                context!.Demand("pairings.approve");
                var status = await pairings.ApproveAsync(
                    pairingId,
                    context.AccountId,
                    context.ClientDeviceId,
                    request,
                    cancellationToken);
                return Results.Ok(status);
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
            catch (DevicePairingException ex)
            {
                return PairingError(ex);
            }
        });

        // Cancels a device pairing on behalf of the owning client and answers 204.
        app.MapDelete("/v3/device-pairings/{pairingId}", async (
            string pairingId,
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            DevicePairingService pairings,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!TryGetAuthorizedContext(http, auth, policy, out var context, out var error)) return error!;
            try
            {
                context!.Demand("devices.manage");
                await pairings.CancelAsync(pairingId, context.AccountId, context.ClientDeviceId, cancellationToken);
                return Results.NoContent();
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
            catch (DevicePairingException ex)
            {
                return PairingError(ex);
            }
        });

        // Issues an execution grant to a client principal. No permission is demanded here; the
        // whole context goes to the grant service, whose failures map through ExecutionGrantError.
        app.MapPost("/v3/execution-grants", async (
            IssueExecutionGrantRequest request,
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            ExecutionGrantService grants,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!TryGetAuthorizedContext(http, auth, policy, out var context, out var error)) return error!;
            try
            {
                var issued = await grants.IssueAsync(context!, request, cancellationToken);
                return Results.Ok(issued);
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
            catch (ExecutionGrantException ex)
            {
                return ExecutionGrantError(ex);
            }
        });

        // Issues a signaling ticket. Unlike TryGetAuthorizedContext, this route does not require a
        // client principal: it takes any context from Items or any valid bearer, and the ticket
        // service decides.
        app.MapPost("/v3/signaling-tickets", async (
            IssueSignalingTicketRequest request,
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            SignalingTicketService tickets,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            try
            {
                // The context comes from the Items key the v3 middleware uses; failing that, it is
                // built from the bearer. A bad bearer throws DeviceAuthException inside the try
                // and becomes 401.
                if (http.Items["dramenex.auth-v3.authorized-context"] is not AuthorizedAccountContext context)
                {
                    if (!TryGetAuthorization(http, out var bearer)) return MissingAuthorization();
                    context = policy.Create(auth.ValidateBearer(bearer));
                }
                var issued = await tickets.IssueAsync(context, request, cancellationToken);
                return Results.Ok(issued);
            }
            catch (DeviceAuthException ex)
            {
                return Unauthorized(ex);
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
            catch (SignalingTicketException ex)
            {
                // A positive RetryAfterSeconds is copied into the Retry-After header as invariant
                // digits, so 30 becomes "30"; null or 0 leaves the header out.
                if (ex.RetryAfterSeconds is > 0)
                    http.Response.Headers.RetryAfter =
                        ex.RetryAfterSeconds.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                return SignalingTicketError(ex);
            }
        });

        // Creates a signaling invitation. The exact-peer check runs before authentication, so a
        // server with the feature off answers 503 even to callers without credentials.
        app.MapPost("/v3/signaling-invitations", async (
            CreateSignalingInvitationRequest request,
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            SignalingInvitationService invitations,
            IOptions<DeviceAuthOptions> options,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (ExactPeerTransportUnavailable(options.Value) is { } unavailable) return unavailable;
            try
            {
                if (http.Items["dramenex.auth-v3.authorized-context"] is not AuthorizedAccountContext context)
                {
                    if (!TryGetAuthorization(http, out var bearer)) return MissingAuthorization();
                    context = policy.Create(auth.ValidateBearer(bearer));
                }
                var invitation = await invitations.CreateAsync(context, request, cancellationToken);
                return Results.Ok(invitation);
            }
            catch (DeviceAuthException ex)
            {
                return Unauthorized(ex);
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
            catch (SignalingTicketException ex)
            {
                if (ex.RetryAfterSeconds is > 0)
                    http.Response.Headers.RetryAfter =
                        ex.RetryAfterSeconds.Value.ToString(CultureInfo.InvariantCulture);
                return SignalingTicketError(ex);
            }
            catch (SignalingInvitationException ex)
            {
                return SignalingInvitationError(ex);
            }
        });

        // Lists pending invitations for the authorized principal, with the same 503 check first
        // and the same context fallback.
        app.MapGet("/v3/signaling-invitations", async (
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            SignalingInvitationService invitations,
            IOptions<DeviceAuthOptions> options,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (ExactPeerTransportUnavailable(options.Value) is { } unavailable) return unavailable;
            try
            {
                if (http.Items["dramenex.auth-v3.authorized-context"] is not AuthorizedAccountContext context)
                {
                    if (!TryGetAuthorization(http, out var bearer)) return MissingAuthorization();
                    context = policy.Create(auth.ValidateBearer(bearer));
                }
                var pending = await invitations.ListPendingAsync(context, cancellationToken);
                return Results.Ok(pending);
            }
            catch (DeviceAuthException ex)
            {
                return Unauthorized(ex);
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
            catch (SignalingInvitationException ex)
            {
                return SignalingInvitationError(ex);
            }
        });

        // Accepts an invitation. This can also fail with SignalingTicketException, so it gets the
        // same Retry-After handling as ticket issuance.
        app.MapPost("/v3/signaling-invitations/{invitationId}/accept", async (
            string invitationId,
            AcceptSignalingInvitationRequest request,
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            SignalingInvitationService invitations,
            IOptions<DeviceAuthOptions> options,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (ExactPeerTransportUnavailable(options.Value) is { } unavailable) return unavailable;
            try
            {
                if (http.Items["dramenex.auth-v3.authorized-context"] is not AuthorizedAccountContext context)
                {
                    if (!TryGetAuthorization(http, out var bearer)) return MissingAuthorization();
                    context = policy.Create(auth.ValidateBearer(bearer));
                }
                var invitation = await invitations.AcceptAsync(context, invitationId, request, cancellationToken);
                return Results.Ok(invitation);
            }
            catch (DeviceAuthException ex)
            {
                return Unauthorized(ex);
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
            catch (SignalingTicketException ex)
            {
                if (ex.RetryAfterSeconds is > 0)
                    http.Response.Headers.RetryAfter =
                        ex.RetryAfterSeconds.Value.ToString(CultureInfo.InvariantCulture);
                return SignalingTicketError(ex);
            }
            catch (SignalingInvitationException ex)
            {
                return SignalingInvitationError(ex);
            }
        });

        // Reads one invitation's status for the authorized principal, after the same exact-peer
        // availability check.
        app.MapGet("/v3/signaling-invitations/{invitationId}", async (
            string invitationId,
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            SignalingInvitationService invitations,
            IOptions<DeviceAuthOptions> options,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (ExactPeerTransportUnavailable(options.Value) is { } unavailable) return unavailable;
            try
            {
                if (http.Items["dramenex.auth-v3.authorized-context"] is not AuthorizedAccountContext context)
                {
                    if (!TryGetAuthorization(http, out var bearer)) return MissingAuthorization();
                    context = policy.Create(auth.ValidateBearer(bearer));
                }
                var status = await invitations.GetStatusAsync(context, invitationId, cancellationToken);
                return Results.Ok(status);
            }
            catch (DeviceAuthException ex)
            {
                return Unauthorized(ex);
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
            catch (SignalingInvitationException ex)
            {
                return SignalingInvitationError(ex);
            }
        });

        // Checks an execution grant presented together with a bearer. This route always builds the
        // context from the bearer and never reuses a context from Items.
        app.MapPost("/v3/execution-grants/validate", async (
            ValidateExecutionGrantRequest request,
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            ExecutionGrantService grants,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!TryGetAuthorization(http, out var bearer)) return MissingAuthorization();
            try
            {
                var context = policy.Create(auth.ValidateBearer(bearer));
                // A token starting with "wgrt_" (ordinal, case-sensitive) is checked as a
                // workflow-run grant; a null token or any other prefix falls through to ordinary
                // grant validation.
                if (request.GrantToken?.StartsWith("wgrt_", StringComparison.Ordinal) == true)
                {
                    var workflow = await grants.ValidateWorkflowRunAsync(
                        context,
                        request,
                        cancellationToken);
                    // The workflow result is projected into an anonymous object whose names come
                    // from the listed properties, so only these fields reach the response.
                    return Results.Ok(new
                    {
                        workflow.GrantId,
                        workflow.AccountId,
                        workflow.MachineId,
                        workflow.ExecutionEnvironmentId,
                        workflow.ProjectId,
                        workflow.WorkspaceId,
                        workflow.SessionId,
                        workflow.WriterFencingToken,
                        workflow.ExpiresAt,
                        workflow.WorkflowId,
                        workflow.InstanceId,
                        workflow.VersionId,
                        workflow.RunId,
                        workflow.NodeId,
                        workflow.AttemptNumber,
                        workflow.OperationKey,
                        workflow.ExecutionOwner,
                        workflow.WorkflowPrincipalId,
                        workflow.ExecutionSourceKind,
                        workflow.ExecutionSourceId,
                    });
                }
                var grant = await grants.ValidateAsync(context, request, cancellationToken);
                return Results.Ok(grant);
            }
            catch (DeviceAuthException ex)
            {
                return Unauthorized(ex);
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
            catch (ExecutionGrantException ex)
            {
                return ExecutionGrantError(ex);
            }
        });

        // Describes the bearer's principal synchronously. Unlike the client-only routes, it
        // accepts any principal kind and also returns machineId.
        app.MapGet("/v3/auth/principal", (
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy) =>
        {
            NoStore(http.Response);
            if (!TryGetAuthorization(http, out var bearer)) return MissingAuthorization();
            try
            {
                var context = policy.Create(auth.ValidateBearer(bearer));
                return Results.Ok(new
                {
                    accountId = context.AccountId,
                    principalId = context.PrincipalId,
                    principalKind = context.PrincipalKind,
                    clientDeviceId = context.ClientDeviceId,
                    machineId = context.MachineId,
                    accountSecurityVersion = context.AccountSecurityVersion,
                    credentialVersion = context.CredentialVersion,
                    policyVersion = context.PolicyVersion,
                });
            }
            catch (DeviceAuthException ex)
            {
                return Unauthorized(ex);
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
        });

        // Issues a provider credential lease to a client principal with a device id, resolved
        // through TryGetAuthorizedContext.
        app.MapPost("/v3/provider-credential-leases", async (
            IssueProviderCredentialLeaseRequest request,
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            ProviderCredentialLeaseService leases,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!TryGetAuthorizedContext(http, auth, policy, out var context, out var error)) return error!;
            try
            {
                var issued = await leases.IssueAsync(context!, request, cancellationToken);
                return Results.Ok(issued);
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
            catch (ProviderCredentialLeaseException ex)
            {
                return ProviderLeaseError(ex);
            }
        });

        // Claims a lease with any principal resolved from the bearer. The service may throw grant
        // errors as well as lease errors, and each maps through its own helper.
        app.MapPost("/v3/provider-credential-leases/claim", async (
            ClaimProviderCredentialLeaseRequest request,
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            ProviderCredentialLeaseService leases,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!TryGetAuthorization(http, out var bearer)) return MissingAuthorization();
            try
            {
                var context = policy.Create(auth.ValidateBearer(bearer));
                var claimed = await leases.ClaimAsync(context, request, cancellationToken);
                return Results.Ok(claimed);
            }
            catch (DeviceAuthException ex)
            {
                return Unauthorized(ex);
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
            catch (ExecutionGrantException ex)
            {
                return ExecutionGrantError(ex);
            }
            catch (ProviderCredentialLeaseException ex)
            {
                return ProviderLeaseError(ex);
            }
        });

        // Renews a lease, with the same bearer-only context and the same set of error mappings as
        // claiming one.
        app.MapPost("/v3/provider-credential-leases/renew", async (
            RenewProviderCredentialLeaseRequest request,
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            ProviderCredentialLeaseService leases,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!TryGetAuthorization(http, out var bearer)) return MissingAuthorization();
            try
            {
                var context = policy.Create(auth.ValidateBearer(bearer));
                var renewed = await leases.RenewAsync(context, request, cancellationToken);
                return Results.Ok(renewed);
            }
            catch (DeviceAuthException ex)
            {
                return Unauthorized(ex);
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
            catch (ExecutionGrantException ex)
            {
                return ExecutionGrantError(ex);
            }
            catch (ProviderCredentialLeaseException ex)
            {
                return ProviderLeaseError(ex);
            }
        });

        // Revokes a lease as the authorized client. A false result becomes 404 with just an error
        // code and no message.
        app.MapDelete("/v3/provider-credential-leases/{leaseId}", async (
            string leaseId,
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            ProviderCredentialLeaseService leases,
            CancellationToken cancellationToken) =>
        {
            NoStore(http.Response);
            if (!TryGetAuthorizedContext(http, auth, policy, out var context, out var error)) return error!;
            try
            {
                var revoked = await leases.RevokeAsync(context!, leaseId, cancellationToken);
                return revoked
                    ? Results.NoContent()
                    : Results.NotFound(new { error = "provider_lease_not_found" });
            }
            catch (AccountAuthorizationException ex)
            {
                return Forbidden(ex);
            }
        });

        // The host environment is read from the builder's service provider once, while the routes
        // are being mapped.
        var env = app.ServiceProvider.GetRequiredService<IHostEnvironment>();
        // The dev enrollment route exists only in the Development environment and only when
        // DRAMENEX_DEV_ENROLL is exactly "1"; "true", " 1" or an unset variable leave it unmapped.
        if (IsDevEnrollmentEnabled(env, Environment.GetEnvironmentVariable("DRAMENEX_DEV_ENROLL")))
            app.MapPost("/v1/devices/enroll-dev", async (
                DevEnrollRequest request,
                DeviceAuthService auth,
                CancellationToken cancellationToken) =>
            {
                // Both accountId and publicKey must be non-blank, otherwise the answer is 400
                // before any other check.
                if (request is null || string.IsNullOrWhiteSpace(request.AccountId) || string.IsNullOrWhiteSpace(request.PublicKey))
                    return Results.Json(new { error = "invalid_request", message = "accountId and publicKey are required." },
                        statusCode: 400);
                // The trimmed public key must decode as base64. Input such as "abc" throws
                // FormatException and is answered with 400.
                try { _ = Convert.FromBase64String(request.PublicKey.Trim()); }
                catch (FormatException)
                {
                    return Results.Json(new { error = "invalid_request", message = "publicKey must be base64." },
                        statusCode: 400);
                }
                // After the input passes validation the route answers with the same 426 as the
                // retired enrollment routes.
                try { return AuthUpgradeRequired(); }
                catch (InvalidOperationException ex) { return Results.Json(new { error = "enroll_failed", message = ex.Message }, statusCode: 409); }
            });
    }

    /// <summary>
    /// Reads DRAMENEX_RELEASE_PREP_SHA on every call and returns it normalized, or null.
    /// </summary>
    internal static string? ReleasePrepBuildSha()
    {
        return NormalizeReleasePrepBuildSha(
            Environment.GetEnvironmentVariable("DRAMENEX_RELEASE_PREP_SHA"));
    }

    /// <summary>
    /// Trims and lowercases the value, then accepts only exactly 40 hex digits. For example, a
    /// 40-character uppercase hex value with spaces around it comes back lowercase and trimmed; 39
    /// characters, a "g", or null all give null.
    /// </summary>
    internal static string? NormalizeReleasePrepBuildSha(string? input)
    {
        var value = input?.Trim().ToLowerInvariant();
        if (value is null || value.Length != 40 || !value.All(Uri.IsHexDigit))
            return null;
        return value;
    }

    /// <summary>
    /// Request body for publishing a LAN beacon. The strings may be null and are checked by the
    /// handler. A missing ProtocolVersion or ExpiresAtMs binds to 0, which fails the version check
    /// or is replaced by the two-minute default expiry.
    /// </summary>
    private sealed record LanBeaconRequest(
        string? ServerUrl,
        string? ServerIdentity,
        int ProtocolVersion,
        string? PairingId,
        string? ClaimSecret,
        long ExpiresAtMs,
        string? Label);

    /// <summary>
    /// Maps native token refresh protected by a DPoP proof; Map calls it, and it can also be called
    /// on its own to add just this route.
    /// </summary>
    internal static void MapNativeRefresh(IEndpointRouteBuilder app)
    {
        app.MapPost("/v3/auth/native/refresh", async (
            HttpContext http,
            DeviceRefreshRequest request,
            DeviceAuthService auth,
            IOptions<DeviceAuthOptions> authOptions,
            CancellationToken cancellationToken) =>
        {
            http.Response.Headers.CacheControl = "no-store";
            try
            {
                // Exactly one DPoP header value is required. Zero values or a repeated header give
                // 401 before the refresh service runs.
                if (http.Request.Headers["DPoP"].Count != 1)
                    return Results.Json(new
                    {
                        error = "invalid_dpop_proof",
                        message = "Exactly one DPoP proof header is required."
                    }, statusCode: StatusCodes.Status401Unauthorized);

                // The refresh gets the proof, the method and the absolute request URIs that
                // DpopProofMiddleware builds from this request and the allowed origins. The proof
                // is therefore checked against those addresses.
                var refreshed = await auth.RefreshAsync(
                    request, http.Request.Headers["DPoP"].ToString(), http.Request.Method,
                    DpopProofMiddleware.AbsoluteRequestUris(
                        http.Request, authOptions.Value.DpopAllowedOrigins),
                    cancellationToken);
                return Results.Ok(refreshed);
            }
            catch (DeviceAuthException ex)
            {
                // Any refresh failure is answered with 401 carrying the service's code.
                return Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: 401);
            }
        });
    }

    private static string? ValidSignalingEndpoint(string? configured)
    {
        if (!Uri.TryCreate(configured?.Trim(), UriKind.Absolute, out var endpoint) ||
            (endpoint.Scheme is not ("ws" or "wss")) ||
            !string.Equals(endpoint.AbsolutePath.TrimEnd('/'), "/v3/connect", StringComparison.Ordinal))
            return null;
        return endpoint.ToString().TrimEnd('/');
    }

    /// <summary>
    /// Returns null when exact-peer transport is usable, so callers can write "is { } unavailable"
    /// and return the 503 only when it is not.
    /// </summary>
    private static IResult? ExactPeerTransportUnavailable(DeviceAuthOptions options)
    {
        var configured = ValidSignalingEndpoint(options.SignalingEndpoint);
        return options.EnableExactPeerTransport && configured is not null
            ? null
            : Results.Json(new
            {
                error = "exact_peer_transport_unavailable",
                message = "The Auth V3 exact-peer transport is not enabled on this server."
            }, statusCode: StatusCodes.Status503ServiceUnavailable);
    }

    /// <summary>
    /// AUTH-V3-NATIVE-PRINCIPAL-FACADE/V1: dev enrollment is test-only. Require development
    /// environment and exact token 1 — never enable in staging/production.
    /// </summary>
    internal static bool IsDevEnrollmentEnabled(IHostEnvironment environment, string? flag) =>
        environment.IsDevelopment() && string.Equals(flag, "1", StringComparison.Ordinal);

    /// <summary>
    /// Produce the Auth V3 transport vocabulary for this host. `webrtc` is
    /// advertised only when exact-peer transport is enabled and its signaling
    /// endpoint is validly configured.
    /// </summary>
    internal static IReadOnlyList<string> AdvertisedAuthV3Transports(DeviceAuthOptions options)
    {
        // Throws ArgumentNullException when options is null, before any option is read.
        ArgumentNullException.ThrowIfNull(options);
        // "webrtc" is added under exactly the condition that makes the capabilities route
        // advertise a signaling endpoint, so the two fields agree.
        return options.EnableExactPeerTransport && ValidSignalingEndpoint(options.SignalingEndpoint) is not null
            ? ["direct", "webrtc"]
            : ["direct"];
    }


    /// <summary>
    /// Paired clients advertise only the exact-peer transport class.
    /// </summary>
    internal static IReadOnlyList<string> AdvertisedPairedAuthV3Transports()
        => ["webrtc"];

    /// <summary>
    /// Copies the bundled runtime's presence map into an ordinal-keyed dictionary of
    /// DeviceRuntimePresence. If a device id appears twice, the later entry wins.
    /// </summary>
    private static IReadOnlyDictionary<string, DeviceRuntimePresence> BuildAccountPresence(string accountId)
    {
        var source = BundledLocalRuntime.AccountPresence(accountId);
        var mapped = new Dictionary<string, DeviceRuntimePresence>(StringComparer.Ordinal);
        foreach (var (deviceId, presence) in source)
            mapped[deviceId] = new DeviceRuntimePresence(presence.Online, presence.LastActiveAtMs);
        return mapped;
    }

    /// <summary>
    /// The header is always returned, even when blank. The result is false only for empty or
    /// whitespace-only values, and the value itself is not parsed here.
    /// </summary>
    private static bool TryGetAuthorization(HttpContext http, out string header)
    {
        header = http.Request.Headers.Authorization.ToString();
        return !string.IsNullOrWhiteSpace(header);
    }

    /// <summary>Best-effort sync invalidation: by deciding why a device row
    /// changed, each peer endpoint can decide what applies to its runtime
    /// identity without another round trip.</summary>
    private static void PublishDeviceInvalidation(HttpContext http, DeviceAuthService auth, string bearer, string? deviceId, string reason)
    {
        // The bearer is validated again only to learn the account id. A DeviceAuthException skips
        // every notification, and the caller's success response is not affected.
        try
        {
            var claims = auth.ValidateBearer(bearer);
            // Only the "revoked" reason with a device id aborts live control connections. The
            // registry is optional, so without one the abort is skipped and the event is still
            // published.
            if (string.Equals(reason, "revoked", StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(deviceId))
                http.RequestServices.GetService<ControlConnectionRegistry>()
                    ?.AbortDevice(claims.AccountId, deviceId);
            var controlEvents = http.RequestServices.GetRequiredService<ControlEventPublisher>();
            // Unawaited with reason: a device mutation is already committed; a notification blip
            // must not turn the committed success into a client retry of a changed device row.
            _ = controlEvents.InvalidateAccountAsync(claims.AccountId, "entities",
                new { type = "device", deviceId, reason });
        }
        catch (DeviceAuthException) { }
    }

    /// <summary>
    /// Gives the context for routes that need a client principal with a device id. It returns true
    /// with context set, or false with error set, never both.
    /// </summary>
    private static bool TryGetAuthorizedContext(
        HttpContext http,
        DeviceAuthService auth,
        AccountAuthorizationPolicy policy,
        out AuthorizedAccountContext? context,
        out IResult? error)
    {
        // A context stored by middleware is reused only if it is a client with a device id. Any
        // other stored context falls through to checking the bearer header.
        context = http.Items["dramenex.auth-v3.authorized-context"] as AuthorizedAccountContext;
        error = null;
        if (context is not null && context.IsClient && !string.IsNullOrWhiteSpace(context.ClientDeviceId))
            return true;
        if (!TryGetAuthorization(http, out var bearer))
        {
            error = MissingAuthorization();
            return false;
        }
        try
        {
            context = policy.Create(auth.ValidateBearer(bearer));
            // A valid bearer that is not a client principal, or has no device id, gives 403
            // client_principal_required, and context is reset to null.
            if (!context.IsClient || string.IsNullOrWhiteSpace(context.ClientDeviceId))
            {
                error = Results.Json(new
                {
                    error = "client_principal_required",
                    message = "An authenticated client principal is required."
                }, statusCode: StatusCodes.Status403Forbidden);
                context = null;
                return false;
            }
            return true;
        }
        catch (DeviceAuthException ex)
        {
            // Bad credentials give 401 and policy refusals give 403, the same split the other
            // routes use.
            error = Unauthorized(ex);
            return false;
        }
        catch (AccountAuthorizationException ex)
        {
            error = Forbidden(ex);
            return false;
        }
    }

    /// <summary>
    /// The single 401 body for a missing or blank Authorization header, shared by the bearer
    /// routes.
    /// </summary>
    private static IResult MissingAuthorization() => Results.Json(
        new { error = "missing_authorization", message = "Authorization header is required." },
        statusCode: 401);

    /// <summary>
    /// Maps grant error codes to statuses. For example, "execution_target_not_found" gives 404,
    /// "invalid_execution_grant" 401, "operation_not_allowed" 403, and any unlisted code 400.
    /// </summary>
    private static IResult ExecutionGrantError(ExecutionGrantException ex)
    {
        return ex.Code switch
        {
            "execution_target_not_found" => Results.NotFound(new { error = ex.Code, message = ex.Message }),
            "invalid_execution_grant" => Results.Json(new { error = ex.Code, message = ex.Message },
                statusCode: StatusCodes.Status401Unauthorized),
            "machine_principal_required" or "client_principal_required" or "operation_not_allowed"
                => Results.Json(new { error = ex.Code, message = ex.Message },
                    statusCode: StatusCodes.Status403Forbidden),
            _ => Results.BadRequest(new { error = ex.Code, message = ex.Message })
        };
    }

    /// <summary>
    /// Maps lease error codes the same way: not-found codes give 404, "invalid_provider_lease" 401,
    /// principal-kind codes 403, and anything else 400.
    /// </summary>
    private static IResult ProviderLeaseError(ProviderCredentialLeaseException ex)
    {
        return ex.Code switch
        {
            "provider_not_found" or "provider_lease_target_not_found" => Results.NotFound(new
            {
                error = ex.Code,
                message = ex.Message
            }),
            "invalid_provider_lease" => Results.Json(new { error = ex.Code, message = ex.Message },
                statusCode: StatusCodes.Status401Unauthorized),
            "machine_principal_required" or "client_principal_required" => Results.Json(new
                {
                    error = ex.Code,
                    message = ex.Message
                },
                statusCode: StatusCodes.Status403Forbidden),
            _ => Results.BadRequest(new { error = ex.Code, message = ex.Message })
        };
    }

    /// <summary>
    /// "signaling_rate_limited" gives 429 with retryAfterSeconds in the body as well, alongside the
    /// Retry-After header that the calling routes set.
    /// </summary>
    private static IResult SignalingTicketError(SignalingTicketException ex)
    {
        return ex.Code switch
        {
            "target_peer_not_found" => Results.NotFound(new { error = ex.Code, message = ex.Message }),
            "unsupported_principal" or "missing_peer_binding" => Results.Json(new
            {
                error = ex.Code,
                message = ex.Message
            }, statusCode: StatusCodes.Status403Forbidden),
            "signaling_rate_limited" => Results.Json(new
            {
                error = ex.Code,
                message = ex.Message,
                retryAfterSeconds = ex.RetryAfterSeconds
            }, statusCode: StatusCodes.Status429TooManyRequests),
            _ => Results.BadRequest(new { error = ex.Code, message = ex.Message })
        };
    }

    /// <summary>
    /// "signaling_invitation_unavailable" gives 409, missing peers 404, wrong principal kinds 403,
    /// and other codes 400.
    /// </summary>
    private static IResult SignalingInvitationError(SignalingInvitationException ex)
    {
        return ex.Code switch
        {
            "source_peer_not_found" or "target_peer_not_found" => Results.NotFound(new
            {
                error = ex.Code,
                message = ex.Message
            }),
            "client_principal_required" or "machine_principal_required" => Results.Json(new
            {
                error = ex.Code,
                message = ex.Message
            }, statusCode: StatusCodes.Status403Forbidden),
            "signaling_invitation_unavailable" => Results.Json(new
            {
                error = ex.Code,
                message = ex.Message
            }, statusCode: StatusCodes.Status409Conflict),
            _ => Results.BadRequest(new { error = ex.Code, message = ex.Message })
        };
    }

    /// <summary>
    /// Validates the origin in the request itself. This deliberately runs on
    /// public authentication and pairing routes, so it cannot depend on the
    /// AUTH-V3 middleware's optional endpoint marker.
    /// </summary>
    private static bool IsTrustedPublicAuthRequest(HttpContext http, out IResult? error)
    {
        // Error is null whenever the method returns true.
        error = null;
        var origin = http.Request.Headers.Origin.ToString();
        // Requests with no Origin header pass this first check. A request with an Origin passes
        // only if that origin is allowed for credentialed CORS.
        if (!string.IsNullOrWhiteSpace(origin) && !CellWebHost.IsAllowedCredentialedCorsOrigin(origin))
        {
            error = Results.Json(new
            {
                error = "origin_not_allowed",
                message = "The authentication request origin is not allowed."
            }, statusCode: StatusCodes.Status403Forbidden);
            return false;
        }
        // A Sec-Fetch-Site value of "cross-site" (any case) is rejected unless the origin is a
        // loopback HTTP or packaged Tauri origin. A missing header or "same-origin" passes.
        if (string.Equals(
                http.Request.Headers["Sec-Fetch-Site"].ToString(),
                "cross-site",
                StringComparison.OrdinalIgnoreCase) &&
            !CellWebHost.IsLoopbackHttpOrigin(origin) &&
            !CellWebHost.IsPackagedTauriOrigin(origin))
        {
            error = Results.Json(new
            {
                error = "cross_site_request_rejected",
                message = "Cross-site authentication requests are not allowed."
            }, statusCode: StatusCodes.Status403Forbidden);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Shared 401 body for DeviceAuthException, carrying the exception's code and message.
    /// </summary>
    private static IResult Unauthorized(DeviceAuthException ex) => Results.Json(
        new { error = ex.Code, message = ex.Message },
        statusCode: StatusCodes.Status401Unauthorized);

    /// <summary>
    /// Shared 403 body for AccountAuthorizationException, carrying the exception's code and
    /// message.
    /// </summary>
    private static IResult Forbidden(AccountAuthorizationException ex) => Results.Json(
        new { error = ex.Code, message = ex.Message },
        statusCode: StatusCodes.Status403Forbidden);

    /// <summary>
    /// Collects the browser session cookie and the four proof headers. On success proof is set and
    /// error is null; on failure error is set. contentSha256 is optional; when it is left null, the
    /// body must hash to BrowserSessionService.EmptyContentSha256.
    /// </summary>
    internal static bool TryGetBrowserSession(
        HttpContext http, DeviceAuthOptions options,
        out string cookie, out BrowserRequestProof? proof, out IResult? error,
        string? contentSha256 = null)
    {
        // The cookie is read under the same HTTPS-dependent name used when it was set. A missing
        // cookie becomes an empty string and is answered with 401 missing_browser_session.
        cookie = http.Request.Cookies[BrowserCookieName(http, options)] ?? string.Empty;
        proof = null;
        error = null;
        if (string.IsNullOrWhiteSpace(cookie))
        {
            error = Results.Json(new
            {
                error = "missing_browser_session",
                message = "Browser session cookie is required."
            }, statusCode: StatusCodes.Status401Unauthorized);
            return false;
        }
        // The timestamp must parse as a long. A repeated header joins its values with commas and
        // fails to parse. The nonce, content hash and signature must each be non-blank.
        if (!long.TryParse(http.Request.Headers["X-Dramenex-Proof-Timestamp"],
                out var timestamp) ||
            string.IsNullOrWhiteSpace(http.Request.Headers["X-Dramenex-Proof-Nonce"]) ||
            string.IsNullOrWhiteSpace(http.Request.Headers["X-Dramenex-Content-SHA256"]) ||
            string.IsNullOrWhiteSpace(http.Request.Headers["X-Dramenex-Proof-Signature"]))
        {
            error = Results.Json(new
            {
                error = "missing_browser_proof",
                message = "Browser request proof headers are required."
            }, statusCode: StatusCodes.Status401Unauthorized);
            return false;
        }
        // The declared content hash must equal the expected value exactly. With the default, any
        // request that declares a non-empty body is refused with 401.
        if (!string.Equals(
                http.Request.Headers["X-Dramenex-Content-SHA256"].ToString(),
                contentSha256 ?? BrowserSessionService.EmptyContentSha256,
                StringComparison.Ordinal))
        {
            error = Results.Json(new
            {
                error = "invalid_browser_proof",
                message = "This browser-session request must have an empty body."
            }, statusCode: StatusCodes.Status401Unauthorized);
            return false;
        }
        // The proof is built from the raw header strings. Checking the signature itself is left to
        // the session service or middleware.
        proof = new BrowserRequestProof(
            timestamp,
            http.Request.Headers["X-Dramenex-Proof-Nonce"].ToString(),
            http.Request.Headers["X-Dramenex-Content-SHA256"].ToString(),
            http.Request.Headers["X-Dramenex-Proof-Signature"].ToString());
        return true;
    }

    /// <summary>
    /// Setting, reading and deleting the cookie all call this, so the name always depends the same
    /// way on whether the request is HTTPS.
    /// </summary>
    private static string BrowserCookieName(HttpContext http, DeviceAuthOptions options)
    {
        // Desktop loopback HTTP cannot hold secure cookies.
        return http.Request.IsHttps ? options.BrowserSessionCookieName : "dramenex-dev-session";
    }

    /// <summary>
    /// Builds the session cookie's attributes. Secure is on for HTTPS, or for a packaged Tauri
    /// origin that is not a custom-scheme one. SameSite is None for packaged Tauri origins, except
    /// Lax for a custom-scheme one over plain HTTP, and Strict for every other origin. For example,
    /// a plain-HTTP loopback browser gets Secure off with Strict.
    /// </summary>
    internal static CookieOptions BrowserCookieOptions(HttpContext http)
    {
        var origin = http.Request.Headers.Origin.ToString();
        var unsupportedTauriOrigin = CellWebHost.IsTauriCustomSchemeOrigin(origin);
        var packagedTauriOrigin = CellWebHost.IsPackagedTauriOrigin(origin);
        var secure = http.Request.IsHttps || packagedTauriOrigin && !unsupportedTauriOrigin;
        var sameSite = packagedTauriOrigin
            ? unsupportedTauriOrigin && !http.Request.IsHttps
                ? SameSiteMode.Lax
                : SameSiteMode.None
            : SameSiteMode.Strict;
        return new CookieOptions
        {
            HttpOnly = true,
            Secure = secure,
            SameSite = sameSite,
            Path = "/",
            IsEssential = true
        };
    }

    /// <summary>
    /// Joins path base, path and query string. For example, "/api", "/v3/auth/browser-session" and
    /// "?x=1" give "/api/v3/auth/browser-session?x=1", which is the target passed to
    /// AuthorizeAsync.
    /// </summary>
    private static string RequestTarget(HttpContext http)
        => $"{http.Request.PathBase}{http.Request.Path}{http.Request.QueryString}";

    private static void NoStore(HttpResponse response)
    {
        response.Headers.CacheControl = "no-store";
        response.Headers.Pragma = "no-cache";
    }

    /// <summary>
    /// For example, "invalid_recovery_challenge" gives 410 and "recovery_not_available" 404; any
    /// code not listed, including an unexpected one, falls back to 401.
    /// </summary>
    private static IResult AuthError(DeviceAuthException ex)
    {
        var statusCode = ex.Code switch
        {
            "credential_already_registered" => StatusCodes.Status409Conflict,
            "invalid_account_name" or
            "invalid_recovery_version" or
            "invalid_public_key" => StatusCodes.Status400BadRequest,
            "recovery_not_available" => StatusCodes.Status404NotFound,
            "invalid_recovery_challenge" => StatusCodes.Status410Gone,
            _ => StatusCodes.Status401Unauthorized
        };
        return Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: statusCode);
    }

    /// <summary>
    /// The shared 426 answer for every retired route. Its code tells old clients they must complete
    /// Auth V3 setup.
    /// </summary>
    private static IResult AuthUpgradeRequired() => Results.Json(new
    {
        error = "auth_schema_upgrade_required",
        message = "This client uses a retired authentication protocol. Complete Auth V3 setup to continue."
    }, statusCode: StatusCodes.Status426UpgradeRequired);

    /// <summary>
    /// For example, "pairing_expired" gives 410, "verification_code_mismatch" 403,
    /// "pairing_already_claimed" 409, and any unlisted code 400.
    /// </summary>
    private static IResult PairingError(DevicePairingException ex)
    {
        var statusCode = ex.Code switch
        {
            "pairing_not_found" => StatusCodes.Status404NotFound,
            "pairing_expired" => StatusCodes.Status410Gone,
            "invalid_claim_secret" or "verification_code_mismatch" =>
                StatusCodes.Status403Forbidden,
            "pairing_cancelled" or "pairing_already_used" or
            "pairing_already_claimed" or "pairing_not_claimed" =>
                StatusCodes.Status409Conflict,
            _ => StatusCodes.Status400BadRequest
        };
        return Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: statusCode);
    }
}
