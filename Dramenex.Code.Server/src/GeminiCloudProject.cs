/*
 * Record holding a project id and a display name.
 */
namespace Dramenex.Code.Server;

internal sealed record GeminiCloudProject(string ProjectId, string DisplayName);
