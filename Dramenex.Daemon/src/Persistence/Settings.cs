using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Persistence;

// Minimal settings.json model. Only fields that must survive daemon restarts across
// versions live here; everything else is persisted in its own state file.
public sealed class Settings
{
    public const int SupportedSchemaVersion = 2;

    /// <summary>
    /// A file without schemaVersion keeps this initializer, so it reads as version 2.
    /// </summary>
    public int SchemaVersion { get; set; } = SupportedSchemaVersion;

    public bool OnboardingCompleted { get; set; }

    public string? MachineId { get; set; }

    /// <summary>
    /// Null nullable fields are left out of the file on write.
    /// </summary>
    public bool? MachineIdConfirmedByServer { get; set; }

    public bool? DaemonAutoStartWhenRunningHappy { get; set; }

    // Unknown fields round-trip through a dictionary so a daemon running an
    // older build cannot silently drop fields written by a newer one.
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? Extensions { get; set; }
}
