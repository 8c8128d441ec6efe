namespace Dramenex.Installation.Products;

/// <summary>
/// One per-user protocol registration key as a tree: its named string values (the default value
/// has the empty name) and its subkeys. Names compare case-insensitively, as registry names do;
/// values compare exactly.
/// </summary>
public sealed class ProtocolRegistryKey
{
    public ProtocolRegistryKey(
        IEnumerable<KeyValuePair<string, string>>? values,
        IEnumerable<KeyValuePair<string, ProtocolRegistryKey>>? subkeys)
    {
        Values = new Dictionary<string, string>(values ?? [], StringComparer.OrdinalIgnoreCase);
        Subkeys = new Dictionary<string, ProtocolRegistryKey>(subkeys ?? [], StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyDictionary<string, string> Values { get; }

    public IReadOnlyDictionary<string, ProtocolRegistryKey> Subkeys { get; }

    /// <summary>Two absent keys are equal; an absent and a present key are not.</summary>
    public static bool AreEqual(ProtocolRegistryKey? left, ProtocolRegistryKey? right)
    {
        if (left is null || right is null)
            return left is null && right is null;
        if (left.Values.Count != right.Values.Count || left.Subkeys.Count != right.Subkeys.Count)
            return false;
        foreach (var (name, value) in left.Values)
            if (!right.Values.TryGetValue(name, out var other) || !string.Equals(value, other, StringComparison.Ordinal))
                return false;
        foreach (var (name, child) in left.Subkeys)
            if (!right.Subkeys.TryGetValue(name, out var other) || !AreEqual(child, other))
                return false;
        return true;
    }
}
