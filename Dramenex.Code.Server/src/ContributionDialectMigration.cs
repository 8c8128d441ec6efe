/*
 * Turns legacy credential field lists into a JSON Schema with a matching form layout, journals
 * migration records into in-memory backups, and builds configuration writes from records.
 * SchemaFromFields maps every field to a string property and a form entry in one "connection"
 * group. Backup stores per-record metadata: field ids, secret ids and a fingerprint of which
 * values are filled, never the values themselves. It keeps the backup under a generated id for
 * later lookup through TryGetBackup. ToWrite pairs a record's values with a schema supplied by the
 * caller. The backup dictionary is shared state and is only touched inside a lock on _gate.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Dramenex.Contracts.Extensions;


namespace Dramenex.Code.Server;

internal sealed record DialectCredentialField(
    string Id, string Type, bool Required, bool Secret, string Label, string DefaultValue, string Help);

internal sealed record DialectMigrationRecord(
    string IntegrationAccountId, string ProviderId, string PackageId, string PackageDigest,
    string ContributionId, string Kind, string Label, IReadOnlyList<DialectCredentialField> Fields,
    IReadOnlyDictionary<string, string> Values);

internal sealed class ContributionDialectMigrator
{
    /// <summary>
    /// The order counter follows the enumeration order, so the third field gets order 2. A later
    /// field with a duplicate Id replaces the earlier property and form entry.
    /// </summary>
    public static (JsonObject Schema, JsonObject Ui) SchemaFromFields(IEnumerable<DialectCredentialField> fields)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        var formFields = new JsonObject();
        var order = 0;
        foreach (var field in fields)
        {
            var schema = new JsonObject { ["type"] = "string" };
            var form = new JsonObject { ["order"] = order, ["group"] = "connection" };
            if (!string.IsNullOrWhiteSpace(field.Label)) form["label"] = field.Label;
            if (!string.IsNullOrWhiteSpace(field.Help)) form["help"] = field.Help;
            if (!string.IsNullOrWhiteSpace(field.DefaultValue)) schema["default"] = field.DefaultValue;
            // url and oauth are decided by Type alone. For any other type, the field becomes
            // secret when either the Secret flag is set or Type is "secret".
            switch (field.Type)
            {
                case "url":
                    schema["format"] = "uri";
                    form["widget"] = "string";
                    break;
                case "oauth":
                    schema["x-secret"] = true; schema["x-oauth"] = true;
                    form["widget"] = "oauth";
                    break;
                default:
                    if (field.Secret || field.Type == "secret")
                    {
                        schema["x-secret"] = true; form["widget"] = "secret";
                    }
                    else form["widget"] = "string";
                    break;
            }
            properties[field.Id] = schema;
            formFields[field.Id] = form;
            // A field counts as required only when it has no usable default. A required field
            // whose default is "x" stays out of the required list.
            if (field.Required && string.IsNullOrWhiteSpace(field.DefaultValue)) required.Add(field.Id);
            order++;
        }
        // With additionalProperties set to false, the schema rejects any key that is not one of
        // the field ids.
        var schemaRoot = new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = properties,
            ["required"] = required
        };
        var uiRoot = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["groups"] = new JsonArray(new JsonObject { ["id"] = "connection", ["labelKey"] = "group.connection", ["order"] = 0 }),
            ["fields"] = formFields
        };
        return (schemaRoot, uiRoot);
    }

    /// <summary>
    /// Each journal entry records only field metadata and a fingerprint. secretFields also counts
    /// oauth fields, which matches how SchemaFromFields marks them as secret.
    /// </summary>
    public JsonObject Backup(IEnumerable<DialectMigrationRecord> records)
    {
        var journal = new JsonArray();
        foreach (var record in records)
        {
            journal.Add(new JsonObject
            {
                ["integrationAccountId"] = record.IntegrationAccountId,
                ["providerId"] = record.ProviderId,
                ["packageId"] = record.PackageId,
                ["packageDigest"] = record.PackageDigest,
                ["contributionId"] = record.ContributionId,
                ["kind"] = record.Kind,
                ["label"] = record.Label,
                ["fields"] = fieldIds(record),
                ["secretFields"] = secretIds(record),
                ["valueFingerprint"] = Fingerprint(record.Values)
            });
        }
        var backup = new JsonObject
        {
            ["id"] = "cfgb_" + Guid.NewGuid().ToString("N")[..16],
            ["createdAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["records"] = journal
        };
        // The check runs before storing, so a flagged backup throws and is never kept.
        if (ExtensionConfigurationValidation.ContainsSecretValue(backup)) throw new InvalidOperationException("secret_on_read");
        lock (_gate) _backups[backup["id"]!.GetValue<string>()] = backup;
        return backup;
    }

    public bool TryGetBackup(string id, out JsonObject backup)
    { lock (_gate) return _backups.TryGetValue(id, out backup!); }

    /// <summary>
    /// Schema, context and values are serialized and parsed into JsonDocuments to get JsonElements.
    /// Each element is cloned so it stays valid after the using statements dispose its document.
    /// </summary>
    public static ContributionConfigurationWrite ToWrite(DialectMigrationRecord record, JsonObject schema)
    {
        using var schemaDocument = System.Text.Json.JsonDocument.Parse(schema.ToJsonString());
        var obj = new JsonObject();
        foreach (var pair in record.Values) obj[pair.Key] = pair.Value;
        using var configurationDocument = System.Text.Json.JsonDocument.Parse(obj.ToJsonString());
        var contextJson = new JsonObject
        {
            ["id"] = "provider-account", ["scope"] = "account",
            ["schema"] = "schemas/provider-account.schema.json",
            ["version"] = 1,
            ["schemaSubset"] = "json-schema-2020-12-bounded"
        }.ToJsonString();
        using var context = System.Text.Json.JsonDocument.Parse(contextJson);
        return new ContributionConfigurationWrite(
            record.PackageId, record.PackageDigest, record.ContributionId, "provider-account", "account",
            schemaDocument.RootElement.Clone(), context.RootElement.Clone(), configurationDocument.RootElement.Clone(),
            null, null, null, null, null, record.Kind, null, 1, null, null, "migration", null);
    }

    private static JsonArray fieldIds(DialectMigrationRecord record)
    {
        var array = new JsonArray();
        foreach (var field in record.Fields) array.Add(field.Id);
        return array;
    }

    private static JsonArray secretIds(DialectMigrationRecord record)
    {
        var array = new JsonArray();
        foreach (var field in record.Fields)
            if (field.Secret || field.Type == "secret" || field.Type == "oauth") array.Add(field.Id);
        return array;
    }

    /// <summary>
    /// Only keys and whether each value is non-empty go into the hash, so {b:"", a:"x"}
    /// canonicalizes to "a=1\nb=0" before SHA-256 and lowercase hex. The ordinal sort keeps the
    /// result independent of dictionary order. A null value throws when its Length is read.
    /// </summary>
    public static string Fingerprint(IReadOnlyDictionary<string, string> values)
    {
        var canonical = string.Join('\n', values.OrderBy(item => item.Key, StringComparer.Ordinal)
            .Select(item => item.Key + "=" + (item.Value.Length > 0 ? "1" : "0")));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    /// <summary>
    /// Backups are keyed by id with ordinal comparison. Every read and write of this dictionary
    /// happens under _gate.
    /// </summary>
    private readonly Dictionary<string, JsonObject> _backups = new(StringComparer.Ordinal);
    private readonly object _gate = new();
}
