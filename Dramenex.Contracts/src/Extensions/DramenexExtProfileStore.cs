/*
 * Bundles the state of one profile session: one storage name shared by the CLI, inspect and dev
 * sub-stores, the default project table, a file map and an invocation log. Run passes the whole
 * store to the static profile runner.
 */
using System;
using System.Collections.Generic;

namespace Dramenex.Contracts.Extensions
{
    public sealed class ProfileProject
    {
        public string Id { get; set; } = "";
        public string Root { get; set; } = "";
        public string SupportTier { get; set; } = "declarative";
        /// <summary>
        /// Keys are compared ordinally, so paths differing only in case are separate entries.
        /// </summary>
        public Dictionary<string, string> Files { get; set; } = new(StringComparer.Ordinal);
    }

    public sealed class DramenexExtProfileStore
    {
        public DramenexExtProfileStore(string? storage = null)
        {
            // A null storage falls back to this name, and the same name is passed to every
            // sub-store.
            Storage = storage ?? "brokered-memory";
            Cli = DramenexExtCli.CreateStore(Storage);
            Inspect = DramenexExtInspect.CreateStore(Storage);
            Dev = DramenexExtDev.CreateStore(Storage);
            Projects = DramenexExtProfile.DefaultProjects();
            Files = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public string Storage { get; }
        public DramenexExtCliStore Cli { get; }
        public DramenexExtInspectStore Inspect { get; }
        public DramenexExtDevStore Dev { get; }
        public Dictionary<string, ProfileProject> Projects { get; }
        /// <summary>
        /// Starts empty, and nothing in this class adds to it.
        /// </summary>
        public List<(string Project, bool Dev, string Mode, int ExitCode, bool CallsGuestExec)> Invocations { get; } = new();
        public Dictionary<string, string> Files { get; }
        /// <summary>
        /// These three flags are constant false, whatever Run does.
        /// </summary>
        public bool ExecutedGuest => false;
        public bool Spawn => false;
        public bool LiveComponent => false;
        /// <summary>
        /// Has no backing field of its own; it reads and writes the CLI store's flag, so the two
        /// cannot diverge.
        /// </summary>
        public bool TelemetryOptIn { get => Cli.TelemetryOptIn; set => Cli.TelemetryOptIn = value; }

        /// <summary>
        /// Passes this store itself, so the runner works on the state held here.
        /// </summary>
        public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
            => DramenexExtProfile.Run(this, argv, cancelled, contractVersion);
    }
}
