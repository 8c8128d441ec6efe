/*
 * Answers synchronously whether a digest is the authoritative one for a package id.
 */
namespace Dramenex.Auth;

public interface IPackageDigestAuthority
{
    bool IsAuthoritative(string packageId, string digest);
}
