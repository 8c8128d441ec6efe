/*
 * Declares the options for invoking installed contributions, namely a home directory and an
 * optional host executable, and an exception that carries a restricted stable code.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Broker;
using Dramenex.NativeProcessIsolation;
using Dramenex.ServiceCatalog;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed record InstalledContributionInvocationOptions(string HomeDirectory, string? HostExecutable = null);

internal sealed class InstalledContributionPreDispatchException(string stableCode) : InvalidOperationException(stableCode)
{
    /// <summary>
    /// Only "extension_grant_missing" or "package_digest_changed" are accepted; any other code
    /// throws ArgumentOutOfRangeException during construction.
    /// </summary>
    public string StableCode { get; } = stableCode is "extension_grant_missing" or "package_digest_changed" ? stableCode : throw new ArgumentOutOfRangeException(nameof(stableCode));
}
