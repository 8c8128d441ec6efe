/*
 * Declares the records the data store's partial class works with: JSON-bound inputs for patching a
 * project and for ensuring a workspace, a bundle of a Git provider with its connection and
 * credentials, and a stored recovery value with an optional receipt sequence.
 */
using System.Text.Json.Serialization;
using Dramenex.Extensions.Abstractions.Git;

namespace Dramenex.Code.Server;

internal sealed partial class BundledLocalDataStore : IMachineBoundIntegrationAccountStore
{
    internal sealed partial record EnsureImportedProjectInput;

    internal sealed record PatchProjectInput
    {
        /// <summary>
        /// The matching init accessor sets this to true whenever the JSON carries the property,
        /// even as null, so a patch can tell an explicit clear from an omitted field; JsonIgnore
        /// keeps these flags out of the payload.
        /// </summary>
        [JsonIgnore] public bool RepoUrlProvided { get; private set; }
        [JsonIgnore] public bool ConnectionIdProvided { get; private set; }
        [JsonPropertyName("repoUrl")]
        public string? RepoUrl { get; init { field = value; RepoUrlProvided = true; } }
        [JsonPropertyName("connectionId")]
        public string? ConnectionId { get; init { field = value; ConnectionIdProvided = true; } }
        /// <summary>
        /// Unlike RepoUrl and ConnectionId, these properties keep no provided flag, so an omitted
        /// value and an explicit null read the same.
        /// </summary>
        [JsonPropertyName("defaultBranch")] public string? DefaultBranch { get; init; }
        [JsonPropertyName("title")] public string? Title { get; init; }
        [JsonPropertyName("description")] public string? Description { get; init; }
        [JsonPropertyName("projectIntelligenceEnabled")] public bool? ProjectIntelligenceEnabled { get; init; }
        [JsonPropertyName("defaultModel")] public string? DefaultModel { get; init; }
        [JsonPropertyName("defaultReasoningEffort")] public string? DefaultReasoningEffort { get; init; }
        [JsonPropertyName("defaultPermissionMode")] public string? DefaultPermissionMode { get; init; }
        [JsonPropertyName("mcpDefaultsJson")] public string? McpDefaultsJson { get; init; }
        [JsonPropertyName("rulesMd")] public string? RulesMd { get; init; }
        [JsonPropertyName("systemPromptMode")] public string? SystemPromptMode { get; init; }
        [JsonPropertyName("systemPrompt")] public string? SystemPrompt { get; init; }
    }

    internal sealed record EnsureWorkspaceInput
    {
        /// <summary>
        /// Has no JsonPropertyName, so its JSON name follows the serializer's naming policy;
        /// because it is required, deserialization fails when it or ExecutionEnvironmentId is
        /// absent.
        /// </summary>
        public required string ProjectId { get; init; }
        [JsonPropertyName("executionEnvironmentId")]
        public required string ExecutionEnvironmentId { get; init; }
        [JsonPropertyName("environmentName")] public string? EnvironmentName { get; init; }
        [JsonPropertyName("cwd")] public string? Cwd { get; init; }
        [JsonPropertyName("workspaceRoot")] public string? WorkspaceRoot { get; init; }
    }

    internal sealed record GitProviderAccount(IDramenexGitProvider Provider, GitProviderConnection Connection, GitProviderCredentialProfile Credentials);

    private sealed partial record WorkbenchRecoveryStoredValue(int SchemaVersion, WorkbenchRecoveryIntent Intent, string IntentIdentity, string? DispatchState, string? ReceiptId, long? ReceiptSeq = null);
}
