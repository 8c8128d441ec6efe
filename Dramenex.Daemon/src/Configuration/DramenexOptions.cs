using System;

namespace Dramenex.Daemon.Configuration;

/// <summary>
/// Typed configuration for Dramenex runtime components.
/// </summary>
public sealed class DramenexOptions
{
    public const string SectionName = "Dramenex";

    /// <summary>
    /// Publicly reachable <c>http://…:13040</c> URL of this embedded Dramenex Server (scene GraphQL,
    /// staging, chat, join-request webhooks). The daemon process always probes and syncs against
    /// <see cref="ServerUrl"/> (loopback). When empty, Dramenex boot sync uses <see cref="ServerUrl"/>.
    /// Set explicitly when binding loopback and fronting a LAN URL.
    /// </summary>
    public string? PublicServerUrl { get; set; }

    /// <summary>Base URL for lanvedor-mcp memory endpoints (defaults to Dramenex server).</summary>
    public string? LanvedorMcpMemoryUrl { get; set; }

    /// <summary>
    /// Fixed relay server URL (advanced/overlay networks only).
    /// When <see cref="AlwaysUseRelay"/> is true, this URL is used for Dramenex and join-request flows.
    /// </summary>
    public string? RelayServerUrl { get; set; }

    /// <summary>
    /// When true, Dramenex uses <see cref="RelayServerUrl"/> instead of
    /// <see cref="ServerUrl"/> for local runtime and relay operations.
    ///
    /// This is intended for overlay/VPN-style deployments where peers coordinate
    /// through a different embedded Dramenex runtime.
    /// </summary>
    public bool AlwaysUseRelay { get; set; }

    /// <summary>
    /// Bundled Dramenex loopback install: pairing/setup use localhost instead of generic Home/HomeBase
    /// placeholders. Has no effect when bound to non-loopback URLs.
    /// </summary>
    public bool BundledLocalMode { get; set; }

    /// <summary>
    /// When true, Dramenex Platform Services run in a separate <c>dramenex-ps</c> process; Dramenex omits
    /// in-process AI/GitHub hosted services. When false (default), Dramenex starts those services in-process
    /// during the migration window.
    /// </summary>
    public bool PlatformServicesExternal { get; set; }

    /// <summary>True when relay mode is on and a relay URL is configured.</summary>
    public bool UsesRelayServer => AlwaysUseRelay && !string.IsNullOrWhiteSpace(RelayServerUrl);

    /// <summary>
    /// Trimmed server URL the runtime should use: <see cref="RelayServerUrl"/> when
    /// <see cref="UsesRelayServer"/> is true, otherwise <see cref="ServerUrl"/>.
    /// </summary>
    public string EffectiveServerUrl => UsesRelayServer ? RelayServerUrl!.Trim() : ServerUrl.Trim();

    /// <summary>
    /// Base URL for server-owned CLIProxyAPI credential conversion, for example
    /// <c>http://localhost:8317/main</c>. Dramenex sends proxy routing only; model traffic remains
    /// with workspace/admin components.
    /// </summary>
    public string CliProxyBaseUrl { get; set; } = "";

    /// <summary>
    /// Bearer key for the local CLIProxyAPI instance, when required. API keys are never
    /// written to daemon state; pass through configuration/secret injection only.
    /// </summary>
    public string? CliProxyApiKey { get; set; }

    /// <summary>Loopback HTTP port available in bundled connect and AppOS host modes.</summary>
    public int DaemonLoopbackApiPort { get; set; } = 6090;

    /// <summary>
    /// URL of the Dramenex server the daemon talks to. Defaults to the embedded
    /// loopback server. Use this to override with an external URL captured
    /// from ngrok, localtunnel, or another tunnel service.
    /// </summary>
    public string ServerUrl { get; set; } = "http://127.0.0.1:13040";

    /// <summary>
    /// When true, automatically expose the embedded Dramenex Server through a
    /// public relay in addition to the kept-alive reverse tunnel that runs by
    /// default. Prefer the <c>localhost:6090/config/caster</c> control for
    /// toggling at runtime. Default is false.
    /// </summary>
    public bool ScreenServerEnabled { get; set; }

