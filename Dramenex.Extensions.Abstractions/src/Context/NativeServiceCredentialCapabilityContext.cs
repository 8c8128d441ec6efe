/*
 * Pairs a credential binding (scope, configuration id, revision) with its resolved secrets and
 * configuration, which are copied on construction and hidden from JSON and ToString.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Extensions.Abstractions.Context;

public sealed record NativeServiceCredentialBinding(
    string Scope,
    string ConfigurationId,
    long Revision);

public sealed class NativeServiceCredentialMaterial
{
    public NativeServiceCredentialMaterial(
        IReadOnlyDictionary<string, string> secrets,
        JsonElement? configuration)
    {
        // Ordinal copy, so the caller's later edits don't show and keys are case-sensitive.
        Secrets = new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>(secrets, StringComparer.Ordinal));
        // Clone keeps it valid after its source JsonDocument is disposed.
        Configuration = configuration?.Clone();
    }

    [JsonIgnore]
    public IReadOnlyDictionary<string, string> Secrets { get; }

    [JsonIgnore]
    public JsonElement? Configuration { get; }

    public override string ToString()
        => "NativeServiceCredentialMaterial [redacted]";
}
