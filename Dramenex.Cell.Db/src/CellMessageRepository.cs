/*
 * Input and cursor records for appending and paging cell messages.
 */
namespace Dramenex.Cell.Db;

public sealed record MessageAppendInput(string LocalId, string Content);
public sealed record CellMessageCursor(string Id, int Seq);