    /// <summary>
    /// When true, the embedded Dramenex Server is reachable from 127.0.0.1 only
    /// (in addition to the anyrelay transport, advertised as
    /// <c>http://localhost:&lt;ScreenServerPort&gt;</c>). When false, the
    /// server binds 0.0.0.0; the device firewall (PolicyTCPDeviceHost)
    /// still only allows inbound from localhost / LAN, and the browser
    /// access route opens an additional <c>http://&lt;lan-ip&gt;:13040</c>
    /// listener so phones on the LAN can connect.
    /// </summary>
    public bool ScreenServerLoopbackOnly { get; set; }

    /// <summary>TCP port the embedded Dramenex Server listens on.</summary>
    public int ScreenServerPort { get; set; } = 6080;

    /// <summary>
    /// Reserved runtime setting. Audio capture is disabled and no media bytes are carried by the
    /// WebRTC screen/control transport.
    /// </summary>
    public bool ScreenServerCaptureAudio { get; set; } = true;

    /// <summary>
    /// Reserved compatibility setting. Audio ingest is disabled and no media bytes are carried by
    /// the WebRTC screen/control transport.
    /// </summary>
    public bool ScreenServerAudioIngest { get; set; }

    /// <summary>
    /// Daemon-to-host live monitor stream: proxies hostd on the loopback control
    /// plane (or an explicit <c>BrowserAPI:StreamingIngestUrl</c>) together with
    /// hostd's <c>browser_stream</c> / <c>hostd_bridge</c> capability advertisement.
    /// Optional hostd TCP frame ingest (<c>:13031</c>) stays off so the existing
    /// <c>:6090/v1/sessions/*/browser/frame-stream</c> route keeps media on the
    /// session WebSocket (Pion server data channel).
    /// </summary>
    public bool ScreenServerStreamingEnabled { get; set; }

    /// <summary>Desired frame rate for host preview streaming.</summary>
    public int ScreenServerStreamingFps { get; set; } = 15;

    /// <summary>Desired PNG quality (0-9 on Linux, devicehost maps to hostd).</summary>
    public int ScreenServerStreamingQuality { get; set; } = 5;

    /// <summary>
    /// Base URL of the public Dramenex service that proxies host-host
    /// portcasting registration / lookup. Empty disables online portcasting.
    /// Override for self-hosted deployments.
    /// </summary>
    public string WebappUrl { get; set; } = "https://webapp.example";

    /// <summary>
    /// When true, installs the Dramenex memory MCP stdio server; when false, removes it.
    /// </summary>
    public bool LanvedorMcpMemoryEnabled { get; set; } = true;

    /// <summary>
    /// Polling interval for the live view "I am alive" heartbeat callback to dramenex-server,
    /// and the TCP device-host auth reconciliation re-POST. Defaults to 20 seconds: frequent
    /// enough to guard against memory loss between localclient telemetry events, but well
    /// below typical 30s Cloudflare idle-socket timeouts so heartbeat POSTs reuse the warm
    /// pooled connection instead of opening fresh TCP+TLS each cycle.
    /// </summary>
    public TimeSpan MachineAliveInterval { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Polling interval for the session-scoped "I am alive" heartbeat callback to dramenex-server.
    /// </summary>
    public TimeSpan SessionAliveInterval { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Force the polling fallback even on a LAN. Useful when the local network
    /// has WebSocket issues (antivirus block, proxy strip); it's also the debug
    /// flag to compare tunnel vs polling from the Dramenex UI's Connections tab.
    /// </summary>
    public bool ForcePolling { get; set; }

    /// <summary>
    /// Per-launch home directory override. When null, Dramenex derives its
    /// home from <c>DRAMENEX_HOME_DIR</c> and otherwise defaults to
    /// <c>~/.dramenex</c> (see <see cref="DramenexPaths.Resolve"/>). Expose this
    /// on the Dramenex process command line as <c>--home-dir &lt;path&gt;</c>
    /// to run multiple isolated Dramenex instances on one machine — e.g. a
    /// production instance on <c>~/.dramenex</c> and a local testing instance
    /// with <c>--home-dir ~/.dramenex-local</c>. Tilde (<c>~</c>) and environment
    /// variables are expanded via <see cref="DramenexPaths.ExpandUserPath"/>.
    /// </summary>
    public string? HomeDir { get; set; }

    /// <summary>
    /// Dramenex account id synced from the server into <c>settings.json</c>
    /// (<c>machineMembershipAccountId</c>) for display and headless fallbacks in CodeAgent host tools.
    /// Never written by hand in new installs; populated on server boot and first link.
    /// </summary>
    public string? MachineMembershipAccountId { get; set; }
}
