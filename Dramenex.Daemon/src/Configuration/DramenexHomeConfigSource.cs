using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace Dramenex.Daemon.Configuration;

/// <summary>
/// Configuration source that reads <c>Dramenex:*</c> keys from the persistent
/// <c>~/.dramenex/config.json</c> file. Top-level JSON keys map directly onto
/// the <c>Dramenex</c> section, mirroring the schema written by
/// <c>localhost:6090/config/caster</c> so operators can hand-edit it.
/// </summary>
public sealed class DramenexHomeConfigSource : IConfigurationSource
{
    private readonly string _path;

    public DramenexHomeConfigSource(string? overridePath = null)
    {
        _path = overridePath ?? DefaultPath();
    }

    /// <summary>Resolved absolute path to the source file.</summary>
    public string Path => _path;

    public IConfigurationProvider Build(IConfigurationBuilder builder) => new DramenexHomeConfigProvider(_path);

    /// <summary>
    /// A blank DRAMENEX_HOME_DIR counts as unset here and falls back to ~/.dramenex. The directory
    /// is never created, and a missing file just yields an empty section.
    /// </summary>
    public static string DefaultPath()
    {
        var dir = Environment.GetEnvironmentVariable("DRAMENEX_HOME_DIR");
        if (string.IsNullOrWhiteSpace(dir))
        {
            dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dramenex");
        }
        else
        {
            // Only ~ and %VAR% are expanded. A relative result is not rejected here, so
            // File.Exists resolves it against the process's current directory.
            dir = DramenexPaths.ExpandUserPath(dir);
        }
        return System.IO.Path.Combine(dir, "config.json");
    }
}

internal sealed class DramenexHomeConfigProvider : ConfigurationProvider
{
    private readonly string _path;

    public DramenexHomeConfigProvider(string path) => _path = path;

    public override void Load() => Data = LoadData(_path);

    internal static IDictionary<string, string?> LoadData(string path)
    {
        // Keys compare case-insensitively, like configuration keys. If the file has "serverUrl"
        // and "ServerUrl", the later one wins.
        var data = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path))
        {
            return data;
        }

        try
        {
            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json))
            {
                return data;
            }

            // Default parse options reject comments and trailing commas. Either one throws
            // JsonException, and the whole file is then ignored.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return data;
            }

            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Only scalars survive, so nested objects and arrays are dropped. A JSON null adds
                // no key, which leaves any lower-priority source's value in effect.
                var value = FormatScalar(prop.Value);
                if (value is null)
                {
                    continue;
                }

                data[$"Dramenex:{prop.Name}"] = value;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Tolerate corrupt or unreadable config files. Callers see an
            // empty Dramenex section and fall back to defaults rather than
            // crashing bootstrap on a half-written config.json.
        }

        return data;
    }

    /// <summary>
    /// Numbers keep their raw text: 1.50 stays "1.50" and 20 becomes "20". Binding converts the
    /// string later.
    /// </summary>
    internal static string? FormatScalar(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Number => element.GetRawText(),
        JsonValueKind.Null => null,
        _ => null,
    };
}

/// <summary>
/// Extension helpers for registering the Dramenex home config source on a
/// configuration builder.
/// </summary>
public static class DramenexHomeConfigurationExtensions
{
    public static IConfigurationBuilder AddDramenexHomeConfig(this IConfigurationBuilder builder, string? overridePath = null)
    {
        ArgumentNullException.ThrowIfNull(builder);
        builder.Add(new DramenexHomeConfigSource(overridePath));
        return builder;
    }
}
