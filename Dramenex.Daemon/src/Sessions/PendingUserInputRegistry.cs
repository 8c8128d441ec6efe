/*
 * Tracks structured user-input requests by id and pairs each with a one-time answer. A caller
 * awaits the task from RegisterAsync, and a later ResolveAsync completes it. Recover can seed an
 * entry before any waiter exists, optionally with an answer that was already final. When a
 * persistence callback is configured and the request is known, ResolveAsync first writes the
 * answer through the callback outside the lock, then publishes it to the entry and the waiter.
 * Every entry field is read and written under the single _gate lock. Waiters are completed only
 * after the lock is released.
 */
namespace Dramenex.Daemon.Sessions;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.CodeAgent;

public sealed class PendingUserInputRegistry
{
   /// <summary>
   /// Receives the resolution and a flag for suppressing the live continuation, and returns whether
   /// the write succeeded. A false result or an exception leaves the entry unanswered so it can be
   /// resolved again.
   /// </summary>
   private readonly Func<RecoveredUserInputResolution, bool, Task<bool>>? _persistResolution;
   private readonly Lock _gate = new();
   /// <summary>
   /// Answered entries are kept, so a later RegisterAsync for the same id gets the stored answer at
   /// once. Entries leave only through CancelWaiter or CancelAll.
   /// </summary>
   private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

   public PendingUserInputRegistry(Func<RecoveredUserInputResolution, bool, Task<bool>>? persistResolution = null)
   {
      _persistResolution = persistResolution;
   }

   public Task<UserInputAnswer> RegisterAsync(string requestId, CancellationToken ct) =>
      RegisterAsync(request: null, requestId, ct);

   public Task<UserInputAnswer> RegisterAsync(UserInputRequest request, CancellationToken ct)
   {
      ArgumentNullException.ThrowIfNull(request);
      return RegisterAsync(request, request.Id, ct);
   }

   /// <summary>
   /// An existing entry, such as one created by Recover, takes the request if it lacks one. It
   /// returns the stored answer if there is one, and otherwise accepts exactly one waiter. A second
   /// waiter on an unanswered id throws.
   /// </summary>
   private Task<UserInputAnswer> RegisterAsync(UserInputRequest? request, string requestId, CancellationToken ct)
   {
      ArgumentException.ThrowIfNullOrEmpty(requestId);

      using (_gate.EnterScope())
      {
         if (_entries.TryGetValue(requestId, out var existing))
         {
            existing.Request ??= request;
            if (existing.Answer is not null)
            {
               return Task.FromResult(existing.Answer);
            }
            if (existing.Waiter is not null)
            {
               throw new InvalidOperationException($"Duplicate structured user-input request id: {requestId}");
            }

            return AttachWaiter(existing, requestId, ct);
         }

         var entry = new Entry(request, recovered: false);
         _entries.Add(requestId, entry);
         return AttachWaiter(entry, requestId, ct);
      }
   }

   /// <summary>
   /// The answer is normalized against the request before the lock is taken. Only the first answer
   /// is kept, so recovering the same id twice never replaces an answer.
   /// </summary>
   public void Recover(UserInputRequest request, UserInputAnswer? answer = null)
   {
      ArgumentNullException.ThrowIfNull(request);
      ArgumentException.ThrowIfNullOrEmpty(request.Id);
      if (answer is not null && answer.State == UserInputRequestState.Pending)
      {
         throw new ArgumentException("A recovered terminal answer cannot be pending.", nameof(answer));
      }
      if (answer is not null)
      {
         answer = NormalizeAnswer(request, answer);
      }

      using (_gate.EnterScope())
      {
         if (!_entries.TryGetValue(request.Id, out var existing))
         {
            _entries.Add(request.Id, new Entry(request, recovered: true) { Answer = answer });
            return;
         }

         existing.Request ??= request;
         existing.Recovered = true;
         if (answer is not null)
         {
            existing.Answer ??= answer;
         }
      }
   }

   /// <summary>
   /// Blocks the calling thread until the persistence callback, if any, finishes.
   /// </summary>
   public bool Resolve(string requestId, UserInputAnswer answer)
   {
      return ResolveAsync(requestId, answer).GetAwaiter().GetResult();
   }

