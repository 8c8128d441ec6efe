using Dramenex.Auth;
using Dramenex.Daemon.Persistence;
using Sodium;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Dramenex.Daemon.Api;

/// <summary>
/// Puts the machine's access token on a server request as "Authorization: DPoP &lt;token&gt;"
/// with a DPoP proof for the request's method and URL, signed with the machine's Ed25519 DPoP key.
/// Without a DPoP key the token goes out as a bearer token.
/// </summary>
public static class DpopRequestExtensions
{
    public static HttpRequestMessage AddDramenexAuthorization(
        this HttpRequestMessage request,
        Credentials credentials,
        string? accessTokenOverride = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(credentials);
        var token = accessTokenOverride ?? credentials.Token;
        if (string.IsNullOrWhiteSpace(token))
        {
            return request;
        }

        request.Headers.Remove("DPoP");
        if (credentials.MachineDpopSigningSeed is not { Length: 32 } seed || request.RequestUri is not { IsAbsoluteUri: true } uri)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return request;
        }

        var keyPair = PublicKeyAuth.GenerateKeyPair(seed);
        try
        {
            var proof = DpopProofService.Create(request.Method.Method, uri, token, keyPair.PublicKey, keyPair.PrivateKey);
            request.Headers.Authorization = new AuthenticationHeaderValue("DPoP", token);
            request.Headers.Add("DPoP", proof);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(keyPair.PrivateKey);
        }

        return request;
    }

    /// <summary>
    /// Signs a DPoP proof for a token refresh: the request's method and URL, no access token,
    /// signed with the machine's Ed25519 DPoP key.
    /// </summary>
    public static HttpRequestMessage AddRefreshProof(this HttpRequestMessage request, byte[] dpopSigningSeed)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (dpopSigningSeed is not { Length: 32 } || request.RequestUri is not { IsAbsoluteUri: true } uri)
        {
            throw new InvalidOperationException("A token refresh needs the machine's 32-byte DPoP key and an absolute URL.");
        }

        var keyPair = PublicKeyAuth.GenerateKeyPair(dpopSigningSeed);
        try
        {
            request.Headers.Remove("DPoP");
            request.Headers.Add("DPoP", DpopProofService.Create(request.Method.Method, uri, null, keyPair.PublicKey, keyPair.PrivateKey));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(keyPair.PrivateKey);
        }

        return request;
    }
}
