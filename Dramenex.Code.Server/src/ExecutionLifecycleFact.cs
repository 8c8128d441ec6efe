namespace Dramenex.Code.Server;

/// <summary>One lifecycle fact of an execution output: proven present, proven absent, or not known.</summary>
public enum ExecutionLifecycleFact
{
    Unknown,
    Absent,
    Present,
}
