using Dramenex.Auth;

namespace Dramenex.Code.Server;

/// <summary>A machine's own host environment, reached over the daemon's control connection.</summary>
internal sealed class HostExecutionTargetProvider(ExecutionEnvironmentStore environments, DurableExecutionStore executions)
    : ExecutionEnvironmentTargetProvider(environments, executions)
{
    public override string Kind => "host";
    public override string TransportProtocol => "daemon-control";
    public override IReadOnlySet<string> Capabilities => ExecutionTargetCapabilities.HostAndSandbox;
    public override bool RequiresMachine => true;
    protected override IReadOnlySet<string> Operations => ExecutionOperations.All;
}
