/*
 * Declares immutable result records for configuration evaluation, value lookup, binding checks,
 * schema diffs and semantic diagnostics, most pairing a success flag with an optional code and
 * pointer, plus constant names for configuration scopes and ordinal lookup sets.
 */
using System.Text.Json.Nodes;
namespace Dramenex.Contracts.Extensions;
public sealed record ConfigurationEvaluation(bool Ok, string? Code=null, string? Pointer=null, JsonObject? Normalized=null, JsonObject? Read=null);
public sealed record ConfigurationValueEvaluation(bool Ok, string? Code=null, string? Pointer=null, System.Text.Json.Nodes.JsonNode? Value=null);
public sealed record ConfigurationBindingEvaluation(bool Ok, string? Code=null, string? Pointer=null, string? Message=null);
/// <summary>
/// The lists keep secret additions and removals apart from ordinary ones, and ScopeChanged reports
/// a scope change separately.
/// </summary>
public sealed record ConfigurationSchemaDiff(bool Compatible,string Code,System.Collections.Generic.IReadOnlyList<string> Added,System.Collections.Generic.IReadOnlyList<string> Removed,System.Collections.Generic.IReadOnlyList<string> Changed,System.Collections.Generic.IReadOnlyList<string> SecretAdded,System.Collections.Generic.IReadOnlyList<string> SecretRemoved,bool ScopeChanged);
public sealed record SemanticConfigurationDiagnostic(string Code,string Pointer,string? Message=null);
public static class ExtensionConfigurationScopes{
    public const string Installation="installation";
    public const string Account="account";
    public const string User="user";
    public const string Workspace="workspace";
    public const string Project="project";
    public const string Session="session";
    /// <summary>
    /// These two values are not scopes and are left out of All.
    /// </summary>
    public const string BoundedSubset="json-schema-2020-12-bounded";
    public const string Capability="configuration";
        /// <summary>
        /// Ordinal comparison makes membership case-sensitive, so "user" is found but "User" is
        /// not.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<string> All=new System.Collections.Generic.HashSet<string>(new[]{Installation,Account,User,Workspace,Project,Session},System.StringComparer.Ordinal);
    public static readonly System.Collections.Generic.HashSet<string> ProviderKinds=new System.Collections.Generic.HashSet<string>(new[]{"llmProviders","storageProviders"},System.StringComparer.Ordinal);
}
