/*
 * Shared System.Text.Json settings for the wire types: camelCase property names, null properties
 * omitted, numbers also readable from quoted strings, and case-sensitive property matching. Every
 * enum goes through one converter that writes the lower kebab-case member name and reads it back
 * by exact ordinal match. When a string is not recognized, the result is the enum's Unknown member
 * if it has one; otherwise reading throws JsonException. Each enum type builds its lookup tables
 * once, in static fields of the closed converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Wire;

public static class WireJson
{
    /// <summary>
    /// Both helpers share this one instance, so any setting change belongs in Build.
    /// </summary>
    public static readonly JsonSerializerOptions Default = Build();

    public static string Serialize<T>(T value) =>
        JsonSerializer.Serialize(value, Default);

    public static T? Deserialize<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, Default);

    private static JsonSerializerOptions Build() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        DictionaryKeyPolicy = null,
        WriteIndented = false,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        PropertyNameCaseInsensitive = false,
        Converters = { new LenientKebabCaseEnumConverterFactory() }
    };

    private sealed class LenientKebabCaseEnumConverterFactory : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

        public override JsonConverter CreateConverter(
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // The converter is closed over the requested enum, so its static tables are built once
            // per enum type.
            return (JsonConverter)Activator.CreateInstance(
                typeof(LenientKebabCaseEnumConverter<>).MakeGenericType(typeToConvert))!;
        }
    }

    private sealed class LenientKebabCaseEnumConverter<TEnum> : JsonConverter<TEnum>
        where TEnum : struct, Enum
    {
        private static readonly Dictionary<string, TEnum> ValuesByWireName =
            BuildValuesByWireName();

        private static readonly Dictionary<TEnum, string> WireNamesByValue =
            BuildWireNamesByValue();

        /// <summary>
        /// This is true only for a member named exactly "Unknown", which SessionTurnEndStatus and
        /// SessionEnvelopeA2UIOp have.
        /// </summary>
        private static readonly bool HasUnknown =
            Enum.TryParse("Unknown", ignoreCase: false, out TEnum _);

        public override TEnum Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // Integer tokens such as 1 are rejected; enums are read only from strings.
            if (reader.TokenType is not JsonTokenType.String)
            {
                throw new JsonException(
                    $"Expected string enum value for {typeof(TEnum).Name}.");
            }

            string? value = reader.GetString();
            // The match is ordinal, so "Completed" misses "completed" and falls through to the
            // Unknown fallback.
            if (value is not null && ValuesByWireName.TryGetValue(value, out TEnum parsed))
            {
                return parsed;
            }

            if (HasUnknown && Enum.TryParse("Unknown", ignoreCase: false, out TEnum unknown))
            {
                return unknown;
            }

            // This is reached only for enums without Unknown, e.g. "system" read as SessionRole.
            throw new JsonException($"Unknown {typeof(TEnum).Name} value '{value}'.");
        }

        public override void Write(
            Utf8JsonWriter writer,
            TEnum value,
            JsonSerializerOptions options)
        {
            // Values missing from the table, such as (SessionRole)5, fall back to their ToString
            // text, which here is "5".
            if (!WireNamesByValue.TryGetValue(value, out string? wireName))
            {
                wireName = JsonNamingPolicy.KebabCaseLower.ConvertName(value.ToString());
            }

            writer.WriteStringValue(wireName);
        }

        private static Dictionary<string, TEnum> BuildValuesByWireName()
        {
            Dictionary<string, TEnum> values = new(StringComparer.Ordinal);
            foreach (string name in Enum.GetNames<TEnum>())
            {
                // Each key is a kebab name; for example, "CreateSurface" is stored under
                // "create-surface".
                values[JsonNamingPolicy.KebabCaseLower.ConvertName(name)] = Enum.Parse<TEnum>(name);
            }

            return values;
        }

        private static Dictionary<TEnum, string> BuildWireNamesByValue()
        {
            Dictionary<TEnum, string> names = new();
            foreach (string name in Enum.GetNames<TEnum>())
            {
                // If two names share one numeric value, the name enumerated later overwrites the
                // earlier one.
                names[Enum.Parse<TEnum>(name)] =
                    JsonNamingPolicy.KebabCaseLower.ConvertName(name);
            }

            return names;
        }
    }
}
