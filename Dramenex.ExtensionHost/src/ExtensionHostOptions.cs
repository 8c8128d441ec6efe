using System;
using Dramenex.Extensions.Broker;

namespace Dramenex.ExtensionHost;

/// <summary>Host configuration. No secret value is ever accepted or logged.</summary>
public sealed class ExtensionHostOptions
{
  /// <summary>Path to the infrastructure-owned runner executable (never from a component).</summary>
  public required string HostExecutable { get; init; }
  /// <summary>Path to the component.</summary>
  public required string ComponentPath { get; init; }

  /// <summary>Expected lowercase <c>sha256:</c> component digest.</summary>
  public required string ComponentDigest { get; init; }

  /// <summary>Expected lowercase <c>sha256:</c> package digest supplied by the trusted loader.</summary>
  public string? PackageDigest { get; init; }

  /// <summary>Infrastructure-owned runner trust anchor and downgrade bounds.</summary>
  public RunnerTrustAnchor? RunnerTrust { get; init; }
  /// <summary>Forwards capability decisions and attributable lifecycle events to this sink.</summary>
  public IBrokerAuditSink? DispatcherAudit { get; init; }

  /// <summary>Durable generation-bound authorization checked after runner spawn and before each launch.</summary>
  public Func<System.Threading.CancellationToken, System.Threading.Tasks.Task>? ProcessStartAuthorization { get; init; }

  /// <summary>Trusted pinning cache. Component bytes are never redirected/substituted here.</summary>
  public string? CacheDirectory { get; init; }

  /// <summary>Exact v1 manifest contract under <see cref="ComponentPath"/> with an untrusted package id/version claim.</summary>
  public string? ManifestPath { get; init; }
  /// <summary>Unauthenticated external v1 claim; cannot select capabilities or redirect the fixed cache.</summary>
  public string PackageId { get; init; } = "spike.llm-echo";
  /// <summary>Unauthenticated external v1 claim; cannot select capabilities or redirect the fixed cache.</summary>
  public string PackageVersion { get; init; } = "0.1.0";

  /// <summary>Register/unregister idle-eviction quiet period.</summary>
  public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(2);

  /// <summary>Runner socket/pipe connection deadline.</summary>
  public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(10);

  /// <summary>Maximum spawned hosts across this dispatcher.</summary>
  public int MaxGlobalProcesses { get; init; } = 2;

  /// <summary>Maximum spawned hosts per package.</summary>
  public int MaxProcessesPerPackage { get; init; } = 1;

  /// <summary>Delay imposed before each re-launch window after an unplanned exit.</summary>
  public TimeSpan RestartBackoff { get; init; } = TimeSpan.FromMilliseconds(50);

  /// <summary>Bounded inbound invocation inbox.</summary>
  public int InvocationInboxBound { get; init; } = 16;
  /// <summary>Exclusive default authority bundle for every initialization invocation.</summary>
  public CapabilityBundle? DefaultBundle { get; init; }
  /// <summary>Local-only Clause-15 object for event/menu/extension-settings initialization. Never durable; missing authority denies without delivery.</summary>
  public InvokeContextMessage? DefaultInvokeContext { get; init; }

  /// <summary>Capability broker; defaults to a private broker without audit sink or stores.</summary>
  public IExtensionCapabilityBroker Broker { get; init; } = new ExtensionCapabilityBroker(null, null, null, null, null, null, null, null, null, null, null, null, null);
  /// <summary>
  /// This defaults to false, so raw protocol reads stay off unless a host sets it.
  /// </summary>
  public bool AllowRawProtocolReads { get; init; }

  /// <summary>Infrastructure adapter for runtime-gated native-service requests; denied by default.</summary>
  public INativeServiceBrokerDispatcher NativeServiceDispatcher { get; init; } = DenyAllNativeServiceBrokerDispatcher.Instance;

  /// <summary>Maximum inbound request payload bytes held in the process. Default 2 MiB.</summary>
  public int MaxFrame { get; init; } = 2 * 1024 * 1024;
}
