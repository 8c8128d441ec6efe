/*
 * Turns a spawn request into a running code-agent session and ties every resource it sets up to
 * that session's lifetime. StartAsync claims the provider credential leases and reads a fresh
 * credential. It wraps the chat client so that a refreshed credential rebuilds it, and it may open
 * the cell's socket. It then registers the session with the turn router, envelope bus, checkpoint
 * registry, permission hub and abort event before starting the runtime on a background task. That
 * task's finally block undoes each registration, clears the session's cached credentials and
 * disposes the client and socket. The caller receives the cancellation source and runner task in a
 * NativeTrackedSession.
 */
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Auth;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Http;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Transport;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Wire;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Runs native code-agent sessions inside the daemon: claims the session's provider credential
/// leases, builds the chat client through the adapter registry, and runs the code agent loop as a
/// task. The session is registered with the turn router and the envelope bus while it runs. A
/// session the cell reserved is opened on the cell (its content key minted here) and joined through
/// its SessionSocket: the user's messages become the agent's turns, and the agent's envelopes and
/// stream deltas go back to the cell as the session's messages.
/// </summary>
public sealed class CodeAgentSessionHost : ICodeAgentSessionHost
{
    private readonly Credentials _credentials;
    private readonly AdapterRegistry _adapters;
    private readonly LlmCredentialCache _llmCache;
    private readonly IHttpClientFactory _httpFactory;
    private readonly CodeAgentTurnRouter _turnRouter;
    private readonly SessionEnvelopeBus _envelopeBus;
    private readonly CodeAgentCheckpointRegistry _checkpointRegistry;
    private readonly SessionApiClient _sessionApi;
    private readonly IOptions<DramenexOptions> _options;
    private readonly MachineControlEventBus _controlEvents;
    private readonly PermissionRoutingHub _permissionHub;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;

    public CodeAgentSessionHost(
        Credentials credentials,
        AdapterRegistry adapters,
        LlmCredentialCache llmCache,
        IHttpClientFactory httpFactory,
        CodeAgentTurnRouter turnRouter,
        SessionEnvelopeBus envelopeBus,
        CodeAgentCheckpointRegistry checkpointRegistry,
        SessionApiClient sessionApi,
        IOptions<DramenexOptions> options,
        MachineControlEventBus controlEvents,
        PermissionRoutingHub permissionHub,
        ILoggerFactory loggerFactory)
    {
        _credentials = credentials;
        _adapters = adapters;
        _llmCache = llmCache;
        _httpFactory = httpFactory;
        _turnRouter = turnRouter;
        _envelopeBus = envelopeBus;
        _checkpointRegistry = checkpointRegistry;
        _sessionApi = sessionApi;
        _options = options;
        _controlEvents = controlEvents;
        _permissionHub = permissionHub;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<CodeAgentSessionHost>();
    }

    /// <summary>A spawn that names an existing session id re-attaches to it instead of creating one.</summary>
    public static bool IsExistingSessionReattach(SpawnSessionOptions options) =>
        !string.IsNullOrWhiteSpace(options.SessionId);

