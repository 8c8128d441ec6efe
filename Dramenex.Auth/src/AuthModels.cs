/*
 * Immutable records carry claims for an authenticated device principal and a control hub session,
 * plus a development enrollment request; DeviceAuthClaims derives its effective device and
 * application ids from optional fields.
 */
namespace Dramenex.Auth;

public sealed record DeviceAuthClaims(
    string AccountId,
    string PrincipalId,
    string Product,
    IReadOnlyList<string> Scopes,
    string PrincipalKind = "client",
    string? ClientDeviceId = null,
    string? MachineId = null,
    int AccountSecurityVersion = 1,
    int CredentialVersion = 1,
    int PolicyVersion = 1,
    string? DpopJwkThumbprint = null,
    string? ApplicationId = null,
    DateTimeOffset? ExpiresAt = null)
{
    /// <summary>
    /// Only a null ClientDeviceId falls back to PrincipalId; an empty string is kept.
    /// </summary>
    public string DeviceId => ClientDeviceId ?? PrincipalId;
    /// <summary>
    /// A null, empty or whitespace ApplicationId is resolved from Product.
    /// </summary>
    public string ResolvedApplicationId =>
        string.IsNullOrWhiteSpace(ApplicationId) ? RegisteredApplications.ResolveId(Product) : ApplicationId;
}

public sealed record DevEnrollRequest(string AccountId, string PublicKey, string Product, string? Label);

public sealed record ControlHubClaims(string AccountId, string PrincipalId, string PrincipalKind, string DeviceId, DateTimeOffset ExpiresAt, string? ApplicationId = null);
