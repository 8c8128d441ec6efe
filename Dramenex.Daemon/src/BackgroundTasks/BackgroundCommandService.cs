/*
 * Runs shell commands in the background for a tool-call account and session, records each in the
 * task journal, and lets the same scope read its output or cancel it later. StartCommandAsync
 * admits commands one at a time through a one-slot semaphore: it prunes old finished entries,
 * enforces limits, creates the journal task, then starts RunAsync and stores its task on the
 * entry. RunAsync streams output into the entry's bounded buffers, maps the result to a state and
 * writes that state back to the journal. Every entry's token is linked to one shutdown source,
 * which StopAsync cancels under the same semaphore.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Dramenex.CodeAgent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.BackgroundTasks;

public sealed class BackgroundCommandService(DaemonBackgroundTaskJournal journal, ILogger<BackgroundCommandService> logger) : IBackgroundCommandManager, IHostedService, IDisposable
{
    /// <summary>
    /// Keyed by the journal task id; finished entries stay here for about an hour so their output
    /// can still be read.
    /// </summary>
    private readonly ConcurrentDictionary<string,Command> _commands=new(StringComparer.Ordinal);
    /// <summary>
    /// Each command's token source is linked to this one, so cancelling it here (StopAsync or
    /// Dispose) cancels every running command.
    /// </summary>
    private readonly CancellationTokenSource _shutdown=new();
    private int _disposed;
    /// <summary>
    /// Serializes admission in StartCommandAsync against StopAsync, so no command is added after
    /// shutdown has collected the completions to wait for.
    /// </summary>
    private readonly SemaphoreSlim _admission=new(1,1);

    /// <summary>
    /// Nothing runs at host start; commands begin only on request.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)=>Task.CompletedTask;
    public async Task<BackgroundCommandSnapshot> StartCommandAsync(string command,TimeSpan timeout,ToolCallContext context,Action<ProcessStartInfo>? configureProcess)
    {
        // Computed first so a context without an account or session fails with
        // UnauthorizedAccessException before any waiting or journal work.
        var scope=Scope(context);
        context.CancellationToken.ThrowIfCancellationRequested();
        // Checked again inside the semaphore, because StopAsync may cancel shutdown while this
        // call waits for admission.
        _shutdown.Token.ThrowIfCancellationRequested();
        await _admission.WaitAsync(context.CancellationToken).ConfigureAwait(false);
        Command entry;
        try
        {
            _shutdown.Token.ThrowIfCancellationRequested();
            // Prunes entries whose Completion has finished and whose FinishedAt is more than an
            // hour old; running entries keep FinishedAt at MaxValue and never match, and only the
            // caller whose TryRemove succeeds disposes the token source.
            foreach(var (key,item) in _commands)
            {
                if(item.Completion.IsCompleted && item.FinishedAt<DateTimeOffset.UtcNow.AddHours(-1) && _commands.TryRemove(key,out _))
                {
                    item.Cancellation.Dispose();
                }
            }
            // Two limits: 128 entries in total, including finished ones still retained, and 16
            // unfinished commands per scope; a scope with 16 running commands gets this exception
            // on its 17th.
            if(_commands.Count>=128 || _commands.Values.Count(item=>item.Scope==scope && !item.Completion.IsCompleted)>=16)
            {
                throw new InvalidOperationException("Background command limit reached. Cancel existing tasks before starting more.");
            }
            // The id of the returned journal task becomes the entry key, so the journal record
            // exists before the command does.
            var task=await journal.StartAsync(
                "shell.command",
                context.ToolCallId??Guid.NewGuid().ToString("N"),
                "Background shell command",
                null,
                context.ExecutionEnvironmentId,
                context.ProjectId,
                context.WorkspaceId,
                context.SessionId,
                "/session/"+context.SessionId,
                true,
                null,
                false,
                context.CancellationToken).ConfigureAwait(false);
            // Linked to shutdown, so the entry's source is cancelled either by its own Cancel call
            // or by shutdown.
            entry=new Command(task.Id,scope,CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token));
            _commands[task.Id]=entry;
            // RunAsync runs synchronously up to its first await, so its journal cancellation
            // registration is in place before this call returns.
            entry.Completion=RunAsync(entry,command,timeout,context.ShellCommandExecutor,context.WorkingDirectory,configureProcess);
        }
        finally
        {
            _admission.Release();
        }
        // The snapshot is taken after one yield, so it may already hold early output; state is
        // normally still Running.
        await Task.Yield();
        return entry.Snapshot();
    }
    /// <summary>
    /// Unknown ids and ids owned by another scope both throw the same UnauthorizedAccessException.
    /// </summary>
    public BackgroundCommandSnapshot GetCommand(string taskId,ToolCallContext context)=>Owned(taskId,context).Snapshot();
    public async Task<BackgroundCommandSnapshot> CancelCommandAsync(string taskId,ToolCallContext context)
    {
        var entry=Owned(taskId,context);
        // Cancellation goes through the journal; the callback RunAsync registered with the journal
        // is what cancels the entry's token source.
        await journal.RequestCancellationAsync(taskId,context.CancellationToken).ConfigureAwait(false);
        // Waits at most ten seconds; if the command has not finished by then, WaitAsync throws
        // TimeoutException and the command keeps running.
        await entry.Completion.WaitAsync(TimeSpan.FromSeconds(10),context.CancellationToken).ConfigureAwait(false);
        return entry.Snapshot();
    }
    private async Task RunAsync(Command entry,string command,TimeSpan timeout,IShellCommandExecutor executor,string? cwd,Action<ProcessStartInfo>? configureProcess)
    {
        // The registration is disposed when RunAsync returns, so later journal cancellation
        // requests no longer reach this entry.
        using var leaseRegistration=journal.RegisterCancellation(entry.Id,()=>entry.Cancellation.Cancel());
        // Starts as Failed, so any exception other than the filtered cancellation below leaves the
        // command Failed.
        var state=DaemonBackgroundTaskStates.Failed;
        try
        {
            var result=await executor.ExecuteShellCommandStreamingAsync(command,cwd,timeout,entry.Cancellation.Token,entry.Append,configureProcess).ConfigureAwait(false);
            entry.ExitCode=result.ExitCode;
            // Cancelled wins over everything; a timeout or nonzero exit gives Failed, so a
            // timed-out run with exit code 0 is still Failed, and only exit 0 without timeout
            // gives Succeeded.
            state=result.Cancelled?DaemonBackgroundTaskStates.Cancelled:result.TimedOut||result.ExitCode!=0?DaemonBackgroundTaskStates.Failed:DaemonBackgroundTaskStates.Succeeded;
        }
        catch(OperationCanceledException) when(entry.Cancellation.IsCancellationRequested)
        {
            // Only a cancellation of this entry's own token counts as Cancelled; any other
            // OperationCanceledException falls to the general catch and ends as Failed.
            state=DaemonBackgroundTaskStates.Cancelled;
        }
        catch(Exception ex)
        {
            // The exception message goes into the stderr buffer, where readers of the snapshot see
            // it.
            entry.Append(ex.Message,true);
        }
        finally
        {
            // Uses the same lock as Append and Snapshot, so a snapshot never sees the new state
            // without its FinishedAt.
            lock(entry)
            {
                entry.State=state;
                entry.FinishedAt=DateTimeOffset.UtcNow;
            }
            try
            {
                // No cancellation token is passed, so the final state is still written during
                // shutdown; the summary is the exit code when one was recorded, otherwise the
                // state name.
                await journal.UpdateAsync(entry.Id,state,entry.ExitCode.HasValue?$"Exit code: {entry.ExitCode.Value}":state).ConfigureAwait(false);
            }
            catch(Exception ex)
            {
                // Logged and not rethrown, so Completion ends normally and StopAsync and
                // CancelCommandAsync waiting on it see no fault.
                logger.LogError(ex,"Could not persist background command state for {TaskId}",entry.Id);
            }
        }
    }
    private Command Owned(string taskId,ToolCallContext context)
    {
        if(!_commands.TryGetValue(taskId,out var entry) || entry.Scope!=Scope(context)) throw new UnauthorizedAccessException("Background task does not belong to this account and session.");
        return entry;
    }
    private static (string,string,string,string) Scope(ToolCallContext context)
    {
        if(string.IsNullOrWhiteSpace(context.AccountId) || string.IsNullOrWhiteSpace(context.SessionId)) throw new UnauthorizedAccessException("Background commands require a trusted account and session.");
        // All four values must match for a later call to reach an entry, so the same account and
        // session in another workspace or environment cannot see it.
        return (context.AccountId,context.SessionId,context.ExecutionEnvironmentId,context.WorkspaceId);
    }
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _admission.WaitAsync(cancellationToken).ConfigureAwait(false);
        Task[] completions;
        try
        {
            // Cancelling inside the semaphore means a StartCommandAsync that gets admitted
            // afterwards fails its second shutdown check instead of adding an entry.
            _shutdown.Cancel();
            completions=_commands.Values.Select(entry=>entry.Completion).ToArray();
        }
        finally
        {
            _admission.Release();
        }
        // Gives running commands up to fifteen seconds to finish; past that WaitAsync throws
        // TimeoutException.
        await Task.WhenAll(completions).WaitAsync(TimeSpan.FromSeconds(15),cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// The host disposes this instance twice, once as the singleton and once as the hosted
    /// service resolved from it; only the first call acts.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        _shutdown.Cancel();
        _shutdown.Dispose();
    }
    /// <summary>
    /// Per-command state; output buffers, State, ExitCode and FinishedAt are read and written under
    /// lock(this).
    /// </summary>
    private sealed class Command(string id,(string,string,string,string) scope,CancellationTokenSource cancellation)
    {
        private readonly StringBuilder _stdout=new();
        private readonly StringBuilder _stderr=new();
        public string Id { get; } = id;
        public (string,string,string,string) Scope { get; }=scope;
        public CancellationTokenSource Cancellation { get; }=cancellation;
        public Task Completion { get; set; }=Task.CompletedTask;
        public DateTimeOffset FinishedAt { get; set; }=DateTimeOffset.MaxValue;
        public string State { get; set; } = DaemonBackgroundTaskStates.Running;
        public int? ExitCode { get; set; }
        /// <summary>
        /// Keeps only the last 65536 characters of each stream: 65000 held plus 1000 appended gives
        /// 66000, so the first 464 are dropped.
        /// </summary>
        public void Append(string text,bool stderr){lock(this){var builder=stderr?_stderr:_stdout;builder.Append(text);if(builder.Length>65536)builder.Remove(0,builder.Length-65536);}}
        public BackgroundCommandSnapshot Snapshot(){lock(this)return new(Id,State,ExitCode,_stdout.ToString(),_stderr.ToString());}
    }
}
