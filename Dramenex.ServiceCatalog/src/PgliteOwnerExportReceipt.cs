using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Owner-authenticated archival copy of PGlite rows that the GitHub user who
/// owns them could read while their user-level service was running.
/// The archive and receipt are canonical evidence data; neither authorizes
/// reinstall or replacement.
/// </summary>
internal sealed record PgliteOwnerExportReceipt(
    string OperationId,
    string MaintenanceLeaseId,
    string Nonce,
    string PgliteDirectory,
    int ProcessPid,
    string ProcessStartedAtText,
    DateTimeOffset ProcessStartedAt,
    long ArchiveLength,
    string ArchiveSha256,
    long ReceiptLength,
    string ReceiptSha256);
