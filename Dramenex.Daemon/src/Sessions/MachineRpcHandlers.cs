/*
 * Registers the daemon's machine-level RPC methods on an RpcHandlerManager, each under a fixed
 * method-name string, with each handler closing over the services passed to Install. Session spawn
 * and stop go to SessionSpawner, infra health to InfraHealthDetector, MCP status and test calls to
 * McpHostService, and the OpenAI OAuth call to a VendorAuthenticator through
 * RunOpenAiOAuthConnectAsync. Stop-daemon replies first and triggers host shutdown shortly
 * afterwards on a background task. The records at the end are the request and response payloads;
 * only the OAuth response pins its JSON property names.
 */
using System.Net.Http;
using System.Text.Json.Serialization;
using Dramenex.Daemon.Connect;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Infra;
using Dramenex.Daemon.Mcp;
using Dramenex.Daemon.Rpc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Sessions;

/// <summary>Machine-level RPC methods. Always available regardless of active sessions.</summary>
public static class MachineRpcHandlers
{
    /// <summary>
    /// These strings are the wire names clients call; Install binds each one to its handler through
    /// RegisterHandler.
    /// </summary>
    public const string SpawnSessionMethod = "spawn-dramenex-session";
    public const string StopSessionMethod = "stop-session";
    public const string StopDaemonMethod = "stop-daemon";
    public const string CheckInfraMethod = "check-infra-health";
    public const string OpenAiOAuthConnectMethod = "code-openai-oauth-connect";
    public const string McpStatusMethod = "code-mcp-status";
    public const string McpTestMethod = "code-mcp-test";

    public static void Install(
        RpcHandlerManager rpc,
        SessionSpawner spawner,
        IHostApplicationLifetime lifetime,
        InfraHealthDetector infraHealth,
        McpHostService mcpHost,
        IHttpClientFactory httpFactory,
        VendorAuthenticator openAiOAuthAuthenticator,
        IOptions<DramenexOptions> options,
        ILogger logger)
    {
        // Every dependency except the OAuth authenticator is rejected when null, while a null
        // authenticator is accepted here and only turns the OAuth RPC into an error response.
        ArgumentNullException.ThrowIfNull(rpc);
        ArgumentNullException.ThrowIfNull(spawner);
        ArgumentNullException.ThrowIfNull(lifetime);
        ArgumentNullException.ThrowIfNull(infraHealth);
        ArgumentNullException.ThrowIfNull(mcpHost);
        ArgumentNullException.ThrowIfNull(httpFactory);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);

        rpc.RegisterHandler<SpawnSessionOptions, SpawnSessionResult>(
            SpawnSessionMethod, async (req, ct) =>
            {
                var cpLabel = string.IsNullOrWhiteSpace(req.CheckpointId) ? "<none>" : req.CheckpointId;
                logger.LogInformation("machine RPC {Method} received: agent={Agent} directory={Directory} machineId={MachineId} checkpoint={Checkpoint}.",
                    SpawnSessionMethod,
                    string.IsNullOrWhiteSpace(req.Agent) ? "<default>" : req.Agent,
                    req.Directory,
                    req.MachineId ?? "<none>",
                    cpLabel);
                // The spawner alone decides the outcome; the handler only logs the result's type,
                // session id and error, then returns it unchanged.
                var result = await spawner.SpawnAsync(req, ct).ConfigureAwait(false);
                logger.LogInformation("machine RPC {Method} result: type={Type} sessionId={SessionId} error={Error}.",
                    SpawnSessionMethod, result.Type, result.SessionId ?? "<none>", result.ErrorMessage ?? "<none>");
                return result;
            });

        rpc.RegisterHandler<StopSessionRequest, StopSessionResponse>(
            StopSessionMethod, async (req, ct) =>
            {
                logger.LogInformation("machine RPC {Method} received: sessionId={SessionId}.",
                    StopSessionMethod, req.SessionId);
                // A null or empty id returns a failure without calling the spawner; the log line
                // above has already run, so the missing id still appears in the log.
                if (string.IsNullOrEmpty(req.SessionId))
                {
                    return new StopSessionResponse(false, null, "sessionId is required");
                }
                var success = await spawner.StopAsync(req.SessionId, ct).ConfigureAwait(false);
                logger.LogInformation("machine RPC {Method} result: sessionId={SessionId} success={Success}.",
                    StopSessionMethod, req.SessionId, success);
                // A false result from StopAsync is reported to the caller as "Session not found".
                return success
                    ? new StopSessionResponse(true, "Session stopped", null)
                    : new StopSessionResponse(false, null, "Session not found");
            });

