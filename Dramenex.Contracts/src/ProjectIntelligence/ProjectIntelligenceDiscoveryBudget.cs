/*
 * Immutable discovery limits paired with usage counters; model calls and tokens used default to
 * null rather than zero.
 */
namespace Dramenex.Contracts.ProjectIntelligence;
public sealed record ProjectIntelligenceDiscoveryBudget(
    int MaxFiles = 256,
    long MaxBytes = 8388608,
    int MaxModelCalls = 24,
    int MaxTokens = 128000,
    int FilesRead = 0,
    long BytesRead = 0,
    int? ModelCalls = null,
    int? TokensUsed = null);
