namespace Dramenex.Extensions.Abstractions.Llm;

/// <summary>Kinds of stream rule breaks that LlmStreamStateValidator records.</summary>
public enum LlmStreamViolationKind
{
    Stall,
    OversizedItem,
    MalformedContent,
    CancellationRace,
    EventsAfterTerminal,
    InvalidOrdering,
    DuplicateTerminal,
    MissingToolCompletion,
}

/// <summary>An LLM provider contribution: describes itself, checks its settings and streams events.</summary>
public interface IDramenexLlmProvider
{
    Task<ProviderDescriptor> DescribeAsync(CancellationToken cancellationToken = default);
    Task<ConfigurationReport> ValidateConfigurationAsync(string configJson, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken cancellationToken = default);
    IAsyncEnumerable<ProviderEvent> StartAsync(string requestJson, CancellationToken cancellationToken = default);
}

/// <summary>Reads account status (quota, balance) for an LLM provider account.</summary>
public interface IDramenexLlmAccountStatusProvider
{
    Task<LlmAccountStatusCapabilities> DescribeAccountStatusAsync(CancellationToken cancellationToken = default);
    Task<LlmAccountStatusSnapshot> ReadAccountStatusAsync(LlmAccountStatusContext context, CancellationToken cancellationToken = default);
}

/// <summary>A provider that the host binds to its secret lease before use.</summary>
public interface IHostBoundLlmProvider
{
    void BindHost(LlmSecretLease lease);
}
