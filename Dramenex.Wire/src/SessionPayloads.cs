using System.Text.Json;

namespace Dramenex.Wire;

/// <summary>
/// A file (image or generic attachment) that was materialized in the transport. Contains
/// metadata plus an optional transport handle (<see cref="Url"/>).
/// </summary>
/// <param name="Ref">Reference inside the request (index), e.g. <c>"A1"</c>.</param>
/// <param name="Name">File name.</param>
/// <param name="Size">File size in bytes.</param>
/// <param name="MimeType">MIME type, e.g. <c>"image/png"</c>; <see langword="null"/> if unknown.</param>
/// <param name="Image">Image metadata; <see langword="null"/> if the file is not an image.</param>
/// <param name="Url">Transport handle (download URL / resource path); <see langword="null"/> if the file is fully inline.</param>
public sealed record SessionFileEvent(string Ref, string Name, long Size, string? MimeType = null, SessionFileImage? Image = null, string? Url = null) : SessionEvent;

/// <summary>Token usage for the current request as reported by the provider.</summary>
public sealed record SessionUsageEvent(
    string Model,
    int PromptTokens,
    int CompletionTokens,
    int TotalTokens,
    int? ReasoningTokens = null,
    int? CachedPromptTokens = null,
    int? HistoryMessageCount = null,
    int? HistoryEstimatedTokens = null,
    ProviderUsageLimitStatus? ProviderStatus = null,
    string? ReasoningEffort = null,
    bool IsEstimated = false,
    string? ProviderId = null) : SessionEvent;

/// <summary>Provider rate-limit or quota state reported independently of request success.</summary>
public sealed record SessionProviderUsageLimitStatusEvent(ProviderUsageLimitStatus Status) : SessionEvent;

/// <summary>Non-secret provider rate-limit and quota observation.</summary>
public sealed record ProviderUsageLimitStatus(
    string Provider,
    int? HttpStatus = null,
    string? ErrorCode = null,
    string? ErrorStatus = null,
    string? ErrorMessage = null,
    TimeSpan? RetryAfter = null,
    IReadOnlyList<ProviderLimitSignal>? Limits = null,
    IReadOnlyList<ProviderQuotaViolation>? QuotaViolations = null,
    DateTimeOffset? ObservedAt = null);
