/*
 * Holds a storage string, a telemetry opt-in flag and a list of invocation records, and passes
 * itself with the arguments to DramenexExtCli.Run.
 */
using System.Collections.Generic;

namespace Dramenex.Contracts.Extensions
{
    public sealed class DramenexExtCliStore
    {
        public DramenexExtCliStore(string storage)
        { Storage = storage; Invocations = new List<(string, bool, string, int, bool)>(); }
        public string Storage { get; }
        public bool TelemetryOptIn { get; set; }
        /// <summary>
        /// The constructor creates this list empty; the property cannot be reassigned, but entries
        /// can still be added to the list.
        /// </summary>
        public List<(string name, bool gd, string contract, int dispatch, bool confirmed)> Invocations { get; }
        /// <summary>
        /// Hands this store to DramenexExtCli.Run; cancellation defaults to false and
        /// contractVersion to null.
        /// </summary>
        public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object contractVersion = null)
        { return DramenexExtCli.Run(this, argv, cancelled, contractVersion); }
    }
}
