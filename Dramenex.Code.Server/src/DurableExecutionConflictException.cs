namespace Dramenex.Code.Server;

/// <summary>A submission that contradicts a stored execution; Code is the stable error value.</summary>
internal sealed class DurableExecutionConflictException(string code) : InvalidOperationException(code)
{
    public string Code { get; } = code;
}
