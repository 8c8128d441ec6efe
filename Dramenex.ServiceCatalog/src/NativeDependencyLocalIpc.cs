/*
 * Sends HMAC-authenticated JSON frames over a Windows named pipe between the host and a process in
 * an AppContainer. CreateServer makes a random pipe name and a 32-byte binding key, then creates a
 * single-instance pipe whose DACL admits only the host user and the given AppContainer SID. On the
 * wire each frame is a 4-byte big-endian length, the UTF-8 JSON of the frame record, then
 * HMAC-SHA256 of that JSON under the binding key. Readers check the length, compare the MAC in
 * constant time, deserialize strictly, then validate. The server must verify the connected peer in
 * AcceptAuthenticatedClientAsync before reads or writes; a failed read clears that verification
 * and disconnects.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Kind is left out of the JSON when null.
/// </summary>
public sealed record NativeDependencyLocalIpcFrame(
    Guid RequestId,
    string Operation,
    byte[] Payload,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    NativeDependencyLocalIpcFrameKind? Kind = default)
{
    /// <summary>
    /// A host control frame numbered by sequence (1 launch evidence, 2 health): the number becomes
    /// a fixed, non-empty request id.
    /// </summary>
    internal NativeDependencyLocalIpcFrame(
        int sequence,
        NativeDependencyLocalIpcFrameKind kind,
        string operation,
        byte[]? payload = null)
        : this(new Guid(sequence, 0, 0, new byte[8]), operation, payload ?? Array.Empty<byte>(), kind)
    {
    }
}

public static class NativeDependencyLocalIpc
{
    public const string PipeNameEnvironmentVariable = "DRAMENEX_NATIVE_IPC_PIPE";
    public const string BindingKeyEnvironmentVariable = "DRAMENEX_NATIVE_IPC_KEY";
    /// <summary>
    /// The limit covers the JSON plus its 32-byte MAC but not the 4-byte length prefix; it also
    /// sets the pipe's buffer sizes.
    /// </summary>
    public const int MaximumFrameBytes = 1024 * 1024;
    public const int MaximumServiceResponseFrameBytes = 192 * 1024;
    public const int MaximumServiceResponseChunkBytes = 16 * 1024;
    public const int MaximumServiceStreamResponseBytes = 128 * 1024;
    public const int MaximumHostBootstrapPayloadBytes = 512 * 1024;
    public const int MaximumHostBootstrapResponseBytes = 1024;
    public const string HostBootstrapOperation = "host.bootstrap";
    /// <summary>The supervisor's launch-evidence exchange; its name is the one control operation with a hyphen.</summary>
    public const string LaunchEvidenceOperation = "machine.launch-evidence";
    /// <summary>
    /// The HMAC-SHA256 output size, which is also the required binding key length.
    /// </summary>
    private const int MacBytes = 32;

    public static byte[] CreateBindingKey() => RandomNumberGenerator.GetBytes(MacBytes);

    /// <summary>
    /// 24 random bytes give 48 lowercase hex characters after the prefix.
    /// </summary>
    public static string CreatePipeName() =>
        "dramenex-native-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public static NativeDependencyLocalIpcServer CreateServer(SecurityIdentifier appContainerSid)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "Native dependency IPC server is unavailable on this platform until its isolation helper is qualified.");
        ArgumentNullException.ThrowIfNull(appContainerSid);
        string name = CreatePipeName();
        byte[] key = CreateBindingKey();
        SecurityIdentifier hostUserSid = WindowsIdentity.GetCurrent().User
            ?? throw new InvalidOperationException("The host process has no Windows user SID.");
        const string sddlRevision = "D:";
        const uint sddlRevision1 = 1;
        // The SDDL sets a protected DACL granting generic-all only to the host user and the
        // AppContainer SID, plus a low mandatory label with no-write-up in the SACL. The
        // descriptor this returns must be released with LocalFree.
        if (!NativePipeMethods.ConvertStringSecurityDescriptorToSecurityDescriptorW(
                $"{sddlRevision}P(A;;GA;;;{hostUserSid.Value})(A;;GA;;;{appContainerSid.Value})S:(ML;;NW;;;LW)",
                sddlRevision1, out nint descriptor, out _))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(),
                "Could not build the host-user and AppContainer native-service pipe DACL.");
        }
        SafePipeHandle handle;
        string actualDacl;
        try
        {
            var attributes = new NativePipeMethods.SecurityAttributes
            {
                Length = Marshal.SizeOf<NativePipeMethods.SecurityAttributes>(),
                SecurityDescriptor = descriptor,
            };
            // One pipe instance is allowed, with in and out buffers of MaximumFrameBytes.
            handle = NativePipeMethods.CreateNamedPipeW(
                @"\\.\pipe\" + name,
                0x40000003u,
                0u,
                1, MaximumFrameBytes, MaximumFrameBytes,
                0u,
                ref attributes);
            if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(),
                "Could not create the host-user and AppContainer native-service pipe.");
            // Reads back the DACL actually applied to the handle, which the server exposes as
            // ActualDacl.
            actualDacl = NativePipeMethods.ReadDacl(handle);
        }
        finally
        {
            // The descriptor is freed on both the success and failure paths.
            NativePipeMethods.LocalFree(descriptor);
        }
        // The stream wraps the raw handle as async and not yet connected, so callers must wait for
        // a client.
        return new NativeDependencyLocalIpcServer(
            name, key, appContainerSid, hostUserSid, actualDacl,
            new NamedPipeServerStream(
                PipeDirection.InOut, isAsync: true, isConnected: false, handle));
    }

    public static async Task WriteFrameAsync(
        Stream stream,
        NativeDependencyLocalIpcFrame frame,
        ReadOnlyMemory<byte> bindingKey,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ValidateKey(bindingKey.Span);
        ValidateFrame(frame);
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(frame, JsonOptions);
        byte[]? mac = null;
        try
        {
            // Example: 1,048,560 JSON bytes plus 32 is 1,048,592, above 1,048,576, and is
            // rejected.
            if (json.Length + MacBytes > MaximumFrameBytes)
                throw new InvalidDataException("Native-service IPC frame exceeds the 1 MiB limit.");
            mac = HMACSHA256.HashData(bindingKey.Span, json);
            byte[] length = new byte[4];
            // The prefix counts JSON plus MAC and not itself.
            BinaryPrimitives.WriteInt32BigEndian(length, json.Length + mac.Length);
            await stream.WriteAsync(length, ct).ConfigureAwait(false);
            await stream.WriteAsync(json, ct).ConfigureAwait(false);
            await stream.WriteAsync(mac, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // JSON and MAC buffers are wiped even when a write fails or is cancelled.
            CryptographicOperations.ZeroMemory(json);
            if (mac is not null) CryptographicOperations.ZeroMemory(mac);
        }
    }

    public static async Task<NativeDependencyLocalIpcFrame> ReadFrameAsync(
        Stream stream,
        ReadOnlyMemory<byte> bindingKey,
        CancellationToken ct = default,
        int maximumFrameBytes = MaximumFrameBytes)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Callers may tighten the read limit but never raise it above 1 MiB.
        if (maximumFrameBytes <= 0 || maximumFrameBytes > MaximumFrameBytes) throw new ArgumentOutOfRangeException(nameof(maximumFrameBytes));
        ValidateKey(bindingKey.Span);
        byte[] lengthBytes = new byte[4];
        await ReadExactlyAsync(stream, lengthBytes, ct).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadInt32BigEndian(lengthBytes);
        // A valid length needs at least one JSON byte beyond the MAC; a negative prefix is
        // rejected by the same check.
        if (length <= MacBytes || length > maximumFrameBytes)
            throw new InvalidDataException("Native-service IPC frame length is invalid or exceeds its configured limit.");
        byte[]? body = null;
        byte[]? expectedMac = null;
        try
        {
            body = new byte[length];
            await ReadExactlyAsync(stream, body, ct).ConfigureAwait(false);
            int jsonLength = body.Length - MacBytes;
            // The MAC is checked before deserializing, so bytes that fail authentication are never
            // parsed.
            expectedMac = HMACSHA256.HashData(bindingKey.Span, body.AsSpan(0, jsonLength));
            if (!CryptographicOperations.FixedTimeEquals(expectedMac, body.AsSpan(jsonLength, MacBytes)))
                throw new InvalidDataException("Native-service IPC frame authentication failed.");
            NativeDependencyLocalIpcFrame frame = JsonSerializer.Deserialize<NativeDependencyLocalIpcFrame>(
                body.AsSpan(0, jsonLength), JsonOptions)
                ?? throw new InvalidDataException("Native-service IPC frame is empty.");
            // If validation fails, the payload is wiped before the exception propagates; the body
            // buffer is wiped in every case.
            try { ValidateFrame(frame); }
            catch { if (frame.Payload is not null) CryptographicOperations.ZeroMemory(frame.Payload); throw; }
            return frame;
        }
        finally
        {
            if (body is not null) CryptographicOperations.ZeroMemory(body);
            if (expectedMac is not null) CryptographicOperations.ZeroMemory(expectedMac);
        }
    }

    private static async Task ReadExactlyAsync(Stream stream, Memory<byte> buffer, CancellationToken ct)
    {
        int read = 0;
        // ReadAsync may return fewer bytes than asked, so reads repeat until the buffer is full;
        // zero means the peer closed.
        while (read < buffer.Length)
        {
            int count = await stream.ReadAsync(buffer[read..], ct).ConfigureAwait(false);
            if (count == 0) throw new EndOfStreamException("Native-service IPC peer closed a partial frame.");
            read += count;
        }
    }

    private static void ValidateKey(ReadOnlySpan<byte> key)
    {
        if (key.Length != MacBytes)
            throw new ArgumentException("Native-service IPC binding keys must contain exactly 32 random bytes.", nameof(key));
    }

    private static void ValidateFrame(NativeDependencyLocalIpcFrame frame)
    {
        // A frame needs a non-empty request id, a well-formed operation or the launch-evidence
        // name, a payload of at most 1 MiB, and a defined Kind if one is present.
        if (frame.RequestId == Guid.Empty
            || !(NativeServiceOperationId.IsWellFormed(frame.Operation) || frame.Operation == LaunchEvidenceOperation)
            || frame.Payload is null || frame.Payload.Length > MaximumFrameBytes
            || (frame.Kind is { } kind && !Enum.IsDefined(kind)))
            throw new InvalidDataException(
                "Native-service IPC frame has an invalid request id, operation, or payload.");
        // ResponseComplete and Cancel frames must carry an empty payload.
        if (frame.Kind is NativeDependencyLocalIpcFrameKind.ResponseComplete
            or NativeDependencyLocalIpcFrameKind.Cancel && frame.Payload.Length != 0)
            throw new InvalidDataException("Native-service stream control frames cannot contain a payload.");
    }

    /// <summary>
    /// Unknown JSON properties are rejected, nesting stops at depth 16, and Kind is written as its
    /// name.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16,
        Converters = { new JsonStringEnumConverter<NativeDependencyLocalIpcFrameKind>() },
    };
}

public sealed partial class NativeDependencyLocalIpcServer : IAsyncDisposable
{
    /// <summary>
    /// The server keeps the key array it is given, and DisposeAsync wipes that array.
    /// </summary>
    public NativeDependencyLocalIpcServer(
        string pipeName, byte[] bindingKey, SecurityIdentifier? expectedAppContainerSid,
        SecurityIdentifier hostUserSid, string actualDacl, NamedPipeServerStream stream)
    {
        PipeName = pipeName;
        BindingKey = bindingKey;
        ExpectedAppContainerSid = expectedAppContainerSid;
        HostUserSid = hostUserSid;
        ActualDacl = actualDacl;
        Stream = stream;
    }
    public string PipeName { get; }
    public byte[] BindingKey { get; }
    public SecurityIdentifier? ExpectedAppContainerSid { get; }
    public SecurityIdentifier HostUserSid { get; }
    public string ActualDacl { get; }
    private NamedPipeServerStream Stream { get; }
    public bool IsConnected => Stream.IsConnected;
    /// <summary>
    /// Gates reads and writes; set only after the peer passes the AppContainer check.
    /// </summary>
    private bool _clientIdentityVerified;

    public async Task AcceptAuthenticatedClientAsync(CancellationToken cancellationToken = default)
    {
        // A reused long-lived stream must not retain a previous client's HMAC acceptance.
        if (Stream.IsConnected) return;
        // Clearing the flag before waiting keeps it false if the wait is cancelled or fails.
        _clientIdentityVerified = false;
        await Stream.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
        // A peer outside the expected AppContainer is disconnected so the pipe can accept another
        // client.
        if (!NativePipeMethods.IsExpectedAppContainerClient(Stream.SafePipeHandle, ExpectedAppContainerSid))
        {
            Stream.Disconnect();
            throw new UnauthorizedAccessException(
                "Native-service IPC peer is not running in the assigned AppContainer.");
        }
        _clientIdentityVerified = true;
    }

    public async Task<NativeDependencyLocalIpcFrame> ReadAuthenticatedFrameAsync(
        CancellationToken cancellationToken = default,
        int maximumFrameBytes = NativeDependencyLocalIpc.MaximumFrameBytes)
    {
        if (!_clientIdentityVerified)
            throw new InvalidOperationException("Native-service IPC client identity has not been verified.");
        // Any failure, including a bad MAC, bad length, end of stream or cancellation, clears
        // verification and disconnects, so the next read needs a new accept.
        try { return await NativeDependencyLocalIpc.ReadFrameAsync(Stream, BindingKey, cancellationToken, maximumFrameBytes).ConfigureAwait(false); }
        catch { _clientIdentityVerified = false; Stream.Disconnect(); throw; }
    }

    public Task WriteAuthenticatedFrameAsync(
        NativeDependencyLocalIpcFrame frame,
        CancellationToken cancellationToken = default)
    {
        // Writes also need a live connection, not only the verified flag.
        if (!_clientIdentityVerified || !Stream.IsConnected)
            throw new InvalidOperationException(
                "Native-service IPC peer identity and request HMAC must be verified before sending a response.");
        return NativeDependencyLocalIpc.WriteFrameAsync(Stream, frame, BindingKey, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        // The key is wiped before the stream is disposed, so no frame can be signed or checked
        // afterwards.
        CryptographicOperations.ZeroMemory(BindingKey);
        await Stream.DisposeAsync().ConfigureAwait(false);
    }
}
