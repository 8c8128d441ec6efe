/*
 * Defines six application profile identifiers as string constants: legacy compatibility, daemon,
 * workflow designer, platform, extension host and workflow runtime.
 */
namespace Dramenex.Auth;

public static class ApplicationProfiles
{
    public const string LegacyCompatibility = "legacy-compatibility";
    public const string Daemon = "daemon";
    public const string WorkflowDesigner = "workflow-designer";
    public const string Platform = "platform";
    public const string ExtensionHost = "extension-host";
    public const string WorkflowRuntime = "workflow-runtime";
}
