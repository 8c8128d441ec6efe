/*
 * Checks a source workspace request together with the URLs and relative paths it involves.
 * Validate runs every field check and returns all violation codes in a fixed order, so callers can
 * report them together. Require uses the same list and throws ExecutionSourcePolicyException
 * carrying only the first code. IsPublicRepositoryUrl and IsSafeRelativePath are standalone
 * predicates that return false instead of throwing.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Execution;

public static class ExecutionSourcePolicy
{
    public const string ContractVersion = "dramenex.execution.v1";
    private static readonly Regex Identifier = new("\\A[A-Za-z0-9][A-Za-z0-9._-]{0,127}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Requires full lowercase hex of 40 or 64 characters, the lengths of SHA-1 and SHA-256 Git
    /// object ids. Abbreviated or uppercase forms fail.
    /// </summary>
    private static readonly Regex ObjectId = new("\\A(?:[a-f0-9]{40}|[a-f0-9]{64})\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches reserved Windows device names on their own or followed by an extension, e.g. "nul"
    /// or "COM1.txt", but not "console".
    /// </summary>
    private static readonly Regex Device = new("^(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static IReadOnlyList<string> Validate(ExecutionSourceWorkspaceRequest? request)
    {
        if (request is null)
        {
            // A null request yields a single violation rather than an exception.
            return new[] { "source_request_missing" };
        }
        var violations = new List<string>();
        if (request.ContractVersion != ContractVersion) violations.Add("source_contract_unsupported");
        if (!IsIdentifier(request.AccountId)) violations.Add("source_account_invalid");
        if (!IsIdentifier(request.WorkId)) violations.Add("source_work_invalid");
        if (!IsIdentifier(request.AttemptId)) violations.Add("source_attempt_invalid");
        if (!IsIdentifier(request.WorkspaceId)) violations.Add("source_workspace_invalid");
        if (!IsIdentifier(request.RepositoryId)) violations.Add("source_repository_invalid");
        if (!IsPublicRepositoryUrl(request.RepositoryUrl)) violations.Add("source_repository_url_invalid");
        if (!IsFullObjectId(request.CommitSha)) violations.Add("source_commit_invalid");
        // The credential handle may be null, and only a supplied value is checked.
        if (request.CredentialHandle is not null && !IsIdentifier(request.CredentialHandle)) violations.Add("source_credential_handle_invalid");
        if (request.SubmodulePolicy is not ("deny" or "pinned")) violations.Add("source_submodule_policy_unsupported");
        if (request.LfsPolicy is not ("deny" or "required")) violations.Add("source_lfs_policy_unsupported");
        return violations.AsReadOnly();
    }

    public static void Require(ExecutionSourceWorkspaceRequest? request)
    {
        var violations = Validate(request);
        if (violations.Count > 0)
        {
            // The order follows the checks in Validate, so a wrong contract version, for example,
            // is reported ahead of any identifier error.
            throw new ExecutionSourcePolicyException(violations[0]);
        }
    }

    public static bool IsFullObjectId(string? value) => value is not null && ObjectId.IsMatch(value);

    public static bool IsPublicRepositoryUrl(string? value)
    {
        // Only absolute https or ssh URLs pass this check. They need a host and a non-root path,
        // and must have no query, fragment, backslash, whitespace or control characters.
        if (string.IsNullOrEmpty(value) || value.Length > 2048 || value.Any(char.IsControl)
            || value.Any(char.IsWhiteSpace) || value.Contains('\\')
            || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "ssh") || string.IsNullOrEmpty(uri.Host)
            || uri.Query.Length > 0 || uri.Fragment.Length > 0
            || uri.AbsolutePath is "" or "/")
        {
            return false;
        }
        // An https URL must not carry user info. An ssh URL may, but the decoded user name must be
        // an identifier such as git.
        if (uri.Scheme == "https" && uri.UserInfo.Length > 0)
        {
            return false;
        }
        if (uri.UserInfo.Length > 0 && !IsIdentifier(Uri.UnescapeDataString(uri.UserInfo)))
        {
            return false;
        }
        var pathStart = value.IndexOf('/', value.IndexOf("://", StringComparison.Ordinal) + 3);
        if (pathStart < 0)
        {
            return false;
        }
        return value[(pathStart + 1)..].Split('/').All(segment =>
        {
            // Each segment is percent-decoded first, so %2F and %2e%2e are caught as a slash and a
            // dot-dot segment.
            var decoded = Uri.UnescapeDataString(segment);
            return decoded.Length > 0 && decoded is not "." and not ".."
                && !decoded.Any(char.IsControl)
                && decoded.IndexOfAny(['/', '\\', ':', '\0']) < 0;
        });
    }

    public static bool IsSafeRelativePath(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 4096 || value.Any(char.IsControl)
            || value.IndexOfAny(['\\', ':', '\0']) >= 0 || value.StartsWith('/'))
        {
            return false;
        }
        foreach (var segment in value.Split('/'))
        {
            // Each segment is rejected if it is empty, a dot or dot-dot, ends in a dot or space,
            // contains characters Windows forbids in names, or is a device name. Segments naming
            // .git or its short-name forms are also rejected, compared case-insensitively.
            if (segment.Length == 0 || segment is "." or ".." || segment.EndsWith('.') || segment.EndsWith(' ')
                || segment.IndexOfAny(['<', '>', '"', '|', '?', '*']) >= 0 || Device.IsMatch(segment)
                || segment.Equals(".git", StringComparison.OrdinalIgnoreCase)
                || segment.StartsWith(".git~", StringComparison.OrdinalIgnoreCase)
                || segment.Equals("git~1", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsIdentifier(string? value) => value is not null && Identifier.IsMatch(value);
}

/// <summary>
/// Code repeats the message text, so callers can read the violation code directly.
/// </summary>
public sealed class ExecutionSourcePolicyException(string code) : InvalidOperationException(code)
{
    public string Code { get; } = code;
}
