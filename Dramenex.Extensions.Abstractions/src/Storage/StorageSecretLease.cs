/*
 * Holds a scope name and a read-only map of host secrets that callers query by key.
 * FromHostSecrets copies its input into a case-insensitive dictionary, while the constructor keeps
 * the given map unchanged. As a result, whether lookups ignore case depends on how the lease was
 * built.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.Json;

namespace Dramenex.Extensions.Abstractions.Storage;

/// <summary>
/// Platform-neutral wrapper around already-fetched host secrets.
/// Adapters resolve and copy platform-specific secret material internally.
/// </summary>
public sealed class StorageSecretLease {
    /// <summary>
    /// Shared lease with an empty scope and no secrets, so TryGet on it always returns false.
    /// </summary>
    public static StorageSecretLease Empty { get; } =
        new(string.Empty, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));

    public StorageSecretLease(
        string scope,
        IReadOnlyDictionary<string, string> secrets) {
        Scope = scope ?? string.Empty;
        Secrets = secrets ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public string Scope { get; }

    public IReadOnlyDictionary<string, string> Secrets { get; }

    public bool TryGet(string key, out string value) {
        // A blank or whitespace value counts as absent, and a failed lookup sets value to an empty
        // string.
        if (Secrets.TryGetValue(key, out string? found) && !string.IsNullOrWhiteSpace(found)) {
            value = found;
            return true;
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Input keys that differ only in case make the copy throw.
    /// </summary>
    public static StorageSecretLease FromHostSecrets(
        string scope,
        IReadOnlyDictionary<string, string>? secrets) =>
        new(scope ?? string.Empty, secrets == null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(secrets, StringComparer.OrdinalIgnoreCase));
}
