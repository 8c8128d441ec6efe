/*
 * Models whether a public-URL grant applies, with optional account and application scoping.
 */
namespace Dramenex.Extensions.Abstractions.Storage;

/// <summary>Optional storage trust grants owned by first-party/product surfaces.</summary>
public sealed record StorageGrant(bool PublicUrl, string? AccountId = null, string? ApplicationId = null)
{
    /// <summary>
    /// A single shared denying instance; records compare by value, so it equals new(false).
    /// </summary>
    public static StorageGrant DenyPublicUrl { get; } = new(false);
    public static StorageGrant AllowPublicUrl(string? accountId = null, string? applicationId = null) => new(true, accountId, applicationId);
}
