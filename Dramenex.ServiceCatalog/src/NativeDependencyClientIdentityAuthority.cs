namespace Dramenex.ServiceCatalog;

/// <summary>The host-issued nonce one client identity proof is bound to.</summary>
public sealed record NativeDependencyClientIdentityAuthority(string Nonce);
