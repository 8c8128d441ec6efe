/*
 * Keeps, for one workflow run, the answers given to gate prompts and the set of gate request ids
 * that are still awaiting an answer, all in one JSON file inside the workspace. Every public
 * method takes the instance lock and reads the whole file. Writing methods change the loaded
 * document and rewrite the whole file through a temporary file. Record stores or replaces an
 * answer and drops its id from the pending set. MarkCheckpointedRequest adds an id to that set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.CodeAgent.Runtime;

namespace Dramenex.CodeAgent.Memory.Workflows;

public sealed class WorkflowMafGateAnswerStore
{
    private const string FileName = "gate-answers.json";
    /// <summary>
    /// CamelCase naming is a fallback, since every persisted property carries an explicit
    /// JsonPropertyName; indentation keeps the file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly string _filePath;
    /// <summary>
    /// Serialises each load-modify-save sequence on this instance, so two concurrent writers cannot
    /// each read the old file and then drop the other's change.
    /// </summary>
    private readonly object _lock = new();

    public WorkflowMafGateAnswerStore(WorkspaceMemoryPack pack, string runId)
    {
        ArgumentNullException.ThrowIfNull(pack);
        ArgumentException.ThrowIfNullOrEmpty(runId);
        // Called before any directory is created under the workspace root.
        DramenexWorkspaceIgnore.EnsurePrivateRuntimeStateIgnored(pack.Root.Root);
        // The file path is <workspace>/.dramenex/workflow-checkpoints/<runId>/gate-answers.json,
        // so the run id becomes a directory name.
        var gateDir = Path.Combine(pack.Root.Root, ".dramenex", "workflow-checkpoints", runId);
        Directory.CreateDirectory(gateDir);
        _filePath = Path.Combine(gateDir, FileName);
    }

    public Dictionary<string, WorkflowMafGateAnswerRecord> Load()
    {
        lock (_lock)
        {
            // ToDictionary throws if two answers in the file share an id. Files written by Record
            // never contain duplicates, because Record saves the values of an ordinal-keyed
            // dictionary.
            return LoadUnsafe().Answers.ToDictionary(answer => answer.CorrelationId, answer => answer, StringComparer.Ordinal);
        }
    }

    public HashSet<string> LoadCheckpointedRequests()
    {
        lock (_lock)
        {
            // A file without a checkpointedRequests property deserializes it as null, which gives
            // an empty set.
            return new HashSet<string>(LoadUnsafe().CheckpointedRequests ?? [], StringComparer.Ordinal);
        }
    }

    public void MarkCheckpointedRequest(string correlationId)
    {
        ArgumentException.ThrowIfNullOrEmpty(correlationId);
        lock (_lock)
        {
            var document = LoadUnsafe();
            var requests = new HashSet<string>(document.CheckpointedRequests ?? [], StringComparer.Ordinal);
            // The id is already present, so the file is left untouched instead of being rewritten
            // with the same content.
            if (!requests.Add(correlationId)) return;
            // The with copy keeps Answers exactly as they were loaded.
            SaveUnsafe(document with { CheckpointedRequests = requests.ToList() });
        }
    }

    public void Record(string correlationId, bool approved, string note)
    {
        lock (_lock)
        {
            ArgumentException.ThrowIfNullOrEmpty(correlationId);
            var document = LoadUnsafe();
            var answers = document.Answers.ToDictionary(answer => answer.CorrelationId, answer => answer, StringComparer.Ordinal);
            // A second answer for the same id replaces the first, and the time becomes that of the
            // later call.
            answers[correlationId] = new WorkflowMafGateAnswerRecord(
                CorrelationId: correlationId,
                Approved: approved,
                Note: note,
                RecordedAtUnixMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            var requests = new HashSet<string>(document.CheckpointedRequests ?? [], StringComparer.Ordinal);
            // The answered request is no longer pending. Remove does nothing if the id was never
            // marked.
            requests.Remove(correlationId);
            SaveUnsafe(document with { Answers = answers.Values.ToList(), CheckpointedRequests = requests.ToList() });
        }
    }

    /// <summary>
    /// Unsafe means the caller must already hold _lock. A missing file or a JSON null literal is
    /// treated as an empty document.
    /// </summary>
    private WorkflowMafGateAnswerFile LoadUnsafe()
    {
        if (!File.Exists(_filePath))
        {
            return new WorkflowMafGateAnswerFile([]);
        }

        try
        {
            return JsonSerializer.Deserialize<WorkflowMafGateAnswerFile>(File.ReadAllText(_filePath), JsonOptions)
                   ?? new WorkflowMafGateAnswerFile([]);
        }
        catch (JsonException)
        {
            // A parse failure also counts as an empty document, so the next save
            // replaces the file's contents. Read failures are passed to the caller.
            return new WorkflowMafGateAnswerFile([]);
        }
    }

    private void SaveUnsafe(WorkflowMafGateAnswerFile document)
    {
        var json = JsonSerializer.Serialize(document, JsonOptions);
        // The temporary file sits beside the target, so the target is only replaced once the full
        // text has been written.
        var tempPath = _filePath + ".tmp";
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, _filePath, overwrite: true);
    }
}

internal sealed record WorkflowMafGateAnswerFile(
    [property: JsonPropertyName("answers")] List<WorkflowMafGateAnswerRecord> Answers,
    [property: JsonPropertyName("checkpointedRequests")] List<string>? CheckpointedRequests = null);

/// <summary>
/// RecordedAtUnixMs is stored under the JSON name recordedAt, as UTC milliseconds since the Unix
/// epoch.
/// </summary>
public sealed record WorkflowMafGateAnswerRecord(
    [property: JsonPropertyName("correlationId")] string CorrelationId,
    [property: JsonPropertyName("approved")] bool Approved,
    [property: JsonPropertyName("note")] string Note,
    [property: JsonPropertyName("recordedAt")] long RecordedAtUnixMs);
