using Dramenex.Auth;

namespace Dramenex.Code.Server;

/// <summary>A managed sandbox on a machine, reached over the daemon's control connection.</summary>
internal sealed class SandboxExecutionTargetProvider(ExecutionEnvironmentStore environments, DurableExecutionStore executions)
    : ExecutionEnvironmentTargetProvider(environments, executions)
{
    /// <summary>
    /// Operations this target accepts: session accept, file read and write, terminal, network proxy
    /// and provider lease claims.
    /// </summary>
    private static readonly IReadOnlySet<string> SandboxOperations = OperationSet(
        ExecutionOperations.SessionAccept, ExecutionOperations.FilesRead, ExecutionOperations.FilesWrite,
        ExecutionOperations.TerminalUse, ExecutionOperations.NetworkProxyUse, ExecutionOperations.ProviderLeaseClaim);

    public override string Kind => "sandbox";
    public override string TransportProtocol => "daemon-control";
    public override IReadOnlySet<string> Capabilities => ExecutionTargetCapabilities.HostAndSandbox;
    /// <summary>
    /// A sandbox always runs on a machine, so a target of this kind needs one.
    /// </summary>
    public override bool RequiresMachine => true;
    protected override IReadOnlySet<string> Operations => SandboxOperations;
}
