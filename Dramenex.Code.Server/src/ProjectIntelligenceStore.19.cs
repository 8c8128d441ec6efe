namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceStore
{
}
