/*
 * Carries a reported status, optional version and detail text, and the machine the status belongs
 * to.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Dramenex.Auth;
using Microsoft.Extensions.Options;

namespace Dramenex.Code.Server;

internal sealed record ManagedCliProxyBrowserStatus(
    string Status,
    string? Version,
    string? Detail,
    string MachineId);
