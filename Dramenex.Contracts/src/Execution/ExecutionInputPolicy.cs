/*
 * Checks the command-line arguments, typed parameters and environment entries for one execution.
 * Input is rejected if it is too large, malformed, reserved or looks like a plaintext secret, and
 * what passes is reduced to SHA-256 digests. Require runs every check, builds canonical JSON for
 * the sorted parameters and for the name-sorted environment, and compares both digests with the
 * ones recorded in the identity snapshot. It then returns the validated input with an invocation
 * digest. ComputeParameterDigest, ComputeEnvironmentDigest and the public ComputeInvocationDigest
 * rebuild the same canonical forms, so any change to the canonical writers or the hashing helpers
 * shifts every digest together. Content rejections are raised as ExecutionInputValidationException
 * with a short code string.
 */
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Execution;

/// <summary>Validates execution payloads and proves that they match the exact identity snapshot.</summary>
public static class ExecutionInputPolicy
{
    /// <summary>
    /// The \A and \z anchors force a whole-string match: the prefix followed by exactly 32
    /// lowercase hex digits. Unlike $, \z does not let a trailing newline through.
    /// </summary>
    private static readonly Regex SecretHandlePattern = new("\\Awprl_[a-f0-9]{32}\\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The pattern is unanchored and (?i) covers every alternative, so any matching substring
    /// anywhere in a value is enough to reject it.
    /// </summary>
    private static readonly Regex PlaintextSecretPattern = new(
        "(?i)(canary[-_ ]?secret|secret[-_ ]?canary|plaintext[-_ ]?secret|sk-[a-z0-9]{16,}|gh[pousr]_[a-z0-9]{20,}|github_pat_[a-z0-9_]{20,}|AKIA[0-9A-Z]{16}|-----BEGIN [A-Z ]*PRIVATE KEY-----|Bearer\\s+[A-Za-z0-9._~+/-]{16,})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The set compares names case-insensitively. IsReservedEnvironmentName also rejects whole
    /// prefix families, so this set only needs the names that fall outside those prefixes.
    /// </summary>
    private static readonly HashSet<string> ReservedEnvironmentNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "PATH","GIT_CONFIG","GIT_CONFIG_GLOBAL","GIT_CONFIG_SYSTEM","GIT_CONFIG_COUNT","LD_PRELOAD","LD_LIBRARY_PATH","DYLD_INSERT_LIBRARIES","NODE_OPTIONS","NODE_PATH","DOTNET_STARTUP_HOOKS","DOTNET_ADDITIONAL_DEPS","DOTNET_SHARED_STORE","DOTNET_ROOT","COMSPEC","SHELL","BASH_ENV","ENV","IFS","PATHEXT","SYSTEMROOT","WINDIR","TEMP","TMP","HOME","USERPROFILE","APPDATA","LOCALAPPDATA","PSModulePath"
    };
    /// <summary>
    /// Checked before each argument is added, so 256 arguments pass and the 257th throws.
    /// </summary>
    private const int MaxArguments = 256;
    /// <summary>
    /// Per-argument limit, counted in UTF-8 bytes rather than chars.
    /// </summary>
    private const int MaxArgumentBytes = 8192;
    /// <summary>
    /// All arguments together may use 65,536 UTF-8 bytes, for example eight arguments of 8,192
    /// bytes each.
    /// </summary>
    private const int MaxTotalArgumentBytes = 64 * 1024;
    private const int MaxParameters = 256;
    /// <summary>
    /// Applies to the raw parameter value before any JSON canonicalization.
    /// </summary>
    private const int MaxParameterValueBytes = 16 * 1024;
    private const int MaxEnvironmentEntries = 128;
    /// <summary>
    /// Counts the name and the value (or handle) together for one environment entry.
    /// </summary>
    private const int MaxEnvironmentValueBytes = 16 * 1024;
    /// <summary>
    /// One budget of 262,144 bytes shared by arguments, parameter names and values, and environment
    /// names and values.
    /// </summary>
    private const int MaxTotalInputBytes = 256 * 1024;

    /// <summary>Atomically validates arguments, parameters, and environment names against their identity snapshot.</summary>
    public static ValidatedExecutionInvocationInput Require(ExecutionWorkIdentity identity, IEnumerable<string> arguments, IEnumerable<ExecutionParameter> parameters, IEnumerable<ExecutionEnvironmentEntry> environment, IReadOnlySet<string> allowedEnvironmentNames)
    {
        // Identity validation is left to ExecutionWorkIdentityPolicy.Require; only the collections
        // are null-checked here.
        ArgumentNullException.ThrowIfNull(arguments); ArgumentNullException.ThrowIfNull(parameters); ArgumentNullException.ThrowIfNull(environment); ArgumentNullException.ThrowIfNull(allowedEnvironmentNames);
        var requiredIdentity = ExecutionWorkIdentityPolicy.Require(identity);
        // Arguments are copied once, in caller order and unsorted, so the returned input never
        // reads the caller's sequence again.
        var validatedArguments = new List<string>();
        var totalBytes = 0;
        foreach (var argument in arguments)
        {
            if (validatedArguments.Count >= MaxArguments) throw Invalid("too_many_arguments");
            if (argument is null) throw Invalid("null_argument");
            // char.IsControl rejects tab, newline, NUL and other control characters anywhere in an
            // argument.
            if (argument.Any(char.IsControl)) throw Invalid("invalid_argument_character");
            if (LooksLikePlaintextSecret(argument)) throw Invalid("plaintext_secret_input_rejected");
            var encodedLength = Encoding.UTF8.GetByteCount(argument);
            if (encodedLength > MaxArgumentBytes) throw Invalid("argument_too_large");
            // checked turns an int overflow into an exception instead of a wrapped total that
            // could slip under the limit.
            totalBytes = checked(totalBytes + encodedLength);
            if (totalBytes > MaxTotalArgumentBytes) throw Invalid("arguments_too_large");
            validatedArguments.Add(argument);
        }

        var parameterList = new List<ExecutionParameter>();
        // The parameter total starts from the argument total, so arguments and parameters draw on
        // the same 256 KiB budget.
        var aggregateBytes = totalBytes;
        foreach (var candidateParameter in parameters)
        {
            if (parameterList.Count >= MaxParameters) throw Invalid("too_many_parameters");
            // The clone carries the canonical value, so a JSON parameter's size is measured after
            // its whitespace has been removed.
            var parameter = CloneAndValidateParameter(candidateParameter);
            aggregateBytes = checked(aggregateBytes + Encoding.UTF8.GetByteCount(parameter.Name) + Encoding.UTF8.GetByteCount(parameter.Value));
            if (aggregateBytes > MaxTotalInputBytes) throw Invalid("execution_inputs_too_large");
            parameterList.Add(parameter);
        }
        // Ordinal sorting makes the digest independent of the order the caller supplied.
        var orderedParameters = parameterList.OrderBy(value => value.Name, StringComparer.Ordinal).ToArray();
        // Parameter names compare ordinally, so "Mode" and "mode" are two distinct parameters,
        // whereas environment names collide case-insensitively.
        if (orderedParameters.Select(value => value.Name).Distinct(StringComparer.Ordinal).Count() != orderedParameters.Length) throw Invalid("duplicate_parameter_name");

        // Literal values are kept sorted by ordinal name, so they need no separate sort before
        // hashing.
        var resolvedEnvironment = new SortedDictionary<string, string>(StringComparer.Ordinal);
        var secretHandles = new List<ExecutionEnvironmentEntry>();
        // Case-insensitive, so "Path" and "PATH" count as duplicates even though the output
        // dictionary is ordinal.
        var seenEnvironmentNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in environment)
        {
            // Uses the seen-name count as the entry count; 128 entries pass and the 129th throws.
            if (seenEnvironmentNames.Count >= MaxEnvironmentEntries) throw Invalid("too_many_environment_entries");
            ArgumentNullException.ThrowIfNull(entry, "entry");
            RequireEnvironmentName(entry.Name);
            // Duplicates are rejected before the allowlist check, so a repeated name reports
            // duplicate_environment_name even if it is not allowlisted.
            if (!seenEnvironmentNames.Add(entry.Name)) throw Invalid("duplicate_environment_name");
            // Membership follows whatever comparer the caller's allowlist set uses.
            if (!allowedEnvironmentNames.Contains(entry.Name)) throw Invalid("environment_name_not_allowlisted");
            // Reserved names are refused even when the caller has allowlisted them.
            if (IsReservedEnvironmentName(entry.Name)) throw Invalid("reserved_environment_name");
            // A null or blank handle is rejected here, before the regex runs on it.
            if (entry.Kind == ExecutionEnvironmentEntryKind.SecretHandle && string.IsNullOrWhiteSpace(entry.ValueOrHandle)) throw Invalid("invalid_secret_handle");
            if (entry.Kind == ExecutionEnvironmentEntryKind.SecretHandle && !SecretHandlePattern.IsMatch(entry.ValueOrHandle)) throw Invalid("invalid_secret_handle");
            // Literal values only refuse NUL; tabs and newlines, which arguments reject, are
            // accepted in literal environment values.
            if ((entry.Kind == ExecutionEnvironmentEntryKind.Literal) && entry.ValueOrHandle.Contains('\0')) throw Invalid("invalid_environment_value");
            // Example: a 10-byte name with a 16,375-byte value totals 16,385 bytes and is
            // rejected.
            var encodedLength = Encoding.UTF8.GetByteCount(entry.Name) + Encoding.UTF8.GetByteCount(entry.ValueOrHandle);
            if (encodedLength > MaxEnvironmentValueBytes) throw Invalid("environment_value_too_large");
            aggregateBytes = checked(aggregateBytes + encodedLength);
            if (aggregateBytes > MaxTotalInputBytes) throw Invalid("execution_inputs_too_large");
            // A literal is refused when either its name looks secret-like (e.g. "API_KEY" splits
            // to a "KEY" part) or its value matches the secret pattern. Such values must come in
            // as handles.
            if (entry.Kind == ExecutionEnvironmentEntryKind.Literal) { if (LooksSecretName(entry.Name) || LooksLikePlaintextSecret(entry.ValueOrHandle)) throw Invalid("plaintext_secret_input_rejected"); resolvedEnvironment.Add(entry.Name, entry.ValueOrHandle); }
            else if (entry.Kind == ExecutionEnvironmentEntryKind.SecretHandle) secretHandles.Add(ExecutionEnvironmentEntry.SecretHandle(entry.Name, entry.ValueOrHandle));
            else throw Invalid("unsupported_environment_entry_kind");
        }

        // Only handles need sorting; CanonicalEnvironment merges them with the literals and sorts
        // again by name.
        var orderedEnvironment = secretHandles.OrderBy(value => value.Name, StringComparer.Ordinal).ToArray();
        var parameterDigest = Digest(CanonicalParameters(orderedParameters));
        var environmentDigest = Digest(CanonicalEnvironment(resolvedEnvironment, orderedEnvironment));
        // The parameter digest is compared first, so when both differ the reported code is
        // parameter_digest_mismatch.
        if (!string.Equals(parameterDigest, requiredIdentity.ParameterDigest, StringComparison.Ordinal)) throw Invalid("parameter_digest_mismatch");
        if (!string.Equals(environmentDigest, requiredIdentity.EnvironmentDigest, StringComparison.Ordinal)) throw Invalid("environment_digest_mismatch");
        // The identity digests never cover arguments; only this invocation digest binds them
        // together with parameters and environment.
        var digest = ComputeInvocationDigest(validatedArguments, orderedParameters, resolvedEnvironment, orderedEnvironment);
        // Fresh arrays wrapped read-only; the environment wrapper sits over resolvedEnvironment,
        // which nothing else keeps after return.
        return new ValidatedExecutionInvocationInput(requiredIdentity, Array.AsReadOnly(validatedArguments.ToArray()), Array.AsReadOnly(orderedParameters), new ReadOnlyDictionary<string, string>(resolvedEnvironment), Array.AsReadOnly(orderedEnvironment.ToArray()), digest);
    }

