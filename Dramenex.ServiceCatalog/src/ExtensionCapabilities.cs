using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Well-known capability identifiers. These are adopted names, so string constants suffice;
/// the set is closed and versioned with the runtime (DESIGN §5.3). An unknown capability is
/// rejected at consent time rather than silently granted.
/// </summary>
public static class ExtensionCapabilities
{
    // Filesystem.
    public const string FilesystemWorkspaceRead = "filesystem.workspace.read";
    public const string FilesystemWorkspaceWrite = "filesystem.workspace.write";
    /// <summary>Absolute read — always scoped by an approvedAbsolute grant (I16).</summary>
    public const string FilesystemAbsoluteRead = "filesystem.absolute.read";
    /// <summary>
    /// Both absolute capabilities fold into the same machine verbs as their workspace counterparts
    /// ("filesystem.read" and "filesystem.write"). ValidateGrant insists on an approvedAbsolute
    /// scope for them.
    /// </summary>
    public const string FilesystemAbsoluteWrite = "filesystem.absolute.write";
    public const string FilesystemSearch = "filesystem.search";

    // Terminal and command execution. Child processes inherit the sandbox (I19); there is no
    // unmediated host fork.
    public const string TerminalSession = "terminal.session";
    /// <summary>
    /// Unlike TerminalSession, this is not in the explicit-consent set. The two map to different
    /// machine verbs: "command.run" and "pty.session".
    /// </summary>
    public const string CommandRun = "command.run";

    // Native UI.
    public const string NotificationsCreate = "notifications.create";
    /// <summary>
    /// Its requires[] token uses "windows": ToRequiresToken gives
    /// "capability.dramenex.windows.control", not the derived "capability.dramenex.window.control".
    /// </summary>
    public const string WindowControl = "window.control";
    public const string TrayContribute = "tray.contribute";
    public const string ClipboardRead = "clipboard.read";
    public const string ClipboardWrite = "clipboard.write";
    public const string DialogWorkspace = "dialog.workspace";
    public const string DialogNative = "dialog.native";
    public const string AppBadge = "app.badge";
    public const string AppProgress = "app.progress";
    public const string StatusItem = "status.item";
    public const string CommandsRegister = "commands.register";
    public const string ContextMenusRegister = "contextMenus.register";
    public const string ShortcutsRegister = "shortcuts.register";
    public const string SettingsTabRegister = "settings.tab.register";
    /// <summary>
    /// Its RequiresTokenByCapability entry equals the derived
    /// "capability.dramenex.themes.contribute", so the table entry and the derivation agree.
    /// </summary>
    public const string ThemesContribute = "themes.contribute";

    // Storage and jobs.
    public const string StorageKv = "storage.kv";
    public const string StorageBlob = "storage.blob";
    public const string StorageDb = "storage.db";
    public const string JobsSchedule = "jobs.schedule";

    // Secrets and OAuth.
    public const string SecretsRead = "secrets.read";
    public const string SecretsWrite = "secrets.write";
    public const string OAuthStart = "oauth.start";
    // Media and devices (DESIGN §5.10). Like the secrets grants these require explicit consent
    // on top of the silent wasm:* manifest policy.
    public const string DeviceCamera = "device.camera";
    public const string DeviceMicrophone = "device.microphone";
    public const string MediaAudioRecord = "media.audio.record";
    public const string ScreenCapture = "screen.capture";
    /// <summary>Synthetic pointer/keyboard delivery — far broader than capture.</summary>
    public const string ScreenInput = "screen.input";
    /// <summary>Location is sensitive and never background-unconsented.</summary>
    public const string DeviceGeolocation = "device.geolocation";
    public const string DeviceContacts = "device.contacts";
    public const string DeviceCalendar = "device.calendar";
    public const string DeviceHaptics = "device.haptics";
    public const string DeviceNfc = "device.nfc";
    public const string DeviceBiometrics = "device.biometrics";
    public const string DevicePhotos = "device.photos";

    // Processes and native applications.
    public const string NativeAppsList = "native.apps.list";
    public const string NativeAppsLaunch = "native.apps.launch";