        rpc.RegisterHandler<object, StopDaemonResponse>(
            StopDaemonMethod, (_, _) =>
            {
                logger.LogInformation("stop-daemon RPC received; initiating shutdown.");
                // Shutdown is fired on a discarded background task after a 100 ms delay, so this
                // handler can return its acknowledgement before StopApplication starts host
                // shutdown.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(100).ConfigureAwait(false);
                    lifetime.StopApplication();
                });
                return Task.FromResult(new StopDaemonResponse("Daemon stop request acknowledged, starting shutdown sequence..."));
            });

        // The request body is ignored and the detector's task is returned directly, with the
        // call's cancellation token passed through.
        rpc.RegisterHandler<object, InfraHealth>(
            CheckInfraMethod, (_, ct) => infraHealth.DetectAsync(ct));

        rpc.RegisterHandler<object, OpenAiOAuthConnectResponse>(
            OpenAiOAuthConnectMethod, async (_, ct) =>
            {
                return await RunOpenAiOAuthConnectAsync(
                        openAiOAuthAuthenticator,
                        logger,
                        ct)
                    .ConfigureAwait(false);
            });

        // GetStatus is synchronous and is wrapped in a completed task, so the cancellation token
        // is unused; SessionId may be null.
        rpc.RegisterHandler<McpStatusRequest, McpStatusResponse>(
            McpStatusMethod, (req, _) => Task.FromResult(mcpHost.GetStatus(req.SessionId)));

        rpc.RegisterHandler<McpTestRequest, McpTestResponse>(
            McpTestMethod, (req, ct) => mcpHost.TestAsync(req, ct));
    }

    /// <summary>
    /// Start OpenAI PKCE OAuth without a daemon user session; intended for the managed local
    /// provider when the daemon host cannot honestly inherit an interactive vendor identity.
    /// </summary>
    internal static async Task<OpenAiOAuthConnectResponse> RunOpenAiOAuthConnectAsync(
        VendorAuthenticator? authenticator,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // A missing authenticator returns ok=false with the "openai_oauth_unavailable" code
        // instead of throwing.
        if (authenticator is null)
        {
            return new OpenAiOAuthConnectResponse(false, null, "openai_oauth_unavailable");
        }

        try
        {
            logger.LogInformation("machine RPC {Method}: starting OpenAI OAuth.", OpenAiOAuthConnectMethod);
            // Runs the authenticator with the Codex vendor config; the call's cancellation token
            // is handed to it.
            var oauth = await authenticator
                .AuthenticateAsync(VendorOAuthConfig.Codex, cancellationToken)
                .ConfigureAwait(false);
            // On success the tokens go in Oauth and Error stays null.
            return new OpenAiOAuthConnectResponse(true, oauth);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is logged and turned into ok=false carrying
            // the exception message, so the RPC caller never receives a thrown error from this
            // path.
            logger.LogWarning(ex, "machine RPC {Method} failed.", OpenAiOAuthConnectMethod);
            return new OpenAiOAuthConnectResponse(false, null, ex.Message);
        }
    }
}

/// <summary>Result of the daemon-level OpenAI OAuth RPC used by the managed local provider.</summary>
public sealed record OpenAiOAuthConnectResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("oauth")] VendorAuthTokens? Oauth = null,
    [property: JsonPropertyName("error")] string? Error = null);

/// <summary>Request to stop a session.</summary>
public sealed record StopSessionRequest(string SessionId);

/// <summary>Response from stopping a session.</summary>
public sealed record StopSessionResponse(
    bool Success,
    string? Message = null,
    string? Error = null);

/// <summary>Response from stopping the daemon.</summary>
public sealed record StopDaemonResponse(string Message);

/// <summary>Query the daemon's MCP host state for a session (test/diagnostics surface).</summary>
public sealed record McpStatusRequest(string? SessionId);