    /// <summary>Computes the parameter digest using the same duplicate, canonical JSON, and secret rejection as executable input validation.</summary>
    public static string ComputeParameterDigest(IEnumerable<ExecutionParameter> parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        var values = new List<ExecutionParameter>();
        // Starts at zero because no arguments share this budget, whereas Require first adds the
        // argument bytes.
        var aggregateBytes = 0;
        foreach (var candidate in parameters)
        {
            if (values.Count >= MaxParameters) throw Invalid("too_many_parameters");
            var value = CloneAndValidateParameter(candidate);
            aggregateBytes = checked(aggregateBytes + Encoding.UTF8.GetByteCount(value.Name) + Encoding.UTF8.GetByteCount(value.Value));
            if (aggregateBytes > MaxTotalInputBytes) throw Invalid("execution_inputs_too_large");
            values.Add(value);
        }
        var ordered = values.OrderBy(value => value.Name, StringComparer.Ordinal).ToArray();
        // The name test matches Require's, so a set Require rejects as duplicated fails here too.
        if (ordered.Select(value => value.Name).Distinct(StringComparer.Ordinal).Count() != ordered.Length) throw Invalid("duplicate_parameter_name");
        // Produces the value Require compares against the snapshot's ParameterDigest.
        return Digest(CanonicalParameters(ordered));
    }

