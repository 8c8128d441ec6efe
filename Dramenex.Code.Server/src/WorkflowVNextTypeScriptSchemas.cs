/*
 * Checks JSON Schema documents against a closed set of keywords and matches JSON values against
 * them, with limits on size, depth, node count and wall-clock time at every step. Each public
 * entry point first measures the raw JSON text, then creates one ValidationBudget that every later
 * phase of that call shares. IsValidSchema only compiles the schema into a SchemaNode tree.
 * Matches compiles the schema, walks the value once to check its shape, and then matches the value
 * against the compiled tree. Numbers are compared as exact decimals rather than doubles, and
 * string lengths are counted in Unicode scalar values.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Code.Server;

/// <summary>
/// Enforces the complete JSON Schema structure accepted by the TypeScript workflow dialect.
/// Unknown keywords are never ignored because ignored schema fragments can weaken output validation.
/// </summary>
internal static class WorkflowVNextTypeScriptSchemas
{
    /// <summary>
    /// Schema size is checked both in UTF-16 characters and in UTF-8 bytes of the raw JSON text.
    /// Depth counts from 0 at the root, so a depth limit of 32 admits 33 nested levels.
    /// </summary>
    private const int MaxSchemaBytes = 64 * 1024;
    private const int MaxSchemaChars = 64 * 1024;
    private const int MaxSchemaDepth = 32;
    private const int MaxSchemaNodes = 2048;
    private const int MaxSchemaObjectProperties = 2048;
    private const int MaxValueBytes = 256 * 1024;
    private const int MaxValueChars = 256 * 1024;
    private const int MaxValueDepth = 32;
    /// <summary>
    /// One visit counter per call covers the shape pass, matching and equality comparisons
    /// together, so they all draw on the same 16,384 visits.
    /// </summary>
    private const int MaxValueVisits = 16_384;
    private const int MaxCollectionItems = 4096;
    /// <summary>
    /// MaxLengthConstraint bounds the minLength and maxLength keyword values. MaxNumericDigits and
    /// MaxDecimalScale bound the number of mantissa digits and the power-of-ten exponent of any
    /// parsed number literal.
    /// </summary>
    private const int MaxLengthConstraint = 1_000_000;
    private const int MaxPatternChars = 2048;
    private const int MaxNumericDigits = 1024;
    private const int MaxDecimalScale = 4096;
    /// <summary>
    /// The overall time limit is checked at many points against one stopwatch per call. The regex
    /// timeout applies separately to each single pattern match.
    /// </summary>
    private static readonly TimeSpan MaxValidationTime = TimeSpan.FromMilliseconds(750);
    private static readonly TimeSpan RegexMatchTimeout = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Any key outside this set makes the whole schema invalid, including combinators and
    /// references that are not listed. "default" is accepted without any check of its value.
    /// </summary>
    private static readonly HashSet<string> AllowedKeywords = new(StringComparer.Ordinal)
    {
        "type", "properties", "required", "items", "enum", "const",
        "additionalProperties", "title", "description", "default", "examples",
        "readOnly", "writeOnly", "$schema", "$id", "format", "minimum", "maximum",
        "exclusiveMinimum", "exclusiveMaximum", "multipleOf", "minLength",
        "maxLength", "pattern", "minItems", "maxItems", "uniqueItems",
        "minProperties", "maxProperties"
    };

    /// <summary>
    /// These are also the only names TryReadTypes accepts, so a type array can hold at most these
    /// seven distinct entries.
    /// </summary>
    private static readonly HashSet<string> AllowedTypes = new(StringComparer.Ordinal)
    {
        "string", "number", "integer", "boolean", "null", "array", "object"
    };

    /// <summary>
    /// Returns true only if the raw text fits the schema limits and the whole tree compiles within
    /// budget. The compiled tree is then discarded.
    /// </summary>
    internal static bool IsValidSchema(JsonElement schema)
    {
        if (schema.ValueKind == JsonValueKind.Undefined
            || !WithinJsonLimit(schema, MaxSchemaChars, MaxSchemaBytes))
        {
            return false;
        }

        var budget = new ValidationBudget();
        // A fresh budget per call means that counters and elapsed time never carry over between
        // calls.
        return TryCompileSchema(schema, budget, 0, out _);
    }

    /// <summary>
    /// Returns false when the schema is invalid, when the value is too large or malformed, when any
    /// budget runs out, or when the value does not satisfy the schema. Callers cannot tell these
    /// cases apart.
    /// </summary>
    internal static bool Matches(JsonElement schema, JsonElement value)
    {
        if (schema.ValueKind == JsonValueKind.Undefined || value.ValueKind == JsonValueKind.Undefined)
        {
            return false;
        }
        if (!WithinJsonLimit(schema, MaxSchemaChars, MaxSchemaBytes)
            || !WithinJsonLimit(value, MaxValueChars, MaxValueBytes))
        {
            return false;
        }

        // The same budget flows through compile, shape check and match. A large schema therefore
        // leaves less time, and the visits spent on const, enum and the shape pass reduce the
        // visits left for matching.
        var budget = new ValidationBudget();
        if (!TryCompileSchema(schema, budget, depth: 0, out var compiled)
            || !ValidateValueShape(value, budget, depth: 0))
        {
            return false;
        }

        return MatchesValue(compiled, value, budget, depth: 0);
    }

    /// <summary>
    /// Walks the whole value once before matching. It rejects values deeper than 32 levels, arrays
    /// with more than 4096 items, objects with more than 2048 properties or a repeated key, and
    /// strings with lone surrogates. Each node costs one visit against the shared budget.
    /// </summary>
    private static bool ValidateValueShape(JsonElement value, ValidationBudget budget, int depth)
    {
        if (!budget.VisitValue(depth))
        {
            return false;
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            // The scalar count is discarded; only whether the string is well-formed UTF-16 matters
            // here.
            return TryCountUnicodeScalars(value.GetString() ?? "", out _);
        }
        if (value.ValueKind == JsonValueKind.Array)
        {
            if (value.GetArrayLength() > MaxCollectionItems)
            {
                return false;
            }
            foreach (var item in value.EnumerateArray())
            {
                if (!ValidateValueShape(item, budget, depth + 1))
                {
                    return false;
                }
            }
        }
        else if (value.ValueKind == JsonValueKind.Object)
        {
            // TryReadObject also fails on a duplicate key, so an object such as {"a":1,"a":2} is
            // rejected here.
            if (!TryReadObject(value, MaxSchemaObjectProperties, out var properties))
            {
                return false;
            }
            foreach (var property in properties.Values)
            {
                if (!ValidateValueShape(property, budget, depth + 1))
                {
                    return false;
                }
            }
        }
        // Numbers, booleans and null need no check beyond the visit itself, so they fall straight
        // through to the time check.
        return budget.WithinTime;
    }

    /// <summary>
    /// Compiles one schema node and its children recursively into a SchemaNode. It fails on any
    /// unknown keyword, a wrongly typed keyword value, an out-of-range limit or an exhausted
    /// budget. On failure, compiled holds a partial node, and every caller returns false without
    /// using it.
    /// </summary>
    private static bool TryCompileSchema(
        JsonElement schema,
        ValidationBudget budget,
        int depth,
        out SchemaNode compiled)
    {
        compiled = new SchemaNode();
        if (!budget.VisitSchema(depth))
        {
            return false;
        }

        // The schema true accepts every value and false accepts none. Both are valid wherever a
        // schema is expected, including as items or as a property schema.
        if (schema.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            compiled.BooleanSchema = schema.GetBoolean();
            return true;
        }
        // A schema object with a repeated key fails TryReadObject, so no keyword can appear twice
        // with conflicting values.
        if (schema.ValueKind != JsonValueKind.Object
            || !TryReadObject(schema, MaxSchemaObjectProperties, out var fields)
            || fields.Keys.Any(name => !AllowedKeywords.Contains(name)))
        {
            return false;
        }

        if (fields.TryGetValue("type", out var typeElement))
        {
            if (!TryReadTypes(typeElement, out var types))
            {
                return false;
            }
            compiled.Types = types;
        }

        if (fields.TryGetValue("const", out var constant))
        {
            // const and enum values are held to the value limits, so later equality comparisons
            // against them stay within the same bounds.
            if (!ValidateValueShape(constant, budget, depth + 1))
            {
                return false;
            }
            compiled.Const = constant;
        }

        if (fields.TryGetValue("enum", out var enumElement))
        {
            // An empty enum is rejected, and so is one with more than 2048 entries.
            if (enumElement.ValueKind != JsonValueKind.Array
                || enumElement.GetArrayLength() is > MaxSchemaObjectProperties or 0)
            {
                return false;
            }
            var values = enumElement.EnumerateArray().ToList();
            compiled.Enum = values;
            if (values.Any(value => !ValidateValueShape(value, budget, depth + 1)))
            {
                return false;
            }
        }

        if (fields.TryGetValue("properties", out var propertiesElement))
        {
            if (propertiesElement.ValueKind != JsonValueKind.Object
                || !TryReadObject(propertiesElement, MaxSchemaObjectProperties, out var properties))
            {
                return false;
            }
            // Ordinal keys mean that property names must match exactly, including case.
            compiled.Properties = new Dictionary<string, SchemaNode>(StringComparer.Ordinal);
            foreach (var (name, child) in properties)
            {
                if (name.Length > MaxSchemaChars
                    || !TryCompileSchema(child, budget, depth + 1, out var childSchema))
                {
                    return false;
                }
                compiled.Properties.Add(name, childSchema);
            }
        }

        if (fields.TryGetValue("required", out var requiredElement))
        {
            if (requiredElement.ValueKind != JsonValueKind.Array
                || requiredElement.GetArrayLength() > MaxSchemaObjectProperties)
            {
                return false;
            }
            // A repeated name in required makes the schema invalid, because HashSet.Add returns
            // false on a duplicate.
            compiled.Required = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in requiredElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String || item.GetString() is not { } name
                    || name.Length > MaxSchemaChars || !compiled.Required.Add(name))
                {
                    return false;
                }
            }
        }

        if (fields.TryGetValue("items", out var itemsElement))
        {
            // items accepts only a single schema, an object or a boolean. An array of schemas is
            // not a valid node and fails compilation.
            if (!TryCompileSchema(itemsElement, budget, depth + 1, out var itemSchema))
            {
                return false;
            }
            compiled.Items = itemSchema;
        }

        // additionalProperties may be a boolean or a schema. A schema leaves
        // AdditionalPropertiesAllowed at its default of true, so extra properties are allowed but
        // each one must match that schema.
        if (fields.TryGetValue("additionalProperties", out var additionalElement))
        {
            if (additionalElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                compiled.AdditionalPropertiesAllowed = additionalElement.GetBoolean();
            }
            else if (additionalElement.ValueKind == JsonValueKind.Object)
            {
                if (!TryCompileSchema(additionalElement, budget, depth + 1, out var extraSchema))
                {
                    return false;
                }
                compiled.AdditionalPropertiesSchema = extraSchema;
            }
            else
            {
                return false;
            }
        }

        // Each limit is optional. When present, it must be a JSON number that fits an Int32 and
        // lies between 0 and the matching collection cap; for example, "maxItems": 5000 fails
        // because it exceeds 4096.
        if (!TryReadNonnegativeLimit(fields, "minLength", MaxLengthConstraint, out var minLength)
            || !TryReadNonnegativeLimit(fields, "maxLength", MaxLengthConstraint, out var maxLength)
            || !TryReadNonnegativeLimit(fields, "minItems", MaxCollectionItems, out var minItems)
            || !TryReadNonnegativeLimit(fields, "maxItems", MaxCollectionItems, out var maxItems)
            || !TryReadNonnegativeLimit(fields, "minProperties", MaxSchemaObjectProperties, out var minProperties)
            || !TryReadNonnegativeLimit(fields, "maxProperties", MaxSchemaObjectProperties, out var maxProperties))
        {
            return false;
        }
        compiled.MinLength = minLength;
        compiled.MaxLength = maxLength;
        compiled.MinItems = minItems;
        compiled.MaxItems = maxItems;
        compiled.MinProperties = minProperties;
        compiled.MaxProperties = maxProperties;

        // uniqueItems must be a JSON boolean; a string such as "true" makes the schema invalid.
        if (fields.TryGetValue("uniqueItems", out var uniqueElement))
        {
            if (uniqueElement.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            {
                return false;
            }
            compiled.UniqueItems = uniqueElement.GetBoolean();
        }

        // Numeric bounds keep their exact decimal value, so a bound such as 0.1 is never rounded
        // to the nearest double.
        if (!TryReadNumberConstraint(fields, "minimum", out var minimum)
            || !TryReadNumberConstraint(fields, "maximum", out var maximum)
            || !TryReadNumberConstraint(fields, "exclusiveMinimum", out var exclusiveMinimum)
            || !TryReadNumberConstraint(fields, "exclusiveMaximum", out var exclusiveMaximum)
            || !TryReadNumberConstraint(fields, "multipleOf", out var multipleOf))
        {
            return false;
        }
        compiled.Minimum = minimum;
        compiled.Maximum = maximum;
        compiled.ExclusiveMinimum = exclusiveMinimum;
        compiled.ExclusiveMaximum = exclusiveMaximum;
        compiled.MultipleOf = multipleOf;
        // multipleOf must be strictly positive, so 0 or -2 make the schema invalid.
        if (compiled.MultipleOf is { } divisor && divisor.CompareTo(ExactDecimal.Zero) <= 0)
        {
            return false;
        }

        if (fields.TryGetValue("pattern", out var patternElement))
        {
            // The budget is checked before the Regex is constructed, so no new pattern is built
            // once the time limit has passed.
            if (patternElement.ValueKind != JsonValueKind.String
                || patternElement.GetString() is not { } pattern
                || pattern.Length > MaxPatternChars || !budget.WithinTime)
            {
                return false;
            }
            try
            {
                // A pattern that the engine rejects in ECMAScript mode throws ArgumentException
                // and makes the schema invalid. Every later match against this Regex is limited to
                // RegexMatchTimeout.
                compiled.Pattern = new Regex(
                    pattern,
                    RegexOptions.ECMAScript | RegexOptions.CultureInvariant,
                    RegexMatchTimeout);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        // Annotation keywords never affect matching, but they must still have the right JSON kind.
        if (!ValidateAnnotations(fields))
        {
            return false;
        }
        return budget.WithinTime;
    }

    /// <summary>
    /// Matches one value against one compiled node. A boolean node decides on its own; otherwise
    /// type, const and enum filter the value, and then the constraints for the value's own kind are
    /// applied. Keywords meant for other kinds are ignored, so minLength has no effect on a number.
    /// </summary>
    private static bool MatchesValue(
        SchemaNode schema,
        JsonElement value,
        ValidationBudget budget,
        int depth)
    {
        if (!budget.VisitValue(depth))
        {
            return false;
        }

        if (schema.BooleanSchema is { } result)
        {
            return result;
        }
        // Types acts as a union; for example, ["string","null"] accepts both "x" and null.
        if (schema.Types is not null && !MatchesAnyType(schema.Types, value))
        {
            return false;
        }
        if (schema.Const is { } expected)
        {
            // A comparison that cannot finish, because the budget ran out or a number did not
            // parse, rejects the value just as inequality does.
            if (!TryJsonEquals(expected, value, budget, depth + 1, out var equal) || !equal)
            {
                return false;
            }
        }
        if (schema.Enum is not null)
        {
            var found = false;
            // The loop stops at the first equal entry. An entry that cannot be compared rejects
            // the value at once, even if a later entry would have matched.
            foreach (var allowed in schema.Enum)
            {
                if (!TryJsonEquals(allowed, value, budget, depth + 1, out var equal))
                {
                    return false;
                }
                if (equal)
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                return false;
            }
        }

        // Booleans and null have no kind-specific keywords, so they pass once type, const and enum
        // are satisfied.
        return value.ValueKind switch
        {
            JsonValueKind.String => MatchesString(schema, value.GetString() ?? "", budget),
            JsonValueKind.Number => MatchesNumber(schema, value),
            JsonValueKind.Array => MatchesArray(schema, value, budget, depth),
            JsonValueKind.Object => MatchesObject(schema, value, budget, depth),
            _ => true
        };
    }

    /// <summary>
    /// Lengths are counted in Unicode scalar values, so a character outside the Basic Multilingual
    /// Plane counts as 1 even though it takes two UTF-16 chars.
    /// </summary>
    private static bool MatchesString(SchemaNode schema, string value, ValidationBudget budget)
    {
        if (!TryCountUnicodeScalars(value, out var length))
        {
            return false;
        }
        if (schema.MinLength is { } minLength && length < minLength)
        {
            return false;
        }
        if (schema.MaxLength is { } maxLength && length > maxLength)
        {
            return false;
        }
        // IsMatch searches anywhere in the string, so a pattern without ^ and $ only needs to
        // match a substring, as JSON Schema's pattern keyword also requires.
        if (schema.Pattern is not null)
        {
            try
            {
                if (!schema.Pattern.IsMatch(value))
                {
                    return false;
                }
            }
            catch (RegexMatchTimeoutException)
            {
                // A match that runs past RegexMatchTimeout counts as a failed match.
                return false;
            }
        }
        return budget.WithinTime;
    }

    /// <summary>
    /// Returns true without parsing when no numeric keyword is set. Otherwise the value is parsed
    /// exactly and checked against each bound. Example: with exclusiveMaximum 10, the value 10.0
    /// parses to coefficient 1 and scale 1, compares equal to 10, and is rejected.
    /// </summary>
    private static bool MatchesNumber(SchemaNode schema, JsonElement value)
    {
        if (schema.Minimum is null && schema.Maximum is null && schema.ExclusiveMinimum is null
            && schema.ExclusiveMaximum is null && schema.MultipleOf is null)
        {
            return true;
        }
        if (!ExactDecimal.TryParse(value, out var number))
        {
            return false;
        }
        // && binds tighter than ||, so each line is a separate test that applies only when its
        // bound is present.
        if (schema.Minimum is { } minimum && number.CompareTo(minimum) < 0
            || schema.Maximum is { } maximum && number.CompareTo(maximum) > 0
            || schema.ExclusiveMinimum is { } exclusiveMinimum && number.CompareTo(exclusiveMinimum) <= 0
            || schema.ExclusiveMaximum is { } exclusiveMaximum && number.CompareTo(exclusiveMaximum) >= 0
            || schema.MultipleOf is { } multipleOf && !number.IsMultipleOf(multipleOf))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Checks the item count first. It then takes one of three paths: no per-item work, uniqueness
    /// only, or per-item matching combined with uniqueness.
    /// </summary>
    private static bool MatchesArray(
        SchemaNode schema,
        JsonElement value,
        ValidationBudget budget,
        int depth)
    {
        var count = value.GetArrayLength();
        var items = schema.Items;
        if (schema.MinItems is { } minItems && count < minItems
            || schema.MaxItems is { } maxItems && count > maxItems)
        {
            return false;
        }
        if (count > MaxCollectionItems && (items is not null || schema.UniqueItems))
        {
            return false;
        }
        // items false forbids any element, so only an empty array passes.
        if (items is { BooleanSchema: false } && count > 0)
        {
            return false;
        }
        // When items is absent or true, elements are unconstrained. Without uniqueItems, nothing
        // more needs to be walked.
        if ((items is null || items.BooleanSchema is true) && !schema.UniqueItems)
        {
            return budget.WithinTime;
        }
        if (items is null || items.BooleanSchema is true)
        {
            return MatchesUniqueItems(value, budget, depth);
        }

        // Uniqueness compares each item with every earlier one, so n items cost up to n(n-1)/2
        // comparisons, each drawn from the shared visit budget. For example, [1, 1.0] fails
        // because the two numbers compare equal.
        var seen = schema.UniqueItems ? new List<JsonElement>(Math.Min(count, MaxCollectionItems)) : null;
        foreach (var item in value.EnumerateArray())
        {
            // Items are matched in order, and the first failure ends the walk.
            if (!budget.WithinTime || !MatchesValue(items, item, budget, depth + 1))
            {
                return false;
            }
            if (seen is not null)
            {
                foreach (var previous in seen)
                {
                    if (!TryJsonEquals(previous, item, budget, depth + 1, out var equal))
                    {
                        return false;
                    }
                    if (equal)
                    {
                        return false;
                    }
                }
                seen.Add(item);
            }
        }
        return true;
    }

    /// <summary>
    /// Runs the same pairwise check as MatchesArray, used when elements have no schema of their
    /// own.
    /// </summary>
    private static bool MatchesUniqueItems(JsonElement value, ValidationBudget budget, int depth)
    {
        var seen = new List<JsonElement>(Math.Min(value.GetArrayLength(), MaxCollectionItems));
        foreach (var item in value.EnumerateArray())
        {
            foreach (var previous in seen)
            {
                if (!TryJsonEquals(previous, item, budget, depth + 1, out var equal))
                {
                    return false;
                }
                if (equal)
                {
                    return false;
                }
            }
            seen.Add(item);
        }
        return true;
    }

    /// <summary>
    /// Applies the property count, required names and per-property rules. Every present property is
    /// either checked against its declared schema or handled by the additionalProperties rule.
    /// </summary>
    private static bool MatchesObject(
        SchemaNode schema,
        JsonElement value,
        ValidationBudget budget,
        int depth)
    {
        // Fast path: when no object keyword is present and extra properties are allowed, any
        // object passes without its properties being read.
        if (schema.Required is null && schema.Properties is null
            && schema.MinProperties is null && schema.MaxProperties is null
            && schema.AdditionalPropertiesSchema is null && schema.AdditionalPropertiesAllowed)
        {
            return true;
        }
        // A duplicate key or more than 2048 properties rejects the value.
        if (!TryReadObject(value, MaxSchemaObjectProperties, out var properties))
        {
            return false;
        }
        if (schema.MinProperties is { } minProperties && properties.Count < minProperties)
        {
            return false;
        }
        if (schema.MaxProperties is { } maxProperties && properties.Count > maxProperties)
        {
            return false;
        }
        // Required names are checked only for presence, so a present property whose value is null
        // still satisfies required.
        if (schema.Required?.Any(name => !properties.ContainsKey(name)) == true)
        {
            return false;
        }

        foreach (var (name, propertyValue) in properties)
        {
            // Each property costs one visit here, in addition to the visit its value takes inside
            // MatchesValue.
            if (!budget.VisitValue(depth + 1))
            {
                return false;
            }
            // Declared properties take priority: a name found in properties is never checked
            // against additionalProperties.
            if (schema.Properties is not null
                && schema.Properties.TryGetValue(name, out var declared))
            {
                if (!MatchesValue(declared, propertyValue, budget, depth + 1))
                {
                    return false;
                }
            }
            else if (!schema.AdditionalPropertiesAllowed)
            {
                return false;
            }
            else if (schema.AdditionalPropertiesSchema is not null
                && !MatchesValue(schema.AdditionalPropertiesSchema, propertyValue, budget, depth + 1))
            {
                return false;
            }
        }
        return budget.WithinTime;
    }

    /// <summary>
    /// Returns false for an empty set, but TryReadTypes never produces an empty set for a compiled
    /// node.
    /// </summary>
    private static bool MatchesAnyType(HashSet<string> types, JsonElement value)
    {
        foreach (var type in types)
        {
            if (MatchesType(type, value))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// "integer" accepts any number whose exact value has no fractional part, so 1.0 and 1e2 pass
    /// while 1.5 and 1e-1 fail. A number that ExactDecimal cannot parse is not treated as an
    /// integer.
    /// </summary>
    private static bool MatchesType(string type, JsonElement value) => type switch
    {
        "string" => value.ValueKind == JsonValueKind.String,
        "number" => value.ValueKind == JsonValueKind.Number,
        "integer" => value.ValueKind == JsonValueKind.Number
            && ExactDecimal.TryParse(value, out var number) && number.IsInteger,
        "boolean" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
        "null" => value.ValueKind == JsonValueKind.Null,
        "array" => value.ValueKind == JsonValueKind.Array,
        "object" => value.ValueKind == JsonValueKind.Object,
        _ => false
    };

    /// <summary>
    /// Accepts a single type name or a non-empty array of distinct names. Any unknown name,
    /// duplicate or non-string entry makes it fail.
    /// </summary>
    private static bool TryReadTypes(JsonElement value, out HashSet<string> types)
    {
        types = [];
        if (value.ValueKind == JsonValueKind.String)
        {
            if (value.GetString() is not { } type || !AllowedTypes.Contains(type))
            {
                return false;
            }
            types.Add(type);
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            var count = value.GetArrayLength();
            // The upper bound of 7 equals the size of AllowedTypes, since duplicates are rejected
            // anyway.
            if (count is <= 0 or > 7)
            {
                return false;
            }
            foreach (var item in value.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String || item.GetString() is not { } type
                    || !AllowedTypes.Contains(type) || !types.Add(type))
                {
                    return false;
                }
            }
        }
        else
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// An absent keyword succeeds with a null value, so callers handle "absent" and "present and
    /// valid" the same way. A present value must be a JSON number that fits an Int32 and lies in 0
    /// to maximum.
    /// </summary>
    private static bool TryReadNonnegativeLimit(
        Dictionary<string, JsonElement> fields,
        string name,
        int maximum,
        out int? value)
    {
        value = null;
        if (!fields.TryGetValue(name, out var element))
        {
            return true;
        }
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out var limit)
            || limit < 0 || limit > maximum)
        {
            return false;
        }
        value = limit;
        return true;
    }

    /// <summary>
    /// Follows the same contract as TryReadNonnegativeLimit, but allows any number ExactDecimal can
    /// parse, including negatives and fractions.
    /// </summary>
    private static bool TryReadNumberConstraint(
        Dictionary<string, JsonElement> fields,
        string name,
        out ExactDecimal? value)
    {
        value = null;
        if (!fields.TryGetValue(name, out var element))
        {
            return true;
        }
        if (element.ValueKind != JsonValueKind.Number || !ExactDecimal.TryParse(element, out var number))
        {
            return false;
        }
        value = number;
        return true;
    }

    /// <summary>
    /// title, description, $schema, $id and format must be strings, readOnly and writeOnly must be
    /// booleans, and examples must be an array. format is never applied to values.
    /// </summary>
    private static bool ValidateAnnotations(Dictionary<string, JsonElement> fields)
    {
        foreach (var name in new[] { "title", "description", "$schema", "$id", "format" })
        {
            if (fields.TryGetValue(name, out var element) && element.ValueKind != JsonValueKind.String)
            {
                return false;
            }
        }
        foreach (var name in new[] { "readOnly", "writeOnly" })
        {
            if (fields.TryGetValue(name, out var element)
                && element.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            {
                return false;
            }
        }
        return !fields.TryGetValue("examples", out var examples)
            || examples.ValueKind == JsonValueKind.Array;
    }

    /// <summary>
    /// Copies an object's properties into an ordinal dictionary. It fails on a non-object, on more
    /// than maximumProperties entries, or on a repeated name. The count is checked before each add,
    /// so exactly maximumProperties entries still succeed.
    /// </summary>
    private static bool TryReadObject(
        JsonElement value,
        int maximumProperties,
        out Dictionary<string, JsonElement> properties)
    {
        properties = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        foreach (var property in value.EnumerateObject())
        {
            // TryAdd returns false on a repeated name, so the first occurrence is never silently
            // overwritten.
            if (properties.Count >= maximumProperties || !properties.TryAdd(property.Name, property.Value))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Compares two JSON values by JSON Schema equality. The return value says whether the
    /// comparison could finish within the budget and limits; equal holds the answer only when it
    /// returns true.
    /// </summary>
    private static bool TryJsonEquals(
        JsonElement left,
        JsonElement right,
        ValidationBudget budget,
        int depth,
        out bool equal)
    {
        equal = false;
        if (!budget.VisitValue(depth))
        {
            return false;
        }

        // JSON Schema handles 1 and 1.0 as equal. Do not collapse string and
        // number kinds: "1" and 1 are distinct values.
        if (left.ValueKind != right.ValueKind
            && (left.ValueKind != JsonValueKind.Number
                || right.ValueKind != JsonValueKind.Number))
        {
            return true;
        }

        switch (left.ValueKind)
        {
            // The kinds already match here, so equal becomes true; true against false was already
            // settled by the kind check above.
            case JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null:
                equal = left.ValueKind == right.ValueKind;
                break;
            case JsonValueKind.String:
                // Strings compare by exact UTF-16 code units, with no Unicode normalization.
                equal = string.Equals(left.GetString(), right.GetString(), StringComparison.Ordinal);
                break;
            case JsonValueKind.Number:
                if (!ExactDecimal.TryParse(left, out var leftNumber) || !ExactDecimal.TryParse(right, out var rightNumber))
                {
                    return false;
                }
                // The comparison is exact, so 1, 1.0 and 10e-1 are all equal.
                equal = leftNumber.CompareTo(rightNumber) == 0;
                break;
            case JsonValueKind.Array:
                // Arrays are equal only if they have the same length and are equal position by
                // position, in order.
                if (left.GetArrayLength() != right.GetArrayLength())
                {
                    return true;
                }
                if (left.GetArrayLength() > MaxCollectionItems)
                {
                    return false;
                }
                // Both arrays are copied so that items can be compared pairwise by index.
                var leftItems = left.EnumerateArray().ToArray();
                var rightItems = right.EnumerateArray().ToArray();
                for (var i = 0; i < leftItems.Length; i++)
                {
                    if (!TryJsonEquals(leftItems[i], rightItems[i], budget, depth + 1, out var childEqual))
                    {
                        return false;
                    }
                    if (!childEqual)
                    {
                        return true;
                    }
                }
                equal = true;
                break;
            case JsonValueKind.Object:
                if (!TryReadObject(left, MaxSchemaObjectProperties, out var leftProperties)
                    || !TryReadObject(right, MaxSchemaObjectProperties, out var rightProperties))
                {
                    return false;
                }
                // Equal counts, together with every left key being present and equal on the right,
                // mean the key sets are the same; property order does not matter.
                if (leftProperties.Count != rightProperties.Count)
                {
                    return true;
                }
                foreach (var (name, leftValue) in leftProperties)
                {
                    if (!rightProperties.TryGetValue(name, out var rightValue))
                    {
                        return true;
                    }
                    if (!TryJsonEquals(leftValue, rightValue, budget, depth + 1, out var childEqual))
                    {
                        return false;
                    }
                    if (!childEqual)
                    {
                        return true;
                    }
                }
                equal = true;
                break;
            default:
                return false;
        }
        return true;
    }

    private static bool TryCountUnicodeScalars(string value, out int count)
    {
        count = 0;
        var rest = value.AsSpan();
        while (!rest.IsEmpty)
        {
            // Malformed UTF-16 is invalid schema input; lone surrogates must not
            // be counted as scalar values or accepted by a pattern match.
            if (Rune.DecodeFromUtf16(rest, out _, out var consumed) != OperationStatus.Done)
            {
                return false;
            }
            rest = rest[consumed..];
            count++;
        }
        return true;
    }

    /// <summary>
    /// Measures the element's raw JSON text in UTF-16 characters and in UTF-8 bytes. Non-ASCII text
    /// takes more than one byte per character, so the byte limit can be reached first.
    /// </summary>
    private static bool WithinJsonLimit(JsonElement element, int maxChars, int maxBytes)
    {
        var raw = element.GetRawText();
        return raw.Length <= maxChars && Encoding.UTF8.GetByteCount(raw) <= maxBytes;
    }

    /// <summary>
    /// Compiled form of one schema object. A null property means the keyword was absent and imposes
    /// nothing. When BooleanSchema is set, the node came from true or false, and MatchesValue
    /// ignores every other field.
    /// </summary>
    private sealed class SchemaNode
    {
        /// <summary>
        /// Defaults to true, so objects may carry extra properties unless additionalProperties is
        /// false.
        /// </summary>
        public bool AdditionalPropertiesAllowed { get; set; } = true;
        public bool? BooleanSchema { get; set; }
        public HashSet<string>? Types { get; set; }
        public JsonElement? Const { get; set; }
        public List<JsonElement>? Enum { get; set; }
        public Dictionary<string, SchemaNode>? Properties { get; set; }
        public HashSet<string>? Required { get; set; }
        public SchemaNode? Items { get; set; }
        public SchemaNode? AdditionalPropertiesSchema { get; set; }
        public int? MinLength { get; set; }
        public int? MaxLength { get; set; }
        public int? MinItems { get; set; }
        public int? MaxItems { get; set; }
        public int? MinProperties { get; set; }
        public int? MaxProperties { get; set; }
        public bool UniqueItems { get; set; }
        public ExactDecimal? Minimum { get; set; }
        public ExactDecimal? Maximum { get; set; }
        public ExactDecimal? ExclusiveMinimum { get; set; }
        public ExactDecimal? ExclusiveMaximum { get; set; }
        public ExactDecimal? MultipleOf { get; set; }
        public Regex? Pattern { get; set; }
    }

    /// <summary>
    /// Tracks one call's limits: time elapsed since creation, schema nodes compiled and value nodes
    /// visited. The counters only grow, so once a count limit is passed, every later check of that
    /// kind fails.
    /// </summary>
    private sealed class ValidationBudget
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private int _schemaNodes;
        private int _valueVisits;

        public bool WithinTime => _watch.Elapsed <= MaxValidationTime;

        public bool VisitSchema(int depth)
        {
            // The increment runs only after the time and depth checks pass. The 2048th node is
            // accepted and the 2049th is rejected.
            return WithinTime && depth <= MaxSchemaDepth && ++_schemaNodes <= MaxSchemaNodes;
        }

        public bool VisitValue(int depth)
        {
            return WithinTime && depth <= MaxValueDepth && ++_valueVisits <= MaxValueVisits;
        }
    }

    /// <summary>
    /// Exact decimal whose value is Coefficient × 10^Scale. TryParse strips trailing zeros from the
    /// coefficient, so each value has one form: 1.50 is (15, -1), 1500 is (15, 2) and zero is (0,
    /// 0).
    /// </summary>
    private readonly record struct ExactDecimal(BigInteger Coefficient, int Scale) : IEquatable<ExactDecimal>
    {
        public static ExactDecimal Zero { get; } = new(BigInteger.Zero, 0);
        /// <summary>
        /// Because trailing zeros are stripped, a negative scale means a non-zero fractional part
        /// and a non-negative scale means a whole number.
        /// </summary>
        public bool IsInteger => Scale >= 0;

        /// <summary>
        /// Rescales both coefficients to the smaller scale before comparing them. Example: 1.5 (15,
        /// -1) against 2 (2, 0) uses scale -1, giving 15 against 20, so 1.5 is smaller.
        /// </summary>
        public int CompareTo(ExactDecimal other)
        {
            var scale = Math.Min(Scale, other.Scale);
            var left = Coefficient * BigInteger.Pow(10, Scale - scale);
            var right = other.Coefficient * BigInteger.Pow(10, other.Scale - scale);
            return left.CompareTo(right);
        }

        /// <summary>
        /// Aligns both values to the smaller scale and tests for a zero remainder. Example: 7.5
        /// (75, -1) with divisor 2.5 (25, -1) gives 75 mod 25 = 0, a multiple; 0.35 (35, -2) with
        /// divisor 0.1 (1, -1) gives 35 mod 10 = 5, not a multiple.
        /// </summary>
        public bool IsMultipleOf(ExactDecimal divisor)
        {
            var scale = Math.Min(Scale, divisor.Scale);
            var dividend = Coefficient * BigInteger.Pow(10, Scale - scale);
            var divisorCoefficient = divisor.Coefficient * BigInteger.Pow(10, divisor.Scale - scale);
            return divisorCoefficient != BigInteger.Zero
                && BigInteger.Remainder(dividend, divisorCoefficient) == BigInteger.Zero;
        }

        /// <summary>
        /// Parses the raw JSON number text directly instead of converting to double, so long
        /// literals keep every digit. The text may be at most MaxNumericDigits + 32 characters, the
        /// mantissa at most 1024 digits, and the final scale within ±4096; anything else fails.
        /// </summary>
        public static bool TryParse(JsonElement value, out ExactDecimal parsed)
        {
            parsed = Zero;
            if (value.ValueKind != JsonValueKind.Number)
            {
                return false;
            }
            var text = value.GetRawText();
            if (text.Length == 0 || text.Length > MaxNumericDigits + 32)
            {
                return false;
            }

            // Records the position of the single exponent marker; a second marker of either case
            // makes the parse fail.
            var exponentStart = -1;
            foreach (var c in text)
            {
                if (c is 'E' or 'e')
                {
                    if (exponentStart >= 0)
                    {
                        return false;
                    }
                    exponentStart = text.IndexOf(c);
                }
            }
            var mantissa = exponentStart < 0 ? text.AsSpan() : text.AsSpan(0, exponentStart);
            var exponent = 0;
            // The exponent must fit in an int; a larger one fails before the scale is computed.
            if (exponentStart >= 0
                && !int.TryParse(text.AsSpan(exponentStart + 1), NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out exponent))
            {
                return false;
            }

            var negative = mantissa.Length > 0 && mantissa[0] == '-';
            if (negative)
            {
                mantissa = mantissa[1..];
            }

            // Collects the mantissa digits without the dot and counts how many follow it; for
            // example, "12.340" gives digits 12340 and decimals 3.
            var digits = new StringBuilder(Math.Min(mantissa.Length, MaxNumericDigits));
            var decimals = 0;
            var seenDot = false;
            foreach (var character in mantissa)
            {
                if (character == '.')
                {
                    if (seenDot)
                    {
                        return false;
                    }
                    seenDot = true;
                }
                else if (character is < '0' or > '9' || digits.Length >= MaxNumericDigits)
                {
                    return false;
                }
                else
                {
                    digits.Append(character);
                    if (seenDot)
                    {
                        decimals++;
                    }
                }
            }
            if (digits.Length == 0 || !BigInteger.TryParse(digits.ToString(), NumberStyles.None,
                CultureInfo.InvariantCulture, out var coefficient))
            {
                return false;
            }
            if (negative)
            {
                coefficient = -coefficient;
            }

            // Computed as a long, so an exponent near the int bounds minus the decimal count
            // cannot overflow. Example: "12.340e2" gives scale 2 - 3 = -1 with coefficient 12340.
            var signedScale = (long)exponent - decimals;
            if (signedScale < -MaxDecimalScale || signedScale > MaxDecimalScale)
            {
                return false;
            }
            var scale = (int)signedScale;
            // Strips trailing zeros and raises the scale to match, producing the normal form that
            // IsInteger relies on; (12340, -1) becomes (1234, 0). The scale bound is checked again
            // because stripping raises the scale.
            while (coefficient != BigInteger.Zero && BigInteger.Remainder(coefficient, 10) == BigInteger.Zero)
            {
                coefficient /= 10;
                scale++;
                if (scale > MaxDecimalScale)
                {
                    return false;
                }
            }
            // Every spelling of zero, such as 0, -0, 0.000 and 0e5, becomes (0, 0).
            if (coefficient == BigInteger.Zero)
            {
                scale = 0;
            }

            parsed = new ExactDecimal(coefficient, scale);
            return true;
        }
    }
}
