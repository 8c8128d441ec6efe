/*
 * Holds one chunk of a command's output: the execution and stream it belongs to (stdout by
 * default), its sequence number, the text and a truncation flag.
 */
namespace Dramenex.Cell.Db.Entities;

public sealed class CellCommandExecutionOutput
{
    public string ExecutionId { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string Stream { get; set; } = "stdout";
    public int Sequence { get; set; }
    public string Text { get; set; } = string.Empty;
    public bool Truncated { get; set; }
    public long CreatedAt { get; set; }
    public CellCommandExecution? Execution { get; set; }
}
