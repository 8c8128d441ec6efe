namespace Dramenex.ServiceCatalog;

/// <summary>
/// The environment a supervised native service starts with: its ABI, its IPC endpoint
/// ("pipe=&lt;name&gt;;key=&lt;base64url binding key&gt;"), its artifact root and its launch-evidence nonce.
/// </summary>
public static class NativeServiceEnvironment
{
    public const string AbiVersionVariable = "DRAMENEX_NATIVE_SERVICE_ABI";
    public const string EndpointVariable = "DRAMENEX_NATIVE_SERVICE_ENDPOINT";
    public const string ArtifactRootVariable = "DRAMENEX_NATIVE_SERVICE_ROOT";
    public const string LaunchEvidenceNonceVariable = "DRAMENEX_NATIVE_LAUNCH_EVIDENCE_NONCE";

    public static void AppendVariables(IDictionary<string, string> variables, string artifactRoot)
    {
        ArgumentNullException.ThrowIfNull(variables);
        ArgumentException.ThrowIfNullOrWhiteSpace(artifactRoot);
        variables[ArtifactRootVariable] = Path.GetFullPath(artifactRoot);
    }

    /// <summary>Writes the request's variables into <paramref name="target"/>, replacing equal names.</summary>
    public static void Replace(this IReadOnlyDictionary<string, string> variables, IDictionary<string, string> target)
    {
        ArgumentNullException.ThrowIfNull(target);
        foreach (var (name, value) in variables) target[name] = value;
    }
}
