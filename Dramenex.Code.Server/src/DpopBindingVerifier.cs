using System.Text;
using System.Text.Json;
using Dramenex.Auth;

namespace Dramenex.Code.Server;

/// <summary>Error codes the DPoP middleware answers with (401).</summary>
internal static class DpopProofError
{
    public const string InvalidProof = "invalid_dpop_proof";
    public const string MissingProof = "dpop_proof_required";
}

/// <summary>The outcome of checking one request's DPoP binding; Nonce is the accepted proof's jti.</summary>
internal sealed record DpopBindingResult(bool Success, string? Error = null, string? Detail = null, string? Nonce = null)
{
    public static DpopBindingResult Passed(string? nonce = null) => new(true, Nonce: nonce);
    public static DpopBindingResult Failed(string error, string detail) => new(false, error, detail);
}

/// <summary>
/// How the server treats access tokens without a proof. Legacy bearer use and the code-path
/// fallback are both off: a token bound to a DPoP key (cnf.jkt) is only accepted with a proof.
/// </summary>
internal sealed record DpopPolicy(bool AllowLegacyBearer, bool AllowDpopFallback)
{
    public static readonly DpopPolicy Default = new(false, false);
}

internal static class DeviceAuthServiceDpopPolicy
{
    /// <summary>The header the memory MCP worker sends its DRAMENEX_MODULE_SECRET in (LanvedorMcpMemoryServer).</summary>
    public const string ModuleSecretHeader = "X-Dramenex-Module-Secret";

    extension(DeviceAuthService service)
    {
        /// <summary>
        /// Default for every caller but the memory MCP worker this cell started (CoreMcpMemoryHostedService): it
        /// holds the daemon's per-call token (SharedMcpServer) and not the daemon's DPoP key, so a request with
        /// the secret the cell handed it is taken as a legacy bearer; the routes still validate the token.
        /// </summary>
        public DpopPolicy PolicyFor(HttpContext http) =>
            http.Request.Headers[ModuleSecretHeader].ToString() is { Length: > 0 } secret
            && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(CoreMcpMemoryHostedService.WorkerSecret))
                ? DpopPolicy.Default with { AllowLegacyBearer = true }
                : DpopPolicy.Default;
    }
}

/// <summary>
/// The public origins a proof may name (DeviceAuthOptions.DpopAllowedOrigins) and the one path the
/// fallback policy would exempt.
/// </summary>
internal sealed record RelayContractOptions(IReadOnlyCollection<string> AllowedOrigins, string CodePath = "");

/// <summary>
/// Checks that a request carrying a DPoP-bound access token also carries a valid proof of the bound
/// key for this method and URL. Requests without a token, with a token that does not validate (the
/// route refuses it) or with an unbound token are left to the routes.
/// </summary>
internal sealed class DpopBindingVerifier(DeviceAuthService auth, DpopProofService proofs)
{
    public const string ContextItemKey = "dramenex.dpop.accepted-proof";

    public async Task<DpopBindingResult> VerifyAsync(
        string authorization,
        string proof,
        string method,
        IReadOnlyCollection<Uri> targetUris,
        string accessTokenHeader,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(authorization)) return DpopBindingResult.Passed();
        DeviceAuthClaims claims;
        try { claims = auth.ValidateBearer(authorization); }
        catch (DeviceAuthException) { return DpopBindingResult.Passed(); }
        if (string.IsNullOrWhiteSpace(claims.DpopJwkThumbprint)) return DpopBindingResult.Passed();
        if (string.IsNullOrWhiteSpace(proof))
            return DpopBindingResult.Failed(DpopProofError.MissingProof, "This access token is DPoP-bound; a DPoP proof is required.");
        try
        {
            await proofs.ValidateAsync(proof, method, targetUris, RawToken(accessTokenHeader), claims.DpopJwkThumbprint, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (DeviceAuthException ex)
        {
            return DpopBindingResult.Failed(ex.Code, ex.Message);
        }
        return DpopBindingResult.Passed(ProofId(proof));
    }

    private static string RawToken(string header)
    {
        foreach (var scheme in new[] { "Bearer ", "DPoP " })
            if (header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)) return header[scheme.Length..].Trim();
        return header.Trim();
    }

    private static string? ProofId(string proof)
    {
        var payload = proof.Split('.')[1].Replace('-', '+').Replace('_', '/');
        payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
        using var document = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
        return document.RootElement.TryGetProperty("jti", out var jti) ? jti.GetString() : null;
    }
}
