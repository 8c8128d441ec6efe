using System.Text.RegularExpressions;

namespace Dramenex.Extensions.Broker;

/// <summary>
/// Recognizes text that carries credential material (API keys, tokens, private keys), so the
/// broker refuses to forward it and redacts it from what it hands back.
/// </summary>
public static partial class SecretRedaction
{
    [GeneratedRegex(
        @"(sk-[A-Za-z0-9_\-]{16,}|gh[pousr]_[A-Za-z0-9]{20,}|github_pat_[A-Za-z0-9_]{20,}|xox[abposr]-[A-Za-z0-9\-]{10,}|AKIA[0-9A-Z]{16}|AIza[0-9A-Za-z_\-]{35}|\bBearer\s+[A-Za-z0-9\-._~+/]{16,}=*|-----BEGIN [A-Z ]*PRIVATE KEY-----|\beyJ[A-Za-z0-9_\-]{8,}\.eyJ[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,})",
        RegexOptions.CultureInvariant)]
    private static partial Regex SecretShape();

    public static bool ContainsSecretMaterial(string? text) =>
        !string.IsNullOrEmpty(text) && SecretShape().IsMatch(text);
}
