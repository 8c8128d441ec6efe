/*
 * Handler outcomes as nested records: acknowledge, retry or dead-letter with a reason, or Unknown
 * carrying a name and optional JSON payload.
 */
namespace Dramenex.Extensions.Abstractions.Events;

public abstract record HandlerResult
{
    public sealed record Ack : HandlerResult;
    public sealed record Retry(string Reason) : HandlerResult;
    public sealed record DeadLetter(string Reason) : HandlerResult;
    public sealed record Unknown(string Name, string? PayloadJson = null) : HandlerResult;
}
