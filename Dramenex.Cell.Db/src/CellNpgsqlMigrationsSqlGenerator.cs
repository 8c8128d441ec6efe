using System.Text;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure.Internal;
using Npgsql.EntityFrameworkCore.PostgreSQL.Migrations;

namespace Dramenex.Cell.Db;

#pragma warning disable EF1001 // NpgsqlMigrationsSqlGenerator is the provider's generator; this extends it.

/// <summary>
/// The model's check constraints and the migrations' SQL are written in SQLite's dialect. On
/// PostgreSQL the SQLite pattern test <c>x [NOT] GLOB 'pattern'</c> is carried out as the regular
/// expression match that means the same, and the bare PascalCase column names of hand-written SQL
/// are quoted (SQLite matches names without regard to case, PostgreSQL folds bare names to lower
/// case). The SQLite functions the checks call are created by the baseline migration (see
/// <see cref="CompatibilityFunctionsSql"/>). As on SQLite, where these migrations' tables are
/// rebuilt from the table the database holds, dropping a check the table lacks changes nothing, and
/// a foreign key to a table the cell's model doesn't hold (another product's) is not created. Index
/// names longer than PostgreSQL admits are shortened (see <see cref="Fit"/>).
/// </summary>
public sealed class CellNpgsqlMigrationsSqlGenerator : NpgsqlMigrationsSqlGenerator
{
    /// <summary>
    /// json_valid, json_type and length over numbers as SQLite has them, and its BLOB column type.
    /// </summary>
    internal const string CompatibilityFunctionsSql =
        """
        CREATE OR REPLACE FUNCTION json_valid(value text) RETURNS boolean LANGUAGE plpgsql IMMUTABLE AS $$
        BEGIN
            PERFORM value::jsonb;
            RETURN value IS NOT NULL;
        EXCEPTION WHEN others THEN
            RETURN false;
        END $$;
        CREATE OR REPLACE FUNCTION json_type(value text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
            SELECT CASE jsonb_typeof(value::jsonb)
                WHEN 'number' THEN CASE WHEN value ~ '^\s*-?[0-9]+\s*$' THEN 'integer' ELSE 'real' END
                WHEN 'boolean' THEN value::jsonb::text
                ELSE jsonb_typeof(value::jsonb) END $$;
        CREATE OR REPLACE FUNCTION json_array_length(value text) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
            SELECT jsonb_array_length(value::jsonb) $$;
        CREATE OR REPLACE FUNCTION length(value bigint) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT length(value::text) $$;
        CREATE OR REPLACE FUNCTION length(value integer) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT length(value::text) $$;
        DO $$ BEGIN
            CREATE DOMAIN blob AS bytea;
        EXCEPTION WHEN duplicate_object THEN NULL;
        END $$;
        """;

    /// <summary>The log records' immutability trigger: every UPDATE fails with log_record_immutable.</summary>
    internal const string LogRecordsImmutableTriggerSql =
        """
        CREATE OR REPLACE FUNCTION workflow_vnext_log_record_immutable() RETURNS trigger LANGUAGE plpgsql AS $$
        BEGIN
            RAISE EXCEPTION 'log_record_immutable';
        END $$;
        CREATE OR REPLACE TRIGGER TR_workflow_vnext_log_records_immutable
        BEFORE UPDATE ON workflow_vnext_log_records
        FOR EACH ROW EXECUTE FUNCTION workflow_vnext_log_record_immutable();
        """;

    private static readonly Regex BareName = new(
        @"'(?:[^']|'')*'|""[^""]*""|(?<name>\b[A-Z][a-z][A-Za-z0-9_]*\b)(?!\s*\()");

    private static readonly Regex ForeignKeyToOtherProduct = new(
        @",\s*CONSTRAINT ""[^""]*"" FOREIGN KEY \([^)]*\) REFERENCES ""?(?<table>\w+)""? \([^)]*\)(?: ON DELETE (?:RESTRICT|CASCADE|SET NULL|NO ACTION))?");

    private static readonly Regex Glob = new(@"(?<not>\bNOT\s+)?\bGLOB\s+'(?<pattern>(?:[^']|'')*)'", RegexOptions.IgnoreCase);

    public CellNpgsqlMigrationsSqlGenerator(MigrationsSqlGeneratorDependencies dependencies, INpgsqlSingletonOptions npgsqlSingletonOptions)
        : base(dependencies, npgsqlSingletonOptions)
    {
    }

