/*
 * Masks secrets in text that arrives in chunks, and writes one [REDACTED] marker for each run of
 * masked characters. Each Append joins the held-back tail to the new chunk and rescans it. It
 * emits only the prefix that no later chunk can extend into a match, and keeps the rest and its
 * marks for the next call. Passing flushRemainder emits everything.
 */
using System.Text;

namespace Dramenex.Daemon.Sessions.Isolation;

internal sealed class DurableNativeExecutionStreamingRedactor
{
    private readonly string[] _secrets;
    private readonly int _maxSecretLength;
    private bool _redactionRunOpen;
    private string _pending = string.Empty;
    private bool[] _pendingMask = [];

    public DurableNativeExecutionStreamingRedactor(
        IReadOnlyList<string> secrets)
    {
        ArgumentNullException.ThrowIfNull(secrets);
        // Empty and duplicate secrets are dropped, because an empty one would match at every
        // index.
        _secrets = secrets.Where(
            static secret => !string.IsNullOrEmpty(secret)).Distinct(
            StringComparer.Ordinal).ToArray();
        if (_secrets.Any(static secret => secret.Length > 4096))
        {
            throw new ArgumentException(
                "secret_value_too_long", nameof(secrets));
        }
        // With no secrets the hold-back below is 1 - 1 = 0 characters, so the whole window is
        // emitted.
        _maxSecretLength = _secrets.Length == 0
            ? 1
            : _secrets.Max(static secret => secret.Length);
    }

    internal int PendingLength => _pending.Length;

    internal string Append(string chunk, bool flushRemainder = false)
    {
        ArgumentNullException.ThrowIfNull(chunk);
        string window = _pending + chunk;
        var mask = new bool[window.Length];
        _pendingMask.CopyTo(mask, 0);
        if (_secrets.Length > 0 && window.Length > 0)
        {
            // This is a difference array: each match adds 1 at its start and subtracts 1 just past
            // its end, so the running sum counts the matches covering an index. For example, a
            // length-3 match at index 2 marks indexes 2 to 4.
            var coverage = new int[window.Length + 1];
            foreach (string secret in _secrets)
            {
                int searchIndex = 0;
                while (searchIndex <= window.Length - secret.Length)
                {
                    int found = window.IndexOf(
                        secret, searchIndex, StringComparison.Ordinal);
                    if (found < 0)
                    {
                        break;
                    }

                    coverage[found]++;
                    coverage[found + secret.Length]--;
                    // Stepping forward by one instead of by the secret length also finds
                    // overlapping occurrences.
                    searchIndex = found + 1;
                }
            }

            int active = 0;
            for (int index = 0; index < window.Length; index++)
            {
                active += coverage[index];
                // The OR keeps marks carried in from the previous call's tail.
                mask[index] |= active > 0;
            }
        }

        // Keep enough terminal context to close a match that spans a future
        // chunk. A UTF-16 surrogate pair is never split at the boundary.
        int safeLength = flushRemainder
            ? window.Length
            : Math.Max(0, window.Length - (_maxSecretLength - 1));
        if (safeLength > 0
            && safeLength < window.Length
            && char.IsHighSurrogate(window[safeLength - 1])
            && char.IsLowSurrogate(window[safeLength]))
        {
            safeLength--;
        }
        else if (!flushRemainder
            && safeLength == window.Length
            && safeLength > 0
            && char.IsHighSurrogate(window[safeLength - 1]))
        {
            // Outside a flush, a trailing high surrogate is held back until its low half arrives.
            safeLength--;
        }

        var safe = new StringBuilder(safeLength);
        for (int index = 0; index < safeLength; index++)
        {
            if (mask[index])
            {
                // Adjacent masked characters share one marker, even when they span separate calls.
                if (!_redactionRunOpen)
                {
                    safe.Append("[REDACTED]");
                }

                _redactionRunOpen = true;
                continue;
            }

            safe.Append(window[index]);
            _redactionRunOpen = false;
        }

        // The held-back tail is rescanned on the next call, so a secret split across chunks is
        // still caught.
        _pending = window[safeLength..];
        _pendingMask = mask[safeLength..];
        if (flushRemainder)
        {
            // After a flush, the next masked character starts a fresh marker.
            _redactionRunOpen = false;
        }

        return safe.ToString();
    }
}
