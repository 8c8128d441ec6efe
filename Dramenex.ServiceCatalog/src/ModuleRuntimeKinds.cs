/*
 * Lists the runtime kinds and host worlds a module may declare and answers membership questions
 * about them. A runtime string may carry extra text after a space. ParseKind keeps only the first
 * word, and IsRuntimeFree compares that word against the two kinds that have no native process.
 * IsSupported and IsWasmComponent work on the string as given instead.
 */
namespace Dramenex.ServiceCatalog;

public static class ModuleRuntimeKinds
{
    public const string WasmComponent = "wasm-component";
    
    /// <summary>Sandboxed browser-hosted micro-frontend (no native process).</summary>
    public const string SandboxedWeb = "sandboxed-web";
    /// <summary>Runtime-free declarative package (no native process).</summary>
    public const string RuntimeFree = "runtime-free";

    /// <summary>
    /// IsSupported matches against the whole string, ignoring case, so "Node" passes but "node
    /// extra" does not.
    /// </summary>
    public static readonly string[] Supported =
    [
        "dotnet",
        "node",
        "python",
        "native",
        "process",
        "http",
        "container",
        "go",
        "java",
        "ruby",
        WasmComponent,
        SandboxedWeb,
        RuntimeFree
    ];

    public static readonly string[] SupportedHostWorlds =
    [
        "dramenex:llm-provider-compat/provider-compat@3.0.0",
        "dramenex:llm-provider-async/provider-async@3.0.0",
        "dramenex:storage-provider-compat/provider-compat@3.0.0",
        "dramenex:storage-provider-async/provider-async@3.0.0",
        "event-compat",
        "tool-compat",
        "dramenex:contribution/contribution@1.0.0"
    ];

    public static bool IsSupported(string runtimeKind) =>
        !string.IsNullOrWhiteSpace(runtimeKind) &&
        Array.Exists(Supported, kind =>
            string.Equals(kind, runtimeKind, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// This is a prefix test, so any string beginning with "wasm-component", in any case, counts,
    /// including one with trailing text after a space.
    /// </summary>
    public static bool IsWasmComponent(string runtime) =>
        !string.IsNullOrWhiteSpace(runtime) &&
        runtime.StartsWith(WasmComponent, StringComparison.OrdinalIgnoreCase);

    public static bool IsRuntimeFree(string runtime) =>
        string.Equals(ParseKind(runtime ?? ""), SandboxedWeb, StringComparison.OrdinalIgnoreCase
        ) || string.Equals(ParseKind(runtime ?? ""), RuntimeFree, StringComparison.OrdinalIgnoreCase
        );

    /// <summary>
    /// A null or blank world counts as supported. Any other value must match an entry exactly,
    /// including case.
    /// </summary>
    public static bool IsSupportedWorld(string world) =>
        string.IsNullOrWhiteSpace(world) ||
        Array.Exists(SupportedHostWorlds, supported => string.Equals(supported, world, StringComparison.Ordinal));

    public static string ParseKind(string runtime)
    {
        if (string.IsNullOrWhiteSpace(runtime))
        {
            return "";
        }

        // For example, "python --flag" yields "python", and a string with no space is returned
        // whole.
        var idx = runtime.IndexOf(' ', StringComparison.Ordinal);
        return idx >= 0 ? runtime[..idx] : runtime;
    }
}
