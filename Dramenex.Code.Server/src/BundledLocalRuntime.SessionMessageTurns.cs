using Dramenex.Auth;
using Dramenex.Cell.Db.Snapshot;

namespace Dramenex.Code.Server;

/// <summary>
/// What the session message map (BundledLocalRuntime.SessionMessageRoutes) runs a message with: the
/// account's session and transcript (cellSessionsCore), the message command that stores the
/// posted messages, passes them through the message middleware and hands a user's message to the
/// session's turn (ponyChatApiService), the turn router that wakes the machine running the
/// session's code agent (codeCoreRuntimeObject: the machine reads the new message, runs the turn
/// and posts the answer back as the session's next message), and the commands that act on the
/// running turn (ponyChatActiveExecutionCommandProcessor).
/// </summary>
internal static partial class BundledLocalRuntime
{
    private const string PonyChatAccountItemKey = "dramenex.session-messages.account";

    private static readonly CellSessionsCore cellSessionsCore = new();
    private static readonly PonyChatApiService ponyChatApiService = new();
    private static readonly CodeCoreRuntime codeCoreRuntimeObject = new();
    private static readonly PonyChatActiveExecutionCommandProcessor ponyChatActiveExecutionCommandProcessor = new();

    /// <summary>The caller, its session and the machine the session runs on (null before a launch).</summary>
    private sealed record PonyChatApiTarget(string ActorAccountId, string? MachineId, AccountActor Actor, CellSessionRow Session);

    /// <summary>
    /// POST /v3/sessions/{id}/messages: the encrypted messages to append; or a command — "abort"
    /// acts on the running turn, any other names the product command (consumer skill) the turn
    /// runs with.
    /// </summary>
    private sealed record PonyChatMessageRequest(List<PonyChatMessageInput>? Messages, string? Command, string? WorkflowDeliveryId);

    private sealed record PonyChatMessageInput(string? LocalId, string? Content);

    private sealed record MessageMiddlewareApiContext(PonyChatApiTarget Target, IReadOnlyList<CellMessageRow> Committed, string Role);

    /// <summary>A user's message handed to the session's code agent.</summary>
    private sealed record CodeSessionTurn(string SessionId, string UserMessageId, int UserMessageSeq, ConsumerSkillActivation? Skills);

    /// <summary>Where the turn went: "machine" (the session's machine was woken) or "pending" (no machine yet).</summary>
    private sealed record CodeSessionTurnRouting(string Status, string? MachineId);

    private enum ConsumerSkillMutationMode
    {
        PrepareProductCommand,
        Persist,
    }

    /// <summary>The consumer skills a turn runs with, under the operation's idempotency key.</summary>
    private sealed record ConsumerSkillActivation(IReadOnlyList<string> Skills, ConsumerSkillMutationMode Mode, string IdempotencyKey);

    private sealed class CellSessionsCore
    {
        private static BundledLocalDataStore Store => RouteServices.GetRequiredService<BundledLocalDataStore>();

        /// <summary>The account's session; null for a missing session or another account's.</summary>
        public Task<CellSessionRow?> GetSessionAsync(string accountId, string sessionId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(Store.FindSession(accountId, sessionId));
        }

        /// <summary>The session's whole transcript, oldest first.</summary>
        public Task<IReadOnlyList<CellMessageRow>> BuildAccountLocalSessionTranscriptAsync(string accountId, string sessionId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(Store.ListMessages(accountId, sessionId, 0, int.MaxValue));
        }
    }

