/*
 * Declares two immutable value records for package and caller details, plus an init-only content
 * description whose required members must all be set in an object initializer.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Being a record struct, two instances are equal when all four strings match.
/// </summary>
internal readonly record struct LifecyclePackageSpec(string PackageId, string Version, string Digest, string AccountId);

internal readonly record struct LifecycleCallerSpec(string AccountId, string Actor, string Reason);

internal sealed class LifecycleContentSpec
{
    public required string Digest { get; init; }
    public required string Version { get; init; }
    public required List<string> Files { get; init; }
    public required JsonArray Permissions { get; init; }
    public required JsonArray Contributions { get; init; }
    public required string Disposition { get; init; }
    public string? NamespaceHandle { get; init; }
    public required string SourceMode { get; init; }
    /// <summary>
    /// Generation defaults to 1 when the initializer omits it.
    /// </summary>
    public int Generation { get; init; } = 1;
}
