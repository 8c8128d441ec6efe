/*
 * Carries a machine-readable Code alongside the message, such as the binding_unavailable code
 * raised by the process binding registry.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Buffers.Binary;
using Dramenex.Extensions.Broker;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Dramenex.NativeProcessIsolation;

namespace Dramenex.ServiceCatalog;

public sealed class NativeDependencySupervisorException : InvalidOperationException
{
    public NativeDependencySupervisorException(string code, string message, Exception? innerException = null)
        : base(message, innerException) => Code = code;
    /// <summary>
    /// Stored exactly as given, with no validation.
    /// </summary>
    public string Code { get; }
}
