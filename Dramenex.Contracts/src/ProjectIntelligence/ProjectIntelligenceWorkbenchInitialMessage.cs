using System.Globalization;

namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>
/// The local id of the first user message the daemon posts into a workbench session, shared by the
/// daemon that posts it and the server that admits it: "daemon:workbench:{workItemId}:{revision}",
/// where revision is the reviewed work-item revision.
/// </summary>
public static class ProjectIntelligenceWorkbenchInitialMessage
{
    public const string LocalIdPrefix = "daemon:workbench:";

    public static string CreateLocalId(string workItemId, long reviewedRevision) =>
        LocalIdPrefix + workItemId + ":" + reviewedRevision.ToString(CultureInfo.InvariantCulture);
}
