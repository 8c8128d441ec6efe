/*
 * Builds SQL conditions, inside the model snapshot for CellDbContext, that check whether a text
 * column holds a lowercase hex SHA-256 digest, either with or without a "sha256:" prefix.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Dramenex.Contracts;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    [DbContext(typeof(CellDbContext))]
    partial class CellDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// For column c, the condition needs length 71, the first 7 characters equal to 'sha256:',
        /// and the text from position 8 onward to be empty after 16 nested replace calls strip 0-9
        /// and a-f. Uppercase or other characters survive the stripping and fail the check.
        /// </summary>
        internal static string CompareAndSetSha256LowerHexSql(string quotedColumn)
        {
            var validationSql = $"substr({quotedColumn}, 8)";
            const string hexDigits = "0123456789abcdef";
            for (var index = 0; index < hexDigits.Length; index++)
            {
                var character = hexDigits[index];
                validationSql = $"replace({validationSql}, '{character}', '')";
            }

            return $"{quotedColumn} IS NOT NULL AND length({quotedColumn}) = 71 " +
                $"AND substr({quotedColumn}, 1, 7) = 'sha256:' AND length({validationSql}) = 0";
        }

        /// <summary>
        /// The same check without a prefix: exactly 64 characters, all stripped by the replace
        /// chain. quotedColumn is inserted verbatim, so it must already be quoted.
        /// </summary>
        internal static string Sha256LowerHexSql(string quotedColumn)
        {
            var validationSql = quotedColumn;
            const string hexDigits = "0123456789abcdef";
            for (var index = 0; index < hexDigits.Length; index++)
            {
                var character = hexDigits[index];
                validationSql = $"replace({validationSql}, '{character}', '')";
            }

            return $"{quotedColumn} IS NOT NULL AND length({quotedColumn}) = 64 AND length({validationSql}) = 0";
        }
    }
}
