/*
 * An InvalidOperationException that also carries a caller-supplied string code, fixed at
 * construction.
 */
using System;

namespace Dramenex.Code.Server;

internal sealed class ExecutionNativeWorkPlanException(string code, string message) : InvalidOperationException(message)
{
	public string Code { get; } = code;
}
