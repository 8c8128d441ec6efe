using Dramenex.Auth;

namespace Dramenex.Code.Server;

/// <summary>The account's browser sandbox, which runs in the portal and belongs to no machine.</summary>
internal sealed class BrowserExecutionTargetProvider(ExecutionEnvironmentStore environments, DurableExecutionStore executions)
    : ExecutionEnvironmentTargetProvider(environments, executions)
{
    private static readonly IReadOnlySet<string> BrowserOperations = OperationSet(
        ExecutionOperations.SessionAccept, ExecutionOperations.BrowserUse, ExecutionOperations.BrowserView, ExecutionOperations.BrowserControl);

    public override string Kind => "browser";
    public override string TransportProtocol => "browser-sandbox";
    public override IReadOnlySet<string> Capabilities => ExecutionTargetCapabilities.Browser;
    public override bool RequiresMachine => false;
    protected override IReadOnlySet<string> Operations => BrowserOperations;
}
