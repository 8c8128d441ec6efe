using System.Security.Cryptography;

namespace Dramenex.ServiceCatalog;

/// <summary>One launch's proof binding, its nonce, and the host-held signing key.</summary>
public sealed class NativeDependencyClientIdentityProofEnrollment
{
    internal NativeDependencyClientIdentityProofEnrollment(
        string binding,
        NativeDependencyClientIdentityAuthority authority,
        ECDsa key)
    {
        Binding = binding;
        Authority = authority;
        Key = key;
    }

    public string Binding { get; }
    public NativeDependencyClientIdentityAuthority Authority { get; }
    internal ECDsa Key { get; }
}
