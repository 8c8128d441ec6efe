/*
 * Binds a canonical invocation snapshot onto a queued command-execution row at most once, and
 * returns the stored JSON to every caller that presents the same snapshot.
 * BindQueuedInvocationAsync first copies the process descriptor. It then checks native authority,
 * the current work binding, identity, invocation digest, descriptor, payload hash and protocol
 * shape. After that it re-reads the row to confirm payload, persisted work binding and the
 * untouched queued state. The whole validation runs a second time just before a conditional
 * ExecuteUpdate that writes only if every compared column is unchanged and no snapshot is stored
 * yet. When that update touches no row, ResolveConcurrentWinnerAsync revalidates and accepts only
 * a byte-identical stored snapshot. Each read opens its own no-tracking context, so no transaction
 * spans the reads and the write, and every rejection is an
 * ExecutionFoundationInvocationStoreException carrying a code string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Cell.Db;
using Dramenex.Contracts;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Stateless apart from its injected collaborators, so one instance can serve concurrent bindings;
/// all coordination happens through the row's columns.
/// </summary>
internal sealed class ExecutionFoundationInvocationStore
{
    /// <summary>
    /// Upper bound on the UTF-8 byte length of the serialized binding: 2 * 1024 * 1024 = 2,097,152
    /// bytes. SerializeBinding rejects output above this and also output of zero bytes.
    /// </summary>
    public const int MaximumCanonicalInvocationBytes = 2 * 1024 * 1024;
    private const int BindingVersion = 1;
    /// <summary>
    /// Conflicts are decided by ordinal string comparison, so the writer must produce the same
    /// bytes for the same inputs: compact output with the default JavaScript encoder. Validation
    /// stays on, so an unbalanced write sequence throws instead of producing malformed JSON.
    /// </summary>
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = JavaScriptEncoder.Default,
        Indented = false,
        SkipValidation = false
    };
    /// <summary>
    /// The JSON made with these options is compared ordinally against the stored WorkIdentityJson
    /// column. Any option that changed the serialized form would make every persisted binding look
    /// changed.
    /// </summary>
    private static readonly JsonSerializerOptions WorkIdentityJsonOptions = new() { MaxDepth = 32 };
    /// <summary>
    /// The context factory is used per query; each load and the final update get a fresh context
    /// and dispose it immediately.
    /// </summary>
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly DurableExecutionWorkAuthority _workAuthority;
    private readonly IDurableNativeExecutionAuthority _nativeAuthority;

    /// <summary>
    /// All three collaborators are required; a null one fails at construction rather than on the
    /// first bind.
    /// </summary>
    public ExecutionFoundationInvocationStore(IDbContextFactory<CellDbContext> contextFactory, DurableExecutionWorkAuthority workAuthority, IDurableNativeExecutionAuthority nativeAuthority)
    {
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        _workAuthority = workAuthority ?? throw new ArgumentNullException(nameof(workAuthority));
        _nativeAuthority = nativeAuthority ?? throw new ArgumentNullException(nameof(nativeAuthority));
    }

    /// <summary>
    /// Returns the canonical JSON held by the row after the call. A repeat call with an identical
    /// invocation and descriptor returns the stored value without writing, while a different
    /// snapshot for an already bound row throws canonical_invocation_conflict.
    /// </summary>
    public async Task<string> BindQueuedInvocationAsync(
        DurableNativeExecutionIdentity identity,
        ValidatedExecutionInvocationInput invocation,
        DurableNativeExecutionProcessDescriptor process,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(invocation);
        ArgumentNullException.ThrowIfNull(process);

        // Copies the descriptor's collections first, so both validation passes and the
        // serialization see the same contents even if the caller mutates its lists meanwhile.
        var processSnapshot = SnapshotProcess(process);
        var initial = await LoadAndValidateCurrentAsync(identity, invocation, processSnapshot, cancellationToken).ConfigureAwait(false);
        // Serialized before the existing-value check because an already bound row is compared
        // against this exact string.
        var canonicalJson = SerializeBinding(invocation, processSnapshot);
        var before = await LoadRowAsync(identity.AccountId, identity.ExecutionId, cancellationToken).ConfigureAwait(false)
            ?? throw Invalid("execution_not_found");
        // Rechecks the hash against a fresh read, because the row may have changed since the read
        // inside the validation.
        RequireSamePayload(before, initial.PayloadHash, invocation.Arguments);
        RequirePersistedWorkBinding(before, initial.Work);
        // Replay path: the stored snapshot must match byte for byte, and the row must still be
        // unclaimed and queued before the stored value is handed back.
        if (before.CanonicalInvocationJson is { } existing)
        {
            if (!string.Equals(existing, canonicalJson, StringComparison.Ordinal))
                throw Invalid("canonical_invocation_conflict");
            RequireQueuedForBinding(before);
            return existing;
        }
        RequireQueuedForBinding(before);

        // Validate again at the final mutation boundary. This SELECT-time
        // check rejects stale native-helper authority or rebinding that
        // happened after an early validation above. This does not claim an
        // atomic SQL relation between daemon/admission/native authority and
        // Postgres writes.
        var latest = await LoadAndValidateCurrentAsync(identity, invocation, processSnapshot, cancellationToken).ConfigureAwait(false);
        // Both validation passes must agree on the payload hash; a row whose submit facts were
        // rewritten between them is rejected, even if each pass alone was consistent.
        if (!string.Equals(initial.PayloadHash, latest.PayloadHash, StringComparison.Ordinal))
            throw Invalid("execution_payload_changed");
        var current = await LoadRowAsync(identity.AccountId, identity.ExecutionId, cancellationToken).ConfigureAwait(false)
            ?? throw Invalid("execution_not_found");
        RequireSamePayload(current, latest.PayloadHash, invocation.Arguments);
        RequirePersistedWorkBinding(current, latest.Work);
        RequireQueuedForBinding(current);
        if (current.CanonicalInvocationJson is { } latestExisting)
        {
            // A concurrent fencing replay may bind the identical immutable
            // snapshot first. Any different snapshot remains a hard conflict.
            if (!string.Equals(latestExisting, canonicalJson, StringComparison.Ordinal))
                throw Invalid("canonical_invocation_conflict");
            return latestExisting;
        }

        // A separate context is opened only for the write; `current` is a no-tracking copy, so
        // nothing tracked is saved, and the set-based update goes straight to the database.
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // UpdatedAt is stored as Unix milliseconds; the new value also invalidates any other
        // binder that compared against the old UpdatedAt.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Optimistic guard: the filter repeats every column that was just validated, including
        // UpdatedAt, and requires the snapshot column to still be null. For example, if a worker
        // set ClaimId or another binder wrote its snapshot after `current` was read, the filter
        // matches zero rows and nothing is written.
        var updated = await context.CommandExecutions.Where(item => item.AccountId == current.AccountId
                && item.Id == current.Id
                && item.State == "queued"
                && item.PayloadHash == current.PayloadHash
                && item.MachineId == current.MachineId
                && item.TargetId == current.TargetId
                && item.IdempotencyKey == current.IdempotencyKey
                && item.Command == current.Command
                && item.Cwd == current.Cwd
                && item.TimeoutMs == current.TimeoutMs
                && item.SessionId == current.SessionId
                && item.PrincipalId == current.PrincipalId
                && item.UpdatedAt == current.UpdatedAt
                && item.WorkIdentityJson == current.WorkIdentityJson
                && item.InvocationDigest == current.InvocationDigest
                && item.ExecutionResultId == current.ExecutionResultId
                && item.ResultReceiptJson == current.ResultReceiptJson
                && item.SourceTrust == current.SourceTrust
                && item.ClaimId == null
                && item.ClaimLeaseExpiresAt == null
                && item.AttemptCount == 0
                && !item.CancelRequested
                && item.DispatchedAt == null
                && item.StartedAt == null
                && item.FinishedAt == null
                && item.ExitCode == null
                && item.ErrorCode == null
                && !item.OutputTruncated
                && item.CanonicalInvocationJson == null)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(item => item.CanonicalInvocationJson, canonicalJson)
                .SetProperty(item => item.UpdatedAt, now), cancellationToken).ConfigureAwait(false);
        // The filter includes the AccountId and Id key pair, so at most one row can match; a count
        // of one means this call performed the binding.
        if (updated == 1)
            return canonicalJson;

        // Zero rows updated: either a concurrent binder won or the row moved on; the resolver
        // decides which.
        return await ResolveConcurrentWinnerAsync(identity, invocation, processSnapshot, canonicalJson, latest.PayloadHash, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs after a lost conditional update. It repeats the full validation and requires the row to
    /// still be bindable and to hold exactly this call's snapshot. If the stored snapshot is still
    /// null, because some other column changed, the ordinal comparison with the non-null
    /// canonicalJson fails and canonical_invocation_conflict is thrown, so the caller never retries
    /// here.
    /// </summary>
    private async Task<string> ResolveConcurrentWinnerAsync(
        DurableNativeExecutionIdentity identity,
        ValidatedExecutionInvocationInput invocation,
        DurableNativeExecutionProcessDescriptor process,
        string canonicalJson,
        string expectedHash,
        CancellationToken cancellationToken)
    {
        var current = await LoadAndValidateCurrentAsync(identity, invocation, process, cancellationToken).ConfigureAwait(false);
        if (!string.Equals(expectedHash, current.PayloadHash, StringComparison.Ordinal))
            throw Invalid("execution_payload_changed");
        var latest = await LoadRowAsync(identity.AccountId, identity.ExecutionId, cancellationToken).ConfigureAwait(false)
            ?? throw Invalid("execution_not_found");
        RequireSamePayload(latest, current.PayloadHash, invocation.Arguments);
        RequirePersistedWorkBinding(latest, current.Work);
        RequireQueuedForBinding(latest);
        if (!string.Equals(latest.CanonicalInvocationJson, canonicalJson, StringComparison.Ordinal))
            throw Invalid("canonical_invocation_conflict");
        // The comparison above guarantees this equals canonicalJson and is not null.
        return latest.CanonicalInvocationJson;
    }

    /// <summary>
    /// Authority is checked first, for both the execution and the concrete process, with the Mutate
    /// operation, before any database read. Then the current command binding from the work
    /// authority is cross-checked against the row, the identity, the invocation and the descriptor.
    /// Returns the row's payload hash and the work binding used for later comparisons.
    /// </summary>
    private async Task<CurrentInvocationValidation> LoadAndValidateCurrentAsync(
        DurableNativeExecutionIdentity identity,
        ValidatedExecutionInvocationInput invocation,
        DurableNativeExecutionProcessDescriptor process,
        CancellationToken cancellationToken)
    {
        if (!await _nativeAuthority.IsAuthorizedAsync(identity, DurableNativeExecutionOperation.Mutate, cancellationToken).ConfigureAwait(false))
            throw Invalid("native_execution_authority_denied");
        if (!await _nativeAuthority.IsProcessAuthorizedAsync(identity, process, DurableNativeExecutionOperation.Mutate, cancellationToken).ConfigureAwait(false))
            throw Invalid("native_process_authority_denied");
        // A null result means the work authority has no current binding for this execution, which
        // is treated as a rejection and never as "unbound".
        var binding = await _workAuthority.ResolveCurrentCommandBindingAsync(identity.AccountId, identity.ExecutionId, cancellationToken).ConfigureAwait(false)
            ?? throw Invalid("current_work_binding_unavailable");
        var row = await LoadRowAsync(identity.AccountId, identity.ExecutionId, cancellationToken).ConfigureAwait(false)
            ?? throw Invalid("execution_not_found");
        RequireCommandFacts(row, binding.Command);
        RequirePersistedWorkBinding(row, binding.Work);
        RequireIdentity(identity, invocation.Identity, binding);
        RequireInvocation(invocation, binding);
        RequireProcessDescriptor(process, invocation, row);
        // Rebuilds the submit from the row's stored columns plus the invocation's arguments. The
        // resulting hash must equal both the stored PayloadHash and the hash the descriptor
        // carries, so arguments that differ from those originally submitted are detected.
        var submit = new DurableExecutionSubmit(
            row.AccountId,
            row.MachineId,
            row.TargetId,
            row.IdempotencyKey,
            row.Command,
            row.Cwd,
            row.TimeoutMs,
            row.SessionId,
            row.PrincipalId,
            invocation.Arguments);
        var hash = DurableExecutionStore.HashPayload(submit);
        if (!string.Equals(hash, row.PayloadHash, StringComparison.Ordinal) || !string.Equals(process.PayloadHash, row.PayloadHash, StringComparison.Ordinal))
            throw Invalid("execution_payload_mismatch");
        // Wire-protocol bounds are checked last; by now RequireProcessDescriptor has already
        // rejected null environment bindings, which the projection in ValidateProtocolShape relies
        // on.
        ValidateProtocolShape(identity, invocation, process);
        return new CurrentInvocationValidation(row.PayloadHash, binding.Work);
    }

    /// <summary>
    /// Ties the caller-supplied identity to the authority's binding. RunId and AttemptId must match
    /// the work identity, the route fields must match the command facts, and OperationId must equal
    /// the command's IdempotencyKey. The invocation's embedded identity must also equal the bound
    /// identity field by field.
    /// </summary>
    private static void RequireIdentity(DurableNativeExecutionIdentity identity, ValidatedExecutionWorkIdentitySnapshot invocationIdentity, DurableExecutionCurrentCommandBinding binding)
    {
        var expected = binding.Work.Identity;
        if (!SameIdentity(invocationIdentity, expected)
            || !string.Equals(identity.AccountId, binding.Command.AccountId, StringComparison.Ordinal)
            || !string.Equals(identity.MachineId, binding.Command.MachineId, StringComparison.Ordinal)
            || !string.Equals(identity.TargetId, binding.Command.TargetId, StringComparison.Ordinal)
            || !string.Equals(identity.ExecutionId, binding.Command.ExecutionId, StringComparison.Ordinal)
            || !string.Equals(identity.RunId, expected.RunId, StringComparison.Ordinal)
            || !string.Equals(identity.AttemptId, expected.AttemptId, StringComparison.Ordinal)
            || !string.Equals(identity.OperationId, binding.Command.IdempotencyKey, StringComparison.Ordinal))
        {
            throw Invalid("execution_work_binding_mismatch");
        }
    }

    private static void RequireInvocation(ValidatedExecutionInvocationInput invocation, DurableExecutionCurrentCommandBinding binding)
    {
        // The digest must be well formed by policy and also equal the digest in the current work
        // binding; a well-formed but different digest still fails.
        if (!ExecutionWorkIdentityPolicy.IsDigest(invocation.InvocationDigest)
            || !string.Equals(invocation.InvocationDigest, binding.Work.InvocationDigest, StringComparison.Ordinal))
        {
            throw Invalid("invocation_digest_mismatch");
        }
    }

    private static void RequireProcessDescriptor(
        DurableNativeExecutionProcessDescriptor process,
        ValidatedExecutionInvocationInput invocation,
        Dramenex.Cell.Db.Entities.CellCommandExecution row)
    {
        // Helper-owned descriptors bind. Defaults remain authority-owned; a
        // helper cannot add a new environment value or replace cap/payload.
        if (!process.Arguments.SequenceEqual(invocation.Arguments, StringComparer.Ordinal)
            || process.TimeoutMs != row.TimeoutMs
            || !string.Equals(process.PayloadHash, row.PayloadHash, StringComparison.Ordinal))
        {
            throw Invalid("process_descriptor_mismatch");
        }
        // Builds the expected name map from the invocation: plain environment entries are marked
        // non-secret with their literal value, and secret handles are marked secret with their
        // handle.
        var expected = new Dictionary<string, (bool Secret, string Value)>(StringComparer.Ordinal);
        foreach (var entry in invocation.Environment)
            expected.Add(entry.Key, (false, entry.Value));
        foreach (var secret in invocation.SecretHandles)
            expected.Add(secret.Name, (true, secret.ValueOrHandle));
        // Equal counts plus unique names that all exist in the expected map mean the descriptor
        // names exactly the expected set, with nothing added or missing.
        if (process.EnvironmentBindings.Count != expected.Count)
            throw Invalid("process_environment_mismatch");
        // Uniqueness here ignores case while lookups use ordinal, so a descriptor holding both
        // "PATH" and "Path" is rejected as a duplicate.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var binding in process.EnvironmentBindings)
        {
            if (binding is null || !seen.Add(binding.Name))
                throw Invalid("process_environment_mismatch");
            if (!expected.TryGetValue(binding.Name, out var value))
                throw Invalid("process_environment_mismatch");
            // Secret entries must carry only the matching opaque handle and no literal. Non-secret
            // entries must carry only the matching literal and no handle, so a literal cannot be
            // swapped for a handle or the reverse.
            if (value.Secret)
            {
                if (binding.LiteralValue is not null || !string.Equals(binding.OpaqueHandle, value.Value, StringComparison.Ordinal))
                    throw Invalid("process_environment_mismatch");
            }
            else if (!string.Equals(binding.LiteralValue, value.Value, StringComparison.Ordinal) || binding.OpaqueHandle is not null)
            {
                throw Invalid("process_environment_mismatch");
            }
        }
    }

    private static void ValidateProtocolShape(
        DurableNativeExecutionIdentity identity,
        ValidatedExecutionInvocationInput invocation,
        DurableNativeExecutionProcessDescriptor process)
    {
        // The native-work protocol defends protocol/wire bounds (including
        // native-work-v1 descriptors). Durable policy bounds remain in
        // DurableExecutionStore.
        var bindings = process.EnvironmentBindings.Select(binding =>
        {
            if (binding.LiteralValue is { } literal && binding.OpaqueHandle is null)
                return new ExecutionNativeWorkEnvironmentBinding
                {
                    ContractVersion = "dramenex.native-work.v1",
                    Name = binding.Name,
                    Kind = "literal",
                    ValueOrHandle = literal
                };
            if (binding.LiteralValue is null && binding.OpaqueHandle is { } handle)
                return new ExecutionNativeWorkEnvironmentBinding
                {
                    ContractVersion = "dramenex.native-work.v1",
                    Name = binding.Name,
                    Kind = "secret_handle",
                    ValueOrHandle = handle
                };
            throw Invalid("invalid_process_environment_binding");
        }).ToArray();
        // Declared names cover both plain environment keys and secret names, matched ordinally,
        // and are passed to the protocol check as the allowed set.
        var declared = invocation.Environment.Keys
            .Concat(invocation.SecretHandles.Select(value => value.Name))
            .ToHashSet(StringComparer.Ordinal);
        // Combines identity route fields, the fence, the invocation and the descriptor into the
        // request the native-work protocol would see. Arguments come from the invocation, which
        // RequireProcessDescriptor already proved equal to the descriptor's.
        var request = new ExecutionNativeWorkRequest
        {
            ContractVersion = "dramenex.native-work.v1",
            AccountId = identity.AccountId,
            MachineId = identity.MachineId,
            TargetId = identity.TargetId,
            ExecutionId = identity.ExecutionId,
            GrantFence = identity.Fence,
            WorkIdentity = ToIdentityDto(invocation.Identity),
            InvocationDigest = invocation.InvocationDigest,
            Executable = process.Executable,
            Arguments = invocation.Arguments,
            Parameters = invocation.Parameters,
            WorkingDirectory = process.WorkingDirectory,
            TimeoutMs = process.TimeoutMs,
            ToolchainDirectories = process.ToolchainDirectories,
            EnvironmentBindings = bindings
        };
        // The route binding is built from the same identity, so the protocol can check the request
        // against it; protocol failures keep their own code but surface as this store's exception
        // type.
        try
        {
            ExecutionNativeWorkProtocol.Require(
                request,
                new ExecutionNativeWorkRouteBinding(identity.AccountId, identity.MachineId, identity.TargetId, identity.ExecutionId),
                declared);
        }
        catch (ExecutionNativeWorkProtocolException ex)
        {
            throw Invalid(ex.Code);
        }
    }

    /// <summary>
    /// Rejects null collections and sizes above 256 arguments, 64 toolchain directories or 128
    /// environment bindings. It then copies each collection into a read-only array; each binding is
    /// shallow-copied through a record `with` expression. Null bindings stay null in the copy so
    /// that RequireProcessDescriptor rejects them with a code.
    /// </summary>
    private static DurableNativeExecutionProcessDescriptor SnapshotProcess(DurableNativeExecutionProcessDescriptor process)
    {
        if (process.Arguments is null || process.ToolchainDirectories is null || process.EnvironmentBindings is null)
            throw Invalid("invalid_process_descriptor");
        if (process.Arguments.Count > 256 || process.ToolchainDirectories.Count > 64 || process.EnvironmentBindings.Count > 128)
            throw Invalid("process_descriptor_too_large");
        return process with
        {
            Arguments = Array.AsReadOnly(process.Arguments.ToArray()),
            ToolchainDirectories = Array.AsReadOnly(process.ToolchainDirectories.ToArray()),
            EnvironmentBindings = Array.AsReadOnly(process.EnvironmentBindings.Select(binding => binding is null
                ? default!
                : binding with { }).ToArray())
        };
    }

    /// <summary>
    /// Produces {"version":1,"invocation":&lt;snapshot&gt;,"process":{executable, workingDirectory,
    /// timeoutMs, toolchainDirectories}} in that property order. The invocation snapshot is parsed
    /// and rewritten through the same writer, so it is emitted compactly with this writer's
    /// encoding; ordering and encoding changes would break ordinal equality with already stored
    /// rows.
    /// </summary>
    private static string SerializeBinding(ValidatedExecutionInvocationInput invocation, DurableNativeExecutionProcessDescriptor process)
    {
        var snapshotJson = ExecutionInvocationSnapshot.Serialize(invocation);
        using var snapshot = JsonDocument.Parse(snapshotJson);
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, WriterOptions))
        {
            writer.WriteStartObject();
            writer.WriteNumber("version", 1);
            writer.WritePropertyName("invocation");
            snapshot.RootElement.WriteTo(writer);
            writer.WritePropertyName("process");
            writer.WriteStartObject();
            writer.WriteString("executable", process.Executable);
            writer.WriteString("workingDirectory", process.WorkingDirectory);
            writer.WriteNumber("timeoutMs", process.TimeoutMs);
            writer.WritePropertyName("toolchainDirectories");
            writer.WriteStartArray();
            foreach (var directory in process.ToolchainDirectories) writer.WriteStringValue(directory);
            writer.WriteEndArray();
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        // The length is checked in bytes before decoding, so the cap is on UTF-8 size and not on
        // character count.
        if (buffer.Length is <= 0 or > MaximumCanonicalInvocationBytes) throw Invalid("canonical_invocation_size_invalid");
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// Returns a detached snapshot or null. SingleOrDefaultAsync throws if more than one row shares
    /// the account and id pair.
    /// </summary>
    private async Task<Dramenex.Cell.Db.Entities.CellCommandExecution?> LoadRowAsync(string accountId, string executionId, CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await context.CommandExecutions.AsNoTracking().SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == executionId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Every command fact reported by the work authority, including State and StartedAt, must equal
    /// the row; any drift between the authority's view and the database is reported as
    /// command_changed_during_binding.
    /// </summary>
    private static void RequireCommandFacts(Dramenex.Cell.Db.Entities.CellCommandExecution row, DurableExecutionCommandFacts command)
    {
        if (!string.Equals(row.Id, command.ExecutionId, StringComparison.Ordinal)
            || !string.Equals(row.AccountId, command.AccountId, StringComparison.Ordinal)
            || !string.Equals(row.MachineId, command.MachineId, StringComparison.Ordinal)
            || !string.Equals(row.TargetId, command.TargetId, StringComparison.Ordinal)
            || !string.Equals(row.SessionId, command.SessionId, StringComparison.Ordinal)
            || !string.Equals(row.IdempotencyKey, command.IdempotencyKey, StringComparison.Ordinal)
            || !string.Equals(row.PayloadHash, command.PayloadHash, StringComparison.Ordinal)
            || !string.Equals(row.Command, command.Command, StringComparison.Ordinal)
            || !string.Equals(row.Cwd, command.Cwd, StringComparison.Ordinal)
            || row.TimeoutMs != command.TimeoutMs
            || !string.Equals(row.State, command.State, StringComparison.Ordinal)
            || row.StartedAt != command.StartedAt)
        {
            throw Invalid("command_changed_during_binding");
        }
    }

    /// <summary>
    /// Both the stored hash and a hash recomputed from the row's columns with the given arguments
    /// must equal the expected hash. A row whose columns were edited without updating PayloadHash
    /// fails the second comparison.
    /// </summary>
    private static void RequireSamePayload(Dramenex.Cell.Db.Entities.CellCommandExecution row, string expectedHash, IReadOnlyList<string> arguments)
    {
        var rowHash = DurableExecutionStore.HashPayload(new DurableExecutionSubmit(
            row.AccountId,
            row.MachineId,
            row.TargetId,
            row.IdempotencyKey,
            row.Command,
            row.Cwd,
            row.TimeoutMs,
            row.SessionId,
            row.PrincipalId,
            arguments));
        if (!string.Equals(row.PayloadHash, expectedHash, StringComparison.Ordinal)
            || !string.Equals(rowHash, expectedHash, StringComparison.Ordinal))
        {
            throw Invalid("execution_payload_mismatch");
        }
    }

    /// <summary>
    /// The expected identity is serialized to JSON and compared ordinally with the stored text,
    /// together with the digest, result id and source trust, so any persisted difference in the
    /// work binding is rejected.
    /// </summary>
    private static void RequirePersistedWorkBinding(Dramenex.Cell.Db.Entities.CellCommandExecution row, DurableExecutionWorkBinding expected)
    {
        var expectedIdentity = JsonSerializer.Serialize(ToIdentityDto(expected.Identity), WorkIdentityJsonOptions);
        if (!string.Equals(row.WorkIdentityJson, expectedIdentity, StringComparison.Ordinal)
            || !string.Equals(row.InvocationDigest, expected.InvocationDigest, StringComparison.Ordinal)
            || !string.Equals(row.ExecutionResultId, expected.Identity.ResultId, StringComparison.Ordinal)
            || !string.Equals(row.SourceTrust, expected.SourceTrust, StringComparison.Ordinal))
        {
            throw Invalid("persisted_work_binding_changed");
        }
    }

    /// <summary>
    /// Bindable means still queued and never touched by execution: no claim or lease, zero
    /// attempts, no cancel request, no dispatch, start, finish, exit or error, no truncation and no
    /// result receipt. The four work-binding columns must already be populated.
    /// </summary>
    private static void RequireQueuedForBinding(Dramenex.Cell.Db.Entities.CellCommandExecution row)
    {
        if (row.State != "queued"
            || row.CancelRequested
            || row.ClaimId is not null
            || row.ClaimLeaseExpiresAt is not null
            || row.AttemptCount != 0
            || row.DispatchedAt is not null
            || row.StartedAt is not null
            || row.FinishedAt is not null
            || row.ExitCode is not null
            || row.ErrorCode is not null
            || row.OutputTruncated
            || row.ResultReceiptJson is not null
            || row.WorkIdentityJson is null
            || row.InvocationDigest is null
            || row.ExecutionResultId is null
            || row.SourceTrust is null)
        {
            throw Invalid("execution_not_bindable");
        }
    }

    /// <summary>
    /// Field-by-field equality over all identity members; compared with ==, so string fields
    /// compare ordinally and nulls are equal only to nulls.
    /// </summary>
    private static bool SameIdentity(ValidatedExecutionWorkIdentitySnapshot left, ValidatedExecutionWorkIdentitySnapshot right)
        => left.ContractVersion == right.ContractVersion
            && left.AccountId == right.AccountId
            && left.WorkId == right.WorkId
            && left.SourceClosureDigest == right.SourceClosureDigest
            && left.RecipeId == right.RecipeId
            && left.RecipeVersion == right.RecipeVersion
            && left.RecipeDigest == right.RecipeDigest
            && left.GraphInterfaceId == right.GraphInterfaceId
            && left.GraphInterfaceVersion == right.GraphInterfaceVersion
            && left.GraphInterfaceDigest == right.GraphInterfaceDigest
            && left.ParameterDigest == right.ParameterDigest
            && left.EnvironmentDigest == right.EnvironmentDigest
            && left.WorkerTargetId == right.WorkerTargetId
            && left.WorkerMachineId == right.WorkerMachineId
            && left.ToolchainId == right.ToolchainId
            && left.ToolchainDigest == right.ToolchainDigest
            && left.JobId == right.JobId
            && left.StageId == right.StageId
            && left.AttemptId == right.AttemptId
            && left.AttemptNumber == right.AttemptNumber
            && left.PreviousAttemptId == right.PreviousAttemptId
            && left.RunId == right.RunId
            && left.NodeId == right.NodeId
            && left.OperationKey == right.OperationKey
            && left.ResultId == right.ResultId;

    /// <summary>
    /// Copies every identity field into the contract DTO; it is used both for the persisted-JSON
    /// comparison and for the protocol request.
    /// </summary>
    private static ExecutionWorkIdentity ToIdentityDto(ValidatedExecutionWorkIdentitySnapshot identity)
        => new()
        {
            ContractVersion = identity.ContractVersion,
            AccountId = identity.AccountId,
            WorkId = identity.WorkId,
            SourceClosureDigest = identity.SourceClosureDigest,
            RecipeId = identity.RecipeId,
            RecipeVersion = identity.RecipeVersion,
            RecipeDigest = identity.RecipeDigest,
            GraphInterfaceId = identity.GraphInterfaceId,
            GraphInterfaceVersion = identity.GraphInterfaceVersion,
            GraphInterfaceDigest = identity.GraphInterfaceDigest,
            ParameterDigest = identity.ParameterDigest,
            EnvironmentDigest = identity.EnvironmentDigest,
            WorkerTargetId = identity.WorkerTargetId,
            WorkerMachineId = identity.WorkerMachineId,
            ToolchainId = identity.ToolchainId,
            ToolchainDigest = identity.ToolchainDigest,
            JobId = identity.JobId,
            StageId = identity.StageId,
            AttemptId = identity.AttemptId,
            AttemptNumber = identity.AttemptNumber,
            PreviousAttemptId = identity.PreviousAttemptId,
            RunId = identity.RunId,
            NodeId = identity.NodeId,
            OperationKey = identity.OperationKey,
            ResultId = identity.ResultId
        };

    /// <summary>
    /// Carries the payload hash and work binding from one validation pass so the caller can compare
    /// passes and check the row against them.
    /// </summary>
    private sealed record CurrentInvocationValidation(string PayloadHash, DurableExecutionWorkBinding Work);

    /// <summary>
    /// Only constructs the exception; each caller throws it, which lets it be used in `?? throw`
    /// expressions.
    /// </summary>
    private static ExecutionFoundationInvocationStoreException Invalid(string code) => new(code);
}
