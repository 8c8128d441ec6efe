/*
 * Holds the limits for current project-claim context extraction (claim count, serialized context
 * bytes, input records) and an internal check that throws when any limit is outside its range.
 */
namespace Dramenex.CodeAgent;

using Dramenex.Contracts.ProjectIntelligence;
using System.Buffers;
using System.Security.Cryptography;

/// <summary>Options for current project-claim context extraction.</summary>
public sealed record ProjectIntelligenceCurrentClaimContextOptions
{
    public int MaxClaims { get; init; } = 64;
    public int MaxContextBytes { get; init; } = 32 * 1024;
    public int MaxInputRecords { get; init; } = 50_000;

    /// <summary>
    /// All bounds are inclusive; for example, MaxContextBytes must be within 4096 to 262144, so the
    /// 32768 default passes and zero fails.
    /// </summary>
    internal void Validate()
    {
        if (MaxClaims is < 1 or > 256) throw new ArgumentOutOfRangeException(nameof(MaxClaims));
        if (MaxContextBytes is < 4096 or > 256 * 1024) throw new ArgumentOutOfRangeException(nameof(MaxContextBytes));
        if (MaxInputRecords is < 1 or > 100_000) throw new ArgumentOutOfRangeException(nameof(MaxInputRecords));
    }
}