    // Network — always through the Runtime.Sandbox proxy; never a raw socket (I10).
    public const string NetworkFetch = "network.fetch";
    /// <summary>
    /// Only fetch folds into the machine verb "net.proxy"; websocket and download map to their own
    /// names. All three need explicit consent.
    /// </summary>
    public const string NetworkWebsocket = "network.websocket";
    public const string NetworkDownload = "network.download";

    // Agent integration.
    public const string AgentToolsRegister = "agent.tools.register";
    public const string AgentSkillsRegister = "agent.skills.register";
    public const string AgentMcpRegister = "agent.mcp.register";
    public const string AgentAdaptersRegister = "agent.adapters.register";
    public const string AgentSessionModels = "agent.session.models";
    /// <summary>
    /// Spawn and converse need explicit consent. Models and the register capabilities in this group
    /// do not.
    /// </summary>
    public const string AgentSessionSpawn = "agent.session.spawn";
    public const string AgentSessionConverse = "agent.session.converse";
    /// <summary>Share a desktop/screen link with an extension's own agent (DESIGN §5.8).</summary>
    public const string DesktopActivityShare = "desktop.activity.share";

    // Host surfaces (DESIGN §5.11): generic content providers, not IDE-specific APIs.
    public const string ShareTarget = "share.target";
    public const string ShareInvoke = "share.invoke";

    // Editor: read is the substrate existing intelligence extensions use; edit is the
    // consent-gated authoring path (DESIGN §5.11 / §12 #21).
    public const string EditorDocument = "editor.document";
    public const string EditorSelection = "editor.selection";
    /// <summary>
    /// Only edit is in the explicit-consent set. Document and selection are not.
    /// </summary>
    public const string EditorEdit = "editor.edit";

    // Developer platform (DESIGN §5.11): git/SCM, tasks, tests, printing.
    public const string ScmRead = "scm.read";
    public const string ScmWrite = "scm.write";
    public const string TasksRun = "tasks.run";
    public const string TestsRun = "tests.run";
    public const string PrintDocument = "print.document";

    // Memory and analytics views (memory is v1 read-only; its provider extensions come later).
    public const string MemoryRead = "memory.read";
    public const string MemorySearch = "memory.search";
    public const string AnalyticsRead = "analytics.read";

    // Session event subscription — the mechanism an agent-in-role uses to receive
    // cross-context messages (DESIGN §5.2). Manifest-only and scoped by
    // declaredTargets, so no per-use consent prompt.
    public const string SessionEventsSubscribe = "session.events.subscribe";

