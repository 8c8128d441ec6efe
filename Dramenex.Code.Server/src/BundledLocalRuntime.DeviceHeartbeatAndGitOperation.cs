/*
 * Hosts HTTP handlers for the bundled local runtime: a device heartbeat that records whether a
 * client device is running or backgrounded and may keep the account's cell runtime alive, a Git
 * clone/fetch/push endpoint that forwards the operation to a machine as a daemon RPC, and a
 * browser-target authorizer that reads machine and session from the query string. A Git operation
 * passes through client authorization, a machine control route check, a session writer lease, the
 * execution-grant authorizer and project binding before any credential is resolved. When a
 * connection is chosen, the provider credential is serialized with its request context and
 * encrypted to the machine's 32-byte exchange key, so the RPC carries only ciphertext. Small
 * holder classes keep captured values for predicates and projections.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Dramenex.Auth;
using Dramenex.Crypto;
using Dramenex.Daemon.Mcp;
using Dramenex.Daemon.Sessions;
using Dramenex.Extensions.Abstractions.Git;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    /// <summary>
    /// Requires the sessions:read scope and a client device principal; a token that passes the
    /// scope check but has no ClientDeviceId still gets 403 client_principal_required.
    /// </summary>
    public static async Task<IResult> HandleDeviceHeartbeat(
        HttpContext http,
        DeviceAuthService auth)
    {
        var (claimsResult, claims) = AuthorizeWithClaims(http, auth, "sessions:read");
        if (claimsResult is not null) return claimsResult;
        var clientDeviceId = claims.ClientDeviceId;
        if (string.IsNullOrWhiteSpace(clientDeviceId))
        {
            return Results.Json(new { error = "client_principal_required" }, statusCode: StatusCodes.Status403Forbidden);
        }

        // A missing or malformed JSON body is tolerated: a JsonException leaves body null, every
        // field read below falls back to null or false, and the heartbeat is still recorded as
        // running.
        DeviceHeartbeatBody? body = null;
        try { body = await http.Request.ReadFromJsonAsync<DeviceHeartbeatBody>(JsonOptions); }
        catch (System.Text.Json.JsonException) { }

        // Only an explicit state of "background", in any letter case, marks the device as not
        // running; null, empty or any other value yields running = true.
        var running = !string.Equals(body?.State, "background", StringComparison.OrdinalIgnoreCase);
        RecordDeviceHeartbeat(
            claims.AccountId,
            clientDeviceId,
            running,
            body?.SessionId,
            body?.Platform,
            body?.DeliveryTarget,
            body?.LiveNotificationRunningEligible,
            body?.LiveNotificationAttentionEligible);
        // The runtime is ensured only when EnsureRuntime is exactly true; a null body or null flag
        // passes false. The outcome is echoed to the client as runtimeEnsured.
        var runtimeEnsured = await MaintainCellRuntimeForHeartbeatAsync(
            http.RequestServices,
            claims.AccountId,
            running,
            body?.EnsureRuntime == true,
            http.RequestAborted).ConfigureAwait(false);
        return Results.Ok(new { ok = true, runtimeEnsured });
    }

    /// <summary>
    /// Holds a method id so candidate auth methods can be matched by an ordinal, case-sensitive
    /// comparison of Id.
    /// </summary>
    private sealed class AuthMethodFilter
    {
        public string methodId = null!;

        internal bool Matches(Dramenex.ServiceCatalog.LlmProviderAuthMethod candidate) => string.Equals(candidate.Id, this.methodId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Holds one provider account binding and offers two predicates: resource bindings match on
    /// ResourceBindingId, credential bindings match on IntegrationAccountId.
    /// </summary>
    private sealed class ProviderBindingFilter
    {
        public McpProviderAccountBinding binding = null!;

        internal bool MatchesResourceBinding(Dramenex.Extensions.Abstractions.Git.GitProviderMcpResourceBindingDescriptor item) => item.Id == binding.ResourceBindingId;

        internal bool MatchesCredential(McpCredentialBinding item) => item.ProviderAccountId == binding.IntegrationAccountId;
    }

    /// <summary>
    /// Carries the home directory used both for the machine control route check and for the daemon
    /// RPC.
    /// </summary>
    private sealed class GitOperationEndpoint
    {
        public string homeDir = null!;

        /// <summary>
        /// After the route check, every failure becomes a JSON result: grant errors go through
        /// ExecutionGrantDenied, provider errors are 400, account authorization errors are 403, and
        /// anything else is a generic 503.
        /// </summary>
        internal async Task<IResult> HandleGitOperation(
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            MachineExecutionGrantAuthorizer authorizer,
            BundledLocalDataStore store,
            CellCoordinationStore coordination,
            GitProviderAccountService accounts,
            DeviceAuthDatabase database,
            DaemonControlRouter router,
            string machineId,
            GitOperationBody body)
        {
            var (authResult, client) = AuthorizeClientExecution(http, auth, policy);
            if (authResult is not null) return authResult;
            const string operationName = "git.operation";
            var operation = body.Operation;
            // Only clone, fetch and push are accepted; any other operation, including null, or a
            // blank Cwd returns 400 git_operation_invalid before any route, lease or grant work.
            var gitWrite = operation is "clone" or "fetch" or "push";
            if (!gitWrite || string.IsNullOrWhiteSpace(body.Cwd))
            {
                return Results.Json(new { ok = false, error = "git_operation_invalid" }, statusCode: StatusCodes.Status400BadRequest);
            }
            var route = await EnsureMachineControlRouteAsync(http, auth, homeDir, client.AccountId, machineId);
            if (route is not null) return route;

            try
            {
                // A non-null result means the session's writer lease could not be secured and is
                // returned unchanged, before the grant is checked.
                var writerLease = EnsureSessionWriterLease(store, coordination, client.AccountId, body.SessionId);
                if (writerLease is not null) return writerLease;
                // The grant is checked for terminal.use on the trimmed Cwd; the first resolved
                // path becomes the working directory placed in the credential payload and the RPC.
                var context = await authorizer.AuthorizeAsync(
                        client,
                        machineId,
                        body.SessionId,
                        "terminal.use",
                        [body.Cwd.Trim()],
                        http.RequestAborted);
                var resolvedCwd = context.ResolvedPaths[0];
                var executionEnvironmentId = context.Grant.ExecutionEnvironmentId;
                // A caller may pin an execution environment; if it differs by ordinal comparison
                // from the grant's environment, the request is refused with 403.
                if (body.ExecutionEnvironmentId is not null
                    && !string.Equals(body.ExecutionEnvironmentId, executionEnvironmentId, StringComparison.Ordinal))
                {
                    return Results.Json(
                        new { ok = false, error = "execution_environment_mismatch" },
                        statusCode: StatusCodes.Status403Forbidden);
                }
                var session = store.FindSession(client.AccountId, body.SessionId)
                    ?? throw new GitProviderException("session_not_found", "The Git operation session is unavailable.");
                var project = store.FindProject(client.AccountId, context.Grant.ProjectId)
                    ?? throw new GitProviderException("project_not_found", "The Git operation project is unavailable.");
                // The reads of RepositoryUrl and ConnectionId below use the body returned here,
                // bound to the stored project and session, not the raw request body.
                body = BindGitProjectOperation(project, session, body);
                string? encryptedCredential = null;
                var repositoryUrl = body.RepositoryUrl;
                var connectionId = body.ConnectionId;
                // A credential is prepared only for a non-empty connection id; without one,
                // encryptedCredential stays null and the operation is sent without it.
                if (connectionId is { Length: > 0 })
                {
                    if (string.IsNullOrWhiteSpace(repositoryUrl))
                    {
                        throw new GitProviderException("repository_required", "Choose a repository for the selected connection.");
                    }
                    // Demand a safe remote before any credential is issued.
                    GitProviderAccountService.DemandSafeRepositoryUrl(repositoryUrl);
                    var account = await accounts.ResolveAsync(client, connectionId, http.RequestAborted);
                    // The provider validates the URL against the connection; its canonical form
                    // replaces repositoryUrl and is the URL the transport credential is requested
                    // for, encrypted with, and sent in the RPC.
                    var canonicalRepositoryUrl = account.Provider.ValidateRepositoryUrl(account.Connection, repositoryUrl);
                    if (!canonicalRepositoryUrl.IsValid || canonicalRepositoryUrl.CanonicalUrl is null)
                    {
                        throw new GitProviderException("repository_origin_invalid", "The repository does not belong to this provider instance.");
                    }
                    repositoryUrl = canonicalRepositoryUrl.CanonicalUrl;
                    var transportCredential = account.Provider.GetTransportCredential(account.Connection, account.Credentials, repositoryUrl);
                    // A null exchange key means the machine cannot receive this connection's
                    // credential and becomes a 400 machine_credential_unavailable.
                    var exchange = await database.GetGitTransportMachineKeyAsync(
                            client,
                            machineId,
                            executionEnvironmentId,
                            connectionId,
                            http.RequestAborted)
                        ?? throw new GitProviderException("machine_credential_unavailable", "The selected machine cannot receive this credential.");
                    byte[]? machinePublicKey = null;
                    byte[]? plaintext = null;
                    byte[]? cipher = null;
                    try
                    {
                        machinePublicKey = Base64Codec.Decode(exchange);
                        // Exactly 32 bytes are required for the public key passed to
                        // NaClCrypto.EncryptForPublicKey; any other decoded length is rejected.
                        if (machinePublicKey.Length != 32)
                        {
                            throw new GitProviderException("machine_key_invalid", "The machine exchange key is invalid.");
                        }
                        // The payload ties the username and password to account, machine,
                        // connection, operation, working directory, repository and environment,
                        // with a random 32-hex-character credentialIndex and an expiry three
                        // minutes from now in Unix milliseconds.
                        var request = new
                        {
                            accountId = client.AccountId,
                            machineId,
                            connectionId,
                            operation = body.Operation,
                            cwd = resolvedCwd,
                            repositoryUrl,
                            executionEnvironmentId,
                            credentialIndex = Guid.NewGuid().ToString("N"),
                            exp = DateTimeOffset.UtcNow.AddMinutes(3).ToUnixTimeMilliseconds(),
                            u = transportCredential.Username,
                            p = transportCredential.Password
                        };
                        plaintext = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(request, JsonOptions);
                        cipher = NaClCrypto.EncryptForPublicKey(plaintext, machinePublicKey);
                        encryptedCredential = Base64Codec.Encode(cipher);
                    }
                    finally
                    {
                        // Buffers are wiped whether encryption succeeds or throws; a buffer still
                        // null converts to an empty span, so nothing is wiped for it. Only the
                        // Base64 ciphertext string outlives this block.
                        CryptographicOperations.ZeroMemory(machinePublicKey);
                        CryptographicOperations.ZeroMemory(plaintext);
                        CryptographicOperations.ZeroMemory(cipher);
                    }
                }
                // Gate only repositoryUrl (the remote being cloned/fetched/pushed). The
                // checkout `cwd` is already confined to the grant's allowed roots by the
                // execution-grant resolver above, so it needs no credential-free check.
                if (repositoryUrl is not null && !CredentialFreeRemoteUrl.TryParse(repositoryUrl, out repositoryUrl, out _))
                {
                    // Reached when TryParse rejects the URL; on success repositoryUrl is
                    // overwritten with the parsed form from TryParse, and a null URL skips the
                    // check entirely.
                    throw new GitProviderException("repository_url_invalid", "Use a credential-free repository URL.");
                }
                // Native commit/push time can exceed ordinary operation time,
                // so use a dedicated timeout.
                var result = await InvokeDaemonMachineRpcAsync(
                        router,
                        homeDir,
                        client.AccountId,
                        machineId,
                        executionEnvironmentId,
                        context.Grant.AllowedRoots.Single(),
                        operationName,
                        new GitOperationRequest(
                            body.Operation,
                            resolvedCwd,
                            repositoryUrl,
                            body.ConnectionId,
                            encryptedCredential,
                            executionEnvironmentId,
                            body.ProjectId),
                        http.RequestAborted,
                        60000);
                return DaemonMachineRpcResult(result);
            }
            catch (Dramenex.Auth.ExecutionGrantException exception)
            {
                return ExecutionGrantDenied(exception);
            }
            catch (GitProviderException exception)
            {
                return Results.Json(new { ok = false, error = exception.Code, message = exception.Message }, statusCode: StatusCodes.Status400BadRequest);
            }
            catch (AccountAuthorizationException exception)
            {
                return Results.Json(new { ok = false, error = exception.Code, message = exception.Message }, statusCode: StatusCodes.Status403Forbidden);
            }
            catch
            {
                // Any other exception, including cancellation through RequestAborted, is reported
                // as 503 with a fixed message; the exception text is not included.
                return Results.Json(new { ok = false, error = "git_operation_failed", message = "The Git operation could not be completed." }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }
        }
    }

    private sealed partial class BrowserTargetEndpoint
    {
        public string homeDir = null!;

        public RemoteControlLeaseStore controlLeases = null!;

        public BrowserFrameStreamRelay relay = null!;

        /// <summary>
        /// Returns either an error result with the other three values null, or a null result with
        /// client, machine id and session id all set, so callers check Result first.
        /// </summary>
        internal async Task<(IResult? Result, AuthorizedAccountContext? Client, string? MachineId, string? SessionId)> AuthorizeBrowserTargetAsync(HttpContext http, DeviceAuthService auth, string operation = "browser.view")
        {
            var policy = http.RequestServices.GetRequiredService<AccountAuthorizationPolicy>();
            var authorizer = http.RequestServices.GetRequiredService<MachineExecutionGrantAuthorizer>();
            var (authResult, client) = AuthorizeClientExecution(http, auth, policy);
            if (authResult is not null) return (authResult, null, null, null);

            // Both snake_case and camelCase query names are accepted; the snake_case value is used
            // unless it is blank.
            var machineId = http.Request.Query["machine_id"].ToString();
            if (string.IsNullOrWhiteSpace(machineId)) machineId = http.Request.Query["machineId"].ToString();
            var sessionId = http.Request.Query["session_id"].ToString();
            if (string.IsNullOrWhiteSpace(sessionId)) sessionId = http.Request.Query["sessionId"].ToString();
            if (string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(sessionId))
            {
                return (Results.NotFound(new { error = "execution_target_not_found" }), null, null, null);
            }
            try
            {
                // Browser authorization also receives the coordination store and the writer lease
                // duration. Only ExecutionGrantException is converted here; other exceptions
                // propagate to the caller.
                await authorizer.AuthorizeBrowserAsync(
                    client,
                    machineId,
                    sessionId,
                    operation,
                    http.RequestServices.GetRequiredService<CellCoordinationStore>(),
                    WriterLeaseDurationMs,
                    http.RequestAborted).ConfigureAwait(false);
            }
            catch (ExecutionGrantException exception)
            {
                return (ExecutionGrantDenied(exception), null, null, null);
            }
            // The route check runs only after the grant is authorized, and a non-null route result
            // replaces the success tuple.
            var route = await EnsureMachineControlRouteAsync(http, auth, homeDir, client.AccountId, machineId).ConfigureAwait(false);
            return route is not null ? (route, null, null, null) : (null, client, machineId, sessionId);
        }
    }

    [Serializable]
    private sealed partial class Lambdas
    {
        /// <summary>
        /// Projections over issued leases, giving the lease id and lease token, and over
        /// GeminiCloudProject, giving an anonymous object with ProjectId and DisplayName.
        /// </summary>
        internal string LeaseIdOf(Dramenex.Auth.IssueProviderCredentialLeaseResponse lease) => lease.LeaseId;

        internal string LeaseTokenOf(Dramenex.Auth.IssueProviderCredentialLeaseResponse lease) => lease.LeaseToken;

        internal object ToProjectOption(GeminiCloudProject project) => new { project.ProjectId, project.DisplayName };
    }
}
