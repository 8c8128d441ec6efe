namespace Dramenex.Daemon.Sessions;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Dramenex.CodeAgent;

/// <summary>
/// Correlates a suspending permission request (keyed by a request id) with the operator's
/// eventual answer, which arrives as a separate message. The waiting side awaits the task
/// returned by <see cref="RegisterAsync"/>, while the answer calls <see cref="Resolve"/> to
/// release it.
///
/// A request that is never answered, nor affected by a permission-mode change, is cancelled
/// when its token cancels rather than hanging the turn forever.
/// </summary>
public sealed class PendingPermissionRegistry
{
   /// <summary>
   /// Request ids are matched exactly, case-sensitively.
   /// </summary>
   private readonly ConcurrentDictionary<string, PendingEntry> _pending = new(StringComparer.Ordinal);

   /// <summary>
   /// The lock is needed because a registration can be stored and disposed on different threads: by
   /// the registering caller, by Resolve/Cancel, or by the token callback.
   /// </summary>
   private sealed class PendingEntry(TaskCompletionSource<PermissionAnswer> tcs, string? toolName, PermissionRequest? request)
   {
      private readonly object _registrationLock = new();
      private CancellationTokenRegistration _registration;
      private bool _hasRegistration;

      public TaskCompletionSource<PermissionAnswer> Tcs { get; } = tcs;

      public string? ToolName { get; } = toolName;

      public PermissionRequest? Request { get; } = request;

      public void SetRegistration(CancellationTokenRegistration registration)
      {
         lock (_registrationLock)
         {
            _registration = registration;
            _hasRegistration = true;
         }
      }

      public void DisposeRegistration()
      {
         lock (_registrationLock)
         {
            if (!_hasRegistration)
            {
               return;
            }

            _registration.Dispose();
            _hasRegistration = false;
         }
      }
   }

   /// <summary>Registers a pending request and returns a task that completes when the operator answers, or is cancelled when <paramref name="ct"/> cancels.</summary>
   public Task<PermissionAnswer> RegisterAsync(
      string requestId,
      CancellationToken ct,
      string? toolName = null,
      PermissionRequest? request = null)
   {
      ArgumentException.ThrowIfNullOrEmpty(requestId);

      // Continuations run asynchronously, so the awaiting turn never resumes inline on the thread
      // that calls Resolve or fires the token.
      var tcs = new TaskCompletionSource<PermissionAnswer>(TaskCreationOptions.RunContinuationsAsynchronously);
      var entry = new PendingEntry(tcs, toolName, request);

      // A duplicate id throws and leaves the earlier pending entry untouched.
      if (!_pending.TryAdd(requestId, entry))
      {
         throw new InvalidOperationException($"Duplicate permission request id: {requestId}");
      }

      // If ct is already cancelled, Register runs this callback at once, before SetRegistration.
      var registration = ct.Register(() =>
      {
         // Removal matches the exact entry, so a later request reusing the id is not cancelled by
         // this token.
         if (_pending.TryRemove(new KeyValuePair<string, PendingEntry>(requestId, entry)))
         {
            entry.Tcs.TrySetCanceled(ct);
         }
      });
      entry.SetRegistration(registration);
      // The entry may already be gone, because the token fired synchronously or Resolve ran before
      // the registration was stored; the registration is then released here.
      if (!_pending.TryGetValue(requestId, out var current) || !ReferenceEquals(current, entry))
      {
         entry.DisposeRegistration();
      }

      return tcs.Task;
   }

   /// <summary>Delivers the operator's answer for <paramref name="requestId"/>. Returns false if the id is unknown or already completed.</summary>
   public bool Resolve(string requestId, PermissionAnswer answer)
   {
      ArgumentException.ThrowIfNullOrEmpty(requestId);

      // Whichever of Resolve, Cancel, CancelAll or the token callback removes the entry first is
      // the only one that completes it.
      if (!_pending.TryRemove(requestId, out var entry))
      {
         return false;
      }

      entry.DisposeRegistration();
      return entry.Tcs.TrySetResult(answer);
   }

   /// <summary>Cancels a pending request. Returns false if the id is unknown or already completed.</summary>
   public bool Cancel(string requestId)
   {
      ArgumentException.ThrowIfNullOrEmpty(requestId);

      if (!_pending.TryRemove(requestId, out var entry))
      {
         return false;
      }

      entry.DisposeRegistration();
      return entry.Tcs.TrySetCanceled();
   }

   /// <summary>
   /// Applies a permission-mode change that is itself the human decision for parked prompts
   /// (YOLO auto-approves everything; ReadOnly denies everything; AcceptEdits auto-approves
   /// edit tools). Returns false for unknown/completed ids or modes with no implied answer
   /// (Default) — those wait for an explicit per-prompt answer or the cancellation backstop.
   /// </summary>
   public bool ResolveForMode(string requestId, string permissionMode)
   {
      ArgumentException.ThrowIfNullOrEmpty(requestId);

      // This only reads the entry; Resolve performs the removal, so an answer that lands in
      // between makes this return false.
      if (!_pending.TryGetValue(requestId, out var entry))
      {
         return false;
      }

      // Modes are matched after trimming and lower-casing, so " YOLO " counts as yolo.
      PermissionAnswer? answer = permissionMode.Trim().ToLowerInvariant() switch
      {
         "bypasspermissions" or "yolo" => new PermissionAnswer(PermissionDecision.Allow),
         "readonly" or "read-only" => new PermissionAnswer(PermissionDecision.Deny, "Permission mode changed to read-only."),
         "acceptedits" when IsEditTool(entry.ToolName) => new PermissionAnswer(PermissionDecision.AllowForSession),
         _ => null,
      };

      return answer != null && Resolve(requestId, answer);
   }

   /// <summary>Whether a tool is an edit tool (auto-approved in <c>acceptEdits</c> mode).</summary>
   private static bool IsEditTool(string? toolName) =>
      toolName is "code_write_file" or "code_edit" or "code_apply_patch";

   /// <summary>Cancels every pending request.</summary>
   public void CancelAll()
   {
      // The key snapshot plus TryRemove skips entries that were resolved concurrently.
      foreach (var id in _pending.Keys.ToArray())
      {
         if (_pending.TryRemove(id, out var entry))
         {
            entry.DisposeRegistration();
            entry.Tcs.TrySetCanceled();
         }
      }
   }

   /// <summary>Whether <paramref name="requestId"/> is currently awaiting an operator answer.</summary>
   public bool IsPending(string requestId) => _pending.ContainsKey(requestId);

   /// <summary>Point-in-time snapshot of the pending requests that carry a structured request.</summary>
   public IReadOnlyList<PermissionRequest> Snapshot()
   {
      // Requests registered without a structured request are omitted.
      return _pending.Values.Where(entry => entry.Request is not null).Select(entry => entry.Request!).ToArray();
   }
}
