/*
 * Pairs a conversation before and after middleware with the audit entries recorded for that
 * transform.
 */
using System.Collections.Generic;

namespace Dramenex.Extensions.Abstractions.Middleware;

public sealed record MessageMiddlewareTransformResult(MessageMiddlewareConversation Original, MessageMiddlewareConversation Transformed, IReadOnlyList<MessageMiddlewareAuditEntry> Audit);
