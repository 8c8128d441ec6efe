using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db.Snapshot;
using Dramenex.Contracts.ProjectIntelligence;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Middleware;

namespace Dramenex.Code.Server;

/// <summary>
/// Helpers of the session message map (BundledLocalRuntime.SessionMessageRoutes) and its handler class
/// (BundledLocalRuntime.QueueAndNotifications): reserved local ids, the session's machine, the
/// message page, and the middleware run over committed messages.
/// </summary>
internal static partial class BundledLocalRuntime
{
    /// <summary>
    /// Local ids beginning "daemon:" (workflow-event and workbench messages) are the session
    /// machine's: only a machine principal may post them, and only the session's own machine once
    /// it is known. Any other local id, or none, is allowed.
    /// </summary>
    internal static bool IsSessionMessageLocalIdAllowed(string principalKind, string? callerMachineId, string? sessionMachineId, string? localId)
    {
        if (string.IsNullOrWhiteSpace(localId) || !localId.StartsWith("daemon:", StringComparison.OrdinalIgnoreCase))
            return true;
        if (!string.Equals(principalKind, "machine", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(callerMachineId))
            return false;
        return string.IsNullOrWhiteSpace(sessionMachineId) || string.Equals(callerMachineId, sessionMachineId, StringComparison.Ordinal);
    }

    /// <summary>The machines the session runs on: the one recorded as having launched it.</summary>
    private static IReadOnlyList<string> GetPtyMachineIds(string accountId, CellSessionRow session)
    {
        var witness = RouteServices.GetRequiredService<CellCoordinationStore>().FindLaunchWitness(accountId, session.Id);
        return witness is not null && !string.IsNullOrWhiteSpace(witness.MachineId) ? [witness.MachineId] : [];
    }

    /// <summary>
    /// A page of the session's transcript: messages after the sequence number (0 when absent), at
    /// most the limit (100 when absent, 1..500), oldest first; hasMore when more follow.
    /// </summary>
    private static object ApiSessionMessages(
        string accountId,
        BundledLocalDataStore store,
        string sessionId,
        IReadOnlyList<CellMessageRow> transcript,
        int? after,
        int? limit)
    {
        var afterSeq = Math.Max(0, after ?? 0);
        var take = Math.Clamp(limit ?? 100, 1, 500);
        var following = transcript.Where(message => message.Seq > afterSeq).OrderBy(message => message.Seq).ToList();
        return new
        {
            sessionId,
            messages = following.Take(take).Select(ToApiSessionMessage).ToArray(),
            hasMore = following.Count > take,
        };
    }

    private static object ToApiSessionMessage(CellMessageRow message) => new
    {
        id = message.Id,
        seq = message.Seq,
        localId = message.LocalId,
        content = new { t = message.ContentType, c = message.ContentCiphertext },
        createdAt = message.CreatedAt,
        updatedAt = message.UpdatedAt,
    };

    /// <summary>
    /// The caller and the session it names: the account's own session (another account's reads as
    /// not found, 404) and the machine recorded as having launched it.
    /// </summary>
    private static async Task<PonyChatApiTarget> ResolvePonyChatApiTargetAsync(HttpContext context, string sessionId, DeviceAuthService deviceAuth)
    {
        var actor = await RequireRestAccountAsync(context, deviceAuth).ConfigureAwait(false);
        var session = await cellSessionsCore.GetSessionAsync(actor.AccountId, sessionId, context.RequestAborted).ConfigureAwait(false)
            ?? throw DeviceAuthException.NotFound("Session was not found on this server.", "session_not_found");
        return new PonyChatApiTarget(actor.AccountId, GetPtyMachineIds(actor.AccountId, session).FirstOrDefault(), actor, session);
    }

    /// <summary>The request's clock, as the chat commands read their time.</summary>
    internal static RequestClock ResolvePonyChatApiClock(this HttpContext context) => GetRequestClock(context);

    /// <summary>
    /// Runs the installed message middleware over the committed messages: the pipeline of the
    /// caller's execution context is refreshed, and each committed message goes to its
    /// message-committed hook. The messages are stored already, so the hooks run uncancelled.
    /// Answers how many messages the hooks saw.
    /// </summary>
    private static async Task<int> ProcessMessageMiddlewareApiAsync(
        HttpContext context,
        IMessageMiddlewarePipelineFactory messageMiddlewarePipelineFactory,
        WorkflowVNextAgentEventDispatcher agentEventDispatcher,
        MessageMiddlewareApiContext middleware,
        CancellationToken cancellationToken)
    {
        _ = context;
        _ = agentEventDispatcher;
        _ = cancellationToken;
        var caller = middleware.Target.Actor.Context;
        if (caller is null || middleware.Committed.Count == 0)
            return 0;
        var executionContext = ExtensionExecutionContext.FromHost(
            caller.AccountId,
            string.IsNullOrWhiteSpace(caller.ApplicationId) ? RegisteredApplications.ResolveId("dramenex-code") : caller.ApplicationId,
            caller.PrincipalKind,
            caller.PrincipalId,
            middleware.Target.Session.Id,
            null,
            "chat",
            null,
            "host");
        var pipeline = messageMiddlewarePipelineFactory.Create(executionContext);
        await pipeline.RefreshAsync(CancellationToken.None).ConfigureAwait(false);
        if (!pipeline.HasHook(MessageMiddlewareOperation.CommittedInput))
            return 0;
        var commitId = Guid.NewGuid().ToString("N");
        foreach (var message in middleware.Committed)
        {
            await pipeline.MessageCommittedAsync(
                new MessageMiddlewareCommittedMessage(message.Id, middleware.Role, commitId, message.Seq, DateTimeOffset.FromUnixTimeMilliseconds(message.CreatedAt)),
                CancellationToken.None).ConfigureAwait(false);
        }
        return middleware.Committed.Count;
    }

    /// <summary>
    /// Publishes an agent output event of the message command (a workflow host event) to the
    /// caller's account, marked with its source.
    /// </summary>
    private static Task PublishAgentOutputEventAsync(
        HttpContext context,
        object eventBody,
        WorkflowVNextAgentEventDispatcher agentEventDispatcher,
        string source)
    {
        _ = agentEventDispatcher;
        var accountId = context.Items[PonyChatAccountItemKey] as string;
        if (string.IsNullOrWhiteSpace(accountId))
            return Task.CompletedTask;
        return context.RequestServices.GetRequiredService<ControlEventPublisher>().PublishAccountAsync(
            accountId,
            "agent.output",
            new { source, @event = eventBody },
            CancellationToken.None);
    }
}
