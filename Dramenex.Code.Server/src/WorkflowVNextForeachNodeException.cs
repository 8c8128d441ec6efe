/*
 * Exception carrying a code string, used both as its message and as the Code property.
 */
using System;

namespace Dramenex.Code.Server;

internal sealed class WorkflowVNextForeachNodeException : Exception
{
    public WorkflowVNextForeachNodeException(string code) : base(code)
    {
        Code = code;
    }

    public string Code { get; }
}