    public async Task<NativeTrackedSession> StartAsync(
        string workingDirectory,
        SpawnSessionOptions options,
        CancellationToken ct)
    {
        // Precedence is an explicit SessionId (a reattach), then the cell's ReservedSessionId,
        // then a new GUID in "N" form (32 hex digits, no hyphens).
        var sessionId = options.SessionId ?? options.ReservedSessionId ?? Guid.NewGuid().ToString("N");
        var leases = options.ProviderCredentialLeases;
        // A null lease map also fails here, because the property pattern requires a non-null map
        // with at least one entry. Nothing has been claimed yet when this throws.
        if (leases is not { Count: > 0 } || string.IsNullOrWhiteSpace(options.ExecutionGrantToken))
        {
            throw new InvalidOperationException("provider_credential_lease_required");
        }
        // The leases are copied into a dictionary with an ordinal key comparer, and a missing
        // writer fencing token is sent as 0. The claim comes before GetFreshAsync, which reads the
        // credential by this session id.
        await _llmCache.ClaimSessionAsync(
            _credentials,
            sessionId,
            new Dictionary<string, string>(leases, StringComparer.Ordinal),
            options.ExecutionGrantToken,
            options.WriterFencingToken ?? 0,
            ct).ConfigureAwait(false);
        // Without an explicit account, the first key of the lease map is used; the count check
        // above guarantees First has an entry to return.
        var integrationAccountId = options.IntegrationAccountId ?? leases.Keys.First();
        var credential = await _llmCache.GetFreshAsync(sessionId, integrationAccountId, ct).ConfigureAwait(false);
        // The model falls back from the spawn option to the credential's model and then to an
        // empty string.
        var model = options.Model ?? credential.Model ?? string.Empty;
        // The provider runs under the machine's account, for this session, as the daemon's other LLM callers bind it.
        var accountId = CoreAuthTokenContextParser.ParseToken(_credentials.Token).AccountId
            ?? throw new InvalidOperationException("codeAgent sessions require an authenticated account context.");
        var hostContext = ExtensionExecutionContext.FromHost(accountId, "app.dramenex-code", "session", accountId, sessionId, $"session:{sessionId}");
        // The wrapper starts with the client built from the initial credential and keeps a factory
        // that rebuilds it for a fresh credential with the same model, account and host context;
        // the factory ignores its second argument.
        var chatClient = new LlmCredentialRefreshingChatClient(
            _llmCache,
            sessionId,
            integrationAccountId,
            credential,
            CreateChatClient(credential, model, integrationAccountId, hostContext),
            (fresh, _) => Task.FromResult(CreateChatClient(fresh, model, integrationAccountId, hostContext)));

        var socket = await OpenSessionSocketAsync(workingDirectory, options, model, integrationAccountId, ct).ConfigureAwait(false);
        // Without a socket, envelopes are only logged at debug level by type name and no
        // stream-delta callback is given. With a socket, a null turn id is sent as an empty string
        // and a null delta model falls back to the session's model.
        var session = socket is null
            ? new DaemonCodeAgentSession(sessionId, envelope =>
                _logger.LogDebug("codeAgent session {SessionId} emitted {Envelope}.", sessionId, envelope.GetType().Name))
            { LaunchPermissionMode = options.PermissionMode }
            : new DaemonCodeAgentSession(
                sessionId,
                socket.SendEnvelope,
                (turnId, text, thinking, deltaModel) => socket.EmitStreamDelta(turnId ?? string.Empty, text, thinking, deltaModel ?? model))
            { LaunchPermissionMode = options.PermissionMode };
        if (socket is not null)
        {
            // The handler is attached before ConnectAsync, so it is already in place when the
            // socket connects. Each user message is copied field by field into a turn pushed onto
            // the session.
            socket.OnUserMessage += message => session.Push(new CodeAgentUserTurn(
                message.Text,
                message.PermissionMode,
                message.Model,
                message.Thinking,
                message.AgentFlags,
                message.AgentFlagControls,
                FastMode: message.FastMode,
                DeliveryStyle: message.DeliveryStyle,
                WorkItemId: message.WorkItemId,
                SourceMessageId: message.SourceMessageId,
                ProjectIntelligenceReferences: message.ProjectIntelligenceReferences,
                WorkflowEventContext: message.WorkflowEventContext,
                IntegrationAccountId: message.IntegrationAccountId));
            await socket.ConnectAsync(ct).ConfigureAwait(false);
            // Liveness starts only after the connection has been made.
            socket.StartLiveness();
        }
        var runOptions = new CodeAgentRunOptions
        {
            Model = model,
            WorkingDirectory = workingDirectory,
            SessionId = sessionId,
        };
        // The mode gets the session and the refreshing chat client, and the runtime drives that
        // mode with the same session, run options and checkpoint registry.
        var mode = CodeAgentModeFactory.Create(session, runOptions, chatClient, loggerFactory: _loggerFactory);
        var runtime = new CodeAgentMafRuntime(
            session, mode, runOptions, _loggerFactory.CreateLogger<CodeAgentMafRuntime>(), _checkpointRegistry, sessionId);
        // Every registration from here to the abort handler is reversed in the runner's finally
        // block, so adding one here means adding its removal there.
        _turnRouter.Register(session, runtime, turnBinding: options.WorkflowSessionTurnBinding);
        _envelopeBus.Register(sessionId, session);
        // The mode saves and restores the session's checkpoints (checkpoints/list, save, revert).
        if (mode is ICodeAgentCheckpointControl checkpoints) _checkpointRegistry.Register(sessionId, checkpoints);
        // The session's permission questions are answered through the hub (permission/pending, permission/answer).
        var permissionLease = _permissionHub.TryRegister(sessionId, session.Permissions, session.WaitPermissionAsync);
        // The cell's session.abort machine event stops this session's running turn.
        var abortRegistration = _controlEvents.RegisterHandler("session.abort:" + sessionId, _ =>
        {
            // The event payload is ignored and the session's running turn is aborted with the
            // reason "client-abort"; the handler completes synchronously.
            _turnRouter.Abort(sessionId, "client-abort");
            return Task.CompletedTask;
        });

        // This source is not linked to ct, so ct governs only the setup above, and the runtime is
        // stopped through this source, which NativeTrackedSession holds.
        var cts = new CancellationTokenSource();
        // Passing CancellationToken.None lets the task always start, so its finally block always
        // runs.
        var runner = Task.Run(async () =>
        {
            try
            {
                // A cancellation raised while cts is cancelled counts as a normal stop and is not
                // logged; any other exception, including a cancellation from a different token, is
                // logged as a failure.
                await runtime.RunAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "codeAgent session {SessionId} failed.", sessionId);
            }
            finally
            {
                // The session is closed first, then removed from the router, bus and checkpoint
                // registry. The abort handler and permission lease are released next; the lease is
                // null when the hub did not register it. The cached credentials are cleared and
                // the chat client disposed, and the socket is disposed last.
                session.Close();
                _turnRouter.Unregister(session);
                _envelopeBus.Unregister(sessionId);
                _checkpointRegistry.Unregister(sessionId);
                abortRegistration.Dispose();
                if (permissionLease is not null) await permissionLease.DisposeAsync().ConfigureAwait(false);
                _llmCache.ClearSession(sessionId);
                chatClient.Dispose();
                if (socket is not null) await socket.DisposeAsync().ConfigureAwait(false);
            }
        }, CancellationToken.None);
        // "daemon" is the label recorded for sessions run inside the daemon.
        return new NativeTrackedSession(sessionId, "daemon", cts, runner);
    }

    /// <summary>
    /// Opens the session the cell reserved for this spawn (its pending tag) with a content key minted
    /// here, and the SessionSocket that carries its messages; null for a spawn without a reservation.
    /// </summary>
    private async Task<SessionSocket?> OpenSessionSocketAsync(
        string workingDirectory,
        SpawnSessionOptions options,
        string model,
        string integrationAccountId,
        CancellationToken ct)
    {
        // A spawn without a pending tag gets no socket, and StartAsync then runs the session with
        // logged envelopes only.
        if (string.IsNullOrWhiteSpace(options.PendingSessionTag))
            return null;
        // The provider URL and API key are passed as null because provider access goes through the
        // claimed leases. A missing machine id and reasoning effort become empty strings, and a
        // missing runtime mode becomes "none".
        var descriptor = await _sessionApi.GetOrCreateAsync(
            _credentials,
            workingDirectory,
            options.MachineId ?? string.Empty,
            providerBaseUrl: null!,
            providerApiKey: null!,
            model,
            options.ReasoningEffort ?? string.Empty,
            options.RuntimeMode ?? "none",
            [],
            [],
            environmentContext: null,
            options.WorkspaceId!,
            options.ProjectId!,
            integrationAccountId,
            options.PendingSessionTag,
            ct,
            providerFallbackEnabled: options.ProviderFallbackEnabled,
            sessionPurpose: options.SessionPurpose!,
            fastMode: options.FastMode,
            permissionMode: options.PermissionMode!).ConfigureAwait(false);
        // Message sequence numbering on the new socket starts at 0.
        return new SessionSocket(
            _credentials,
            descriptor,
            _httpFactory.CreateClient("CodeAgentSessionHost"),
            _options,
            _loggerFactory.CreateLogger<SessionSocket>(),
            initialMessageSeq: 0,
            _controlEvents);
    }

    /// <summary>
    /// The same profile shape serves both the initial client and each client rebuilt after a
    /// credential refresh, combining the credential's provider, adapter, secrets and configuration
    /// with the session's model and integration account.
    /// </summary>
    private IChatClient CreateChatClient(LlmCredentialDto credential, string model, string integrationAccountId, ExtensionExecutionContext hostContext) =>
        _adapters.CreateChatClient(
            new ChatClientFactory.Profile(
                credential.Provider,
                credential.Adapter,
                credential.Secrets,
                model,
                credential.SecretScope,
                PublicConfiguration: credential.PublicConfiguration,
                SecretSlotNames: credential.SecretSlotNames,
                NativeServiceCredentialBinding: credential.NativeServiceCredentialBinding,
                IntegrationAccountId: integrationAccountId),
            _httpFactory,
            hostContext,
            _logger);
}
