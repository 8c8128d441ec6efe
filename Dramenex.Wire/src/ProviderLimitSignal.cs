namespace Dramenex.Wire;

/// <summary>
/// Canonical provider limit signal. Fields without a known value are left null.
/// </summary>
public sealed record ProviderLimitSignal(
    string Name,
    long? Limit = null,
    long? Remaining = null,
    TimeSpan? ResetAfter = null,
    DateTimeOffset? ResetAt = null);
