/*
 * Holds the state for one editor-schemas run: a build store made from a storage name, its doctor
 * and CLI stores, an ordinal file map and a list of invocations. Run passes this instance to
 * DramenexExtEditorSchemas.Run.
 */
using System.Collections.Generic;

namespace Dramenex.Contracts.Extensions
{
    public sealed class DramenexExtEditorSchemasStore
    {
        public DramenexExtEditorSchemasStore(string? storage = null)
        {
            Storage = storage ?? "brokered-memory";
            // Storage is defaulted first, so CreateStore never receives null.
            Build = DramenexExtBuild.CreateStore(Storage);
            Doctor = Build.Doctor;
            Cli = Build.Cli;
            // Ordinal keys: "A.json" and "a.json" are distinct entries.
            Files = new Dictionary<string, string>(global::System.StringComparer.Ordinal);
        }

        public string Storage { get; }
        public List<(string Status, bool RequiredOk, string Command, int Count, bool Replaced)> Invocations { get; } = new();
        public DramenexExtBuildStore Build { get; }
        public DramenexExtDoctorCheckStore Doctor { get; }
        public DramenexExtCliStore Cli { get; }
        public Dictionary<string, string> Files { get; }

        /// <summary>
        /// Forwards to Cli, so no separate copy exists.
        /// </summary>
        public bool TelemetryOptIn { get => Cli.TelemetryOptIn; set => Cli.TelemetryOptIn = value; }

        public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null) => DramenexExtEditorSchemas.Run(this, argv, cancelled, contractVersion);
    }
}