   /// <summary>
   /// Runs in two locked phases around the durable write. Re-resolving an answered entry is
   /// idempotent: it returns true only when the normalized answer equals the stored one. A Pending
   /// answer or an unknown id returns false.
   /// </summary>
   public async Task<bool> ResolveAsync(string requestId, UserInputAnswer answer)
   {
      ArgumentException.ThrowIfNullOrEmpty(requestId);
      ArgumentNullException.ThrowIfNull(answer);
      if (answer.State == UserInputRequestState.Pending)
      {
         return false;
      }

      RecoveredUserInputResolution? durableResolution = null;
      Task<bool>? joinedCompletion = null;
      TaskCompletionSource<bool>? ownedPersistence = null;
      Entry? entry;
      UserInputAnswer normalized;
      TaskCompletionSource<UserInputAnswer>? waiter;
      CancellationTokenRegistration registration;
      using (_gate.EnterScope())
      {
         if (!_entries.TryGetValue(requestId, out entry))
         {
            return false;
         }

         normalized = NormalizeAnswer(entry.Request, answer);
         if (entry.Answer is not null)
         {
            return entry.Answer == normalized;
         }

         // A second caller with the same answer waits for the write already in flight and receives
         // its outcome instead of writing again. A different answer is refused.
         if (entry.PersistenceInFlight)
         {
            if (entry.DurableAnswerAttempt != normalized)
            {
               return false;
            }

            joinedCompletion = entry.PersistenceCompletion?.Task ?? Task.FromResult(false);
         }
         else if (entry.Request is not null && _persistResolution is not null)
         {
            // Durable store is the external side effect and stays outside the gate
            if (entry.DurableAnswerAttempt is not null && entry.DurableAnswerAttempt != normalized)
            {
               return false;
            }

            // The first attempt fixes the durable answer. It survives a failed write, so a retry
            // must carry the same answer.
            entry.DurableAnswerAttempt ??= normalized;
            normalized = entry.DurableAnswerAttempt;
            entry.PersistenceInFlight = true;
            ownedPersistence = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            entry.PersistenceCompletion = ownedPersistence;
            durableResolution = StructuredUserInputContinuation.CreateResolution(entry.Request, normalized);
         }

         waiter = entry.Waiter;
         registration = entry.Registration;
      }

      if (joinedCompletion is not null)
      {
         return await joinedCompletion.ConfigureAwait(false);
      }

      if (durableResolution is not null)
      {
         try
         {
            // With no live waiter, a recovered request has nobody to continue in-process, which
            // the callback is told through this flag.
            var suppressLiveContinuation = entry.Recovered && waiter is null;
            if (!await _persistResolution!(durableResolution, suppressLiveContinuation).ConfigureAwait(false))
            {
               ResetPersistenceInFlight(requestId, entry, ownedPersistence);
               return false;
            }
         }
         catch
         {
            ResetPersistenceInFlight(requestId, entry, ownedPersistence);
            return false;
         }
      }

      // The entry may have been removed by CancelWaiter or CancelAll, or answered, during the
      // await. In that case the durable write is not published, and anyone joining the write sees
      // false.
      using (_gate.EnterScope())
      {
         if (!_entries.TryGetValue(requestId, out var current) || !ReferenceEquals(current, entry) || current.Answer is not null)
         {
            ownedPersistence?.TrySetResult(false);
            return false;
         }
         // A waiter may have attached during the durable write, so the current one is taken here.
         waiter = entry.Waiter;
         registration = entry.Registration;
         entry.Answer = normalized;
         entry.PersistenceInFlight = false;
         entry.PersistenceCompletion = null;
         entry.Waiter = null;
         entry.Registration = default;
      }
      // Disposing the registration before completing the waiter stops a late cancellation from
      // racing the result. Both run outside the lock.
      registration.Dispose();
      waiter?.TrySetResult(normalized);
      ownedPersistence?.TrySetResult(true);
      return true;
   }

   /// <summary>
   /// Clears the in-flight state only on the same unanswered entry, and leaves DurableAnswerAttempt
   /// in place. Completing with false releases every caller that joined this write.
   /// </summary>
   private void ResetPersistenceInFlight(
      string requestId,
      Entry expected,
      TaskCompletionSource<bool>? completion)
   {
      using (_gate.EnterScope())
      {
         if (_entries.TryGetValue(requestId, out var current)
             && ReferenceEquals(current, expected)
             && current.Answer is null)
         {
            current.PersistenceInFlight = false;
            current.PersistenceCompletion = null;
         }
      }
      completion?.TrySetResult(false);
   }

