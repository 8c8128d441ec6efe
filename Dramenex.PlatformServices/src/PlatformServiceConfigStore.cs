/*
 * Loads and saves a module's settings, which are kept per module in a module-config.json under the
 * home directory, while a fixed set of keys is also copied into the shared config.json. Reading
 * takes each schema field from the module file first, then from config.json if the key is in
 * GlobalConfigKeys, then from the schema default. Saving first validates against the schema, then
 * normalizes every schema field, writes the module file, and finally patches only the global keys
 * into config.json, keeping its other keys. Both files are written to a .tmp sibling first and
 * then swapped in. If either file is unreadable while reading values, it counts as empty; an
 * unreadable config.json during a save is passed on to the caller.
 */
using System.IO;
using System.Text.Json;
using Dramenex.ControlPlane;
using Microsoft.Extensions.Logging;

namespace Dramenex.PlatformServices;

/// <summary>
/// Persists <c>module-config.json</c> and patches global <c>config.json</c> overrides.
/// </summary>
public sealed class PlatformServiceConfigStore
{
    /// <summary>
    /// Matched case-insensitively against schema field keys; only these keys are read from, and
    /// written back to, config.json.
    /// </summary>
    public static IReadOnlySet<string> GlobalConfigKeys { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "platformServicesExternal",
        "screenServerEnabled",
        "screenServerPort",
        "screenServerCaptureAudio",
        "screenServerAudioIngest",
        "screenServerStreamingEnabled",
        "screenServerStreamingFps",
        "screenServerStreamingQuality",
        "lanvedorMcpMemoryEnabled",
        "lanvedorMcpMemoryUrl",
    };

    /// <summary>
    /// Indented output for config.json only; module-config.json uses the shared ControlPlaneJson
    /// options instead.
    /// </summary>
    private static readonly JsonSerializerOptions JsonWriteOpts = new() { WriteIndented = true };

    private readonly string _homeDir;

