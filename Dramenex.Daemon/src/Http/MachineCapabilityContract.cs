/*
 * Assembles the machine snapshot the daemon reports: identity, daemon status, transport details,
 * active session count and a fixed list of capabilities, each flagged available or not. Build
 * reads everything from a MachineCapabilityInputs value and fills platform, architecture and host
 * from the running machine when the input leaves them null. Availability comes from the resolved
 * platform and input flags: on android many capabilities are off, screen entries follow
 * ScreenServerEnabled, and media entries also require the ffmpeg check. The result is an anonymous
 * object tree.
 */
using System.Runtime.InteropServices;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Audio;

namespace Dramenex.Daemon.Http;

/// <summary>
/// The machine contract: identity, daemon state, transport and the capability set this daemon
/// advertises, projected from a [MachineCapabilityInputs] value.
/// </summary>
public static class MachineCapabilityContract
{
    /// <summary>
    /// Written into every snapshot's version field.
    /// </summary>
    public const string Version = "dramenex.machine.v1";

    /// <summary>
    /// Builds the whole machine snapshot from an explicit input value; platform, host and
    /// architecture fall back to the current machine when the input leaves them unset.
    /// </summary>
    public static object Build(MachineCapabilityInputs input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // An explicit Platform takes precedence over the android build check, because
        // ResolveDefaultOperatingSystem runs only when Platform is null.
        var os = input.Platform ?? ResolveDefaultOperatingSystem();
        // Case-insensitive, so "Android" also turns off the android-gated capabilities.
        var isAndroid = string.Equals(os, "android", StringComparison.OrdinalIgnoreCase);
        // Media needs non-android, an enabled screen server and ffmpeg. Because of
        // short-circuiting, FfmpegPlatformResolver is only queried when the first two conditions
        // hold.
        var isMediaAvailable = !isAndroid && input.ScreenServerEnabled && FfmpegPlatformResolver.IsFfmpegAvailable();
        // Array order is output order, and every entry is listed even when unavailable, with
        // available set to false. Entries passing true are advertised on every platform.
        var list = new object[]
        {
            Cap("session.spawn", "loopback-http", "create", "Spawn a code-agent session", true),
            Cap("session.run",   "loopback-http", "invoke", "Push a turn into a running session", true),
            Cap("session.abort", "loopback-http", "abort", "Abort a running session turn", true),
            Cap("session.permission", "loopback-http", "answer", "Answer a permission prompt", true),
            Cap("session.checkpoint", "loopback-http", "manage", "List/save/revert session checkpoints", true),
            Cap("session.mcp", "loopback-http", "query", "Inspect/test MCP servers for a session", !isAndroid),
            Cap("workspace.memory-pack", "loopback-http", "manage", "Read/write the workspace memory pack", true),
            Cap("workflow.run", "loopback-http", "invoke", "Start, resume and steer workflow runs", true),
            Cap("command.run", "machine-rpc", "invoke", "Run a shell command in a workspace cwd", true),
            Cap("pty.session", "machine-rpc", "manage", "Open and control a streaming terminal session", input.PtyAvailable),
            Cap("filesystem.list", "machine-rpc", "read", "List a directory", true),
            Cap("filesystem.tree", "machine-rpc", "read", "Read a directory tree", true),
            Cap("filesystem.read", "machine-rpc", "read", "Read a file", true),
            Cap("filesystem.write", "machine-rpc", "write", "Write a file", true),
            Cap("filesystem.search", "machine-rpc", "read", "Search files with ripgrep", true),
            Cap("filesystem.watch", "machine-rpc", "watch", "Watch filesystem changes", !isAndroid),
            Cap("screen.capture", "machine-rpc", "read", "Capture and stream the desktop", !isAndroid && input.ScreenServerEnabled),
            Cap("screen.input",   "machine-rpc", "invoke", "Inject pointer input into a stream", !isAndroid && input.ScreenServerEnabled),
            Cap("screen.key",     "machine-rpc", "invoke", "Inject keyboard input into a stream", !isAndroid && input.ScreenServerEnabled),
            Cap("screen.scroll",  "machine-rpc", "invoke", "Inject scroll input into a stream", !isAndroid && input.ScreenServerEnabled),
            Cap("screen.navigate", "machine-rpc", "invoke", "Navigate a streamed browser via keys", !isAndroid && input.ScreenServerEnabled),
            Cap("browser.session", "machine-rpc", "manage", "Create and inspect a Dramenex-owned browser session", !isAndroid),
            Cap("browser.view", "machine-rpc", "read", "View a Dramenex-owned browser tab", !isAndroid),
            Cap("browser.control", "machine-rpc", "invoke", "Control a Dramenex-owned browser tab", !isAndroid),
            Cap("native.apps.list", "machine-rpc", "read", "List launchable native desktop apps", !isAndroid),
            Cap("native.apps.launch", "machine-rpc", "invoke", "Launch a native desktop app", !isAndroid),
            Cap("media.camera", "machine-rpc", "read", "Capture and stream camera video", isMediaAvailable),
            Cap("media.mic", "machine-rpc", "read", "Capture and stream microphone audio", isMediaAvailable),
            Cap("media.audio.record", "machine-rpc", "write", "Record microphone audio to a file", isMediaAvailable),
            Cap("net.proxy", "machine-rpc", "fetch", "Perform a brokered outbound HTTP request", !isAndroid),
        };

        return new
        {
            version = Version,
            machine = new
            {
                id = input.MachineId,
                confirmedByServer = input.ConfirmedByServer,
                host = input.Host ?? SafeHostName(),
                platform = os,
                arch = input.Arch ?? ResolveDefaultArchitecture(),
                daemonVersion = input.DaemonVersion,
            },
            daemon = new
            {
                status = "running",
                authenticated = input.Authenticated,
                connectedToServer = input.ConnectedToServer ?? !string.IsNullOrWhiteSpace(input.ServerUrl),
                usingRelay = input.UsingRelay,
            },
            transport = new
            {
                serverUrl = input.ServerUrl,
                daemonLoopbackApiPort = input.DaemonLoopbackApiPort,
                daemonHome = input.HomeDir,
            },
            runtime = new
            {
                activeSessions = input.ActiveSessions,
            },
            capabilities = list,
            extensions = new Dictionary<string, object?>(),
        };
    }

