using System.Collections;
using Dramenex.Daemon.Configuration;
using Microsoft.Extensions.Configuration;

namespace Dramenex.Code.Server;

/// <summary>
/// Configuration sources for the daemon that runs inside the cell: the "Dramenex" section of
/// &lt;home&gt;/config.json, then the Dramenex__* environment entries again, so that the
/// environment still wins over the file that is added after the builder's own sources.
/// </summary>
internal static class CellDramenexOptionsConfiguration
{
    private const string EnvironmentPrefix = DramenexOptions.SectionName + "__";

    public static void AddSources(IConfigurationBuilder configuration, IDictionary environment)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(environment);
        configuration.AddDramenexHomeConfig();

        var overrides = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (DictionaryEntry entry in environment)
        {
            if (entry.Key is not string key
                || !key.StartsWith(EnvironmentPrefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            overrides[key.Replace("__", ConfigurationPath.KeyDelimiter, StringComparison.Ordinal)] = entry.Value?.ToString();
        }

        if (overrides.Count > 0)
        {
            configuration.AddInMemoryCollection(overrides);
        }
    }
}
