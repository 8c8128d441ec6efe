using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// The generated server of one launch's contract: a single-instance pipe open to the host user and
/// AppContainer processes, authenticated by the contract's binding key. A pending host bootstrap is
/// delivered as soon as the service connects.
/// </summary>
public sealed partial class NativeDependencyLocalIpcServer
{
    private byte[]? _pendingBootstrap;

    public bool HasRemoteEndpoint => _clientIdentityVerified && Stream.IsConnected;

    public static NativeDependencyLocalIpcServer CreateGeneratedServer(
        string hostServerEndpoint,
        string nativeEndpoint,
        NativeDependencyLocalIpcContract contract)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "Native dependency IPC server is unavailable on this platform until its isolation helper is qualified.");
        ArgumentException.ThrowIfNullOrWhiteSpace(hostServerEndpoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(nativeEndpoint);
        ArgumentNullException.ThrowIfNull(contract);
        SecurityIdentifier hostUserSid = WindowsIdentity.GetCurrent().User
            ?? throw new InvalidOperationException("The host process has no Windows user SID.");
        // AC is ALL APPLICATION PACKAGES: the AppContainer is not known to the pipe, so the binding
        // key is what admits the one service of this launch.
        if (!NativePipeMethods.ConvertStringSecurityDescriptorToSecurityDescriptorW(
                $"D:P(A;;GA;;;{hostUserSid.Value})(A;;GA;;;AC)S:(ML;;NW;;;LW)",
                1, out nint descriptor, out _))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(),
                "Could not build the host-user and AppContainer native-service pipe DACL.");
        }
        SafePipeHandleOwner pipe;
        try
        {
            var attributes = new NativePipeMethods.SecurityAttributes
            {
                Length = Marshal.SizeOf<NativePipeMethods.SecurityAttributes>(),
                SecurityDescriptor = descriptor,
            };
            var handle = NativePipeMethods.CreateNamedPipeW(
                hostServerEndpoint,
                0x40000003u,
                0u,
                1, NativeDependencyLocalIpc.MaximumFrameBytes, NativeDependencyLocalIpc.MaximumFrameBytes,
                0u,
                ref attributes);
            if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(),
                "Could not create the host-user and AppContainer native-service pipe.");
            pipe = new SafePipeHandleOwner(handle, NativePipeMethods.ReadDacl(handle));
        }
        finally
        {
            NativePipeMethods.LocalFree(descriptor);
        }
        return new NativeDependencyLocalIpcServer(
            hostServerEndpoint[(hostServerEndpoint.LastIndexOf('\\') + 1)..],
            contract.BindingKey.ToArray(),
            null,
            hostUserSid,
            pipe.Dacl,
            new NamedPipeServerStream(PipeDirection.InOut, isAsync: true, isConnected: false, pipe.Handle));
    }

    /// <summary>Holds the bundle's delivery payload for the host.bootstrap frame sent on connect.</summary>
    public Task StartAsync(
        NativeDependencyHostBootstrapBundle? bootstrap,
        NativeWindowsContainedProcessStartInfo startInfo,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        cancellationToken.ThrowIfCancellationRequested();
        if (bootstrap is not null)
        {
            if (_pendingBootstrap is not null) CryptographicOperations.ZeroMemory(_pendingBootstrap);
            _pendingBootstrap = bootstrap.EncodeForDelivery();
            bootstrap.Dispose();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Accepts the service's connection and delivers the pending host bootstrap, whose
    /// acknowledgement must report ready.
    /// </summary>
    public async Task WaitForRemoteEndpointAsync(CancellationToken cancellationToken = default)
    {
        await AcceptAuthenticatedClientAsync(cancellationToken).ConfigureAwait(false);
        byte[]? pending = _pendingBootstrap;
        if (pending is null) return;
        _pendingBootstrap = null;
        try
        {
            if (pending.Length > NativeDependencyLocalIpc.MaximumHostBootstrapPayloadBytes * 2)
                throw new InvalidDataException("Host bootstrap exceeds the IPC bound.");
            var request = new NativeDependencyLocalIpcFrame(
                Guid.NewGuid(),
                NativeDependencyLocalIpc.HostBootstrapOperation,
                pending,
                NativeDependencyLocalIpcFrameKind.HostBootstrapRequest);
            await WriteAuthenticatedFrameAsync(request, cancellationToken).ConfigureAwait(false);
            var response = await ReadAuthenticatedFrameAsync(cancellationToken).ConfigureAwait(false);
            NativeDependencyProcessSupervisor.ValidateHostBootstrapResponse(request, response);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pending);
        }
    }

    /// <summary>Sends one host request and reads its answer; the request payload is bounded by the caller.</summary>
    public async Task<NativeDependencyLocalIpcFrame> ExchangeAsync(
        NativeDependencyLocalIpcFrame request,
        int maximumRequestPayloadBytes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Payload.Length > maximumRequestPayloadBytes)
            throw new InvalidDataException("Native-service host request exceeds its bound.");
        await WriteAuthenticatedFrameAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadAuthenticatedFrameAsync(
            cancellationToken,
            NativeDependencyLocalIpc.MaximumServiceResponseFrameBytes).ConfigureAwait(false);
    }

    /// <summary>Synchronous close, used when the startup deadline passes; the key is wiped first.</summary>
    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(BindingKey);
        if (_pendingBootstrap is not null) CryptographicOperations.ZeroMemory(_pendingBootstrap);
        Stream.Dispose();
    }

    private sealed record SafePipeHandleOwner(Microsoft.Win32.SafeHandles.SafePipeHandle Handle, string Dacl);
}