    /// <summary>
    /// Each capability becomes an anonymous object with id, transport, verb, label and available
    /// members.
    /// </summary>
    private static object Cap(string id, string transport, string verb, string label, bool available) =>
        new { id, transport, verb, label, available };

    /// <summary>
    /// The android flag is checked before the OS checks, so it wins over the host OS. Anything
    /// other than Windows, Linux or macOS reports "unknown".
    /// </summary>
    private static string ResolveDefaultOperatingSystem()
    {
        if (AndroidTarget.IsEnabled)
        {
            return "android";
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) { return "windows"; }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) { return "linux"; }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) { return "macos"; }
        return "unknown";
    }

    /// <summary>
    /// Known architectures map to short names; any other value falls back to its enum name
    /// lower-cased, so Architecture.Wasm gives "wasm".
    /// </summary>
    private static string ResolveDefaultArchitecture()
    {
        var arch = RuntimeInformation.OSArchitecture;
        return arch switch
        {
            Architecture.X64 => "x64",
            Architecture.X86 => "x86",
            Architecture.Arm64 => "arm64",
            Architecture.Arm => "arm",
            _ => arch.ToString().ToLowerInvariant(),
        };
    }

    /// <summary>
    /// Returns "unknown" when reading the machine name throws.
    /// </summary>
    private static string SafeHostName()
    {
        try { return Environment.MachineName; } catch { return "unknown"; }
    }
}
