/*
 * Ties a process reference string to a binding identity and to the registry's process reference in
 * one positional record.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.NativeProcessIsolation;
using Dramenex.ServiceCatalog;
using Microsoft.Extensions.Logging;
namespace Dramenex.Code.Server.NativeServices;
/// <summary>
/// Being a record, two bindings are equal only when all three members compare equal.
/// </summary>
internal sealed record InstalledNativeServiceProcessBinding(
    string ProcessRef,
    NativeDependencyProcessBindingIdentity Identity,
    NativeDependencyProcessBindingRegistry.NativeDependencyProcessReference Reference);