    public override IReadOnlyList<MigrationCommand> Generate(
        IReadOnlyList<MigrationOperation> operations,
        IModel? model = null,
        MigrationsSqlGenerationOptions options = MigrationsSqlGenerationOptions.Default)
    {
        foreach (var operation in operations)
        {
            switch (operation)
            {
                case SqlOperation sql:
                    sql.Sql = QuoteBareNames(Translate(ForeignKeyToOtherProduct.Replace(
                        sql.Sql, match => IsCellTable(match.Groups["table"].Value) ? match.Value : "")));
                    break;
                case AddCheckConstraintOperation check:
                    check.Sql = Translate(check.Sql);
                    break;
                case AddColumnOperation column:
                    AsBoolean(column, column);
                    AsBigint(column);
                    break;
                case AlterColumnOperation column:
                    AsBoolean(column.OldColumn, column);
                    AsBoolean(column, column);
                    AsBigint(column.OldColumn);
                    AsBigint(column);
                    break;
                case CreateIndexOperation index:
                    index.Name = Fit(index.Name);
                    break;
                case DropIndexOperation index:
                    index.Name = Fit(index.Name);
                    break;
                case RenameIndexOperation index:
                    (index.Name, index.NewName) = (Fit(index.Name), Fit(index.NewName));
                    break;
                case CreateTableOperation table:
                    foreach (var check in table.CheckConstraints)
                    {
                        check.Sql = Translate(check.Sql);
                    }

                    table.Columns.ForEach(column => AsBoolean(column, column));
                    table.Columns.ForEach(AsBigint);
                    table.ForeignKeys.RemoveAll(foreignKey => !IsCellTable(foreignKey.PrincipalTable));
                    break;
            }
        }

        return base.Generate(
            operations.Where(operation => operation is not AddForeignKeyOperation foreignKey || IsCellTable(foreignKey.PrincipalTable)).ToList(),
            model,
            options);
    }

    protected override void Generate(
        DropCheckConstraintOperation operation,
        IModel? model,
        MigrationCommandListBuilder builder)
    {
        builder
            .Append("ALTER TABLE ")
            .Append(Dependencies.SqlGenerationHelper.DelimitIdentifier(operation.Table, operation.Schema))
            .Append(" DROP CONSTRAINT IF EXISTS ")
            .Append(Dependencies.SqlGenerationHelper.DelimitIdentifier(operation.Name))
            .AppendLine(Dependencies.SqlGenerationHelper.StatementTerminator);
        EndStatement(builder);
    }

    /// <summary>
    /// PostgreSQL cuts names to 63 bytes, which makes some of the model's long index names equal;
    /// a longer name keeps its first 54 characters and gains 8 hex digits of its SHA-256.
    /// </summary>
    internal static string Fit(string name) =>
        name.Length <= 63
            ? name
            : name[..54] + "_" + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(name)))[..8];

    /// <summary>
    /// SQLite keeps a bool in an INTEGER column; on PostgreSQL it is boolean, as the provider reads
    /// it, unless the model stores that property as a 0/1 integer (HasConversion&lt;int&gt;).
    /// </summary>
    private void AsBoolean(ColumnOperation column, ColumnOperation named)
    {
        if ((Nullable.GetUnderlyingType(column.ClrType) ?? column.ClrType) == typeof(bool)
            && string.Equals(column.ColumnType, "INTEGER", StringComparison.OrdinalIgnoreCase)
            && Dependencies.CurrentContext.Context.Model.GetRelationalModel()
                .FindTable(named.Table, null)?.FindColumn(named.Name)?.ProviderClrType != typeof(int))
        {
            column.ColumnType = "boolean";
        }
    }

    /// <summary>
    /// SQLite's INTEGER holds 64 bits; on PostgreSQL integer holds 32, so a long column declared
    /// INTEGER (a Unix-millisecond time, say) is bigint.
    /// </summary>
    private static void AsBigint(ColumnOperation column)
    {
        if ((Nullable.GetUnderlyingType(column.ClrType) ?? column.ClrType) == typeof(long)
            && string.Equals(column.ColumnType, "INTEGER", StringComparison.OrdinalIgnoreCase))
        {
            column.ColumnType = "bigint";
        }
    }

    private bool IsCellTable(string table) =>
        Dependencies.CurrentContext.Context.Model.GetRelationalModel().FindTable(table, null) is not null;

    /// <summary>Quotes PascalCase names outside string literals and quoted names; SQL keywords are upper case.</summary>
    internal static string QuoteBareNames(string sql) =>
        BareName.Replace(sql, match => match.Groups["name"].Success ? "\"" + match.Value + "\"" : match.Value);

    internal static string Translate(string sql) =>
        Glob.Replace(sql, match =>
            (match.Groups["not"].Success ? "!~ '" : "~ '") + GlobToRegex(match.Groups["pattern"].Value) + "'");

    /// <summary>* is any run, ? any one character, [...] a class ([^...] its complement).</summary>
    private static string GlobToRegex(string pattern)
    {
        var regex = new StringBuilder("^");
        for (var index = 0; index < pattern.Length; index++)
        {
            var character = pattern[index];
            switch (character)
            {
                case '*':
                    regex.Append(".*");
                    break;
                case '?':
                    regex.Append('.');
                    break;
                case '[':
                    var end = pattern.IndexOf(']', index + 2);
                    if (end < 0)
                    {
                        regex.Append(@"\[");
                        break;
                    }

                    regex.Append(pattern, index, end - index + 1);
                    index = end;
                    break;
                default:
                    if (@"\.^$+(){}|".Contains(character))
                    {
                        regex.Append('\\');
                    }

                    regex.Append(character);
                    break;
            }
        }

        return regex.Append('$').ToString();
    }
}