    /// <summary>
    /// Maps an approved extension permission/dependency name onto the machine's broad
    /// capability grant (MACHINE-CAPABILITIES.md). Every extension-side permission folds into
    /// exactly one of the machine's fixed verbs; an unlisted name resolves to unknown and is
    /// refused closed. Permissions with no machine analogue are governed by the catalog alone.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> MachineCapabilityByPermission =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["filesystem.workspace.read"] = "filesystem.read",
            ["filesystem.workspace.write"] = "filesystem.write",
            ["filesystem.absolute.read"] = "filesystem.read",
            ["filesystem.absolute.write"] = "filesystem.write",
            ["filesystem.search"] = "filesystem.search",
            ["terminal.session"] = "pty.session",
            ["command.run"] = "command.run",
            ["device.camera"] = "media.camera",
            ["device.microphone"] = "media.mic",
            ["media.audio.record"] = "media.audio.record",
            ["screen.capture"] = "screen.capture",
            ["screen.input"] = "screen.input",
            ["native.apps.list"] = "native.apps.list",
            ["native.apps.launch"] = "native.apps.launch",
            // All extension egress — App Host and native — rides the sandbox proxy.
            ["network.fetch"] = "net.proxy",
            ["network.websocket"] = "network.websocket",
            ["network.download"] = "network.download",
        };

    /// <summary>
    /// The canonical <c>requires[]</c> token for each capability whose identifier is neither
    /// already namespaced nor the generic <c>capability.dramenex.{id}</c> derivation. A
    /// capability family shares one host adapter backend named by its lead member, so every
    /// member spells the backend token. Unlisted capabilities derive
    /// <c>capability.dramenex.{id}</c> — the shape they were all designed against.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> RequiresTokenByCapability =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["notifications.create"] = "capability.dramenex.notifications.create",
            ["window.control"] = "capability.dramenex.windows.control",
            ["themes.contribute"] = "capability.dramenex.themes.contribute",
            ["settings.tab.register"] = "capability.dramenex.settings.tab.register",
            ["agent.tools.register"] = "capability.dramenex.agent.tools.register",
            ["agent.skills.register"] = "capability.dramenex.agent.skills.register",
            ["agent.mcp.register"] = "capability.dramenex.agent.mcp.register",
            ["agent.adapters.register"] = "capability.dramenex.agent.adapters.register",
            ["agent.session.models"] = "capability.dramenex.agent.session.models",
            ["agent.session.spawn"] = "capability.dramenex.agent.session.spawn",
            ["agent.session.converse"] = "capability.dramenex.agent.session.converse",
        };

    /// <summary>
    /// IsKnown accepts only names in this list. A constant declared above but left out here is
    /// refused as unknown.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        FilesystemWorkspaceRead, FilesystemWorkspaceWrite, FilesystemAbsoluteRead,
        FilesystemAbsoluteWrite, FilesystemSearch, TerminalSession, CommandRun,
        NotificationsCreate, WindowControl, TrayContribute, ClipboardRead, ClipboardWrite,
        DialogWorkspace, DialogNative, AppBadge, AppProgress, StatusItem, CommandsRegister,
        ContextMenusRegister, ShortcutsRegister, SettingsTabRegister, ThemesContribute,
        StorageKv, StorageBlob, StorageDb, JobsSchedule, SecretsRead, SecretsWrite, OAuthStart,
        DeviceCamera, DeviceMicrophone, MediaAudioRecord, ScreenCapture, ScreenInput,
        DeviceGeolocation, DeviceContacts, DeviceCalendar, DeviceHaptics, DeviceNfc,
        DeviceBiometrics, DevicePhotos, NativeAppsList, NativeAppsLaunch,
        NetworkFetch, NetworkWebsocket, NetworkDownload,
        AgentToolsRegister, AgentSkillsRegister, AgentMcpRegister, AgentAdaptersRegister,
        AgentSessionModels, AgentSessionSpawn, AgentSessionConverse, DesktopActivityShare,
        ShareTarget, ShareInvoke, EditorDocument, EditorSelection, EditorEdit, ScmRead, ScmWrite,
        TasksRun, TestsRun, PrintDocument,
        MemoryRead, MemorySearch, AnalyticsRead, SessionEventsSubscribe,
    ];

    /// <summary>
    /// This must stay below All. Static initializers run in textual order, and a null All would
    /// make this constructor throw when the type loads. Matching ignores case, so "Clipboard.Read"
    /// counts as known.
    /// </summary>
    private static readonly HashSet<string> KnownSet =
        new(All, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null, empty and whitespace names are never known.
    /// </summary>
    public static bool IsKnown(string capability) =>
        !string.IsNullOrWhiteSpace(capability) && KnownSet.Contains(capability);

    /// <summary>
    /// This looks only at the explicit-consent set and ignores case. An unknown name returns false
    /// here, so this does not reject it; IsKnown does.
    /// </summary>
    public static bool RequiresExplicitGrant(string capability) =>
        RequiresExplicitGrantSet.Contains(capability);

    /// <summary>
    /// The capability token an extension must declare in <c>requires[]</c> to reach an
    /// adopted capability's host-adapter backend. Adopted names are not namespaced in the
    /// catalog, so the token is derived (<c>capability.dramenex.{id}</c>) except for the few
    /// that predate the contract. A reserved <c>capability.dramenex.*</c> name can never be
    /// projected by a third-party package (CapabilityProjector), so an unlisted capability
    /// must fail closed — never silently project as a vacuously-satisfied third-party token,
    /// which would grant access with no provider.
    /// </summary>
    public static string ToRequiresToken(string capability) =>
        RequiresTokenByCapability.TryGetValue(capability, out var token)
            ? token
            : "capability.dramenex." + capability;

    /// <summary>Runtime validation of grant records themselves.</summary>
    public static IReadOnlyList<string> ValidateGrant(CapabilityGrant grant)
    {
        // Every check runs and appends its problem, so all problems come back together. An empty
        // list means the grant passed.
        var problems = new List<string>();
        // A name passes if either this closed list or the catalog permission check accepts it.
        if (!IsKnown(grant.Capability) &&
            !Dramenex.Contracts.Extensions.ExtensionPermissionReconsent.IsCatalogPermission(grant.Capability))
            problems.Add($"Unknown capability '{grant.Capability}'.");
        // String switch matching is ordinal and case-sensitive, unlike capability names, so
        // "Workspace" lands in default. A null Kind also lands in default.
        switch (grant.Scope.Kind)
        {
            // These kinds do not look at MachineIds or Roots, even when they are set.
            case "workspace" or "session":
                break;
            case "machine":
                // Both a null list and an empty list fail this pattern.
                if (grant.Scope.MachineIds is not { Count: > 0 })
                    problems.Add("A 'machine' grant scope must list at least one machineId.");
                break;
            case "approvedAbsolute":
                // Null and empty Roots both fail. The absolute filesystem capabilities depend on
                // this list being present.
                if (grant.Scope.Roots is not { Count: > 0 })
                    problems.Add("An 'approvedAbsolute' grant scope must list at least one root.");
                break;
            default:
                problems.Add($"Unknown grant scope kind '{grant.Scope.Kind}'.");
                break;
        }

        // This runs after the scope switch. An absolute grant with an otherwise valid "machine"
        // scope still gets this problem.
        if (string.Equals(grant.Capability, FilesystemAbsoluteRead,
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(grant.Capability, FilesystemAbsoluteWrite,
                StringComparison.OrdinalIgnoreCase))
        {
            // The comparison is case-sensitive, like the switch above.
            if (grant.Scope.Kind != "approvedAbsolute")
                problems.Add($"'{grant.Capability}' requires an 'approvedAbsolute' scope.");
        }

        var initiatedBy = grant.InitiatedBy;
        // A null or empty value passes unchecked. The allowed values are case-sensitive, so "User"
        // is reported.
        if (initiatedBy is { Length: > 0 } && initiatedBy is not ("user" or "agent" or "any"))
            problems.Add($"initiatedBy must be user, agent, or any (got '{initiatedBy}').");

        return problems;
    }

    /// <summary>
    /// Capabilities whose use requires explicit per-use user consent even when a grant
    /// exists (I16, DESIGN §5.3). These never resolve from the wasm:* manifest policy alone.
    /// </summary>
    private static readonly HashSet<string> RequiresExplicitGrantSet =
        new(
        [
            DeviceCamera, DeviceMicrophone, MediaAudioRecord, ScreenCapture, ScreenInput,
            TerminalSession, ClipboardRead, DialogNative,
            StorageBlob, StorageDb, SecretsRead, SecretsWrite, OAuthStart, NativeAppsLaunch,
            // Spawning and supervising one's own agent is chat-adjacent and never implied by
            // paired trust.
            AgentSessionSpawn, AgentSessionConverse,
            // devices: sensor data is high-sensitivity (DESIGN §5.10) — explicit consent on
            // top of the silent wasm:* policy, like every other sensitive grant.
            DeviceGeolocation, DeviceContacts, DeviceCalendar, DeviceHaptics, DeviceNfc,
            DeviceBiometrics, DevicePhotos,
            FilesystemAbsoluteRead, FilesystemAbsoluteWrite,
            NetworkFetch, NetworkWebsocket, NetworkDownload,
            // engaging the user at their desk (DESIGN §12 #21, share-with-my-agent)
            ShareInvoke, EditorEdit, ScmWrite,
            // build/test execution and printing (DESIGN §5.11) — always explicit.
            TasksRun, TestsRun, PrintDocument,
        ],
        StringComparer.OrdinalIgnoreCase);
}