    /// <summary>Computes the environment digest using the same name, handle, size, and secret checks as executable input validation, without the allowlist.</summary>
    public static string ComputeEnvironmentDigest(IEnumerable<ExecutionEnvironmentEntry> environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        var literal = new SortedDictionary<string, string>(StringComparer.Ordinal);
        var handles = new List<ExecutionEnvironmentEntry>();
        // No allowlist or reserved-name check runs here, so a digest can be produced for names
        // Require will still refuse.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Counts only environment bytes, whereas Require adds them on top of argument and
        // parameter bytes under the same cap.
        var aggregateBytes = 0;
        foreach (var entry in environment)
        {
            if (seen.Count >= MaxEnvironmentEntries) throw Invalid("too_many_environment_entries");
            ArgumentNullException.ThrowIfNull(entry, "entry");
            RequireEnvironmentName(entry.Name);
            if (!seen.Add(entry.Name)) throw Invalid("duplicate_environment_name");
            if (entry.Kind == ExecutionEnvironmentEntryKind.SecretHandle && string.IsNullOrWhiteSpace(entry.ValueOrHandle)) throw Invalid("invalid_secret_handle");
            if (entry.Kind == ExecutionEnvironmentEntryKind.SecretHandle && !SecretHandlePattern.IsMatch(entry.ValueOrHandle)) throw Invalid("invalid_secret_handle");
            var encodedLength = Encoding.UTF8.GetByteCount(entry.Name) + Encoding.UTF8.GetByteCount(entry.ValueOrHandle);
            if (encodedLength > MaxEnvironmentValueBytes) throw Invalid("environment_value_too_large");
            if (entry.Kind == ExecutionEnvironmentEntryKind.Literal && entry.ValueOrHandle.Contains('\0')) throw Invalid("invalid_environment_value");
            aggregateBytes = checked(aggregateBytes + encodedLength);
            if (aggregateBytes > MaxTotalInputBytes) throw Invalid("execution_inputs_too_large");
            if (Encoding.UTF8.GetByteCount(entry.Name) + Encoding.UTF8.GetByteCount(entry.ValueOrHandle) > MaxEnvironmentValueBytes) throw Invalid("environment_value_too_large");
            if (entry.Kind == ExecutionEnvironmentEntryKind.Literal)
            {
                if (LooksSecretName(entry.Name) || LooksLikePlaintextSecret(entry.ValueOrHandle)) throw Invalid("plaintext_secret_input_rejected");
                literal.Add(entry.Name, entry.ValueOrHandle);
            }
            else if (entry.Kind == ExecutionEnvironmentEntryKind.SecretHandle)
            {
                // The entry is kept as given; CanonicalEnvironment reads only Name and
                // ValueOrHandle, so the digest equals Require's.
                handles.Add(entry);
            }
            else
            {
                throw Invalid("unsupported_environment_entry_kind");
            }
        }
        // Handles are left unsorted because CanonicalEnvironment sorts the merged list itself.
        return Digest(CanonicalEnvironment(literal, handles));
    }

