/*
 * Builds a fixed-layout JSON form of an MCP server proposal and hashes it so the proposal can be
 * identified by digest. CanonicalJson writes properties in a fixed order. Version 1 writes only
 * deduplicated, sorted environment and header names. Later versions write full setting objects,
 * optional argument intent, argument values, provider bindings and account selections. When
 * init-only properties are null, the Effective properties supply fallbacks. Digest hashes
 * CanonicalJson's UTF-8 bytes, and DigestsEqual compares two digest strings in fixed time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.ServiceCatalog;

/// <summary>Canonical, untrusted source output for a future local MCP server proposal.</summary>
public sealed record McpServerProposal(
    string Source,
    string SourceName,
    string SourceVersion,
    string? SourceDigest,
    string Transport,
    string? Command,
    IReadOnlyList<string> Args,
    string? Url,
    IReadOnlyList<string> EnvNames,
    IReadOnlyList<string> HeaderNames)
{
    /// <summary>
    /// CanonicalJson writes Source exactly as stored, so the spelling of these values is part of
    /// every digest computed from them.
    /// </summary>
    public const string RegistrySource = "registry";

    /// <summary>Reserved for trusted host-generated MCP package descriptors.</summary>
    public const string SyntheticPackageSource = "synthetic-package";

    /// <summary>A credential broker connection proposed as a record-only MCP server.</summary>
    public const string GitProviderSource = "git-provider";

    /// <summary>Manual record-only descriptor input; not a trusted registry/package artifact.</summary>
    public const string CustomSource = "custom";

    /// <summary>Original schema. Add new shapes behind a new version rather than changing bytes.</summary>
    public const int LegacyCanonicalVersion = 1;

    /// <summary>
    /// Any CanonicalVersion other than LegacyCanonicalVersion takes the newer branch of
    /// CanonicalJson, and the number itself is written as "v".
    /// </summary>
    public const int CurrentCanonicalVersion = 2;

    /// <summary>User-editable setting paths that were supplied to this version. Old rows derive names-only
    /// settings from the legacy EnvNames/HeaderNames fields without changing the v1 hash.</summary>
    public IReadOnlyList<McpServerSetting>? EnvironmentSettings { get; init; }

    /// <summary>
    /// When this is null, EffectiveHeaderSettings builds names-only settings from HeaderNames.
    /// </summary>
    public IReadOnlyList<McpServerSetting>? HeaderSettings { get; init; }

    /// <summary>
    /// Null and empty differ here: a non-null list, even an empty one, makes CanonicalJson write
    /// the argument-intent block, which changes the digest.
    /// </summary>
    public IReadOnlyList<McpServerArgumentSetting>? ArgumentSettings { get; init; }

    /// <summary>Reviewed leading argv entries before template-driven arguments; not user editable.</summary>
    public IReadOnlyList<string>? RuntimeArgumentPrefix { get; init; }

    /// <summary>Typed, non-secret package/synthetic provenance used only to derive runtime argv.</summary>
    public string? PackageSpec { get; init; }

    /// <summary>Persisted user inputs for the current aggregate hash version and deployment form.</summary>
    public IReadOnlyDictionary<string, string>? ArgumentValues { get; init; }

    /// <summary>
    /// Null and empty serialize the same way, as an empty providerBindings array.
    /// </summary>
    public IReadOnlyList<McpProviderResourceBinding>? ProviderBindings { get; init; }

    /// <summary>Exact account selected for each broker resource; not derived from legacy ProviderId.</summary>
    public IReadOnlyDictionary<string, string>? ProviderAccountSelections { get; init; }

    /// <summary>
    /// Each derived setting has kind "environment", type "string", no description or default, and
    /// no choices, and it is neither required nor secret. A new array is built on each read.
    /// </summary>
    public IReadOnlyList<McpServerSetting> EffectiveEnvironmentSettings =>
        EnvironmentSettings ?? EnvNames.Select(name => new McpServerSetting(
            name, "environment", null, false, false, "string", null, false, Array.Empty<string>(), null)).ToArray();

    /// <summary>
    /// Same fallback as environment settings, with kind "header" and names taken from HeaderNames.
    /// </summary>
    public IReadOnlyList<McpServerSetting> EffectiveHeaderSettings =>
        HeaderSettings ?? HeaderNames.Select(name => new McpServerSetting(
            name, "header", null, false, false, "string", null, false, Array.Empty<string>(), null)).ToArray();

    public IReadOnlyList<McpServerArgumentSetting> EffectiveArgumentSettings =>
        ArgumentSettings ?? Array.Empty<McpServerArgumentSetting>();

    public IReadOnlyList<McpProviderResourceBinding> EffectiveProviderBindings =>
        ProviderBindings ?? Array.Empty<McpProviderResourceBinding>();

    /// <summary>
    /// Defaults to the current version, so a row that needs its original v1 hash must set this to
    /// LegacyCanonicalVersion explicitly.
    /// </summary>
    public int CanonicalVersion { get; init; } = CurrentCanonicalVersion;

    /// <summary>Canonical JSON with deduplicated, sorted names. Environment names compare ordinally,
    /// while header names compare case-insensitively.</summary>
    public string CanonicalJson()
    {
        using MemoryStream stream = new();
        // The writer sits in its own using block so it is disposed, and its buffered output
        // flushed, before stream.ToArray() reads the bytes.
        using (Utf8JsonWriter json = new(stream))
        {
            // Keep this a closed schema writer; never write setting values for environment or headers.
            json.WriteStartObject();
            json.WriteNumber("v", CanonicalVersion);
            json.WriteString("source", Source);
            json.WriteString("sourceName", SourceName);
            json.WriteString("sourceVersion", SourceVersion);
            WriteNullable(json, "sourceDigest", SourceDigest);
            // Only transport is normalized. For example, " STDIO " and "stdio" hash the same, but
            // other strings are written as given.
            json.WriteString("transport", Transport.Trim().ToLowerInvariant());
            WriteNullable(json, "command", Command);
            json.WriteStartArray("args");
            // Args keep their supplied order and duplicates, because reordering argv produces a
            // different command.
            foreach (var arg in Args) json.WriteStringValue(arg);
            json.WriteEndArray();
            WriteNullable(json, "url", Url);
            if (CanonicalVersion == LegacyCanonicalVersion)
            {
                WriteNames(json, "envNames", EnvNames, StringComparer.Ordinal);
                // Header names compare case-insensitively, so "Accept" and "accept" collapse into
                // one entry, keeping whichever appears first.
                WriteNames(json, "headerNames", HeaderNames, StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                WriteSettings(json, "environmentSettings", EffectiveEnvironmentSettings, StringComparer.Ordinal);
                WriteSettings(json, "headerSettings", EffectiveHeaderSettings, StringComparer.OrdinalIgnoreCase);
                // Argument intent is written only when any of its parts is present.
                if (ArgumentSettings is not null || RuntimeArgumentPrefix is not null || PackageSpec is not null)
                {
                    json.WriteStartArray("runtimeArgumentPrefix");
                    foreach (var value in RuntimeArgumentPrefix ?? Array.Empty<string>()) json.WriteStringValue(value);
                    json.WriteEndArray();
                    WriteNullable(json, "packageSpec", PackageSpec);
                    WriteArgumentSettings(json, "argumentSettings", EffectiveArgumentSettings);
                }
                // ArgumentValues is omitted when null. An empty dictionary still writes
                // "argumentValues":{}, which gives a different digest.
                if (ArgumentValues is not null) WriteArgumentValues(json, ArgumentValues);
                // Unlike argumentValues, providerBindings and providerAccounts are always written
                // in the newer layout, as empty containers when absent.
                WriteProviderBindings(json, EffectiveProviderBindings);
                WriteProviderAccountSelections(json, ProviderAccountSelections ?? new Dictionary<string, string>());
            }
            json.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Lower-case SHA-256 digest of the canonical JSON.</summary>
    public string Digest => "sha256:" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(CanonicalJson()))).ToLowerInvariant();

    /// <summary>
    /// The command line is not part of CanonicalJson, so it does not affect Digest.
    /// </summary>
    public string CommandLine => McpCommandLine.Format(Command, Args, Url);

    /// <summary>
    /// Returns false if either side is null. FixedTimeEquals also returns false when the byte
    /// lengths differ, and otherwise compares in time that does not depend on where the strings
    /// differ.
    /// </summary>
    public static bool DigestsEqual(string? left, string? right) =>
        left is not null && right is not null &&
        CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(left), System.Text.Encoding.ASCII.GetBytes(right));

    private static void WriteNullable(Utf8JsonWriter writer, string name, string? value)
    {
        // Null is written explicitly rather than omitted, so every proposal of one version has the
        // same set of keys.
        if (value is null) writer.WriteNull(name); else writer.WriteString(name, value);
    }

    private static void WriteNames(
        Utf8JsonWriter writer, string name, IReadOnlyList<string> values, StringComparer comparer)
    {
        writer.WriteStartArray(name);
        // Distinct keeps the first of the equal values before sorting. For example, ["B","a","A"]
        // with OrdinalIgnoreCase gives "B","a" and then writes "a","B".
        foreach (var value in values.Distinct(comparer).Order(comparer)) writer.WriteStringValue(value);
        writer.WriteEndArray();
    }

    private static void WriteSettings(
        Utf8JsonWriter writer, string propertyName,
        IReadOnlyList<McpServerSetting> settings, StringComparer comparer)
    {
        writer.WriteStartArray(propertyName);
        // Settings are deduplicated by Name, so only the first setting with a given name is
        // written, and its other fields win over later duplicates.
        foreach (var item in settings.DistinctBy(item => item.Name, comparer).OrderBy(item => item.Name, comparer))
        {
            writer.WriteStartObject();
            writer.WriteString("name", item.Name);
            writer.WriteString("kind", item.Kind);
            WriteNullable(writer, "description", item.Description);
            writer.WriteBoolean("required", item.Required);
            writer.WriteBoolean("secret", item.Secret);
            writer.WriteString("type", item.Type);
            WriteNullable(writer, "defaultValue", item.DefaultValue);
            writer.WriteBoolean("hasDefaultValue", item.HasDefaultValue);
            // Choices keep their supplied order and are not sorted, so reordering them changes the
            // digest.
            writer.WriteStartArray("choices");
            foreach (var value in item.Choices) writer.WriteStringValue(value);
            writer.WriteEndArray();
            WriteNullable(writer, "templateBinding", item.TemplateBinding);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    private static void WriteProviderBindings(
        Utf8JsonWriter writer, IReadOnlyList<McpProviderResourceBinding> bindings)
    {
        writer.WriteStartArray("providerBindings");
        // Bindings are deduplicated and sorted by Id ordinally, and the first binding with a given
        // Id is kept.
        foreach (var item in bindings.DistinctBy(item => item.Id, StringComparer.Ordinal)
                     .OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            writer.WriteStartObject();
            writer.WriteString("id", item.Id);
            writer.WriteString("providerId", item.ProviderId);
            writer.WriteString("resourceType", item.ResourceType);
            writer.WriteBoolean("required", item.Required);
            WriteNullable(writer, "headerName", item.HeaderName);
            writer.WriteString("headerValuePrefix", item.HeaderValuePrefix);
            writer.WriteStartArray("requiredScopes");
            // Null scopes become an empty array, and duplicate scopes are dropped before ordinal
            // sorting.
            foreach (var scope in (item.RequiredScopes ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal)
                         .Order(StringComparer.Ordinal)) writer.WriteStringValue(scope);
            writer.WriteEndArray();
            WriteNullable(writer, "audience", item.Audience);
            WriteNullable(writer, "credentialBinding", item.CredentialBinding);
            // Unlike the nullable strings, observationProfile is omitted entirely when absent.
            // When present, its own WriteTo writes the value right after the property name.
            if (item.ObservationProfile is { } profile)
            {
                writer.WritePropertyName("observationProfile");
                profile.WriteTo(writer);
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    private static void WriteArgumentSettings(
        Utf8JsonWriter writer, string propertyName,
        IReadOnlyList<McpServerArgumentSetting> settings)
    {
        writer.WriteStartArray(propertyName);
        // Argument settings keep their supplied order and are not deduplicated, so their sequence
        // is part of the digest.
        foreach (var item in settings)
        {
            writer.WriteStartObject();
            WriteNullable(writer, "type", item.Type);
            WriteNullable(writer, "name", item.Name);
            WriteNullable(writer, "valueHint", item.ValueHint);
            WriteNullable(writer, "description", item.Description);
            writer.WriteBoolean("required", item.Required);
            writer.WriteString("format", item.Format);
            WriteNullable(writer, "value", item.Value);
            writer.WriteBoolean("hasValue", item.HasValue);
            writer.WriteBoolean("secret", item.Secret);
            WriteNullable(writer, "defaultValue", item.DefaultValue);
            writer.WriteBoolean("hasDefaultValue", item.HasDefaultValue);
            WriteNullable(writer, "placeholder", item.Placeholder);
            writer.WriteBoolean("hasPlaceholder", item.HasPlaceholder);
            WriteChoices(writer, item.Choices);
            writer.WriteBoolean("isRepeated", item.IsRepeated);
            writer.WriteString("target", item.Target);
            WriteNullable(writer, "policyCode", item.PolicyCode);
            writer.WriteStartArray("variables");
            // Variables are sorted by name for a stable layout but not deduplicated, so two
            // variables with the same name are both written.
            foreach (var variable in item.Variables.OrderBy(value => value.Name, StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                writer.WriteString("name", variable.Name);
                WriteNullable(writer, "description", variable.Description);
                writer.WriteBoolean("required", variable.Required);
                writer.WriteString("format", variable.Format);
                WriteNullable(writer, "value", variable.Value);
                writer.WriteBoolean("hasValue", variable.HasValue);
                writer.WriteBoolean("secret", variable.Secret);
                WriteNullable(writer, "defaultValue", variable.DefaultValue);
                writer.WriteBoolean("hasDefaultValue", variable.HasDefaultValue);
                WriteNullable(writer, "placeholder", variable.Placeholder);
                writer.WriteBoolean("hasPlaceholder", variable.HasPlaceholder);
                WriteChoices(writer, variable.Choices);
                WriteNullable(writer, "policyCode", variable.PolicyCode);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Choices are written in supplied order. Both argument settings and their variables share this
    /// writer.
    /// </summary>
    private static void WriteChoices(Utf8JsonWriter writer, IReadOnlyList<string> choices)
    {
        writer.WriteStartArray("choices");
        foreach (var choice in choices) writer.WriteStringValue(choice);
        writer.WriteEndArray();
    }

    private static void WriteProviderAccountSelections(
        Utf8JsonWriter writer, IReadOnlyDictionary<string, string> selections)
    {
        writer.WriteStartObject("providerAccounts");
        // Dictionary keys are already unique, so sorting alone makes the output stable. Keys sort
        // ordinally, so "B" comes before "a".
        foreach (var pair in selections.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            writer.WriteString(pair.Key, pair.Value);
        writer.WriteEndObject();
    }

    private static void WriteArgumentValues(
        Utf8JsonWriter writer, IReadOnlyDictionary<string, string> values)
    {
        writer.WriteStartObject("argumentValues");
        // Values are written next to their keys, and the sort follows the same ordinal order as
        // providerAccounts.
        foreach (var pair in values.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            writer.WriteString(pair.Key, pair.Value);
        writer.WriteEndObject();
    }
}
