using System.Collections.Concurrent;
using System.Net.Http.Json;
using Dramenex.Crypto;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;
using Microsoft.Extensions.Options;
using Sodium;

namespace Dramenex.Daemon.Tunnel;

/// <summary>
/// Serves the daemon's loopback API to the account's paired devices: it joins the account's
/// paired signaling room (keys derived from the account content key) and, for each paired
/// client peer that announces its exchange key, bridges a protected channel to the loopback API.
/// </summary>
public sealed class PairedProtectedTunnelHostedService : BackgroundService
{
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(30);
    private readonly ServerAuthTokenSource _credentials;
    private readonly SettingsStore _settings;
    private readonly IHttpClientFactory _httpFactory;
    private readonly IOptions<DramenexOptions> _options;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<PairedProtectedTunnelHostedService> _logger;

    public PairedProtectedTunnelHostedService(
        ServerAuthTokenSource credentials,
        SettingsStore settings,
        IHttpClientFactory httpFactory,
        IOptions<DramenexOptions> options,
        ILoggerFactory loggerFactory)
    {
        _credentials = credentials;
        _settings = settings;
        _httpFactory = httpFactory;
        _options = options;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<PairedProtectedTunnelHostedService>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await ServeRoomAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "Paired tunnel room left.");
            }
            await Task.Delay(RetryInterval, stoppingToken).ConfigureAwait(false);
        }
    }

    private async Task ServeRoomAsync(CancellationToken ct)
    {
        var credentials = await _credentials.GetCredentialsAsync(ct).ConfigureAwait(false);
        var machineId = (await _settings.ReadAsync(ct).ConfigureAwait(false)).MachineId;
        // Pairing needs the account content key and the machine's signing and exchange keys.
        if (credentials?.AccountContentKey is not { Length: > 0 } accountKey
            || credentials.MachineSigningSeed is not { Length: 32 } signingSeed
            || credentials.MachineExchangePrivateKey is not { Length: 32 } exchangePrivateKey
            || string.IsNullOrWhiteSpace(machineId))
        {
            return;
        }
        var capabilities = await _httpFactory.CreateClient(nameof(PairedProtectedTunnelHostedService))
            .GetFromJsonAsync<ServerCapabilities>(_options.Value.EffectiveServerUrl.TrimEnd('/') + "/v3/capabilities", ct)
            .ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(capabilities?.PairedTransportEndpoint) || string.IsNullOrWhiteSpace(capabilities.ServerIdentity))
        {
            return;
        }

        await using var signaling = new PairedAccountSignalingClient(
            accountKey, machineId, ScalarMult.Base(exchangePrivateKey), signingSeed,
            capabilities.PairedTransportEndpoint, _loggerFactory.CreateLogger<PairedAccountSignalingClient>());
        var channels = new ConcurrentDictionary<string, (ProtectedTunnelChannel Channel, TunnelBridge Bridge)>(StringComparer.Ordinal);
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        signaling.OnClosed += _ => closed.TrySetResult();
        await signaling.ConnectAsync(ct).ConfigureAwait(false);
        var iceServers = await signaling.GetIceServersAsync(_httpFactory.CreateClient(nameof(PairedProtectedTunnelHostedService)), ct).ConfigureAwait(false);
        await using var peer = new TunnelPeer(signaling, logger: _loggerFactory.CreateLogger<TunnelPeer>(), iceServers: iceServers);
        signaling.OnPeers += peers =>
        {
            foreach (var client in peers.Where(p => p.KeyExchangePublicKey is not null && p.DeviceId != machineId && !channels.ContainsKey(p.DeviceId)))
            {
                try
                {
                    var binding = new ProtectedTunnelBinding(
                        capabilities.ServerIdentity!, signaling.AccountPublicKeyB64Url, client.ClientDeviceId, machineId,
                        client.DeviceId, machineId, long.MaxValue, client.Capabilities);
                    var channel = new ProtectedTunnelChannel(
                        peer, binding, exchangePrivateKey, Base64Codec.DecodeUrl(client.KeyExchangePublicKey!));
                    channel.Activate();
                    var bridge = TunnelBridge.CreateProtected(
                        channel,
                        new Uri($"http://127.0.0.1:{_options.Value.DaemonLoopbackApiPort}/"),
                        () => _httpFactory.CreateClient(nameof(PairedProtectedTunnelHostedService)),
                        _loggerFactory.CreateLogger<TunnelBridge>());
                    channels[client.DeviceId] = (channel, bridge);
                }
                catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidOperationException)
                {
                    _logger.LogWarning(ex, "Paired peer {DeviceId} was refused.", client.DeviceId);
                }
            }
        };
        try
        {
            await closed.Task.WaitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            foreach (var (channel, bridge) in channels.Values)
            {
                await bridge.DisposeAsync().ConfigureAwait(false);
                await channel.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private sealed record ServerCapabilities(string? ServerIdentity, string? PairedTransportEndpoint);
}