    private sealed class PonyChatApiService
    {
        /// <summary>
        /// Appends the posted messages to the caller's session and answers their ids and sequence
        /// numbers. Messages a client posts are the user's: they run the session's turn. Messages
        /// the session's machine posts are the agent's output. A command instead acts on the
        /// running turn.
        /// </summary>
        public async Task<object> ExecuteMessageCommandAsync(
            HttpContext context,
            DeviceAuthService deviceAuth,
            string sessionId,
            bool workflowVNextEnabled,
            Func<object, Task> emitWorkflowVNextHostEvent,
            Func<PonyChatApiTarget, string, CancellationToken, Task<object>> processActiveExecutionApi,
            Func<PonyChatApiTarget, AuthorizedAccountContext, PonyChatMessageRequest, string?, string, IReadOnlyList<CellMessageRow>, Func<object, Task>, CancellationToken, Task<ConsumerSkillActivation>> prepareMessageTurnProductAsync,
            Func<MessageMiddlewareApiContext, CancellationToken, Task<int>> processMiddlewareApi,
            Func<PonyChatApiTarget, CodeSessionTurn, CancellationToken, Task<CodeSessionTurnRouting>> processCodeSessionTurnApi,
            RequestClock clock)
        {
            var cancellationToken = context.RequestAborted;
            var target = await ResolvePonyChatApiTargetAsync(context, sessionId, deviceAuth).ConfigureAwait(false);
            context.Items[PonyChatAccountItemKey] = target.ActorAccountId;
            var caller = target.Actor.Context
                ?? throw DeviceAuthException.Unauthorized("Account authorization is required.", "missing_authorization");
            var request = await ReadJsonAsync<PonyChatMessageRequest>(context.Request, cancellationToken).ConfigureAwait(false);
            var command = NormalizeOptional(request.Command);
            if (command is not null && PonyChatActiveExecutionCommandProcessor.Handles(command))
                return await processActiveExecutionApi(target, command, cancellationToken).ConfigureAwait(false);

            var messages = request.Messages ?? [];
            if (messages.Count == 0)
                throw DeviceAuthException.Validation("At least one message is required.", "messages_required");
            if (messages.Any(message => !IsSessionMessageLocalIdAllowed(caller.PrincipalKind, caller.MachineId, target.MachineId, message.LocalId)))
                throw DeviceAuthException.Forbidden("This local id is reserved for the session's machine.", "reserved_local_id");
            if (string.Equals(target.Session.Kind, "imported", StringComparison.Ordinal))
                throw DeviceAuthException.Forbidden("Imported sessions are read-only.", "session_read_only");

            var services = context.RequestServices;
            var committed = services.GetRequiredService<BundledLocalDataStore>().AppendMessages(
                    target.ActorAccountId,
                    sessionId,
                    messages
                        .Where(message => !string.IsNullOrWhiteSpace(message.Content))
                        .Select(message => new BundledLocalDataStore.IncomingMessageInput { LocalId = NormalizeOptional(message.LocalId), Content = message.Content! })
                        .ToArray())
                ?? throw DeviceAuthException.NotFound("Session was not found on this server.", "session_not_found");
            var fromMachine = caller.IsMachine;
            await processMiddlewareApi(new MessageMiddlewareApiContext(target, committed, fromMachine ? "assistant" : "user"), CancellationToken.None).ConfigureAwait(false);
            await services.GetRequiredService<ControlEventPublisher>().PublishAccountAsync(
                target.ActorAccountId, "sync.update", new { body = new { t = "new-message", sid = sessionId, at = clock.UtcNow.ToUnixTimeMilliseconds() } }, CancellationToken.None).ConfigureAwait(false);

            CodeSessionTurnRouting? turn = null;
            if (!fromMachine && committed.Count > 0)
            {
                var userMessage = committed[^1];
                var skills = command is null
                    ? null
                    : await prepareMessageTurnProductAsync(
                        target,
                        caller,
                        request,
                        command,
                        userMessage.Id,
                        committed,
                        workflowVNextEnabled ? emitWorkflowVNextHostEvent : _ => Task.CompletedTask,
                        cancellationToken).ConfigureAwait(false);
                turn = await processCodeSessionTurnApi(target, new CodeSessionTurn(sessionId, userMessage.Id, userMessage.Seq, skills), cancellationToken).ConfigureAwait(false);
            }

            return new
            {
                messages = committed.Select(message => new { id = message.Id, seq = message.Seq, localId = message.LocalId, createdAt = message.CreatedAt }).ToArray(),
                turn,
            };
        }
    }

    private sealed class CodeCoreRuntime
    {
        private int activeOperations;

        /// <summary>Operations running in the code runtime now.</summary>
        public int ActiveOperations => Volatile.Read(ref activeOperations);

        /// <summary>Counts one operation in the code runtime until the scope is disposed.</summary>
        public IAsyncDisposable Enter()
        {
            Interlocked.Increment(ref activeOperations);
            return new Scope(this);
        }

