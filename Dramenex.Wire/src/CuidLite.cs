using System.Security.Cryptography;

namespace Dramenex.Wire;

/// <summary>
/// cuid2-shaped ids: a lowercase letter followed by lowercase letters and digits, 24 characters
/// when generated here, 2 to 32 accepted.
/// </summary>
public static class CuidLite
{
    private const string Letters = "abcdefghijklmnopqrstuvwxyz";
    private const string Alphabet = Letters + "0123456789";

    public static string New(int length = 24) =>
        RandomNumberGenerator.GetString(Letters, 1) + RandomNumberGenerator.GetString(Alphabet, length - 1);

    public static bool IsCuid(string value) =>
        value.Length is >= 2 and <= 32 && value[0] is >= 'a' and <= 'z' && value.All(c => Alphabet.Contains(c));
}
