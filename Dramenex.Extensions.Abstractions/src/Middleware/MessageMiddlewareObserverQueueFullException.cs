/*
 * Exception for a full observer queue, carrying the fixed message observer_queue_full in place of
 * a descriptive sentence.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Dramenex.Extensions.Abstractions.Middleware;

public sealed class MessageMiddlewareObserverQueueFullException : InvalidOperationException
{
    public MessageMiddlewareObserverQueueFullException() : base("observer_queue_full") { }
}
