/*
 * Carries the values, secrets and optional provider account id used to invoke an installed
 * contribution. Each property is marked JsonIgnore, and ToString returns fixed redacted text, so
 * neither path prints their contents.
 */
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

public sealed class InstalledContributionInvocationMaterial
{
    [System.Text.Json.Serialization.JsonIgnore]
    internal JsonObject Values { get; }

    [System.Text.Json.Serialization.JsonIgnore]
    internal IReadOnlyDictionary<string, string> Secrets { get; }

    [System.Text.Json.Serialization.JsonIgnore]
    internal string? ProviderAccountId { get; }

    internal InstalledContributionInvocationMaterial(
        JsonObject values,
        IReadOnlyDictionary<string, string> secrets,
        string? providerAccountId = null)
    {
        Values = values;
        // The secrets are copied with an ordinal comparer, so later changes to the caller's
        // dictionary are not seen here.
        Secrets = new Dictionary<string, string>(secrets, StringComparer.Ordinal);
        // A blank account id is stored as null.
        ProviderAccountId = string.IsNullOrWhiteSpace(providerAccountId) ? null : providerAccountId;
    }

    public override string ToString() => "InstalledContributionInvocationMaterial [redacted]";
}