   /// <summary>
   /// Takes a snapshot and clears the dictionary under the lock, then completes the tasks outside
   /// it. Joined resolvers get false, and waiters are cancelled.
   /// </summary>
   public void CancelAll()
   {
      Entry[] entries;
      using (_gate.EnterScope())
      {
         entries = _entries.Values.ToArray();
         _entries.Clear();
      }
      foreach (var entry in entries)
      {
         entry.Registration.Dispose();
         entry.Waiter?.TrySetCanceled();
         entry.PersistenceCompletion?.TrySetResult(false);
      }
   }

   /// <summary>
   /// Recovered entries without an answer count as pending even when no waiter is attached.
   /// </summary>
   public bool IsPending(string requestId)
   {
      using (_gate.EnterScope())
      {
         return _entries.TryGetValue(requestId, out var entry) && entry.Answer is null;
      }
   }

   internal UserInputAnswer? GetTerminalAnswer(string requestId)
   {
      using (_gate.EnterScope())
      {
         return _entries.TryGetValue(requestId, out var entry) ? entry.Answer : null;
      }
   }

   /// <summary>
   /// Must be called while holding _gate. If the token is already cancelled, Register runs the
   /// callback immediately, which can remove the entry. The identity check then disposes the
   /// registration of the now-orphaned entry.
   /// </summary>
   private Task<UserInputAnswer> AttachWaiter(Entry entry, string requestId, CancellationToken ct)
   {
      var waiter = new TaskCompletionSource<UserInputAnswer>(TaskCreationOptions.RunContinuationsAsynchronously);
      entry.Waiter = waiter;
      var registration = ct.Register(() => CancelWaiter(requestId, waiter, ct));
      entry.Registration = registration;
      if (!_entries.TryGetValue(requestId, out var current) || !ReferenceEquals(current, entry))
      {
         registration.Dispose();
      }
      return waiter.Task;
   }

   /// <summary>
   /// Does nothing unless the entry still holds this exact waiter. Resolution clears Waiter, so a
   /// cancellation after the answer leaves the entry alone. Otherwise the whole entry, including
   /// any recovered request, is dropped.
   /// </summary>
   private void CancelWaiter(string requestId, TaskCompletionSource<UserInputAnswer> expectedWaiter, CancellationToken cancellationToken)
   {
      using (_gate.EnterScope())
      {
         if (!_entries.TryGetValue(requestId, out var entry) || !ReferenceEquals(entry.Waiter, expectedWaiter))
         {
            return;
         }
         _entries.Remove(requestId);
      }
      expectedWaiter.TrySetCanceled(cancellationToken);
   }

   /// <summary>
   /// With choices a and b and custom input off, ChoiceId c becomes Stale. With custom input on,
   /// the Text "yes" passes but blank text becomes Stale. Without a request, an Answered value
   /// passes unchanged.
   /// </summary>
   internal static UserInputAnswer NormalizeAnswer(UserInputRequest? request, UserInputAnswer answer)
   {
      // Cancelled and Stale answers are reduced to their state alone.
      if (answer.State is UserInputRequestState.Cancelled or UserInputRequestState.Stale)
      {
         return new UserInputAnswer(answer.State);
      }

      if (answer.State != UserInputRequestState.Answered || request is null)
      {
         return answer;
      }

      // An answer passes if its choice id matches exactly, or if the request allows custom text
      // and the text is not blank; otherwise it becomes Stale.
      var choiceAllowed = answer.ChoiceId is not null
         && request.Choices.Any(choice => string.Equals(choice.Id, answer.ChoiceId, StringComparison.Ordinal));
      var customAllowed = request.AllowCustomInput && !string.IsNullOrWhiteSpace(answer.Text);
      return choiceAllowed || customAllowed ? answer : new UserInputAnswer(UserInputRequestState.Stale);
   }

   /// <summary>
   /// Mutable per-id state, guarded by _gate. Answer is the published result, and the persistence
   /// fields coordinate concurrent resolvers.
   /// </summary>
   private sealed class Entry(UserInputRequest? request, bool recovered)
   {
      public UserInputRequest? Request { get; set; } = request;
      public bool Recovered { get; set; } = recovered;
      public UserInputAnswer? Answer { get; set; }
      public UserInputAnswer? DurableAnswerAttempt { get; set; }
      public bool PersistenceInFlight { get; set; }
      public TaskCompletionSource<bool>? PersistenceCompletion { get; set; }
      public TaskCompletionSource<UserInputAnswer>? Waiter { get; set; }
      public CancellationTokenRegistration Registration { get; set; }
   }
}
