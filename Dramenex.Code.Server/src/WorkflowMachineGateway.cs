/*
 * Request records for workflow file and notify operations, plus an exception that carries an error
 * code, an outcome and an optional HTTP status.
 */
using Dramenex.Auth;

namespace Dramenex.Code.Server;

internal sealed record WorkflowFileRequest(string AccountId, string TargetId, string Path, string Operation, AuthorizedAccountContext Caller);
internal sealed record WorkflowNotifyRequest(string AccountId, string WorkflowId, string RunId, string Message);

/// <summary>
/// The code doubles as the base exception message, so Message equals Code; HttpStatus stays null
/// unless a status is passed.
/// </summary>
internal sealed class WorkflowMachineGatewayException(string code, string outcome, int? httpStatus = null) : InvalidOperationException(code)
{
    public string Code { get; } = code;
    public string Outcome { get; } = outcome;
    public int? HttpStatus { get; } = httpStatus;
}
