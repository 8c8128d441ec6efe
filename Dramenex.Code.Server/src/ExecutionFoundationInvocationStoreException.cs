/*
 * An InvalidOperationException whose string code is both its message and its Code property,
 * optionally wrapping an inner exception.
 */
using System.Data.Common;
using System.Text.Json;
using Npgsql;

namespace Dramenex.Code.Server;

internal sealed class ExecutionFoundationInvocationStoreException(string code, Exception? inner = null) : InvalidOperationException(code, inner)
{
    public string Code { get; } = code;
}
