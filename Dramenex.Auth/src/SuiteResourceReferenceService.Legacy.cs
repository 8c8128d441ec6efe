namespace Dramenex.Auth;

using System.IO;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;

using Dramenex.Cell.Db.Entities;

/// <summary>
/// Moves the references older hosts kept in suite/resource-references.json (an array of
/// suite-resource-ref documents) into the cell database, once. The file is renamed afterwards, so
/// the next call finds nothing to do.
/// </summary>
public sealed partial class SuiteResourceReferenceService
{
    private const string LegacyFileName = "resource-references.json";

    public async Task MigrateLegacyJsonAsync(string homeDirectory, CancellationToken cancellationToken = default)
    {
        var legacy = Path.Combine(homeDirectory, "suite", LegacyFileName);
        if (!File.Exists(legacy)) return;
        var documents = JsonNode.Parse(await File.ReadAllTextAsync(legacy, cancellationToken).ConfigureAwait(false)) as JsonArray ?? [];
        await using var db = NewContext(OptionsFor(homeDirectory));
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var document in documents.OfType<JsonObject>())
        {
            var parsed = Parse(document);
            // References of accounts this cell does not hold, or already present, are skipped.
            if (!await AccountExistsAsync(db, parsed.AccountId, cancellationToken).ConfigureAwait(false) ||
                await db.SuiteResourceReferences.AnyAsync(row => row.AccountId == parsed.AccountId && row.Kind == parsed.Kind && row.ResourceId == parsed.Id, cancellationToken).ConfigureAwait(false) ||
                db.SuiteResourceReferences.Local.Any(row => row.AccountId == parsed.AccountId && row.Kind == parsed.Kind && row.ResourceId == parsed.Id))
                continue;
            db.SuiteResourceReferences.Add(new CellSuiteResourceReference
            {
                Id = "srr_" + Guid.NewGuid().ToString("N")[..16],
                AccountId = parsed.AccountId,
                Kind = parsed.Kind,
                ResourceId = parsed.Id,
                SubjectId = parsed.Id,
                CreatedAt = now,
                UpdatedAt = now,
            });
        }
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        File.Move(legacy, legacy + ".migrated", overwrite: true);
    }
}
