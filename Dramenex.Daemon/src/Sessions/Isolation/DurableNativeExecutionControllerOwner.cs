namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Validates the bounded owner label used for evidence redaction. The lease remains
/// authoritative for liveness and fencing; this only prevents callers from pasting an
/// unrelated cross-process identity.
/// </summary>
internal static class DurableNativeExecutionControllerOwner
{
    /// <summary>
    /// Rejects blank, over-200-character, padded or control-character labels; " a" fails because
    /// trimming changes it.
    /// </summary>
    public static bool IsValid(string controllerOwner) =>
        !string.IsNullOrWhiteSpace(controllerOwner) &&
        controllerOwner.Length <= 200 &&
        string.Equals(controllerOwner, controllerOwner.Trim(), StringComparison.Ordinal) &&
        !controllerOwner.Any(char.IsControl);
}
