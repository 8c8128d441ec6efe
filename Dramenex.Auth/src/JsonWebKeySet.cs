namespace Dramenex.Auth;

/// <summary>The public JWKS document that verifiers of the server's access tokens fetch.</summary>
public sealed record JsonWebKeySet(IReadOnlyList<JsonWebKeyDocument> Keys);

public sealed record JsonWebKeyDocument(string Kty, string Crv, string X, string Y, string Use, string Alg, string Kid);
