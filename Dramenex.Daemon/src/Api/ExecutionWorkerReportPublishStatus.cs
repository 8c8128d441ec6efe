/*
 * Lists three outcomes: published, or blocked by unavailable inventory or credentials.
 */
namespace Dramenex.Daemon.Api;

public enum ExecutionWorkerReportPublishStatus
{
    Published,
    InventoryUnavailable,
    CredentialsUnavailable,
}
