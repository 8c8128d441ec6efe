namespace Dramenex.Installation.Products;

/// <summary>How a protocol transaction's rollback ended, with its message.</summary>
public sealed record ProductProtocolRollbackResult(ProductProtocolRollbackStatus Status, string Message);
