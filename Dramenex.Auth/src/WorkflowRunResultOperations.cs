/*
 * Names the four operations allowed on a workflow run result and checks a string against them.
 */
namespace Dramenex.Auth;

public static class WorkflowRunResultOperations
{
    public const string Read = "result.read";
    public const string Reference = "result.reference";
    public const string Pin = "result.pin";
    public const string Revoke = "result.revoke";

    /// <summary>
    /// Uses exact, case-sensitive matching, so null or "Result.Read" returns false.
    /// </summary>
    public static bool IsAllowed(string operation) =>
        operation == Read
        || operation == Reference
        || operation == Pin
        || operation == Revoke;
}
