/*
 * Splits a byte message into numbered packets, each with an 18-byte header, and rebuilds messages
 * from those packets on the receiving side. Fragment writes a fixed header (four magic bytes, a
 * version, a zero flags byte, then the big-endian message id, fragment index, fragment count and
 * full message length) ahead of a payload of at most 32 KiB. Reassembler checks each packet's
 * header against the same length rules Fragment follows and buffers payloads per message id under
 * one lock. It returns the joined message once every fragment has arrived, then zeroes the
 * buffered copies.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Dramenex.Daemon.Tunnel;

internal static class DataChannelMessageFraming
{
    /// <summary>
    /// Header layout by byte offset: 0–3 magic, 4 version, 5 flags, 6–9 message id, 10–11 fragment
    /// index, 12–13 fragment count, 14–17 total message length.
    /// </summary>
    internal const int HeaderBytes = 18;
    internal const int MaxFragmentPayloadBytes = 32 * 1024;
    /// <summary>
    /// At 1 MiB a message splits into at most 32 fragments, so the index and count always fit the
    /// 16-bit header fields.
    /// </summary>
    internal const int MaxMessageBytes = 1024 * 1024;
    /// <summary>
    /// Caps how many partly received message ids the Reassembler holds at once; packets for further
    /// new ids are rejected.
    /// </summary>
    internal const int MaxActiveMessages = 32;
    private const byte Version = 1;
    private static ReadOnlySpan<byte> Magic => "GLXF"u8;

    internal static IReadOnlyList<byte[]> Fragment(uint messageId, ReadOnlySpan<byte> message)
    {
        // Zero is refused here and also rejected by Accept, so every valid packet carries a
        // non-zero id.
        if (messageId == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(messageId), "Message id must be non-zero.");
        }

        if (message.Length > MaxMessageBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(message), "Data-channel message exceeds the maximum size.");
        }

        // Ceiling division, kept at one or more fragments so an empty message still produces a
        // header-only packet. For 70000 bytes: (70000 + 32767) / 32768 = 3 fragments, carrying
        // 32768, 32768 and 4464 bytes.
        var total = Math.Max(1, (message.Length + MaxFragmentPayloadBytes - 1) / MaxFragmentPayloadBytes);
        var fragments = new byte[total][];
        for (var index = 0; index < total; index++)
        {
            var offset = index * MaxFragmentPayloadBytes;
            // Only the last fragment can be shorter than the maximum. For an empty message this is
            // 0, and Math.Max keeps the packet at 18 bytes.
            var payloadLength = Math.Min(MaxFragmentPayloadBytes, message.Length - offset);
            var packet = new byte[HeaderBytes + Math.Max(0, payloadLength)];
            Magic.CopyTo(packet);
            packet[4] = Version;
            packet[5] = 0;
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(6, 4), messageId);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(10, 2), checked((ushort)index));
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(12, 2), checked((ushort)total));
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(14, 4), checked((uint)message.Length));
            if (payloadLength > 0)
            {
                message.Slice(offset, payloadLength).CopyTo(packet.AsSpan(HeaderBytes));
            }

            fragments[index] = packet;
        }

        return fragments;
    }

    /// <summary>
    /// Holds partial messages keyed by id. All of its state is guarded by _gate, so Accept and
    /// Dispose may be called from different threads.
    /// </summary>
    internal sealed class Reassembler : IDisposable
    {
        private readonly object _gate = new();
        private readonly Dictionary<uint, PendingMessage> _pending = new();
        private bool _disposed;

        /// <summary>
        /// Returns null while a message is still incomplete and returns the full message when its
        /// last missing fragment arrives; a malformed packet throws FormatException. Header checks
        /// throw before anything is stored, so a rejected packet leaves earlier fragments of the
        /// same id in place.
        /// </summary>
        internal byte[]? Accept(ReadOnlySpan<byte> packet)
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (packet.Length < HeaderBytes)
                {
                    throw new FormatException("Data-channel fragment is truncated.");
                }

                if (!packet[..4].SequenceEqual(Magic))
                {
                    throw new FormatException("Data-channel fragment has invalid magic.");
                }

                if (packet[4] != Version || packet[5] != 0)
                {
                    throw new FormatException("Data-channel fragment has an unsupported version or flags.");
                }

                var messageId = BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(6, 4));
                var index = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(10, 2));
                var total = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(12, 2));
                var totalLength = BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(14, 4));
                if (messageId == 0 || total == 0 || index >= total)
                {
                    throw new FormatException("Data-channel fragment metadata is invalid.");
                }

                if (totalLength > MaxMessageBytes)
                {
                    throw new FormatException("Data-channel message exceeds the maximum size.");
                }

                // The cast cannot overflow because the value was just capped at MaxMessageBytes.
                var expectedTotalLength = checked((int)totalLength);
                // Recomputes the count with Fragment's formula, so a packet is accepted only if
                // its count, and below that its payload size, match what Fragment produces for
                // that length.
                var expectedFragments = Math.Max(1, (expectedTotalLength + MaxFragmentPayloadBytes - 1) / MaxFragmentPayloadBytes);
                if (total != expectedFragments)
                {
                    throw new FormatException("Data-channel fragment count does not match its message length.");
                }

                // Every fragment except the last must be exactly 32 KiB; the last carries the
                // remainder, for example 4464 bytes at index 2 of a 70000-byte message.
                var expectedPayloadLength = index == total - 1
                    ? expectedTotalLength - (index * MaxFragmentPayloadBytes)
                    : MaxFragmentPayloadBytes;
                if (packet.Length - HeaderBytes != expectedPayloadLength)
                {
                    throw new FormatException("Data-channel fragment payload length is invalid.");
                }

                if (!_pending.TryGetValue(messageId, out var assembly))
                {
                    // Only new ids count against the cap, so fragments of ids that are already
                    // pending are still accepted when the cap is reached.
                    if (_pending.Count >= MaxActiveMessages)
                    {
                        throw new FormatException("Too many incomplete data-channel messages.");
                    }
                    assembly = new PendingMessage(expectedTotalLength, total);
                    _pending.Add(messageId, assembly);
                }
                else if (assembly.TotalLength != totalLength || assembly.FragmentCount != total)
                {
                    throw new FormatException("Data-channel fragment metadata changed within a message.");
                }

                // A repeated index throws without clearing the pending message, so its other
                // fragments stay buffered.
                if (assembly.Fragments.ContainsKey(index))
                {
                    throw new FormatException("Duplicate data-channel fragment.");
                }

                // Copies the payload because the caller's span is only valid for the duration of
                // this call.
                var payload = packet[HeaderBytes..].ToArray();
                assembly.Fragments.Add(index, payload);
                assembly.ReceivedLength += payload.Length;
                if (assembly.Fragments.Count != total)
                {
                    return null;
                }

                // Once all indices are present, the summed payload length is compared with the
                // header length. On a mismatch the message is discarded before the exception is
                // thrown.
                if (assembly.ReceivedLength != totalLength)
                {
                    ClearAssembly(messageId, assembly);
                    throw new FormatException("Reassembled data-channel message length is invalid.");
                }

                // Joins the fragments in index order rather than arrival order, since the
                // dictionary is keyed by index.
                var message = new byte[expectedTotalLength];
                var offset = 0;
                for (ushort fragmentIndex = 0; fragmentIndex < total; fragmentIndex++)
                {
                    if (!assembly.Fragments.TryGetValue(fragmentIndex, out var fragment))
                    {
                        ClearAssembly(messageId, assembly);
                        throw new FormatException("Data-channel message is missing a fragment.");
                    }
                    fragment.CopyTo(message, offset);
                    offset += fragment.Length;
                }

                // Removes the id and zeroes the buffered fragments; the returned message is a
                // separate array and is not affected.
                ClearAssembly(messageId, assembly);
                return message;
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                // Iterates over a copy because ClearAssembly removes entries from _pending, which
                // would invalidate an enumerator over the dictionary itself.
                foreach (var (messageId, assembly) in _pending.ToArray())
                {
                    ClearAssembly(messageId, assembly);
                }
            }
        }

        /// <summary>
        /// Drops the id from _pending and overwrites each stored payload with zeros before the
        /// buffers are released.
        /// </summary>
        private void ClearAssembly(uint messageId, PendingMessage assembly)
        {
            _pending.Remove(messageId);
            foreach (var fragment in assembly.Fragments.Values)
            {
                CryptographicOperations.ZeroMemory(fragment);
            }
            assembly.Fragments.Clear();
        }

        /// <summary>
        /// Per-id buffer holding the header values from the first fragment seen, the payloads keyed
        /// by index, and a running total of payload bytes.
        /// </summary>
        private sealed class PendingMessage
        {
            public PendingMessage(int totalLength, ushort fragmentCount)
            {
                TotalLength = totalLength;
                FragmentCount = fragmentCount;
                Fragments = new Dictionary<ushort, byte[]>();
            }

            internal int TotalLength { get; }
            internal ushort FragmentCount { get; }
            internal Dictionary<ushort, byte[]> Fragments { get; }
            internal int ReceivedLength { get; set; }
        }
    }
}
