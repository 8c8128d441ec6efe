/*
 * Records that carry inputs and results for the data store's workspace, session and project
 * operations. The JSON attributes map camelCase wire names onto the properties. Deletions report
 * their counts through the result records, and the input records are read-only after construction
 * because every property is init-only.
 */
using System.Data.Common;
using System.Text.Json.Serialization;
using Dramenex.Cell.Db;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Dramenex.Code.Server;

internal sealed partial class BundledLocalDataStore : IMachineBoundIntegrationAccountStore
{
    internal sealed partial record WorkspaceDeletionResult
    {
        /// <summary>
        /// Each property reads and writes its own backing field, so an object initializer sets
        /// these counts once and they cannot change afterwards.
        /// </summary>
        public int Workspaces { get => _workspaces; init => _workspaces = value; }
        public int Sessions { get => _sessions; init => _sessions = value; }
        public int Messages { get => _messages; init => _messages = value; }

        /// <summary>
        /// Allows positional unpacking such as var (w, s, m) = result; the out parameters come in
        /// the order Workspaces, Sessions, Messages.
        /// </summary>
        public void Deconstruct(out int Workspaces, out int Sessions, out int Messages)
        {
            Workspaces = this.Workspaces;
            Sessions = this.Sessions;
            Messages = this.Messages;
        }
    }

    /// <summary>
    /// As a positional record it gets its constructor, equality and a Deconstruct in (Sessions,
    /// Messages) order from the language.
    /// </summary>
    internal sealed record SessionDeletionResult(int Sessions, int Messages);

    /// <summary>
    /// Root is the only member that cannot be null; any of the three ids may be absent.
    /// </summary>
    internal sealed record MachineSystemContext(string? ProjectId, string? WorkspaceId, string? SessionId, string Root);

    internal sealed record CreateWorkspaceInput
    {
        [JsonPropertyName("title")]
        public string? Title { get; init; }
        [JsonPropertyName("cwd")]
        public string? Cwd { get; init; }
        [JsonPropertyName("executionEnvironmentId")]
        public string? ExecutionEnvironmentId { get; init; }
        /// <summary>
        /// Because of JsonIgnore, EnvironmentName never comes from a request body and is never
        /// written out, so only code that builds the record can set it.
        /// </summary>
        [JsonIgnore]
        public string? EnvironmentName { get; init; }
        [JsonPropertyName("projectId")]
        public string? ProjectId { get; init; }
        [JsonPropertyName("defaultModel")]
        public string? DefaultModel { get; init; }
        [JsonPropertyName("defaultReasoningEffort")]
        public string? DefaultReasoningEffort { get; init; }
        [JsonPropertyName("defaultPermissionMode")]
        public string? DefaultPermissionMode { get; init; }
        [JsonPropertyName("memoryRoot")]
        public string? MemoryRoot { get; init; }
    }

    /// <summary>
    /// Properties missing from the incoming JSON deserialize to null, the same as properties sent
    /// as null.
    /// </summary>
    internal sealed record PatchWorkspaceInput
    {
        [JsonPropertyName("title")]
        public string? Title { get; init; }
        [JsonPropertyName("cwd")]
        public string? Cwd { get; init; }
        [JsonPropertyName("executionEnvironmentId")]
        public string? ExecutionEnvironmentId { get; init; }
        [JsonPropertyName("projectId")]
        public string? ProjectId { get; init; }
    }

    internal sealed record BootstrapProjectInput
    {
        /// <summary>
        /// ExecutionEnvironmentId and Cwd are required, so an object initializer that leaves either
        /// out does not compile; the record has no JSON name attributes.
        /// </summary>
        public required string ExecutionEnvironmentId { get; init; }
        public required string Cwd { get; init; }
        public string? EnvironmentName { get; init; }
        public string? Model { get; init; }
    }

    /// <summary>
    /// Input for <c>ensure-imported-project</c>, which registers a synthetic
    /// project. <c>SourceKey</c> identifies the project; <see cref="ObservedPaths"/>,
    /// <see cref="SourceTools"/>, and the counts/bytes are descriptive.
    /// </summary>
    internal sealed partial record EnsureImportedProjectInput
    {
        /// <summary>
        /// Caller-supplied, stable key for this synthetic project.
        /// </summary>
        [JsonPropertyName("sourceKey")]
        public required string SourceKey { get; init; }

        [JsonPropertyName("title")]
        public string? Title { get; init; }

        [JsonPropertyName("description")]
        public string? Description { get; init; }

        [JsonPropertyName("repositoryUrl")]
        public string? RepositoryUrl { get; init; }

        /// <summary>Descriptive, human-readable paths attributed to this project.</summary>
        [JsonPropertyName("observedPaths")]
        public IReadOnlyList<string>? ObservedPaths { get; init; }

        /// <summary>Descriptive, human-readable tool names attributed to this project's sessions.</summary>
        [JsonPropertyName("sourceTools")]
        public IReadOnlyList<string>? SourceTools { get; init; }

        /// <summary>
        /// SessionCount, MessageCount and ApproxBytes are value types, so when they are missing
        /// from the JSON they default to 0.
        /// </summary>
        [JsonPropertyName("sessionCount")]
        public int SessionCount { get; init; }

        [JsonPropertyName("messageCount")]
        public int MessageCount { get; init; }

        [JsonPropertyName("approxBytes")]
        public long ApproxBytes { get; init; }
    }
}
