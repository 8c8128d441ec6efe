/*
 * Exceptions that halt a message middleware flow. One is raised when a contribution blocks an
 * operation and carries the package, contribution, operation and failure code. The other wraps the
 * error raised when provenance could not be persisted.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Dramenex.Extensions.Abstractions.Middleware;

public sealed class MessageMiddlewareBlockedException : InvalidOperationException
{
    /// <summary>
    /// The message names only the contribution, operation and failure code, while all four values
    /// stay readable as properties.
    /// </summary>
    public MessageMiddlewareBlockedException(
        string packageId,
        string contributionId,
        MessageMiddlewareOperation operation,
        string failureCode)
        : base($"Message middleware '{contributionId}' blocked {operation}: {failureCode}.")
    {
        PackageId = packageId;
        ContributionId = contributionId;
        Operation = operation;
        FailureCode = failureCode;
    }

    public string PackageId { get; }

    public string ContributionId { get; }

    public MessageMiddlewareOperation Operation { get; }

    public string FailureCode { get; }
}

public sealed class MessageMiddlewareAuditPersistenceException : InvalidOperationException
{
    public MessageMiddlewareAuditPersistenceException(Exception innerException)
        : base("The host could not persist message middleware provenance; the transformed conversation was not sent.", innerException)
    {
    }
}
