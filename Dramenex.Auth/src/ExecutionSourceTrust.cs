/*
 * Three trust states for an execution source.
 */
namespace Dramenex.Auth;

public enum ExecutionSourceTrust
{
    /// <summary>
    /// First member, so default(ExecutionSourceTrust) and any unset field of this type evaluate to
    /// Trusted.
    /// </summary>
    Trusted,
    Untrusted,
    Unknown,
}
