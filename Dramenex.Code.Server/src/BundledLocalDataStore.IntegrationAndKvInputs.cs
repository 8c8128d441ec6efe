/*
 * Declares the init-only input records that callers hand to the bundled local data store: creating
 * an integration account, writing a key-value entry, receiving an incoming message and partially
 * updating account defaults. Members marked required (Provider, Key, Content) must be set in the
 * object initializer or the code does not compile.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using IOPath = System.IO.Path;

namespace Dramenex.Code.Server;

internal sealed partial class BundledLocalDataStore : IMachineBoundIntegrationAccountStore
{
    /// <summary>
    /// Only Provider is required; every other member stays null or false when the caller omits it.
    /// </summary>
    internal sealed record CreateIntegrationAccountInput
    {
        public required string Provider { get; init; }
        public string? AuthMethodId { get; init; }
        public string? Label { get; init; }
        public string? SiteOrOrg { get; init; }
        public string? AccountHandle { get; init; }
        public IReadOnlyList<string>? Scopes { get; init; }
        public bool ScopesProviderObserved { get; init; }
        public string? TokenPayload { get; init; }
        public long? TokenExpiresAt { get; init; }
        public string? Transport { get; init; }
        public string? MachineId { get; init; }
        public IReadOnlyList<string>? Models { get; init; }
    }

    /// <summary>
    /// Account is typed as object, so consumers get no static shape for it.
    /// </summary>
    internal sealed record CreatedIntegrationAccount(string Id, object Account);

    internal sealed record KvMutationInput
    {
        public required string Key { get; init; }
        public string? Value { get; init; }
        /// <summary>
        /// Defaults to -1 when the initializer leaves Version unset.
        /// </summary>
        public int Version { get; init; } = -1;
    }

    internal sealed record IncomingMessageInput
    {
        /// <summary>
        /// Optional, unlike Content, which must always be supplied.
        /// </summary>
        public string? LocalId { get; init; }
        public required string Content { get; init; }
    }

    internal sealed partial record PutAccountDefaultsInput
    {
        /// <summary>
        /// Each setting is paired with a Provided flag, so an explicit null can be told apart from
        /// a setting the caller left out entirely.
        /// </summary>
        public IReadOnlyList<string>? IntegrationAccountPreference { get; init; }
        public bool IntegrationAccountPreferenceProvided { get; init; }
        public IReadOnlyDictionary<string, string>? IntegrationAutoModels { get; init; }
        public bool IntegrationAutoModelsProvided { get; init; }
        public string? ProjectId { get; init; }
        public bool ProjectIdProvided { get; init; }
        public string? WorkspaceId { get; init; }
        public bool WorkspaceIdProvided { get; init; }
        public string? SessionId { get; init; }
        public bool SessionIdProvided { get; init; }
        public string? Model { get; init; }
        public bool ModelProvided { get; init; }
        public string? ReasoningEffort { get; init; }
        public bool ReasoningEffortProvided { get; init; }
        public string? SystemPromptMode { get; init; }
        public bool SystemPromptModeProvided { get; init; }
        public string? SystemPrompt { get; init; }
        public bool SystemPromptProvided { get; init; }
        public string? RulesMd { get; init; }
        public bool RulesMdProvided { get; init; }
        /// <summary>
        /// This bool cannot be null, so false alone is ambiguous; only
        /// ProviderFallbackEnabledProvided separates an explicit false from omission.
        /// </summary>
        public bool ProviderFallbackEnabled { get; init; }
        public bool ProviderFallbackEnabledProvided { get; init; }
        public int? CodeOnboardingVersion { get; init; }
        public bool CodeOnboardingVersionProvided { get; init; }
        public string? AutoRouterConfig { get; init; }
        public bool AutoRouterConfigProvided { get; init; }
        public string? MessageSendMode { get; init; }
        public bool MessageSendModeProvided { get; init; }
    }
}
