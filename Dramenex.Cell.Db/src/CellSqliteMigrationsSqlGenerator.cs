using System.Data.Common;
using System.Linq;
using System.Text;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Sqlite.Migrations.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;

namespace Dramenex.Cell.Db;

#pragma warning disable EF1001 // SqliteMigrationsSqlGenerator is the provider's generator; this extends it.

/// <summary>
/// SQLite can add or drop a check constraint, a foreign key or a unique constraint, or drop or
/// alter a column, only by rebuilding the table. The provider rebuilds from the migration's target
/// model; several checked-in migrations have none. For a table their target model lacks, the table
/// is rebuilt from its CREATE TABLE statement as the database holds it, edited by the operations of
/// the migration in order: the replacement is created, the rows are copied, the old table is
/// dropped, the replacement takes its name and the table's indexes are created again.
/// </summary>
public sealed class CellSqliteMigrationsSqlGenerator : SqliteMigrationsSqlGenerator
{
    private readonly IRelationalConnection _connection;

    public CellSqliteMigrationsSqlGenerator(
        MigrationsSqlGeneratorDependencies dependencies,
        IRelationalAnnotationProvider migrationsAnnotations,
        IRelationalConnection connection)
        : base(dependencies, migrationsAnnotations)
    {
        _connection = connection;
    }

    public override IReadOnlyList<MigrationCommand> Generate(
        IReadOnlyList<MigrationOperation> operations,
        IModel? model = null,
        MigrationsSqlGenerationOptions options = MigrationsSqlGenerationOptions.Default)
    {
        // Holds each table's text as rebuilt so far in this migration. A second rebuild of the
        // same table starts from the first one's result, not from the database.
        var tables = new Dictionary<string, TableText>(StringComparer.Ordinal);
        var rewritten = new List<MigrationOperation>();
        // These tables are not in the database yet, so they are never read from sqlite_master.
        var created = new Dictionary<string, CreateTableOperation>(StringComparer.Ordinal);
        var droppedIndexes = new HashSet<string>(StringComparer.Ordinal);
        foreach (var operation in operations)
        {
            // An index dropped earlier in this migration is not created again by a later rebuild.
            if (operation is DropIndexOperation dropIndex)
            {
                droppedIndexes.Add(dropIndex.Name);
                // Also removes the index from tables already read, which would otherwise create it
                // again after a rebuild.
                foreach (var tracked in tables.Values)
                {
                    tracked.Indexes.RemoveAll(sql => IndexName(sql) == dropIndex.Name);
                }
            }

            var table = TableOf(operation);
            // Operations with no table, and tables the target model knows, go to the provider
            // unchanged. With no model, every named table is handled here.
            if (table is null || model?.GetRelationalModel().FindTable(table, null) != null)
            {
                rewritten.Add(operation);
                continue;
            }

            if (operation is CreateTableOperation create)
            {
                created[table] = create;
                rewritten.Add(operation);
                continue;
            }

            // A table created earlier in this migration takes the change into its CREATE TABLE.
            if (created.TryGetValue(table, out var createdTable) && FoldIntoCreate(createdTable, operation))
            {
                // The CreateTableOperation already queued now carries the change, so nothing more
                // is queued.
                continue;
            }

            if (!NeedsRebuild(operation))
            {
                // In-place operations still update the tracked text, so a later rebuild in this
                // migration reproduces them.
                if (!tables.TryGetValue(table, out var tracked) && !created.ContainsKey(table))
                {
                    tracked = Read(table, droppedIndexes);
                    if (tracked != null) tables[table] = tracked;
                }

                if (tracked != null) Track(tracked, operation, model);

                rewritten.Add(operation);
                continue;
            }

            if (!tables.TryGetValue(table, out var text))
            {
                text = Read(table, droppedIndexes) ?? throw new InvalidOperationException(
                    $"cell_schema_invalid: table {table} is not in the database, so it cannot be rebuilt.");
                tables[table] = text;
            }

            Edit(text, operation, model);
            rewritten.Add(new SqlOperation { Sql = "PRAGMA foreign_keys = 0;", SuppressTransaction = true });
            // Each operation that needs a rebuild gets its own, so two such operations on one
            // table copy the rows twice.
            rewritten.Add(new SqlOperation { Sql = Rebuild(text) });
            rewritten.Add(new SqlOperation { Sql = "PRAGMA foreign_keys = 1;", SuppressTransaction = true });
        }

        return base.Generate(rewritten, model, options);
    }

    /// <summary>
    /// Dropped and renamed tables pass through untouched, and their tracked text is not updated.
    /// </summary>
    private static string? TableOf(MigrationOperation operation) => operation switch
    {
        CreateTableOperation create => create.Name,
        DropTableOperation => null,
        RenameTableOperation => null,
        ITableMigrationOperation tableOperation => tableOperation.Table,
        _ => null,
    };

    private static bool NeedsRebuild(MigrationOperation operation) => operation is AddCheckConstraintOperation
        or DropCheckConstraintOperation or DropColumnOperation or AlterColumnOperation
        or AddForeignKeyOperation or DropForeignKeyOperation or AddUniqueConstraintOperation
        or DropUniqueConstraintOperation;

