namespace Dramenex.Extensions.Abstractions;

/// <summary>Stable cross-version error shape.</summary>
public sealed record TypedError(string Code, string Message, bool Retryable, uint? RetryAfterMs);
