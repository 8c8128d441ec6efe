/*
 * Builds SQL boolean expressions that accept a lowercase hex SHA-256 digest, either 64 characters
 * bare or 71 characters with the 7-character 'sha256:' prefix.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

public partial class AddExecutionNativeControllerRecovery : Migration
{
    internal static string PrefixedSha256Check(string quotedColumn)
    {
        // SQL substr is 1-based, so starting at 8 skips the 'sha256:' prefix and keeps the 64
        // digest characters.
        var expr = "substr(" + quotedColumn + ", 8)";
        const string lc = "0123456789abcdef";
        for (int i = 0; i < lc.Length; i++)
        {
            char ch = lc[i];
            // Each pass nests another replace, so after all 16 passes only non-hex or uppercase
            // characters remain; 'ab0G' reduces to 'G' and fails the zero-length test.
            expr = $"replace({expr}, '{ch}', '')";
        }
        return $"{quotedColumn} IS NOT NULL AND length({quotedColumn}) = 71 AND substr({quotedColumn}, 1, 7) = 'sha256:' AND length({expr}) = 0";
    }
    internal static string Sha256HexCheck(string quotedColumn)
    {
        var expr = quotedColumn;
        const string lc = "0123456789abcdef";
        for (int i = 0; i < lc.Length; i++)
        {
            char ch = lc[i];
            expr = $"replace({expr}, '{ch}', '')";
        }
        return $"{quotedColumn} IS NOT NULL AND length({quotedColumn}) = 64 AND length({expr}) = 0";
    }
}