    public PlatformServiceConfigStore(string homeDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDir);
        // Resolved once to an absolute path so every later path combination is stable even if the
        // working directory changes.
        _homeDir = Path.GetFullPath(homeDir);
    }

    public Dramenex.ServiceCatalog.ModuleConfigDeclaration? TryGetSchema(string moduleId) =>
        PlatformServiceManifestReader.TryRead(moduleId, _homeDir)?.Config;

    /// <summary>
    /// Returns one entry for every schema field and none for anything else stored in the files.
    /// Example: screenServerPort is missing from the module file and config.json holds 9000, so the
    /// result is "9000". Only the default is passed through NormalizeConfigValue; stored values are
    /// returned exactly as they were read.
    /// </summary>
    public IReadOnlyDictionary<string, string> ReadValues(string moduleId, Dramenex.ServiceCatalog.ModuleConfigDeclaration schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        var moduleValues = ReadModuleConfigFile(moduleId);
        var globalValues = ReadGlobalConfigValues();
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in schema.Fields)
        {
            // A blank module value does not hide a value in config.json or the default; it falls
            // through to the next source.
            if (moduleValues.TryGetValue(field.Key, out var moduleValue) && !string.IsNullOrWhiteSpace(moduleValue))
                values[field.Key] = moduleValue;
            else if (GlobalConfigKeys.Contains(field.Key) && globalValues.TryGetValue(field.Key, out var globalValue) &&
                     !string.IsNullOrWhiteSpace(globalValue))
                values[field.Key] = globalValue;
            else
                values[field.Key] = NormalizeConfigValue(field, field.DefaultValue);
        }

        return values;
    }

    /// <summary>
    /// Returns the validation messages, and writes nothing, if any field fails; an empty list means
    /// both files were written. Keys in values that are not schema fields are dropped, and missing
    /// fields are stored in normalized form ("" or "false").
    /// </summary>
    public IReadOnlyList<string> Save(string moduleId, Dramenex.ServiceCatalog.ModuleConfigDeclaration schema, IReadOnlyDictionary<string, string> values)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleId);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(values);
        var validationErrors = ValidateConfigValues(schema, values);
        if (validationErrors.Count > 0)
            return validationErrors;

        // Every field is normalized again here, so checkbox inputs such as "on" are stored as
        // "true".
        var normalized = schema.Fields.ToDictionary(
            field => field.Key,
            field => NormalizeConfigValue(field, values.GetValueOrDefault(field.Key)),
            StringComparer.OrdinalIgnoreCase);
        // The module file is written before config.json is patched, so if the patch throws, the
        // module file already holds the new values.
        WriteModuleConfigFile(moduleId, normalized);

        // Global values are converted to JSON types, e.g. "8080" for screenServerPort becomes the
        // number 8080 and "yes" becomes true.
        var globalPatch = normalized
            .Where(pair => GlobalConfigKeys.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => CoerceGlobalValue(pair.Key, pair.Value), StringComparer.Ordinal);
        if (globalPatch.Count > 0)
            PatchGlobalConfig(globalPatch);

        return Array.Empty<string>();
    }

    private string ConfigPath => Path.Combine(_homeDir, "config.json");

    /// <summary>
    /// The module id is used directly as a folder name under platform-services.
    /// </summary>
    private string ModuleConfigPath(string moduleId) =>
        Path.Combine(_homeDir, "platform-services", moduleId, "module-config.json");

    private Dictionary<string, string> ReadModuleConfigFile(string moduleId)
    {
        var path = ModuleConfigPath(moduleId);
        if (!File.Exists(path))
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // A file that fails to open or parse is treated the same as a missing one: every field
        // then falls back to config.json or the default.
        try
        {
            using var stream = File.OpenRead(path);
            var state = JsonSerializer.Deserialize<Dramenex.ServiceCatalog.ModuleConfigState>(stream, ControlPlaneJson.Options);
            if (state?.Values is null)
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            return new Dictionary<string, string>(state.Values, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void WriteModuleConfigFile(string moduleId, IReadOnlyDictionary<string, string> values)
    {
        var path = ModuleConfigPath(moduleId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var state = new Dramenex.ServiceCatalog.ModuleConfigState
        {
            Values = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase),
            UpdatedAt = DateTimeOffset.UtcNow,
        };
        // The complete JSON goes to the .tmp file first, so a failure while serializing leaves the
        // existing module-config.json untouched.
        var tempPath = path + ".tmp";
        using (var stream = File.Create(tempPath))
            JsonSerializer.Serialize(stream, state, ControlPlaneJson.Options);
        // File.Move without overwrite fails if the target exists, so File.Replace is used when
        // there is an earlier file.
        if (File.Exists(path))
            File.Replace(tempPath, path, null);
        else
            File.Move(tempPath, path);
    }

    private Dictionary<string, string> ReadGlobalConfigValues()
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(ConfigPath))
            return values;

        try
        {
            // Only top-level properties are read; nested objects and arrays format to null and are
            // skipped.
            using var document = JsonDocument.Parse(File.ReadAllText(ConfigPath));
            foreach (var property in document.RootElement.EnumerateObject())
            {
                var formatted = FormatScalar(property.Value);
                if (!string.IsNullOrWhiteSpace(formatted))
                    values[property.Name] = formatted;
            }
        }
        catch
        {
            // Ignore malformed global config
        }

        return values;
    }

    /// <summary>
    /// Read-modify-write of the whole file: keys not in the patch survive, and a null value removes
    /// its key. If config.json cannot be read or parsed, the failure is passed on and the file is
    /// left as it was.
    /// </summary>
    private void PatchGlobalConfig(IReadOnlyDictionary<string, object?> patch)
    {
        // Makes sure the home directory exists before the temporary file is created in it.
        Directory.CreateDirectory(_homeDir);
        var root = ReadAsMutableDictionary(ConfigPath);
        foreach (var (key, value) in patch)
        {
            // A null value removes the key, while any other value adds or overwrites it.
            if (value is null)
                root.Remove(key);
            else
                root[key] = value;
        }

        var tempPath = ConfigPath + ".tmp";
        using (var stream = File.Create(tempPath))
            JsonSerializer.Serialize(stream, root, JsonWriteOpts);
        if (File.Exists(ConfigPath))
            File.Replace(tempPath, ConfigPath, null);
        else
            File.Move(tempPath, ConfigPath);
    }

    private static Dictionary<string, object?> ReadAsMutableDictionary(string path)
    {
        if (!File.Exists(path))
            return new Dictionary<string, object?>(StringComparer.Ordinal);

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var output = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Each value is turned back into a CLR value that serializes to the same JSON
                // type, so keys that are not patched keep their types.
                output[property.Name] = property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Number => property.Value.TryGetInt64(out var longValue)
                        ? (object)longValue
                        : property.Value.GetDouble(),
                    JsonValueKind.Null => null,
                    _ => JsonDocument.Parse(property.Value.GetRawText()).RootElement.Clone(),
                };
            }

            return output;
        }
        catch
        {
            // Passed on, so an unreadable config.json is never replaced by only the patched keys.
            throw;
        }
    }

    /// <summary>
    /// Boolean words are checked first, in any case; after that, only keys whose names contain a
    /// numeric hint are parsed as long, e.g. screenServerStreamingFps "30" becomes 30. Everything
    /// else stays a string, as does a numeric key whose text is not an integer.
    /// </summary>
    private static object CoerceGlobalValue(string key, string value)
    {
        if (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "on", StringComparison.OrdinalIgnoreCase))
            return true;

        if (string.Equals(value, "false", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "0", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "no", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "off", StringComparison.OrdinalIgnoreCase))
            return false;

        if (key.Contains("Port", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("Fps", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("Quality", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("Minutes", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("Interval", StringComparison.OrdinalIgnoreCase))
        {
            return long.TryParse(value, out var number) ? (object)number : value;
        }

        return value;
    }

    /// <summary>
    /// Numbers keep their raw JSON text, so 9000 becomes "9000" and 0.5 becomes "0.5"; null,
    /// objects and arrays give null.
    /// </summary>
    private static string? FormatScalar(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Number => element.GetRawText(),
        _ => null,
    };

    /// <summary>
    /// Checks every field and collects every message, so the caller sees all problems at once, not
    /// just the first one.
    /// </summary>
    private static IReadOnlyList<string> ValidateConfigValues(
        Dramenex.ServiceCatalog.ModuleConfigDeclaration schema,
        IReadOnlyDictionary<string, string> values)
    {
        var errors = new List<string>();
        foreach (var field in schema.Fields)
        {
            values.TryGetValue(field.Key, out var raw);
            // Checks run on the normalized value, so surrounding whitespace alone counts as
            // missing. A checkbox always normalizes to "true" or "false", so it never produces the
            // missing-value error.
            var value = NormalizeConfigValue(field, raw);
            if (field.Required && string.IsNullOrWhiteSpace(value))
                errors.Add($"Required configuration is missing: {FriendlyConfigLabel(field)}.");

            // A select value must match one of its options, ignoring case; a blank select is
            // caught only by the Required check.
            if (string.Equals(field.Type, "select", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(value) &&
                !field.Options.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                errors.Add($"Configuration value for {FriendlyConfigLabel(field)} must be one of: {string.Join(", ", field.Options)}.");
            }
        }

        return errors;
    }

    private static string NormalizeConfigValue(Dramenex.ServiceCatalog.ModuleConfigField field, string? value)
    {
        // Only the words true, 1, yes and on, in any case, count as checked; null or anything else
        // becomes "false".
        if (string.Equals(field.Type, "checkbox", StringComparison.OrdinalIgnoreCase))
        {
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "on", StringComparison.OrdinalIgnoreCase)
                ? "true"
                : "false";
        }

        // Non-checkbox values are trimmed, and null becomes an empty string.
        return value?.Trim() ?? "";
    }

    private static string FriendlyConfigLabel(Dramenex.ServiceCatalog.ModuleConfigField field) =>
        string.IsNullOrWhiteSpace(field.Label) ? field.Key : field.Label;
}
