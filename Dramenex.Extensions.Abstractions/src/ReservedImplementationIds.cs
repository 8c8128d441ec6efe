/*
 * Defines the reserved implementation IDs and package-namespace rules that keep built-in names
 * apart from third-party ones. The constants feed two case-insensitive lookup sets, one for
 * language-model and one for storage implementations. The namespace checks trim the input and
 * compare prefixes without regard to case.
 */
using System.Collections.Generic;

namespace Dramenex.Extensions.Abstractions;

/// <summary>Reserved built-in implementation IDs.</summary>
public static class ReservedImplementationIds
{
    public const string OpenAiCompatible = "openai-compatible";
    public const string AndroidLiteRt = "android-litert";
    public const string LocalLiteRt = "local-litert";
    public const string OpenAi = "openai";
    public const string OpenAiOAuth = "openai-oauth";
    public const string OpenRouterApiKey = "openrouter-api-key";
    public const string Anthropic = "anthropic";
    public const string Gemini = "gemini";
    public const string GeminiOAuth = "gemini-oauth";
    public const string OneDrive = "onedrive";
    public const string Dropbox = "dropbox";

    /// <summary>
    /// Set lookups ignore case, so "OpenAI" or "GEMINI" match the lowercase constants. The two sets
    /// share no members.
    /// </summary>
    public static readonly IReadOnlySet<string> LlmBuiltIns = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
    {
        OpenAiCompatible, AndroidLiteRt, LocalLiteRt, OpenAi, OpenAiOAuth,
        OpenRouterApiKey, Anthropic, Gemini, GeminiOAuth,
    };
    public static readonly IReadOnlySet<string> StorageBuiltIns = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
    { OneDrive, Dropbox };
}

/// <summary>Package namespace policy.</summary>
public static class ReservedPackageNamespaces
{
    /// <summary>
    /// Any package ID starting with this prefix, in any case, counts as reserved.
    /// </summary>
    public const string BuiltIn = "builtin.";
    /// <summary>
    /// The trailing dot means "dramenex.productx" is not reserved, while "dramenex.product.x" is.
    /// </summary>
    public const string Product = "dramenex.product.";

    /// <summary>Trust-registry subjects for exact bundled packages use this explicit prefix.</summary>
    public const string BuiltInTrustSubjectPrefix = "builtin:";

    public static bool IsReserved(string packageId)
    {
        // Null, empty or whitespace-only IDs are never reserved, which also keeps Trim from
        // running on null.
        if (string.IsNullOrWhiteSpace(packageId)) return false;
        // Trimming first means "  builtin.x" is still reserved, so leading spaces do not get
        // around the check.
        var value = packageId.Trim();
        return value.StartsWith(BuiltIn, System.StringComparison.OrdinalIgnoreCase)
            || value.StartsWith(Product, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims and ignores case in the same way as IsReserved, so " Builtin:pkg" claims built-in
    /// trust.
    /// </summary>
    public static bool ClaimsBuiltInTrust(string trustSubject) =>
        !string.IsNullOrWhiteSpace(trustSubject)
        && trustSubject.Trim().StartsWith(BuiltInTrustSubjectPrefix, System.StringComparison.OrdinalIgnoreCase);
}