        /// <summary>
        /// Hands the user's message to the session's code agent: the machine that runs the session
        /// is told the session changed, reads the new message, runs the turn and posts the answer
        /// back. Without a machine the message waits for the session's launch (forceLiveRouting:
        /// refused).
        /// </summary>
        public async Task<CodeSessionTurnRouting> ProcessTurnAsync(PonyChatApiTarget target, CodeSessionTurn turn, bool forceLiveRouting, CancellationToken cancellationToken)
        {
            await using var scope = Enter();
            if (string.IsNullOrWhiteSpace(target.MachineId))
            {
                if (forceLiveRouting)
                    throw DeviceAuthException.Validation("The session runs on no machine.", "session_machine_unavailable");
                return new CodeSessionTurnRouting("pending", null);
            }
            await RouteServices.GetRequiredService<ControlEventPublisher>().PublishMachineAsync(
                target.ActorAccountId,
                target.MachineId,
                "session.changed",
                new { sessionId = turn.SessionId, reason = "messages-appended", messageId = turn.UserMessageId, seq = turn.UserMessageSeq, skills = turn.Skills?.Skills },
                cancellationToken).ConfigureAwait(false);
            return new CodeSessionTurnRouting("machine", target.MachineId);
        }

        private sealed class Scope(CodeCoreRuntime runtime) : IAsyncDisposable
        {
            private int disposed;

            public ValueTask DisposeAsync()
            {
                if (Interlocked.Exchange(ref disposed, 1) == 0)
                    Interlocked.Decrement(ref runtime.activeOperations);
                return ValueTask.CompletedTask;
            }
        }
    }

    private sealed class PonyChatActiveExecutionCommandProcessor
    {
        /// <summary>The commands that act on the running turn rather than start one.</summary>
        public static bool Handles(string command) =>
            string.Equals(command, "abort", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// "abort": the session's machine is told to stop the running turn; the session reads as
        /// idle. Refused (400) when the session runs on no machine.
        /// </summary>
        public async Task<object> ExecuteAsync(string sessionId, string accountId, string? machineId, string command, DateTimeOffset now, CancellationToken cancellationToken)
        {
            if (!Handles(command))
                throw DeviceAuthException.Validation($"Unknown command '{command}'.", "unknown_command");
            if (string.IsNullOrWhiteSpace(machineId))
                throw DeviceAuthException.Validation("The session runs on no machine.", "session_machine_unavailable");
            await RouteServices.GetRequiredService<ControlEventPublisher>().PublishMachineAsync(
                accountId, machineId, "session.abort", new { sessionId, reason = "client-abort", at = now.ToUnixTimeMilliseconds() }, cancellationToken).ConfigureAwait(false);
            RouteServices.GetRequiredService<BundledLocalDataStore>().SetSessionAttention(accountId, sessionId, "idle");
            return new { command = "abort", sessionId, machineId };
        }
    }

    /// <summary>
    /// The product command a user's message names, as the consumer skills the session's turn runs
    /// with: announced as a workflow host event and carried into the turn. The idempotency key
    /// names the operation so a retried message activates its skills once.
    /// </summary>
    private static async Task<ConsumerSkillActivation> ActivateConsumerSkillsForMessageAsync(
        string accountId,
        string? machineId,
        string sessionId,
        AuthorizedAccountContext authorization,
        PonyChatMessageRequest request,
        string userMessageId,
        bool persistApiResponse,
        ConsumerSkillMutationMode mutationMode,
        string callerMachineKind,
        string operationIdempotencyKey,
        Func<object, Task> emitWorkflowVNextHostEvent,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var skills = (NormalizeOptional(request.Command)?.TrimStart('/') ?? string.Empty)
            .Split([' ', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var activation = new ConsumerSkillActivation(skills, mutationMode, operationIdempotencyKey);
        if (skills.Length == 0)
            return activation;
        await emitWorkflowVNextHostEvent(new
        {
            type = "consumer-skills.activated",
            accountId,
            machineId,
            sessionId,
            userMessageId,
            principalKind = authorization.PrincipalKind,
            callerMachineKind,
            skills,
            mode = mutationMode.ToString(),
            idempotencyKey = operationIdempotencyKey,
        }).ConfigureAwait(false);
        if (persistApiResponse)
            RouteServices.GetRequiredService<BundledLocalDataStore>().MutateKv(accountId, [new BundledLocalDataStore.KvMutationInput { Key = "consumer-skills:" + operationIdempotencyKey, Value = string.Join(',', skills) }]);
        return activation;
    }
}
