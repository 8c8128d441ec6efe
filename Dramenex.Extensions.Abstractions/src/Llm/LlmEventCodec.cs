/*
 * Converts single stream items between JSON text and ProviderEvent. TryParse rejects empty or
 * oversized input, normalizes the JSON with LlmWireNormalize.ToKebabJson and then passes it to
 * WitMapper. Expected failures come back as an error ProviderEvent instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using Dramenex.Extensions.Abstractions.Mapping;

namespace Dramenex.Extensions.Abstractions.Llm
{
    public static class LlmEventCodec
    {
        public static bool TryParse(string json, out ProviderEvent ev, out ProviderEvent? failure)
        {
            ev = null!;
            failure = null;

            // Checking for empty input first gives it the "malformed_event" code before any size
            // or parse work runs.
            if (json.Length == 0)
            {
                failure = Fail("malformed_event", "Stream item was empty.");
                return false;
            }

            // The size is counted in UTF-8 bytes, not chars, and 262144 equals 256 × 1024. For
            // example, 100,000 three-byte characters count as 300,000 bytes, so that item is
            // rejected.
            if (Encoding.UTF8.GetByteCount(json) > 262144)
            {
                failure = Fail("item_too_large", "Stream item exceeded 256 KiB.");
                return false;
            }

            try
            {
                // Only the four exception types named in the filter become failures, and any other
                // exception propagates to the caller.
                ev = WitMapper.ParseProviderEvent(LlmWireNormalize.ToKebabJson(json));
                return true;
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
            {
                failure = Fail("malformed_event", "Stream item was not a provider event.");
                return false;
            }
        }

        public static string Write(ProviderEvent ev) => WitMapper.Write(ev);

        /// <summary>
        /// Builds the failure event with FinishReason.Error and a TypedError that carries the code
        /// and message.
        /// </summary>
        private static ProviderEvent Fail(string code, string message) =>
            new ProviderEvent(
                "codec",
                null,
                null,
                new FinishReason.Error(),
                null,
                new TypedError(code, message, false, null),
                null,
                null);
    }
}
