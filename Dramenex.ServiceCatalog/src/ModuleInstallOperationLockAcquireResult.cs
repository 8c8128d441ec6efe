/*
 * Holds the outcome of one lock attempt as an immutable record: a success flag, the lock path,
 * optional error text and a stale-lock flag.
 */
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Metrics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.AccessControl;
using System.Formats.Tar;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Dramenex.ControlPlane;
using Dramenex.Contracts;
using Microsoft.Win32.SafeHandles;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Error defaults to null and CleanedStaleLock to false, so callers can build a plain result from
/// just the first two arguments.
/// </summary>
internal sealed record ModuleInstallOperationLockAcquireResult(
    bool Acquired,
    string LockPath,
    string? Error = null,
    bool CleanedStaleLock = false);
