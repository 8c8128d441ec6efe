using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Persistence;
using Dramenex.Wire;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Runs native code-agent sessions inside the daemon: claims the session's provider credential
/// leases, builds the chat client through the adapter registry, and runs the code agent loop as a
/// task. The session is registered with the turn router and the envelope bus while it runs.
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
        ILoggerFactory loggerFactory)
    {
        _credentials = credentials;
        _adapters = adapters;
        _llmCache = llmCache;
        _httpFactory = httpFactory;
        _turnRouter = turnRouter;
        _envelopeBus = envelopeBus;
        _checkpointRegistry = checkpointRegistry;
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
        var sessionId = options.SessionId ?? options.ReservedSessionId ?? Guid.NewGuid().ToString("N");
        var leases = options.ProviderCredentialLeases;
        if (leases is not { Count: > 0 } || string.IsNullOrWhiteSpace(options.ExecutionGrantToken))
        {
            throw new InvalidOperationException("provider_credential_lease_required");
        }
        await _llmCache.ClaimSessionAsync(
            _credentials,
            sessionId,
            new Dictionary<string, string>(leases, StringComparer.Ordinal),
            options.ExecutionGrantToken,
            options.WriterFencingToken ?? 0,
            ct).ConfigureAwait(false);
        var integrationAccountId = options.IntegrationAccountId ?? leases.Keys.First();
        var credential = await _llmCache.GetFreshAsync(sessionId, integrationAccountId, ct).ConfigureAwait(false);
        var model = options.Model ?? credential.Model ?? string.Empty;
        var chatClient = new LlmCredentialRefreshingChatClient(
            _llmCache,
            sessionId,
            integrationAccountId,
            credential,
            CreateChatClient(credential, model, integrationAccountId),
            (fresh, _) => Task.FromResult(CreateChatClient(fresh, model, integrationAccountId)));

        var session = new DaemonCodeAgentSession(sessionId, envelope =>
            _logger.LogDebug("codeAgent session {SessionId} emitted {Envelope}.", sessionId, envelope.GetType().Name));
        var runOptions = new CodeAgentRunOptions
        {
            Model = model,
            WorkingDirectory = workingDirectory,
            SessionId = sessionId,
        };
        var mode = CodeAgentModeFactory.Create(session, runOptions, chatClient, loggerFactory: _loggerFactory);
        var runtime = new CodeAgentMafRuntime(
            session, mode, runOptions, _loggerFactory.CreateLogger<CodeAgentMafRuntime>(), _checkpointRegistry, sessionId);
        _turnRouter.Register(session, runtime, turnBinding: options.WorkflowSessionTurnBinding);
        _envelopeBus.Register(sessionId, session);

        var cts = new CancellationTokenSource();
        var runner = Task.Run(async () =>
        {
            try
            {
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
                session.Close();
                _turnRouter.Unregister(session);
                _envelopeBus.Unregister(sessionId);
                _llmCache.ClearSession(sessionId);
                chatClient.Dispose();
            }
        }, CancellationToken.None);
        return new NativeTrackedSession(sessionId, "daemon", cts, runner);
    }

    private IChatClient CreateChatClient(LlmCredentialDto credential, string model, string integrationAccountId) =>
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
            _logger);
}