    /// <summary>
    /// Returns false for an operation it cannot merge, and the caller goes on to the in-place or
    /// rebuild path.
    /// </summary>
    private static bool FoldIntoCreate(CreateTableOperation create, MigrationOperation operation)
    {
        switch (operation)
        {
            case AddCheckConstraintOperation check:
                create.CheckConstraints.Add(check);
                return true;
            case DropCheckConstraintOperation drop:
                create.CheckConstraints.RemoveAll(c => c.Name == drop.Name);
                return true;
            case AddForeignKeyOperation key:
                create.ForeignKeys.Add(key);
                return true;
            case AddUniqueConstraintOperation unique:
                create.UniqueConstraints.Add(unique);
                return true;
            default:
                return false;
        }
    }

    private sealed class TableText
    {
        public required string Name { get; init; }

        /// <summary>Column definitions and table constraints, each as written in CREATE TABLE.</summary>
        public required List<string> Items { get; init; }

        /// <summary>
        /// Full CREATE INDEX statements, to be run again after the rebuild.
        /// </summary>
        public required List<string> Indexes { get; init; }

        /// <summary>
        /// Columns the stored table actually has. Items can declare a column that does not exist
        /// yet, and the copy must not select it.
        /// </summary>
        public required HashSet<string> LiveColumns { get; init; }
    }

    private TableText? Read(string table, HashSet<string> droppedIndexes)
    {
        // Query uses DbConnection directly, so the connection must be open first.
        _connection.Open();
        var sql = Query("SELECT sql FROM sqlite_master WHERE type = 'table' AND name = $name;", table).FirstOrDefault();
        if (sql is null)
        {
            return null;
        }

        // The body lies between the first '(' and the last ')' of the stored CREATE TABLE.
        var items = SplitItems(sql[(sql.IndexOf('(') + 1)..sql.LastIndexOf(')')]);
        // Indexes with NULL sql are SQLite's automatic ones for UNIQUE and PRIMARY KEY. The
        // rebuilt table gets those from its own constraints.
        return new TableText
        {
            Name = table,
            Items = items,
            Indexes = Query("SELECT sql FROM sqlite_master WHERE type = 'index' AND tbl_name = $name AND sql IS NOT NULL;", table)
                .Where(sql => !droppedIndexes.Contains(IndexName(sql))).ToList(),
            LiveColumns = items.Select(ColumnName).OfType<string>().ToHashSet(StringComparer.Ordinal),
        };
    }

    private List<string> Query(string sql, string table)
    {
        using var command = _connection.DbConnection.CreateCommand();
        // The read runs in the current transaction, if there is one.
        command.Transaction = _connection.CurrentTransaction?.GetDbTransaction();
        command.CommandText = sql;
        var parameter = command.CreateParameter();
        parameter.ParameterName = "$name";
        parameter.Value = table;
        command.Parameters.Add(parameter);
        var values = new List<string>();
        using DbDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            values.Add(reader.GetString(0));
        }

