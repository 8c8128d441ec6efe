/*
 * Immutable result of admitting a workbench launch: an outcome flag and code, plus the reserved
 * session and original revision.
 */
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.Code.Server;

internal sealed record WorkbenchLaunchAdmission(
    bool Ok,
    string Code,
    BundledLocalDataStore.ReservedSession Reservation,
    ProjectIntelligenceWorkItemRevision Original,
    bool Replayed,
    string OperationKey,
    WorkbenchLaunchSnapshot? Snapshot = null);
