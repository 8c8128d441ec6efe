using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Reads the work binding persisted on a durable-v1 command row (work identity, invocation digest,
/// source trust, result id) and holds its result receipt. A binding is current only while the
/// canonical work preflight of the command's facts still names the same work.
/// </summary>
public sealed class DurableExecutionWorkAuthority : IExecutionResultProducerAuthority, IExecutionResultArtifactAdmissionAuthority
{
    private const string Profile = "durable-v1";
    private static readonly JsonSerializerOptions JsonOptions = new() { MaxDepth = 32 };
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly IExecutionWorkPreflightAuthority _preflight;
    private readonly string _storageIdentity;
    private readonly ITrustedExecutionArtifactCollectorAuthority _collector;

    /// <summary>The collector may still be under construction; it is only called from AdmitAsync.</summary>
    internal DurableExecutionWorkAuthority(
        IDbContextFactory<CellDbContext> contextFactory,
        IExecutionWorkPreflightAuthority preflight,
        string storageIdentity,
        ITrustedExecutionArtifactCollectorAuthority collector)
    {
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        _preflight = preflight ?? throw new ArgumentNullException(nameof(preflight));
        ExecutionResultManifestPolicy.ValidateStorageIdentity(storageIdentity);
        _storageIdentity = storageIdentity;
        _collector = collector ?? throw new ArgumentNullException(nameof(collector));
    }

    public Task<ExecutionResultArtifactAdmissionDecision> AdmitAsync(
        ExecutionResultArtifactAdmissionRequest request,
        CancellationToken cancellationToken = default) =>
        _collector.AdmitAsync(request, cancellationToken);

    public async Task<AuthoritativeExecutionProducer?> ResolveAsync(
        string accountId,
        string resultId,
        CancellationToken cancellationToken = default)
    {
        var row = await LoadByResultAsync(accountId, resultId, cancellationToken).ConfigureAwait(false);
        if (row is null || ReadIdentity(row) is not { } identity || !ExecutionWorkIdentityPolicy.IsDigest(row.InvocationDigest))
            return null;
        ExecutionResultReceipt? receipt = null;
        if (row.ResultReceiptJson is { } receiptJson)
        {
            try { receipt = JsonSerializer.Deserialize<ExecutionResultReceipt>(receiptJson, JsonOptions); }
            catch (JsonException) { return null; }
        }
        return new(identity, row.InvocationDigest!, ProducerStatus(row.State), receipt!);
    }

    /// <summary>
    /// Writes the receipt once. A replay of the same receipt returns the stored one; any other
    /// receipt, producer or status than the row's throws.
    /// </summary>
    public async Task<ExecutionResultReceipt> PersistReceiptAsync(
        ValidatedExecutionWorkIdentitySnapshot producer,
        string producerStatus,
        ExecutionResultReceipt receipt,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(producer);
        ArgumentNullException.ThrowIfNull(receipt);
        if (receipt.AccountId != producer.AccountId
            || receipt.ResultId != producer.ResultId
            || receipt.ProducerAttemptId != producer.AttemptId
            || receipt.StorageIdentity != _storageIdentity)
            throw Invalid("result_receipt_producer_mismatch");
        var current = await ResolveAsync(producer.AccountId, producer.ResultId, cancellationToken).ConfigureAwait(false)
            ?? throw Invalid("producer_not_found");
        if (current.Identity != producer) throw Invalid("producer_identity_mismatch");
        if (current.Status != producerStatus) throw Invalid("producer_status_changed");
        if (current.Receipt is not null)
            return current.Receipt == receipt ? current.Receipt : throw Invalid("result_receipt_conflict");
        var json = JsonSerializer.Serialize(receipt, JsonOptions);
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var updated = await context.CommandExecutions
            .Where(row => row.AccountId == producer.AccountId
                          && row.ExecutionProfile == Profile
                          && row.ExecutionResultId == producer.ResultId
                          && row.ResultReceiptJson == null)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(row => row.ResultReceiptJson, json)
                .SetProperty(row => row.UpdatedAt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), cancellationToken)
            .ConfigureAwait(false);
        if (updated == 1) return receipt;
        // Another writer got there first: only the same receipt counts as a replay.
        var raced = await ResolveAsync(producer.AccountId, producer.ResultId, cancellationToken).ConfigureAwait(false);
        return raced?.Receipt == receipt ? raced.Receipt : throw Invalid("result_receipt_conflict");
    }

    /// <summary>
    /// Null when the producer row is gone or its stored trust is unreadable. Otherwise IsCurrent
    /// says whether the command's current binding still equals the given identity and digest.
    /// </summary>
    public async Task<ExecutionWorkerWorkIdentityAuthoritySnapshot?> ResolveCurrentIdentityAsync(
        ValidatedExecutionWorkIdentitySnapshot identity,
        string invocationDigest,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var row = await LoadByResultAsync(identity.AccountId, identity.ResultId, cancellationToken).ConfigureAwait(false);
        if (row is null || ParseTrust(row.SourceTrust) is not { } persistedTrust) return null;
        var binding = await ResolveBindingAsync(row, cancellationToken).ConfigureAwait(false);
        if (binding is null) return new(false, persistedTrust);
        var current = binding.Work.Identity == identity
            && binding.Work.InvocationDigest == invocationDigest
            && binding.Work.InvocationDigest == row.InvocationDigest
            && binding.Work.SourceTrust == row.SourceTrust
            && ReadIdentity(row) == identity;
        return new(current, ParseTrust(binding.Work.SourceTrust) ?? persistedTrust);
    }

    /// <summary>The command's facts with the work its canonical preflight names now.</summary>
    public async Task<DurableExecutionCurrentCommandBinding?> ResolveCurrentCommandBindingAsync(
        string accountId,
        string executionId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(executionId)) return null;
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await context.CommandExecutions.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == executionId && item.ExecutionProfile == Profile, cancellationToken)
            .ConfigureAwait(false);
        return row is null ? null : await ResolveBindingAsync(row, cancellationToken).ConfigureAwait(false);
    }

    private async Task<DurableExecutionCurrentCommandBinding?> ResolveBindingAsync(CellCommandExecution row, CancellationToken cancellationToken)
    {
        var command = new DurableExecutionCommandFacts(
            row.Id, row.AccountId, row.MachineId, row.TargetId, row.SessionId ?? string.Empty,
            row.IdempotencyKey, row.PayloadHash, row.Command, row.Cwd, row.TimeoutMs, row.State, row.StartedAt);
        var preflight = await _preflight.ResolveAsync(command, cancellationToken).ConfigureAwait(false);
        if (preflight is null
            || !ExecutionWorkIdentityPolicy.IsDigest(preflight.InvocationDigest)
            || ParseTrust(preflight.SourceTrust) is null
            || !string.Equals(preflight.ExpectedSessionId, row.SessionId, StringComparison.Ordinal))
            return null;
        ValidatedExecutionWorkIdentitySnapshot identity;
        try { identity = ExecutionWorkIdentityPolicy.Require(preflight.Identity); }
        catch (ArgumentException) { return null; }
        if (identity.AccountId != row.AccountId) return null;
        return new(command, new DurableExecutionWorkBinding(identity, preflight.InvocationDigest, preflight.SourceTrust));
    }

    private async Task<CellCommandExecution?> LoadByResultAsync(string accountId, string resultId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(resultId)) return null;
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Two rows are enough to tell one producer from duplicates; anything but one is refused.
        var rows = await context.CommandExecutions.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.ExecutionProfile == Profile && row.ExecutionResultId == resultId)
            .Take(2)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        return rows.Length == 1 ? rows[0] : null;
    }

    private static ValidatedExecutionWorkIdentitySnapshot? ReadIdentity(CellCommandExecution row)
    {
        if (string.IsNullOrEmpty(row.WorkIdentityJson)) return null;
        try
        {
            var identity = ExecutionWorkIdentityPolicy.Require(JsonSerializer.Deserialize<ExecutionWorkIdentity>(row.WorkIdentityJson, JsonOptions));
            return identity.AccountId == row.AccountId && identity.ResultId == row.ExecutionResultId ? identity : null;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException) { return null; }
    }

    private static ExecutionSourceTrust? ParseTrust(string? value) => value switch
    {
        "trusted" => ExecutionSourceTrust.Trusted,
        "untrusted" => ExecutionSourceTrust.Untrusted,
        _ => null
    };

    /// <summary>Durable command states in the result store's producer-status words.</summary>
    private static string ProducerStatus(string state) => state switch
    {
        DurableExecutionStates.TimedOut => "timed-out",
        DurableExecutionStates.TransportLost => "outcome-unknown",
        _ => state
    };

    private static ArgumentException Invalid(string code) => new(code, code);
}
