namespace Dramenex.Code.Server;

/// <summary>
/// What kind of Markdown document a recorded artifact request names. The request carries it as
/// given; nothing in the server branches on it, so no kinds are named here yet.
/// </summary>
public enum ProjectIntelligenceMarkdownArtifactKind
{
}