    /// <summary>Computes the invocation digest from validated inputs.</summary>
    public static string ComputeInvocationDigest(IEnumerable<string> arguments, IEnumerable<ExecutionParameter> parameters, IEnumerable<ExecutionEnvironmentEntry> environment)
    {
        ArgumentNullException.ThrowIfNull(arguments); ArgumentNullException.ThrowIfNull(parameters); ArgumentNullException.ThrowIfNull(environment);
        // One running total covers arguments, parameters and environment, mirroring Require's
        // shared budget.
        var argumentList = new List<string>(); var aggregateBytes = 0;
        foreach (var argument in arguments)
        {
            if (argumentList.Count >= MaxArguments) throw Invalid("too_many_arguments");
            // Here null and control characters share one code, whereas Require reports a null
            // argument separately.
            if (argument is null || argument.Any(char.IsControl)) throw Invalid("invalid_argument_character");
            if (LooksLikePlaintextSecret(argument)) throw Invalid("plaintext_secret_input_rejected");
            var argumentBytes = Encoding.UTF8.GetByteCount(argument);
            // Both the per-argument and the total limit report arguments_too_large; the total is
            // only updated when the first test passes.
            if (argumentBytes > MaxArgumentBytes || (aggregateBytes = checked(aggregateBytes + argumentBytes)) > MaxTotalArgumentBytes) throw Invalid("arguments_too_large");
            argumentList.Add(argument);
        }
        var parameterList = new List<ExecutionParameter>();
        foreach (var candidate in parameters)
        {
            if (parameterList.Count >= MaxParameters) throw Invalid("too_many_parameters");
            var parameter = CloneAndValidateParameter(candidate);
            aggregateBytes = checked(aggregateBytes + Encoding.UTF8.GetByteCount(parameter.Name) + Encoding.UTF8.GetByteCount(parameter.Value));
            if (aggregateBytes > MaxTotalInputBytes) throw Invalid("execution_inputs_too_large");
            parameterList.Add(parameter);
        }
        var orderedParameters = parameterList.OrderBy(value => value.Name, StringComparer.Ordinal).ToArray();
        if (orderedParameters.Select(value => value.Name).Distinct(StringComparer.Ordinal).Count() != orderedParameters.Length) throw Invalid("duplicate_parameter_name");
        var literal = new SortedDictionary<string, string>(StringComparer.Ordinal); var handles = new List<ExecutionEnvironmentEntry>(); var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in environment)
        {
            if (names.Count >= MaxEnvironmentEntries) throw Invalid("too_many_environment_entries");
            ArgumentNullException.ThrowIfNull(entry, "entry");
            RequireEnvironmentName(entry.Name);
            if (!names.Add(entry.Name)) throw Invalid("duplicate_environment_name");
            // The total is updated before the per-entry size test, but either failure throws, so
            // the order does not change which inputs pass.
            aggregateBytes = checked(aggregateBytes + Encoding.UTF8.GetByteCount(entry.Name) + Encoding.UTF8.GetByteCount(entry.ValueOrHandle));
            if (Encoding.UTF8.GetByteCount(entry.Name) + Encoding.UTF8.GetByteCount(entry.ValueOrHandle) > MaxEnvironmentValueBytes) throw Invalid("environment_value_too_large");
            if (entry.Kind == ExecutionEnvironmentEntryKind.Literal && entry.ValueOrHandle.Contains('\0')) throw Invalid("invalid_environment_value");
            if (aggregateBytes > MaxTotalInputBytes) throw Invalid("execution_inputs_too_large");
            // A blank handle fails the anchored regex, so no separate whitespace test is needed
            // here.
            if (entry.Kind == ExecutionEnvironmentEntryKind.SecretHandle)
            {
                if (!SecretHandlePattern.IsMatch(entry.ValueOrHandle)) throw Invalid("invalid_secret_handle");
                handles.Add(entry);
            }
            else if (entry.Kind == ExecutionEnvironmentEntryKind.Literal)
            {
                if (LooksSecretName(entry.Name) || LooksLikePlaintextSecret(entry.ValueOrHandle)) throw Invalid("plaintext_secret_input_rejected");
                literal.Add(entry.Name, entry.ValueOrHandle);
            }
            else
            {
                throw Invalid("unsupported_environment_entry_kind");
            }
        }
        // The four-argument call binds by arity to the private overload, not back to this method.
        // It yields the same digest Require returns for the same accepted inputs.
        return ComputeInvocationDigest(argumentList, orderedParameters, literal, handles);
    }

    /// <summary>True for loader-, shell-, and host-controlled variables that must be sourced only from the host.</summary>
    public static bool IsReservedEnvironmentName(string name)
        => ReservedEnvironmentNames.Contains(name) || name.StartsWith("DOTNET_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("GIT_CONFIG_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("LD_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("DYLD_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("NODE_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a new parameter whose value is the canonical form used for hashing and size
    /// accounting.
    /// </summary>
    private static ExecutionParameter CloneAndValidateParameter(ExecutionParameter parameter)
    {
        ArgumentNullException.ThrowIfNull(parameter);
        // Names are 1–128 ASCII letters, digits, '-', '.' or '_'; being ASCII, the char length
        // equals the byte length.
        if (string.IsNullOrWhiteSpace(parameter.Name) || parameter.Name.Length > 128 || parameter.Name.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '.' or '_'))) throw Invalid("invalid_parameter_name");
        ArgumentNullException.ThrowIfNull(parameter.Value, "parameter.Value");
        // A secret-looking name such as "authToken" is only allowed when the parameter is a secret
        // handle.
        if (LooksSecretName(parameter.Name) && parameter.Kind != ExecutionParameterKind.SecretHandle) throw Invalid("plaintext_secret_input_rejected");
        if (parameter.Kind != ExecutionParameterKind.SecretHandle && LooksLikePlaintextSecret(parameter.Value)) throw Invalid("plaintext_secret_input_rejected");
        // Measured on the raw value, before canonicalization can shorten it.
        if (Encoding.UTF8.GetByteCount(parameter.Value) > MaxParameterValueBytes) throw Invalid("parameter_value_too_large");
        // Integers and decimals must round-trip exactly: "+5", "007" and "-0" fail, and so do ".5"
        // and "1.", while "1.50" passes because decimal keeps its scale. Booleans are only
        // lowercase "true" or "false". JSON is rewritten canonically, and handles must match the
        // handle pattern.
        var validValue = parameter.Kind switch
        {
            ExecutionParameterKind.String => parameter.Value,
            ExecutionParameterKind.Integer => long.TryParse(parameter.Value, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var integer) && integer.ToString(System.Globalization.CultureInfo.InvariantCulture) == parameter.Value ? parameter.Value : throw Invalid("invalid_integer_parameter"),
            ExecutionParameterKind.Decimal => decimal.TryParse(parameter.Value, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var value) && value.ToString(System.Globalization.CultureInfo.InvariantCulture) == parameter.Value ? parameter.Value : throw Invalid("invalid_decimal_parameter"),
            ExecutionParameterKind.Boolean => parameter.Value is "true" or "false" ? parameter.Value : throw Invalid("invalid_boolean_parameter"),
            ExecutionParameterKind.Json => CanonicalizeJson(parameter.Value),
            ExecutionParameterKind.SecretHandle => SecretHandlePattern.IsMatch(parameter.Value) ? parameter.Value : throw Invalid("invalid_secret_handle"),
            _ => throw Invalid("unsupported_parameter_kind")
        };
        // Canonical JSON can differ from the raw text, so the secret check is repeated on the form
        // that is stored and hashed.
        if (parameter.Kind != ExecutionParameterKind.SecretHandle && LooksLikePlaintextSecret(validValue)) throw Invalid("plaintext_secret_input_rejected");
        return new ExecutionParameter(parameter.Name, parameter.Kind, validValue);
    }

    private static void RequireEnvironmentName(string name)
    {
        // Names start with an ASCII letter or '_' and continue with ASCII letters, digits or '_';
        // "2FA" and "MY-VAR" fail.
        if (string.IsNullOrWhiteSpace(name) || !(char.IsAsciiLetter(name[0]) || name[0] == '_') || name.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '_')) throw Invalid("invalid_environment_name");
    }

    private static bool LooksSecretName(string name)
    {
        // Inserts '_' at a lowercase-or-digit to uppercase boundary, so "apiKey" becomes "api_Key"
        // and splits into "api" and "Key".
        var parts = Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])", "_").Split(new[] { '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
        // The case-sensitive suffix tests catch names like "APIKey", where no lowercase letter
        // precedes the K and so the split finds no boundary.
        return parts.Any(new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "secret", "token", "password", "credential", "auth", "signing", "key", "api_key", "apikey", "private_key" }.Contains)
            || name.EndsWith("Key", StringComparison.Ordinal) || name.EndsWith("Token", StringComparison.Ordinal) || name.EndsWith("Secret", StringComparison.Ordinal) || name.EndsWith("Password", StringComparison.Ordinal) || name.EndsWith("Credential", StringComparison.Ordinal) || name.EndsWith("Auth", StringComparison.Ordinal);
    }

    /// <summary>
    /// Any match anywhere counts, as the pattern is unanchored.
    /// </summary>
    private static bool LooksLikePlaintextSecret(string value) => PlaintextSecretPattern.IsMatch(value);

    /// <summary>
    /// Writes a compact JSON array in the order given. Callers pass parameters sorted by name, so
    /// the text and its digest are stable.
    /// </summary>
    private static string CanonicalParameters(IEnumerable<ExecutionParameter> parameters)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartArray();
        foreach (var parameter in parameters)
        {
            writer.WriteStartObject();
            writer.WriteString("name", parameter.Name);
            var secretHandle = parameter.Kind == ExecutionParameterKind.SecretHandle;
            // Non-handle kinds use the lowercased enum name (e.g. "integer"), so renaming an enum
            // member changes every digest.
            writer.WriteString("kind", secretHandle ? "secret" : parameter.Kind.ToString().ToLowerInvariant());
            // Handles are written under "handle" rather than "value", so a string and a handle
            // with equal text never hash alike.
            writer.WriteString(secretHandle ? "handle" : "value", parameter.Value);
            writer.WriteEndObject();
        }
        // Flush pushes buffered bytes into the stream before it is read.
        writer.WriteEndArray(); writer.Flush();
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static string CanonicalEnvironment(IEnumerable<KeyValuePair<string, string>> environment, IEnumerable<ExecutionEnvironmentEntry> secretHandles)
    {
        using var stream = new MemoryStream(); using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartArray();
        // Literals and handles are merged and sorted by ordinal name into one sequence. Validated
        // names are unique, so no ties arise.
        foreach (var entry in environment.Select(pair => (Name: pair.Key, Kind: "literal", Value: pair.Value)).Concat(secretHandles.Select(entry => (Name: entry.Name, Kind: "secret", Value: entry.ValueOrHandle))).OrderBy(entry => entry.Name, StringComparer.Ordinal))
        {
            writer.WriteStartObject();
            writer.WriteString("name", entry.Name);
            writer.WriteString("kind", entry.Kind);
            writer.WriteString(entry.Kind == "secret" ? "handle" : "value", entry.Value);
            writer.WriteEndObject();
        }
        writer.WriteEndArray(); writer.Flush(); return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Hashes each piece as a length-prefixed field, so boundaries stay unambiguous: ["ab","c"] and
    /// ["a","bc"] give different digests.
    /// </summary>
    private static string ComputeInvocationDigest(IReadOnlyList<string> arguments, IReadOnlyList<ExecutionParameter> parameters, IReadOnlyDictionary<string, string> environment, IReadOnlyList<ExecutionEnvironmentEntry> secretHandles)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A fixed version label comes first, then the argument count, so adding or removing an
        // empty argument changes the digest.
        AppendField(hash, "dramenex.execution.inputs.v1"); AppendField(hash, arguments.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        foreach (var argument in arguments) AppendField(hash, argument);
        AppendField(hash, CanonicalParameters(parameters));
        AppendField(hash, CanonicalEnvironment(environment, secretHandles));
        // Result is "sha256:" followed by 64 lowercase hex characters.
        return "sha256:" + Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    private static void AppendField(IncrementalHash hash, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // Prefixes a 4-byte big-endian UTF-8 byte length; "é" is 2 bytes, so its prefix is 00 00
        // 00 02.
        Span<byte> length = stackalloc byte[4]; BinaryPrimitives.WriteInt32BigEndian(length, bytes.Length); hash.AppendData(length); hash.AppendData(bytes);
    }

    /// <summary>
    /// Parse failures surface as invalid_json_parameter rather than as a JsonException.
    /// </summary>
    private static string CanonicalizeJson(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            using var buffer = new MemoryStream();
            // The inner using disposes, and so flushes, the writer before the buffer is read.
            using (var writer = new Utf8JsonWriter(buffer)) WriteCanonicalJson(writer, document.RootElement);
            return Encoding.UTF8.GetString(buffer.ToArray());
        }
        catch (JsonException) { throw Invalid("invalid_json_parameter"); }
    }

    /// <summary>
    /// Recursively sorts object properties by ordinal name while keeping array order; scalars are
    /// copied with WriteTo. {"b":1,"a":2} becomes {"a":2,"b":1}.
    /// </summary>
    private static void WriteCanonicalJson(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                var properties = element.EnumerateObject().ToArray();
                // Repeated property names would make sorting ambiguous, so any name appearing
                // twice in one object is rejected.
                if (properties.Select(value => value.Name).Distinct(StringComparer.Ordinal).Count() != properties.Length) throw Invalid("duplicate_json_property");
                foreach (var property in properties.OrderBy(value => value.Name, StringComparer.Ordinal)) { writer.WritePropertyName(property.Name); WriteCanonicalJson(writer, property.Value); }
                writer.WriteEndObject(); break;
            case JsonValueKind.Array:
                writer.WriteStartArray(); foreach (var value in element.EnumerateArray()) WriteCanonicalJson(writer, value); writer.WriteEndArray(); break;
            default: element.WriteTo(writer); break;
        }
    }

    /// <summary>
    /// Same "sha256:" plus lowercase hex format as the invocation digest, taken over the UTF-8
    /// text.
    /// </summary>
    private static string Digest(string value) => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Only builds the exception; callers write throw Invalid(...), which lets it be used inside
    /// expressions.
    /// </summary>
    private static ExecutionInputValidationException Invalid(string code) => new(code);
}
