/*
 * Enumerates eight actions a workflow execution worker input may request, from reading to
 * releasing.
 */
namespace Dramenex.Auth;

public enum ExecutionWorkerInputAction
{
    Read,
    Run,
    Cancel,
    Admin,
    SecretUse,
    ResourceUse,
    Publish,
    Release,
}