        return values;
    }

    /// <summary>Splits a CREATE TABLE body at the commas outside parentheses and quotes.</summary>
    private static List<string> SplitItems(string body)
    {
        var items = new List<string>();
        var depth = 0;
        var quote = '\0';
        var start = 0;
        // For example, "a" TEXT, CHECK ("a" IN ('x,y')) gives two items. A doubled quote ends the
        // quote and reopens it, so its contents stay together.
        for (var i = 0; i < body.Length; i++)
        {
            var c = body[i];
            if (quote != '\0')
            {
                if (c == quote) quote = '\0';
            }
            else if (c is '\'' or '"') quote = c;
            else if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (c == ',' && depth == 0)
            {
                items.Add(body[start..i].Trim());
                start = i + 1;
            }
        }

        items.Add(body[start..].Trim());
        // Empty items, such as one left by a trailing comma, are dropped.
        return items.Where(item => item.Length > 0).ToList();
    }

    /// <summary>
    /// Only items that open with a double quote are columns. Constraints and unquoted names give
    /// null. For example, "title" TEXT NOT NULL gives title.
    /// </summary>
    private static string? ColumnName(string item) =>
        item.StartsWith('"') ? item[1..item.IndexOf('"', 1)] : null;

    /// <summary>
    /// The name is the first double-quoted text: CREATE INDEX "ix_a" ON "t" ("c") gives ix_a.
    /// </summary>
    private static string IndexName(string sql)
    {
        var start = sql.IndexOf('"') + 1;
        return sql[start..sql.IndexOf('"', start)];
    }

    /// <summary>
    /// 12 is the length of CONSTRAINT ". Unnamed constraints give null, so a drop never matches
    /// them.
    /// </summary>
    private static string? ConstraintName(string item) =>
        item.StartsWith("CONSTRAINT \"", StringComparison.OrdinalIgnoreCase)
            ? item[12..item.IndexOf('"', 12)]
            : null;

    /// <summary>Keeps the table text in step with an operation SQLite performs in place.</summary>
    private void Track(TableText text, MigrationOperation operation, IModel? model)
    {
        switch (operation)
        {
            case AddColumnOperation add:
                // The column now exists in place, so it counts as live and a later rebuild copies
                // it.
                text.Items.Add(Fragment(b => ColumnDefinition(add, model, b)));
                text.LiveColumns.Add(add.Name);
                break;
            case RenameColumnOperation rename:
                var index = text.Items.FindIndex(item => ColumnName(item) == rename.Name);
                if (index >= 0)
                {
                    // Skips the old name plus its two quotes. For example, "a" TEXT renamed to b
                    // gives "b" TEXT.
                    text.Items[index] = "\"" + rename.NewName + "\"" + text.Items[index][(rename.Name.Length + 2)..];
                    text.LiveColumns.Remove(rename.Name);
                    text.LiveColumns.Add(rename.NewName);
                }

                break;
            case CreateIndexOperation createIndex:
                // An index with the same name is replaced rather than listed twice.
                text.Indexes.RemoveAll(sql => IndexName(sql) == createIndex.Name);
                text.Indexes.Add(Fragment(b => Generate(createIndex, model, b, terminate: false)));
                break;
        }
    }

    private void Edit(TableText text, MigrationOperation operation, IModel? model)
    {
        switch (operation)
        {
            case AddCheckConstraintOperation check:
                text.Items.Add(Fragment(b => CheckConstraint(check, model, b)));
                break;
            case AddForeignKeyOperation key:
                text.Items.Add(Fragment(b => ForeignKeyConstraint(key, model, b)));
                break;
            case AddUniqueConstraintOperation unique:
                text.Items.Add(Fragment(b => UniqueConstraint(unique, model, b)));
                break;
            case DropCheckConstraintOperation dropCheck:
                // Drops match only items written as CONSTRAINT "name".
                text.Items.RemoveAll(item => ConstraintName(item) == dropCheck.Name);
                break;
            case DropForeignKeyOperation dropKey:
                text.Items.RemoveAll(item => ConstraintName(item) == dropKey.Name);
                break;
            case DropUniqueConstraintOperation dropUnique:
                text.Items.RemoveAll(item => ConstraintName(item) == dropUnique.Name);
                break;
            case DropColumnOperation drop:
                text.Items.RemoveAll(item => ColumnName(item) == drop.Name);
                // Every index whose text holds the quoted column name is left out of the rebuild.
                text.Indexes.RemoveAll(sql => sql.Contains("\"" + drop.Name + "\"", StringComparison.Ordinal));
                break;
            case AlterColumnOperation alter:
                var at = text.Items.FindIndex(item => ColumnName(item) == alter.Name);
                var definition = Fragment(b => ColumnDefinition(alter.Schema, alter.Table, alter.Name, alter, model, b));
                // A column the table does not hold yet ends as the operation defines it.
                if (at >= 0) text.Items[at] = definition;
                else text.Items.Add(definition);
                break;
        }
    }

    private string Fragment(Action<MigrationCommandListBuilder> write)
    {
        // Single() throws unless the writer emits exactly one command.
        var builder = new MigrationCommandListBuilder(Dependencies);
        write(builder);
        builder.EndCommand();
        return builder.GetCommandList().Single().CommandText.Trim();
    }

    private string Rebuild(TableText text)
    {
        var sql = Dependencies.SqlGenerationHelper;
        var temp = "ef_temp_" + text.Name;
        // Only declared columns that the old table has are copied. New columns take their
        // defaults.
        var columns = text.Items.Select(ColumnName).OfType<string>().Where(text.LiveColumns.Contains)
            .Select(column => sql.DelimitIdentifier(column)).ToList();
        // SQLite requires column definitions before table constraints. OrderBy is stable, so each
        // group keeps its order.
        var builder = new StringBuilder()
            .Append("CREATE TABLE ").Append(sql.DelimitIdentifier(temp)).AppendLine(" (")
            .AppendJoin(",\n", text.Items.OrderBy(item => ColumnName(item) is null).Select(item => "    " + item)).AppendLine("\n);")
            .Append("INSERT INTO ").Append(sql.DelimitIdentifier(temp)).Append(" (").AppendJoin(", ", columns)
            .Append(") SELECT ").AppendJoin(", ", columns).Append(" FROM ").Append(sql.DelimitIdentifier(text.Name)).AppendLine(";")
            .Append("DROP TABLE ").Append(sql.DelimitIdentifier(text.Name)).AppendLine(";")
            .Append("ALTER TABLE ").Append(sql.DelimitIdentifier(temp)).Append(" RENAME TO ")
            .Append(sql.DelimitIdentifier(text.Name)).AppendLine(";");
        // Indexes are created after the rename, since dropping the old table dropped them.
        foreach (var index in text.Indexes)
        {
            // Each statement ends with exactly one semicolon, whether or not it arrived with one.
            builder.Append(index.TrimEnd(';')).AppendLine(";");
        }

        // The rebuilt table now holds every column it declares.
        text.LiveColumns.UnionWith(text.Items.Select(ColumnName).OfType<string>());
        return builder.ToString();
    }
}
