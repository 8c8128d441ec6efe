namespace Dramenex.Auth;

/// <summary>
/// principalKind values for device principals.
/// </summary>
public static class DevicePrincipalKinds
{
    public const string Client = "client";
    /// <summary>
    /// ForProduct returns this only for the daemon product, matched ignoring case. Every other
    /// product string, including unknown ones, maps to Client.
    /// </summary>
    public const string Machine = "machine";
    public const string ExtensionService = "extension-service";
    public const string Platform = "platform";
    public const string Workflow = "workflow";
    /// <summary>
    /// IsPersistedKind does not include this kind, so it returns false for it.
    /// </summary>
    public const string ProjectIntelligenceGrant = "project-intelligence-grant";

    /// <summary>Maps the <c>product</c> pairing field to the device principal kind.</summary>
    public static string ForProduct(string product) =>
        string.Equals(product, PairingProducts.DramenexDaemon, StringComparison.OrdinalIgnoreCase)
            ? Machine
            : Client;

    /// <summary>True when the <c>product</c> pairing field names a client principal.</summary>
    public static bool IsClientProduct(string product) =>
        string.Equals(ForProduct(product), Client, StringComparison.Ordinal);

    /// <summary>True when <paramref name="kind"/> is one of the persisted principal kinds.</summary>
    public static bool IsPersistedKind(string? kind) =>
        kind is Client or Machine or ExtensionService or Platform or Workflow;
}
