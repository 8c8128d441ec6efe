/*
 * Immutable snapshot of a committed message, whose parts and attachment and tool counts default to
 * null and zero when omitted.
 */
using System.Collections.Generic;

namespace Dramenex.Extensions.Abstractions.Middleware;

public sealed record MessageMiddlewareCommittedMessage(string MessageId, string Role, string CommitId, long? Sequence, System.DateTimeOffset CommittedAt, IReadOnlyList<MessageMiddlewarePart>? Parts = null, int AttachmentCount = 0, int ToolCallCount = 0, int ToolResultCount = 0);
