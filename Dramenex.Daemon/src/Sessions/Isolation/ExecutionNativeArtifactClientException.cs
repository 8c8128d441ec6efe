/*
 * Carries a string code as both the exception message and the Code property, so callers can branch
 * on the code without parsing message text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Contracts.Execution;

namespace Dramenex.Daemon.Sessions.Isolation;

internal sealed class ExecutionNativeArtifactClientException : InvalidOperationException
{
    public ExecutionNativeArtifactClientException(string code)
        : base(code)
    {
        Code = code;
    }

    public string Code { get; }
}
