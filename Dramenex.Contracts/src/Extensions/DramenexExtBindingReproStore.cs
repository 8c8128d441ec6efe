/*
 * Holds the state for one binding-reproduction session: an ordinal file map, a list of invocation
 * records, a CLI store built from the storage name, optional language stores, a toolchain
 * availability map and the most recent package values. Run hands this whole instance to
 * DramenexExtBindingRepro.Run.
 */
using System.Collections.Immutable;
using System.Net.Mail;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;

namespace Dramenex.Contracts.Extensions
{
    public sealed class DramenexExtBindingReproStore
    {
        /// <summary>
        /// Keys compare ordinally, so "A.rs" and "a.rs" are separate entries.
        /// </summary>
        public Dictionary<string, string> Files { get; } = new(StringComparer.Ordinal);
        public List<(string Stage, bool Ok, string Kind, int ExitCode, bool Deterministic)> Invocations { get; } = [];
        /// <summary>
        /// Storage must be assigned before Cli, because CreateStore reads it. A null argument
        /// becomes "brokered-memory", and all five toolchain entries start as false.
        /// </summary>
        public DramenexExtBindingReproStore(string? storage = null) { Storage = storage ?? "brokered-memory"; Cli = DramenexExtCli.CreateStore(Storage); Toolchain = new(StringComparer.Ordinal) { ["cargo"] = false, ["python"] = false, ["rustc"] = false, ["tinygo"] = false, ["witBindgen"] = false }; }
        public string Storage { get; }
        public DramenexExtCliStore Cli { get; }
        public DramenexExtRustSdkStore? Rust { get; set; }
        public DramenexExtPythonPreviewStore? Python { get; set; }
        public DramenexExtGoSupportStore? Go { get; set; }
        public Dictionary<string, bool> Toolchain { get; }
        public string? LastPackageId { get; set; }
        public string? LastDigest { get; set; }
        public string? LastSource { get; set; }
        public string? LastProfile { get; set; }
        public string? LastKind { get; set; }
        public string? LastRoot { get; set; }
        public bool TelemetryOptIn { get; set; }
        /// <summary>
        /// Passes this store along with the arguments, so the delegated call can act on its state.
        /// </summary>
        public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null) => DramenexExtBindingRepro.Run(this, argv, cancelled, contractVersion);
    }
}
