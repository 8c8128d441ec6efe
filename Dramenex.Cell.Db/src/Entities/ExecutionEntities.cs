/*
 * Entity classes for managed execution environment profiles and their child rows: mounts, secret
 * routes, environment values, workspace assignments and published script snapshots. Every class
 * carries the same account, provider, profile and generation columns. The context combines these
 * into the profile key and into the child foreign keys, so each child row belongs to exactly one
 * profile generation.
 */
using Dramenex.Contracts.Execution;

namespace Dramenex.Cell.Db.Entities;

public class ExecutionEnvironmentProfile
{
    public string AccountId { get; set; } = null!;
    public string ProviderId { get; set; } = null!;
    public string ProfileId { get; set; } = null!;
    /// <summary>
    /// Together with AccountId, ProviderId and ProfileId, this number forms the profile's key, so
    /// each generation is its own row and children attach to one generation rather than to the
    /// profile as a whole.
    /// </summary>
    public int Generation { get; set; }
    public string RuntimeKind { get; set; } = null!;
    public string Image { get; set; } = null!;
    /// <summary>
    /// The development and production command prefixes may be null, while the build, restore and
    /// verification prefixes are required.
    /// </summary>
    public string? DevelopmentCommandPrefixJson { get; set; }
    public string? ProductionCommandPrefixJson { get; set; }
    public bool IsProductionBuildable { get; set; }
    public string BuildCommandPrefixJson { get; set; } = null!;
    public string RestoreCommandPrefixJson { get; set; } = null!;
    public string VerificationCommandPrefixJson { get; set; } = null!;
    public string NetworkPolicy { get; set; } = null!;
    public string? NetworkName { get; set; }
    public bool ContributionsAllowed { get; set; }

    /// <summary>
    /// The collections start empty so callers can add children before saving, and EF Core fills
    /// them from the database only when they are loaded or included.
    /// </summary>
    public ICollection<ExecutionEnvironmentMount> Mounts { get; set; } = new List<ExecutionEnvironmentMount>();
    public ICollection<ExecutionEnvironmentSecretRoute> SecretRoutes { get; set; } = new List<ExecutionEnvironmentSecretRoute>();
    public ICollection<ExecutionEnvironmentEnvValue> EnvValues { get; set; } = new List<ExecutionEnvironmentEnvValue>();
    public ICollection<ExecutionEnvironmentAssignment> Assignments { get; set; } = new List<ExecutionEnvironmentAssignment>();
    public ICollection<ExecutionEnvironmentPublishedScriptSnapshot> PublishedScriptSnapshots { get; set; } = new List<ExecutionEnvironmentPublishedScriptSnapshot>();
}

public class ExecutionEnvironmentMount
{
    public string AccountId { get; set; } = null!;
    public string ProviderId { get; set; } = null!;
    public string ProfileId { get; set; } = null!;
    public int Generation { get; set; }
    /// <summary>
    /// Ordinal is part of the key, so it must be unique among the mounts of one generation.
    /// </summary>
    public int Ordinal { get; set; }
    public string Source { get; set; } = null!;
    public string Target { get; set; } = null!;
    public bool ReadOnly { get; set; }
}

public class ExecutionEnvironmentSecretRoute
{
    public string AccountId { get; set; } = null!;
    public string ProviderId { get; set; } = null!;
    public string ProfileId { get; set; } = null!;
    public int Generation { get; set; }
    public int Ordinal { get; set; }
    public string Name { get; set; } = null!;
    public string Source { get; set; } = null!;
    public string Key { get; set; } = null!;
    public bool Required { get; set; }
}

public class ExecutionEnvironmentEnvValue
{
    public string AccountId { get; set; } = null!;
    public string ProviderId { get; set; } = null!;
    public string ProfileId { get; set; } = null!;
    public int Generation { get; set; }
    public string Name { get; set; } = null!;
    public string Value { get; set; } = null!;
}

public class ExecutionEnvironmentAssignment
{
    public string AccountId { get; set; } = null!;
    /// <summary>
    /// Only AccountId and WorkspaceName form the key, and the profile columns below select which
    /// generation the workspace uses.
    /// </summary>
    public string WorkspaceName { get; set; } = null!;
    public DateTimeOffset AssignedAt { get; set; }
    public string ProviderId { get; set; } = null!;
    public string ProfileId { get; set; } = null!;
    public int Generation { get; set; }
}

public class ExecutionEnvironmentPublishedScriptSnapshot
{
    public string AccountId { get; set; } = null!;
    public string ProviderId { get; set; } = null!;
    public string ProfileId { get; set; } = null!;
    public int Generation { get; set; }
    public string ScriptId { get; set; } = null!;
    public int Ordinal { get; set; }
    public string Name { get; set; } = null!;
    public string Kind { get; set; } = null!;
    public string ArgvJson { get; set; } = null!;
    public string Condition { get; set; } = null!;
    public int TimeoutSeconds { get; set; }
    public string Source { get; set; } = null!;
}
