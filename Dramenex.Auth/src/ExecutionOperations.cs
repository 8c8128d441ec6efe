/*
 * Defines the operation names an execution grant can list, a set of all of them compared
 * ordinally, and two switch-based rules. One rule says which operations need a current writer
 * fencing token, and the other says which need at least one allowed root.
 */
namespace Dramenex.Auth;

/// <summary>Operations that an execution grant may allow.</summary>
public static class ExecutionOperations
{
    /// <summary>
    /// Each value is the exact string that All and both switch rules match on, since they all refer
    /// to these constants.
    /// </summary>
    public const string SessionAccept = "session.accept";
    public const string FilesRead = "files.read";
    public const string FilesWrite = "files.write";
    public const string TerminalUse = "terminal.use";
    public const string ScreenUse = "screen.use";
    public const string ScreenView = "screen.view";
    public const string ScreenControl = "screen.control";
    public const string BrowserUse = "browser.use";
    public const string BrowserView = "browser.view";
    public const string BrowserControl = "browser.control";
    public const string MediaUse = "media.use";
    public const string NetworkProxyUse = "network-proxy.use";
    /// <summary>
    /// Of these thirteen operations, only files.read needs no writer fence, and only session.accept
    /// and provider-lease.claim need no allowed root; any string outside the list gets false from
    /// both rules.
    /// </summary>
    public const string ProviderLeaseClaim = "provider-lease.claim";

    /// <summary>Every supported operation.</summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        SessionAccept,
        FilesRead,
        FilesWrite,
        TerminalUse,
        ScreenUse,
        ScreenView,
        ScreenControl,
        BrowserUse,
        BrowserView,
        BrowserControl,
        MediaUse,
        NetworkProxyUse,
        ProviderLeaseClaim,
    };

    /// <summary>True when the operation needs a current writer fencing token.</summary>
    public static bool RequiresWriterFence(string operation) => operation switch
    {
        SessionAccept or FilesWrite or TerminalUse or ScreenUse or ScreenView or ScreenControl
            or BrowserUse or BrowserView or BrowserControl or MediaUse or NetworkProxyUse
            or ProviderLeaseClaim => true,
        _ => false,
    };

    /// <summary>True when the operation needs at least one allowed root.</summary>
    public static bool RequiresAllowedRoot(string operation) => operation switch
    {
        FilesRead or FilesWrite or TerminalUse or ScreenUse or ScreenView or ScreenControl
            or BrowserUse or BrowserView or BrowserControl or MediaUse or NetworkProxyUse => true,
        _ => false,
    };
}
