/*
 * Validates declarative theme token documents and manages which token set is live or being
 * previewed. ValidateDocument checks a JSON document against fixed allowlists of keys, value
 * formats, numeric ranges, asset rules and contrast minimums, and returns only the first failure
 * it finds, as a code plus a slash-separated pointer. Resolve builds the final token set for one
 * variant. It walks that variant's inheritsFrom chain up to a built-in, then layers the collected
 * tokens over the windows built-in. A ThemeSession holds the live and preview tokens; Evaluate
 * reads an operation from a JSON vector and routes it to PreviewIsolated, ApplyOrRecover or
 * Recover, and every failed apply or update resets the live theme to windows. Resolve and the
 * ThemeEvaluation results assume the document has already passed validation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Reference validator for F08 theme token packages.
/// Themes are declarative data: they may provide documented tokens and packaged
/// non-executable assets, but may not execute code or weaken host recovery.
/// Invalid live packages deterministically recover to the safe Windows built-in.
/// </summary>
public static class ExtensionThemeValidation
{
    /// <summary>
    /// The recovery target: Recover, BuiltIn's unknown-id fallback and CreateSession's default all
    /// end up on this id.
    /// </summary>
    public const string SafeThemeId = "windows";
    /// <summary>
    /// The document-level schemaVersion must equal this; TokenSet and UiSchema are compared with
    /// compatibility.tokenSet and compatibility.schema instead.
    /// </summary>
    private const int SchemaVersion = 1;
    private const int TokenSet = 1;
    private const int UiSchema = 2;

    /// <summary>
    /// An unknown id falls back to the windows entry, so BuiltIn("unknown") yields windows tokens.
    /// The stored set goes through Clone before it is returned, so callers get that result rather
    /// than the table's own instance.
    /// </summary>
    public static ThemeTokenSet BuiltIn(string id) => (BuiltIns.TryGetValue(id, out var tokens) ? tokens : BuiltIns[SafeThemeId]).Clone();

    public static ThemeSession CreateSession(string? activeThemeId = null)
    {
        // Only the three built-in ids can be the starting live theme; null or any other id,
        // including a custom package id, starts the session on windows.
        var live = activeThemeId is not null && BuiltIns.ContainsKey(activeThemeId) ? activeThemeId : SafeThemeId;
        return new ThemeSession { LiveThemeId = live, LiveTokens = BuiltIn(live) };
    }

    /// <summary>Host settings must remain readable even before live themes apply.</summary>
    public static bool SettingsAccessible(ThemeTokenSet tokens) =>
        ContrastRatio(tokens.Color["text"], tokens.Color["surface"]) >= 4.5 &&
        ContrastRatio(tokens.Color["textMuted"], tokens.Color["surface"]) >= 3.0 &&
        ContrastRatio(tokens.Color["accentText"], tokens.Color["accent"]) >= 4.5;

    /// <summary>
    /// The order here matters: ValidateDocument diagnoses variants in this order, not in document
    /// order, so with several bad variants the light one is reported first.
    /// </summary>
    private static readonly string[] VariantNames = ["light", "dark", "high-contrast"];
    /// <summary>
    /// compatibility.hosts may list only these names and holds 1 to 4 entries; duplicates are not
    /// rejected.
    /// </summary>
    private static readonly HashSet<string> Hosts = ["dramenex-os", "dramenex-code", "dramenex-mobile", "dramenex-workflow-designer"];
    /// <summary>
    /// Every built-in defines all 17 of these keys. Resolve starts from the windows built-in, so
    /// each resolved set has all of them, and the direct Color[...] lookups in SettingsAccessible
    /// and DiagnoseContrast find their keys.
    /// </summary>
    private static readonly HashSet<string> ColorKeys = ["accent", "accentText", "surface", "surfaceAlt", "surfaceRaised", "windowBar", "windowBg", "taskbar", "text", "textMuted", "textFaint", "border", "borderSoft", "selection", "danger", "success", "warning"];
    /// <summary>
    /// The only namespaces allowed under a variant's tokens object. Each has its own checker in
    /// DiagnoseNamespaces.
    /// </summary>
    private static readonly HashSet<string> NamespaceKeys = ["color", "font", "space", "radius", "elevation", "motion"];
    private static readonly HashSet<string> SpaceKeys = ["xs", "sm", "md", "lg"];
    private static readonly HashSet<string> RadiusKeys = ["sm", "md", "lg"];
    private static readonly HashSet<string> ElevationKeys = ["window", "popover"];
    private static readonly HashSet<string> FontFamilyValues = ["system-ui", "ui-sans", "ui-mono"];
    /// <summary>
    /// Top-level keys. Any other key, even one with a valid value, fails as unknown_token or
    /// private_token before anything else is checked.
    /// </summary>
    private static readonly HashSet<string> DocumentKeys = ["contractKind", "schemaVersion", "id", "title", "inheritsFrom", "defaultVariant", "compatibility", "variants", "assets"];
    private static readonly HashSet<string> AssetKeys = ["id", "role", "path", "digest", "mediaType", "policy", "width", "height", "bytes"];
    /// <summary>
    /// One to 80 characters, starting with a lowercase letter or digit; it is used for both theme
    /// ids and asset ids.
    /// </summary>
    private static readonly Regex ThemeId = new("^[a-z0-9][a-z0-9._-]{0,79}$", RegexOptions.Compiled);
    /// <summary>
    /// Accepts either one of the three built-in references, such as "built-in:macos", or a bare
    /// variant name that Resolve looks up among the document's variants.
    /// </summary>
    private static readonly Regex InheritRef = new("^(built-in:(windows|ubuntu|macos)|light|dark|high-contrast)$", RegexOptions.Compiled);
    private static readonly Regex Digest = new("^sha256:[0-9a-f]{64}$", RegexOptions.Compiled);
    private static readonly Regex PackagedPath = new("^(?!\\/)(?!.*\\.\\.)(?![a-z][a-z0-9+.-]*:)[a-z0-9][a-z0-9./_-]*$", RegexOptions.Compiled);
    private static readonly Regex HexColor = new("^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$", RegexOptions.Compiled);
    /// <summary>
    /// Matches a script, style or markup extension at the end of the path or just before '?', for
    /// example "theme.css" or "app.js?v".
    /// </summary>
    private static readonly Regex ExecutablePath = new("\\.(css|js|mjs|cjs|html|htm|jsx|tsx|ts|wasm)(\\?|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Injection = new("(<script|javascript:|expression\\(|@import|behavior:|</style|data:text/(html|javascript)|url\\s*\\(|[\\{\\};<>]|--[a-zA-Z])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// A name is private if it starts with "--", "_", "host.", "internal.", "dramenex.private." or
    /// "private.", or if it contains "__" anywhere, for example "a__b".
    /// </summary>
    private static readonly Regex PrivateName = new("^(--|_|host\\.|internal\\.|dramenex\\.private\\.|private\\.)|__", RegexOptions.Compiled);
    /// <summary>
    /// DiagnoseAssets indexes this by role only after it has checked that role is one of these
    /// three keys.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> AssetMedia = new()
    {
        ["wallpaper"] = ["image/png", "image/svg+xml", "image/webp"],
        ["cursor"] = ["image/png", "image/svg+xml", "image/webp"],
        ["font"] = ["font/woff2"],
    };

    /// <summary>
    /// All three built-ins share the font, spacing, radius, elevation and motion defaults from
    /// Colors and differ only in their color values.
    /// </summary>
    private static readonly Dictionary<string, ThemeTokenSet> BuiltIns = new()
    {
        ["windows"] = Colors(("accent", "#3D6CA8"), ("accentText", "#FFFFFF"), ("surface", "#0F0F0F"), ("surfaceAlt", "#181818"), ("surfaceRaised", "#141414"), ("windowBar", "#181818"), ("windowBg", "#0F0F0F"), ("taskbar", "#0F0F0F"), ("text", "#E5E7EB"), ("textMuted", "#A1A1AA"), ("textFaint", "#64748B"), ("border", "#1D1D21"), ("borderSoft", "#2E2E33"), ("selection", "#1C1C22"), ("danger", "#EF4444"), ("success", "#34D399"), ("warning", "#FBBF24")),
        ["ubuntu"] = Colors(("accent", "#B03A12"), ("accentText", "#FFFFFF"), ("surface", "#1B1014"), ("surfaceAlt", "#241319"), ("surfaceRaised", "#2C171D"), ("windowBar", "#241319"), ("windowBg", "#1B1014"), ("taskbar", "#1A0C11"), ("text", "#F2E6E2"), ("textMuted", "#C4A59C"), ("textFaint", "#8C6F68"), ("border", "#3A2026"), ("borderSoft", "#4A2A30"), ("selection", "#5A281C"), ("danger", "#EF4444"), ("success", "#22C55E"), ("warning", "#F0A020")),
        ["macos"] = Colors(("accent", "#0066CC"), ("accentText", "#FFFFFF"), ("surface", "#181A22"), ("surfaceAlt", "#20222C"), ("surfaceRaised", "#262934"), ("windowBar", "#20222C"), ("windowBg", "#181A22"), ("taskbar", "#12121A"), ("text", "#E7E8EE"), ("textMuted", "#9AA0B0"), ("textFaint", "#6B7180"), ("border", "#2C2F3A"), ("borderSoft", "#3A3D48"), ("selection", "#0A3A66"), ("danger", "#EF4444"), ("success", "#22C55E"), ("warning", "#FBBF24")),
    };

    /// <summary>Full package preflight for F08 declarative themes (includes assets).</summary>
    public static ExtensionContractDiagnostic ValidateDocument(JsonElement document)
        => ValidateDocument(document, default);

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure: top-level keys, contractKind,
    /// schemaVersion, id, injection, title, inheritsFrom, defaultVariant, compatibility, variant
    /// names, each variant's tokens, assets, and finally resolution and contrast. The one-argument
    /// overload passes a default JsonElement for assetContents, so its asset contents are not
    /// scanned.
    /// </summary>
    public static ExtensionContractDiagnostic ValidateDocument(JsonElement document, JsonElement assetContents)
    {
        if (document.ValueKind != JsonValueKind.Object) return Fail("not_object", "/", "theme token document must be an object");
        foreach (var property in document.EnumerateObject())
        {
            // A key outside the allowlist is reported through DiagnoseUnknownOrPrivate, which
            // tells private or host names apart from names that are merely unknown.
            if (!DocumentKeys.Contains(property.Name))
                return DiagnoseUnknownOrPrivate(property.Name, "/" + property.Name);
        }
        if (Text(document, "contractKind") != "theme-tokens") return Fail("unknown_document", "/contractKind", "contractKind must be theme-tokens");
        // The value must be a JSON number equal to 1; a string "1" or a missing field fails as
        // incompatible_theme.
        if (!document.TryGetProperty("schemaVersion", out var schemaVersion) || schemaVersion.ValueKind != JsonValueKind.Number || schemaVersion.GetInt32() != SchemaVersion)
            return Fail("incompatible_theme", "/schemaVersion", "theme token schemaVersion must be 1");

        var id = Text(document, "id");
        // A missing or non-string id makes Text return null, which fails here the same way as a
        // malformed id.
        if (id is null || !ThemeId.IsMatch(id)) return Fail("invalid_id", "/id", "theme id must be a lowercase token id");
        // ThemeId still lets an id such as "a--b" through, and Injection then catches it. The
        // pointer is "/title" whenever a title property exists, whichever of the two values
        // matched.
        if (InjectionIn(id) || InjectionIn(Text(document, "title")))
            return Fail("css_js_injection", document.TryGetProperty("title", out _) ? "/title" : "/id", "theme identifiers cannot contain CSS or script");
        if (document.TryGetProperty("title", out var title))
        {
            // A non-string title becomes null, so it fails with the same invalid_id code as an
            // empty title or one longer than 80 characters.
            var titleText = title.ValueKind == JsonValueKind.String ? title.GetString() : null;
            if (titleText is null || titleText.Length is < 1 or > 80) return Fail("invalid_id", "/title", "title must be a short string");
        }
        var inheritsFrom = Text(document, "inheritsFrom");
        if (inheritsFrom is not null && !InheritRef.IsMatch(inheritsFrom))
            return Fail("incompatible_theme", "/inheritsFrom", "inheritsFrom must be a built-in or variant name");
        var defaultVariant = Text(document, "defaultVariant");
        // defaultVariant is required and must name one of light, dark or high-contrast.
        if (defaultVariant is null || !Array.Exists(VariantNames, value => value == defaultVariant))
            return Fail("unknown_variant", "/defaultVariant", "defaultVariant must be light, dark, or high-contrast");

        // compatibility is optional; DiagnoseCompatibility returns null when it is absent.
        if (DiagnoseCompatibility(document) is { } compatDiagnostic) return compatDiagnostic;

        if (!document.TryGetProperty("variants", out var variants) || variants.ValueKind != JsonValueKind.Object)
            return Fail("unknown_variant", "/variants", "variants must be an object");
        foreach (var variant in variants.EnumerateObject())
        {
            // Only the three known variant names may appear as keys of variants.
            if (!Array.Exists(VariantNames, value => value == variant.Name))
                return DiagnoseUnknownOrPrivate(variant.Name, "/variants/" + variant.Name);
        }
        // The named default must actually exist, because Resolve and the contrast check below
        // start from it.
        if (!variants.TryGetProperty(defaultVariant, out _))
            return Fail("unknown_variant", "/defaultVariant", "defaultVariant must exist in variants");

        // Each variant present is checked in VariantNames order; absent variants are skipped.
        foreach (var name in VariantNames)
        {
            if (variants.TryGetProperty(name, out var variant) && DiagnoseVariant(variant, "/variants/" + name) is { } diagnostic) return diagnostic;
        }

        // Assets are checked only after every variant has passed.
        if (DiagnoseAssets(document, assetContents) is { } assetDiagnostic) return assetDiagnostic;

        // Contrast is measured on the default variant's resolved tokens, after its full
        // inheritance chain has been merged.
        var resolved = Resolve(document, defaultVariant);
        // For resolve failures the code is also used as the message, since Resolve returns no
        // text.
        if (!resolved.Ok) return new(false, resolved.Code, resolved.Pointer, resolved.Code);
        // DiagnoseContrast applies variant-specific minimums, which are stricter for
        // high-contrast; SettingsAccessible then applies the fixed host-settings minimums.
        if (DiagnoseContrast(resolved.Tokens!, defaultVariant, "/variants") is { } contrastDiagnostic) return contrastDiagnostic;
        if (!SettingsAccessible(resolved.Tokens!)) return Fail("unreadable_contrast", "/variants", "resolved theme would make settings recovery inaccessible");
        return new(true);
    }

    /// <summary>Apply F08 theme vector semantics, including invalid-live recovery.</summary>
    public static ThemeEvaluation Evaluate(JsonElement vector)
    {
        // vector is a JSON object describing one operation; a missing activeThemeId starts the
        // session on windows.
        var session = CreateSession(vector.TryGetProperty("activeThemeId", out var active) ? active.GetString() : SafeThemeId);
        // With no op property the operation is validate; a JSON null op gives null, which is also
        // handled as validate below.
        var op = vector.TryGetProperty("op", out var opElement) ? opElement.GetString() : "validate";
        // A missing document or assetContents becomes a default JsonElement with Undefined kind,
        // which fails validation as not_object or skips the content scan.
        var document = vector.TryGetProperty("document", out var documentElement) ? documentElement : default;
        var assets = vector.TryGetProperty("assetContents", out var assetsElement) ? assetsElement : default;

        // Prior committed documents initialize the rollback session before an update or apply.
        if (vector.TryGetProperty("previousDocument", out var previousDocument) && op is "update" or "apply")
            ApplyOrRecover(session, previousDocument, Text(vector, "variant"));

        // Validate never changes the session. When the document is invalid, the accessibility flag
        // describes the current live tokens; when it is valid, it describes the document's default
        // variant.
        if (op is "validate" or null)
        {
            var diagnostic = ValidateDocument(document, assets);
            var resolved = diagnostic.Ok ? Resolve(document, Text(document, "defaultVariant")!).Tokens : session.LiveTokens;
            return new ThemeEvaluation(
                diagnostic.Ok, diagnostic.Code, diagnostic.Pointer, session.LiveThemeId,
                diagnostic.Ok ? resolved != null && SettingsAccessible(resolved) : SettingsAccessible(session.LiveTokens),
                true, false, false, null, null);
        }
        // Preview leaves the live theme alone and only sets the session's preview fields when
        // validation passes.
        if (op == "preview") return ToEvaluation(session, PreviewIsolated(session, document, Text(vector, "variant")));
        if (op == "apply") return ToEvaluation(session, ApplyOrRecover(session, document, Text(vector, "variant")));
        // Update first tries a normal apply. On failure, ApplyOrRecover has already reset to
        // windows, and Recover runs again so the reported reason becomes "update" while the
        // failing code and pointer are kept.
        if (op == "update")
        {
            var applied = ApplyOrRecover(session, document, Text(vector, "variant"));
            if (applied.Ok) return ToEvaluation(session, applied);
            Recover(session, "update");
            return ToEvaluation(session, applied with { Recovered = true, Reason = "update", AppliedThemeId = session.LiveThemeId, SettingsAccessible = true });
        }
        if (op is "recover" or "revoke")
        {
            // A reason given in the vector wins; otherwise revoke reports "revoke" and recover
            // reports "error".
            var reason = Text(vector, "reason") ?? (op == "revoke" ? "revoke" : "error");
            var recovered = Recover(session, reason);
            return ToEvaluation(session, recovered);
        }
        // Any other op string gives a failed result with a null applied id.
        return new ThemeEvaluation(false, "unknown_document", "/op", null, false, false, false, false, null, null);
    }

    /// <summary>
    /// Validates without asset contents, then resolves the requested variant; a variant that is
    /// null, unknown or missing from variants falls back to the document default inside Resolve.
    /// The accessibility flag is true only when both the live tokens and the preview tokens pass.
    /// </summary>
    public static ThemeEvaluation PreviewIsolated(ThemeSession session, JsonElement document, string? variant)
    {
        var diagnostic = ValidateDocument(document);
        if (!diagnostic.Ok)
            return new ThemeEvaluation(false, diagnostic.Code, diagnostic.Pointer, session.LiveThemeId, SettingsAccessible(session.LiveTokens), true, false, false, null, null);
        var resolved = Resolve(document, variant ?? Text(document, "defaultVariant"));
        // Only the preview fields are set here. ApplyOrRecover and Recover both clear them.
        session.PreviewTokens = resolved.Tokens;
        session.PreviewThemeId = Text(document, "id");
        return new ThemeEvaluation(true, null, null, session.LiveThemeId, SettingsAccessible(session.LiveTokens) && SettingsAccessible(resolved.Tokens!), true, false, false, null, session.PreviewThemeId);
    }

    /// <summary>
    /// Replaces the live theme only when the document validates and the chosen variant passes
    /// SettingsAccessible. On either failure the session is reset to windows with reason "error".
    /// </summary>
    public static ThemeEvaluation ApplyOrRecover(ThemeSession session, JsonElement document, string? variant)
    {
        // Kept so the result can report whether the live id changed. If live was ubuntu and the
        // document is invalid, live becomes windows and the flag is true; if live was already
        // windows, the flag is false.
        var previousId = session.LiveThemeId;
        var diagnostic = ValidateDocument(document);
        if (!diagnostic.Ok)
        {
            Recover(session, "error");
            return new ThemeEvaluation(false, diagnostic.Code, diagnostic.Pointer, session.LiveThemeId, true, false, session.LiveThemeId != previousId, true, "error", null);
        }
        var resolved = Resolve(document, variant ?? Text(document, "defaultVariant"));
        // Validation measured contrast only on the default variant, so a requested non-default
        // variant is first checked here, against the fixed minimums.
        if (!SettingsAccessible(resolved.Tokens!))
        {
            Recover(session, "error");
            return new ThemeEvaluation(false, "unreadable_contrast", "/variants", session.LiveThemeId, true, false, session.LiveThemeId != previousId, true, "error", null);
        }
        // Uses the document's own id as the live id. It is no longer one of the built-in ids, so
        // CreateSession would not accept it as a starting theme.
        session.LiveThemeId = Text(document, "id") ?? SafeThemeId;
        session.LiveTokens = resolved.Tokens!;
        // A successful apply discards any pending preview.
        session.PreviewTokens = null;
        session.PreviewThemeId = null;
        return new ThemeEvaluation(true, null, null, session.LiveThemeId, true, false, true, false, null, null);
    }

    /// <summary>
    /// Unconditionally resets live tokens to a fresh windows copy and clears the preview. The
    /// result is always Ok, and its flags report a change and a recovery even if windows was
    /// already live.
    /// </summary>
    public static ThemeEvaluation Recover(ThemeSession session, string reason)
    {
        session.LiveThemeId = SafeThemeId;
        session.LiveTokens = BuiltIn(SafeThemeId);
        session.PreviewTokens = null;
        session.PreviewThemeId = null;
        return new ThemeEvaluation(true, null, null, SafeThemeId, true, false, true, true, reason, null);
    }

    /// <summary>
    /// Follows the WCAG contrast formula. The foreground is first composited over the background
    /// using its alpha, and the background's own alpha is ignored. White on black gives (1 + 0.05)
    /// / (0 + 0.05) = 21, and identical colors give 1.
    /// </summary>
    public static double ContrastRatio(string foreground, string background)
    {
        var fg = ParseColor(foreground);
        var bg = ParseColor(background);
        // An unparseable color gives ratio 0, which fails every minimum used in this class.
        if (fg is null || bg is null) return 0;
        var resolved = Blend(fg.Value, bg.Value);
        var a = RelativeLuminance(resolved);
        var b = RelativeLuminance(bg.Value);
        var lighter = Math.Max(a, b);
        var darker = Math.Min(a, b);
        return (lighter + 0.05) / (darker + 0.05);
    }

    /// <summary>
    /// Fills the applied id from the session only when the operation's result left it null.
    /// </summary>
    private static ThemeEvaluation ToEvaluation(ThemeSession session, ThemeEvaluation result)
        => result with { AppliedThemeId = result.AppliedThemeId ?? session.LiveThemeId };

    /// <summary>
    /// Returns null when compatibility is absent. schema and tokenSet are compared only when they
    /// are JSON numbers, so other kinds are not rejected by those two checks.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseCompatibility(JsonElement document)
    {
        if (!document.TryGetProperty("compatibility", out var compatibility)) return null;
        if (compatibility.ValueKind != JsonValueKind.Object) return Fail("incompatible_theme", "/compatibility", "compatibility must be an object");
        foreach (var property in compatibility.EnumerateObject())
        {
            if (property.Name is not ("schema" or "tokenSet" or "requiresRuntime" or "hosts"))
                return DiagnoseUnknownOrPrivate(property.Name, "/compatibility/" + property.Name);
        }
        if (compatibility.TryGetProperty("schema", out var schema) && schema.ValueKind == JsonValueKind.Number && schema.GetInt32() != UiSchema)
            return Fail("incompatible_theme", "/compatibility/schema", "theme compatibility.schema must be 2");
        if (compatibility.TryGetProperty("tokenSet", out var tokenSet) && tokenSet.ValueKind == JsonValueKind.Number && tokenSet.GetInt32() != TokenSet)
            return Fail("incompatible_theme", "/compatibility/tokenSet", "tokenSet must be 1");
        // requiresRuntime may be false or null. True fails with its own message, and any other
        // kind, such as a string, fails with the next message.
        if (compatibility.TryGetProperty("requiresRuntime", out var requiresRuntime) && requiresRuntime.ValueKind == JsonValueKind.True)
            return Fail("declarative_runtime", "/compatibility/requiresRuntime", "theme-only packages need no runtime");
        if (compatibility.TryGetProperty("requiresRuntime", out var runtimeValue) && runtimeValue.ValueKind is not (JsonValueKind.False or JsonValueKind.Null) && runtimeValue.ValueKind != JsonValueKind.True)
            return Fail("declarative_runtime", "/compatibility/requiresRuntime", "requiresRuntime must be false");
        if (compatibility.TryGetProperty("hosts", out var hosts))
        {
            // The upper bound of 4 equals the number of entries in Hosts.
            if (hosts.ValueKind != JsonValueKind.Array || hosts.GetArrayLength() is 0 or > 4)
                return Fail("incompatible_theme", "/compatibility/hosts", "hosts must be a small allowlist");
            var index = 0;
            foreach (var host in hosts.EnumerateArray())
            {
                // A JSON null entry is replaced by "", which matches no allowed host.
                if (!Hosts.Contains(host.GetString() ?? "")) return Fail("incompatible_theme", $"/compatibility/hosts/{index}", "host is not a supported Dramenex product");
                index++;
            }
        }
        return null;
    }

    /// <summary>
    /// A variant may hold only inheritsFrom and tokens, and tokens is required; inheritsFrom is
    /// only checked for format here, and whether the name exists is checked in Resolve.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseVariant(JsonElement variant, string pointer)
    {
        if (variant.ValueKind != JsonValueKind.Object) return Fail("unknown_variant", pointer, "variant must be an object");
        foreach (var property in variant.EnumerateObject())
        {
            if (property.Name is not ("inheritsFrom" or "tokens"))
                return DiagnoseUnknownOrPrivate(property.Name, pointer + "/" + property.Name);
        }
        var inherit = Text(variant, "inheritsFrom");
        if (inherit is not null && !InheritRef.IsMatch(inherit)) return Fail("incompatible_theme", pointer + "/inheritsFrom", "inheritsFrom must be a built-in or variant name");
        if (!variant.TryGetProperty("tokens", out var tokens)) return Fail("unknown_token", pointer + "/tokens", "tokens must be an object");
        return DiagnoseNamespaces(tokens, pointer + "/tokens");
    }

    /// <summary>
    /// Every key must be a known namespace before any of the namespaces is checked, and the
    /// namespaces are then checked in a fixed order: color, font, space, radius, elevation, motion.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseNamespaces(JsonElement tokens, string pointer)
    {
        if (tokens.ValueKind != JsonValueKind.Object) return Fail("unknown_token", pointer, "tokens must be an object");
        foreach (var property in tokens.EnumerateObject())
        {
            if (!NamespaceKeys.Contains(property.Name)) return DiagnoseUnknownOrPrivate(property.Name, pointer + "/" + property.Name);
        }
        if (tokens.TryGetProperty("color", out var color) && DiagnoseColor(color, pointer + "/color") is { } colorDiagnostic) return colorDiagnostic;
        if (tokens.TryGetProperty("font", out var font) && DiagnoseFont(font, pointer + "/font") is { } fontDiagnostic) return fontDiagnostic;
        if (tokens.TryGetProperty("space", out var space) && DiagnoseBounded(space, SpaceKeys, 0, 48, pointer + "/space", "space") is { } spaceDiagnostic) return spaceDiagnostic;
        if (tokens.TryGetProperty("radius", out var radius) && DiagnoseBounded(radius, RadiusKeys, 0, 24, pointer + "/radius", "radius") is { } radiusDiagnostic) return radiusDiagnostic;
        if (tokens.TryGetProperty("elevation", out var elevation) && DiagnoseBounded(elevation, ElevationKeys, 0, 8, pointer + "/elevation", "elevation") is { } elevationDiagnostic) return elevationDiagnostic;
        if (tokens.TryGetProperty("motion", out var motion) && DiagnoseMotion(motion, pointer + "/motion") is { } motionDiagnostic) return motionDiagnostic;
        return null;
    }

    private static ExtensionContractDiagnostic? DiagnoseColor(JsonElement color, string pointer)
    {
        if (color.ValueKind != JsonValueKind.Object) return Fail("unknown_token", pointer, "color tokens must be an object");
        foreach (var property in color.EnumerateObject())
        {
            var namePointer = pointer + "/" + property.Name;
            if (!ColorKeys.Contains(property.Name)) return DiagnoseUnknownOrPrivate(property.Name, namePointer);
            var value = property.Value.GetString();
            if (value is null) return Fail("unknown_token", namePointer, "color values must be hex strings");
            // The injection screen runs before the hex format check, so "url(x)" is reported as an
            // injection and "red" as a format error, both with the css_js_injection code.
            if (InjectionIn(value) || value.Contains("url(", StringComparison.OrdinalIgnoreCase) || value.Contains("gradient(", StringComparison.Ordinal))
                return Fail("css_js_injection", namePointer, "color tokens cannot contain CSS or script");
            if (!HexColor.IsMatch(value)) return Fail("css_js_injection", namePointer, "color tokens must be #RRGGBB or #RRGGBBAA");
            // For text, surface and accentText, an eight-digit value needs alpha of at least 217
            // (0xD9, about 85% opaque). "#FFFFFFD8" (216) fails and "#FFFFFFD9" passes; six-digit
            // values are fully opaque.
            if (value.Length == 9 && int.Parse(value.Substring(7, 2), NumberStyles.HexNumber) < 217 && property.Name is "text" or "surface" or "accentText")
                return Fail("unreadable_contrast", namePointer, "text and surface colors cannot be transparent");
        }
        return null;
    }

    /// <summary>
    /// Only font.size.ui, as an integer from 11 to 32, and font.family.ui and font.family.mono,
    /// each one of the three generic family names, are accepted.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseFont(JsonElement font, string pointer)
    {
        if (font.ValueKind != JsonValueKind.Object) return Fail("unknown_token", pointer, "font tokens must be an object");
        foreach (var property in font.EnumerateObject())
        {
            if (property.Name is not ("size" or "family")) return DiagnoseUnknownOrPrivate(property.Name, pointer + "/" + property.Name);
        }
        if (font.TryGetProperty("size", out var size))
        {
            if (size.ValueKind != JsonValueKind.Object) return Fail("layout_breaking", pointer + "/size", "font.size must be an object");
            foreach (var property in size.EnumerateObject())
            {
                if (property.Name != "ui") return DiagnoseUnknownOrPrivate(property.Name, pointer + "/size/" + property.Name);
                if (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetInt32(out var value) || value < 11 || value > 32)
                    return Fail("layout_breaking", pointer + "/size/ui", "font.size.ui must be 11-32");
            }
        }
        if (font.TryGetProperty("family", out var family))
        {
            if (family.ValueKind != JsonValueKind.Object) return Fail("external_asset", pointer + "/family", "font.family must be an object");
            foreach (var property in family.EnumerateObject())
            {
                if (property.Name is not ("ui" or "mono")) return DiagnoseUnknownOrPrivate(property.Name, pointer + "/family/" + property.Name);
                var value = property.Value.GetString();
                // These screens give a specific external_asset message before the allowlist check
                // on the next line.
                if (value is null || InjectionIn(value) || value.Contains("http", StringComparison.OrdinalIgnoreCase) || value.Contains("url(", StringComparison.OrdinalIgnoreCase))
                    return Fail("external_asset", pointer + "/family/" + property.Name, "custom or remote font families are not allowed");
                if (!FontFamilyValues.Contains(value)) return Fail("external_asset", pointer + "/family/" + property.Name, "font.family must be system-ui, ui-sans, or ui-mono");
            }
        }
        return null;
    }

    /// <summary>
    /// Shared by space, radius and elevation. Each value must be an integer within min to max
    /// inclusive, so with space limits 0 to 48 a value of 49 fails with "space.md must be 0-48".
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseBounded(JsonElement value, HashSet<string> allowed, int min, int max, string pointer, string label)
    {
        if (value.ValueKind != JsonValueKind.Object) return Fail("layout_breaking", pointer, label + " tokens must be an object");
        foreach (var property in value.EnumerateObject())
        {
            var key = pointer + "/" + property.Name;
            if (!allowed.Contains(property.Name)) return DiagnoseUnknownOrPrivate(property.Name, key);
            if (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetInt32(out var number) || number < min || number > max)
                return Fail("layout_breaking", key, $"{label}.{property.Name} must be {min}-{max}");
        }
        return null;
    }

    /// <summary>
    /// reduced must be a boolean, and duration may hold only fast and normal, each an integer
    /// number of milliseconds from 0 to 500.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseMotion(JsonElement motion, string pointer)
    {
        if (motion.ValueKind != JsonValueKind.Object) return Fail("layout_breaking", pointer, "motion tokens must be an object");
        foreach (var property in motion.EnumerateObject())
        {
            if (property.Name is not ("duration" or "reduced")) return DiagnoseUnknownOrPrivate(property.Name, pointer + "/" + property.Name);
        }
        if (motion.TryGetProperty("reduced", out var reduced) && reduced.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return Fail("layout_breaking", pointer + "/reduced", "motion.reduced must be a boolean");
        if (motion.TryGetProperty("duration", out var duration))
        {
            if (duration.ValueKind != JsonValueKind.Object) return Fail("layout_breaking", pointer + "/duration", "motion.duration must be an object");
            foreach (var property in duration.EnumerateObject())
            {
                if (property.Name is not ("fast" or "normal")) return DiagnoseUnknownOrPrivate(property.Name, pointer + "/duration/" + property.Name);
                if (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetInt32(out var ms) || ms < 0 || ms > 500)
                    return Fail("layout_breaking", pointer + "/duration/" + property.Name, "motion duration must be 0-500ms");
            }
        }
        return null;
    }

    /// <summary>
    /// assets is optional. When present it is an array of at most 16 objects, each with a unique
    /// id, a known role, a packaged path, a sha256 digest, a packaged-only policy and a media type
    /// allowed for its role.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseAssets(JsonElement document, JsonElement assetContents)
    {
        if (!document.TryGetProperty("assets", out var assets)) return null;
        if (assets.ValueKind != JsonValueKind.Array) return Fail("invalid_asset", "/assets", "assets must be an array");
        if (assets.GetArrayLength() > 16) return Fail("invalid_asset", "/assets", "theme assets exceed the declared maximum");
        // Ordinal comparison, so ids that differ only in case count as distinct, though ThemeId
        // already limits ids to lowercase.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;
        foreach (var asset in assets.EnumerateArray())
        {
            var pointer = $"/assets/{index}";
            if (asset.ValueKind != JsonValueKind.Object) return Fail("invalid_asset", pointer, "asset must be an object");
            foreach (var property in asset.EnumerateObject())
            {
                if (!AssetKeys.Contains(property.Name)) return DiagnoseUnknownOrPrivate(property.Name, pointer + "/" + property.Name);
            }
            var assetId = Text(asset, "id");
            // seen.Add returns false on a repeat, so the second asset with an id already used
            // fails here.
            if (assetId is null || !ThemeId.IsMatch(assetId) || !seen.Add(assetId))
                return Fail("invalid_asset", pointer + "/id", "asset id must be unique and package-local");
            var role = Text(asset, "role");
            if (role is not ("wallpaper" or "cursor" or "font")) return Fail("invalid_asset", pointer + "/role", "asset role must be wallpaper, cursor, or font");
            var path = Text(asset, "path");
            // Both the packaged-path shape and the executable-extension screen report
            // css_js_injection at the path.
            if (path is null || !PackagedPath.IsMatch(path) || ExecutablePath.IsMatch(path)) return Fail("css_js_injection", pointer + "/path", "theme assets must be packaged non-executable files");
            if (Regex.IsMatch(path, "^(https?:|data:|javascript:|blob:|//)", RegexOptions.IgnoreCase)) return Fail("external_asset", pointer + "/path", "external fonts and assets require packaged-only policy");
            var digest = Text(asset, "digest");
            if (digest is null || !Digest.IsMatch(digest)) return Fail("missing_integrity", pointer + "/digest", "assets require sha256:<64 hex>");
            // The policy must be exactly "packaged-only"; a missing policy fails too.
            if (Text(asset, "policy") != "packaged-only") return Fail("external_asset", pointer + "/policy", "theme assets must declare packaged-only policy");
            var media = Text(asset, "mediaType");
            if (media is null || !AssetMedia[role!].Contains(media)) return Fail("css_js_injection", pointer + "/mediaType", "theme asset MIME is not allowed for this role");
            // Cursors must be 16 to 128 pixels on each side and wallpapers 64 to 4096; fonts take
            // no dimensions.
            var limit = role == "cursor" ? (16, 128) : (64, 4096);
            if (role != "font")
            {
                if (!TryInt(asset, "width", out var width) || width < limit.Item1 || width > limit.Item2) return Fail("layout_breaking", pointer + "/width", $"{role} width must be {limit.Item1}-{limit.Item2}");
                if (!TryInt(asset, "height", out var height) || height < limit.Item1 || height > limit.Item2) return Fail("layout_breaking", pointer + "/height", $"{role} height must be {limit.Item1}-{limit.Item2}");
            }
            else if (asset.TryGetProperty("width", out _) || asset.TryGetProperty("height", out _))
            {
                return Fail("invalid_asset", pointer, "font assets do not declare pixel dimensions");
            }
            // bytes is optional but, when present, must be an integer from 1 to 1048576 (1 MiB).
            if (asset.TryGetProperty("bytes", out _) && (!TryInt(asset, "bytes", out var bytes) || bytes < 1 || bytes > 1048576))
                return Fail("invalid_asset", pointer + "/bytes", "asset bytes must be 1-1048576");
            // Contents are looked up by the asset path, and only string contents are scanned. This
            // uses the Injection constructs, except bare angle brackets, plus inline onload/onerror handlers.
            if (assetContents.ValueKind == JsonValueKind.Object && assetContents.TryGetProperty(path!, out var content) && content.GetString() is { } text && Regex.IsMatch(text, "(<script|javascript:|expression\\(|@import|behavior:|</style|data:text/(html|javascript)|url\\s*\\(|[\\{\\};]|--[a-zA-Z])|onload\\s*=|onerror\\s*=", RegexOptions.IgnoreCase))
                return Fail("css_js_injection", pointer + "/path", "packaged SVG/font must not contain script");
            // The index advances only after an asset passes, so pointers always name the asset
            // being checked.
            index++;
        }
        return null;
    }

    /// <summary>
    /// Assumes a validated document: GetProperty("variants") is called directly. The requested
    /// variant is used only if it is a known name present in variants; otherwise the document
    /// default is used, or "dark" when none is given.
    /// </summary>
    private static ResolveResult Resolve(JsonElement document, string? requestedVariant)
    {
        var defaultVariant = Text(document, "defaultVariant") ?? "dark";
        var variantName = requestedVariant is not null && Array.Exists(VariantNames, value => value == requestedVariant)
            && document.GetProperty("variants").TryGetProperty(requestedVariant, out _)
                ? requestedVariant
                : defaultVariant;
        // Guards against inheritsFrom loops. A variant that names itself, or two variants that
        // name each other, fails with inherit_cycle at the repeated variant's pointer.
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        var inheritance = new List<ThemeTokenSet>();
        string? current = variantName;
        var currentPointer = "/variants/" + variantName;
        // Collects token layers from the requested variant toward its base, for at most 8 steps. A
        // built-in ends the walk; so does running out of steps.
        for (var depth = 0; current is not null && depth < 8; depth++)
        {
            if (!visiting.Add(current)) return new(false, "inherit_cycle", currentPointer);
            if (current.StartsWith("built-in:", StringComparison.Ordinal))
            {
                var builtIn = current["built-in:".Length..];
                if (!BuiltIns.ContainsKey(builtIn)) return new(false, "incompatible_theme", "/inheritsFrom");
                inheritance.Add(BuiltIn(builtIn));
                break;
            }
            var variants = document.GetProperty("variants");
            if (!variants.TryGetProperty(current, out var variant)) return new(false, "unknown_variant", "/variants/" + current);
            inheritance.Add(ReadTokens(variant.TryGetProperty("tokens", out var tokens) ? tokens : default, new ThemeTokenSet()));
            // A variant's own inheritsFrom wins over the document-level one, and built-in:windows
            // is the final default. For example, dark → light → built-in:macos when dark inherits
            // light and only the document names macos.
            current = Text(variant, "inheritsFrom") ?? Text(document, "inheritsFrom") ?? "built-in:windows";
            currentPointer = "/variants/" + current;
        }
        // Reversed so the base comes first and the requested variant last. In the example above,
        // windows, then macos, then light, then dark are merged, and later layers win.
        inheritance.Reverse();
        var merged = BuiltIn(SafeThemeId);
        foreach (var item in inheritance) merged = Merge(merged, item);
        return new(true, null, null, merged, variantName);
    }

    /// <summary>
    /// Copies only correctly typed values over a clone of fallback and skips others silently; keys
    /// are not rechecked, since validation has already limited them.
    /// </summary>
    private static ThemeTokenSet ReadTokens(JsonElement tokens, ThemeTokenSet fallback)
    {
        var result = fallback.Clone();
        if (tokens.ValueKind != JsonValueKind.Object) return result;
        if (tokens.TryGetProperty("color", out var color) && color.ValueKind == JsonValueKind.Object)
            foreach (var property in color.EnumerateObject()) { var value = property.Value.GetString(); if (value is not null) result.Color[property.Name] = value; }
        if (tokens.TryGetProperty("font", out var font) && font.ValueKind == JsonValueKind.Object)
        {
            if (font.TryGetProperty("size", out var size) && size.ValueKind == JsonValueKind.Object)
                foreach (var property in size.EnumerateObject()) if (property.Value.TryGetInt32(out var value)) result.FontSize[property.Name] = value;
            if (font.TryGetProperty("family", out var family) && family.ValueKind == JsonValueKind.Object)
                foreach (var property in family.EnumerateObject()) { var value = property.Value.GetString(); if (value is not null) result.FontFamily[property.Name] = value; }
        }
        CopyInts(tokens, "space", result.Space);
        CopyInts(tokens, "radius", result.Radius);
        CopyInts(tokens, "elevation", result.Elevation);
        if (tokens.TryGetProperty("motion", out var motion) && motion.ValueKind == JsonValueKind.Object)
        {
            if (motion.TryGetProperty("duration", out var duration) && duration.ValueKind == JsonValueKind.Object)
                foreach (var property in duration.EnumerateObject()) if (property.Value.TryGetInt32(out var value)) result.MotionDuration[property.Name] = value;
            if (motion.TryGetProperty("reduced", out var reduced) && reduced.ValueKind is JsonValueKind.True or JsonValueKind.False) result.MotionReduced = reduced.ValueKind == JsonValueKind.True;
        }
        return result;
    }

    private static void CopyInts(JsonElement tokens, string name, Dictionary<string, int> target)
    {
        if (!tokens.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Object) return;
        foreach (var property in value.EnumerateObject()) if (property.Value.TryGetInt32(out var number)) target[property.Name] = number;
    }

    /// <summary>
    /// Keys are added or overwritten, never removed, so a layer changes only the tokens it
    /// declares. MotionReduced is the exception: each layer's value replaces the accumulated one
    /// whether or not that layer declared reduced.
    /// </summary>
    private static ThemeTokenSet Merge(ThemeTokenSet baseSet, ThemeTokenSet overlay)
    {
        var result = baseSet.Clone();
        foreach (var item in overlay.Color) result.Color[item.Key] = item.Value;
        foreach (var item in overlay.FontSize) result.FontSize[item.Key] = item.Value;
        foreach (var item in overlay.FontFamily) result.FontFamily[item.Key] = item.Value;
        foreach (var item in overlay.Space) result.Space[item.Key] = item.Value;
        foreach (var item in overlay.Radius) result.Radius[item.Key] = item.Value;
        foreach (var item in overlay.Elevation) result.Elevation[item.Key] = item.Value;
        foreach (var item in overlay.MotionDuration) result.MotionDuration[item.Key] = item.Value;
        result.MotionReduced = overlay.MotionReduced;
        return result;
    }

    /// <summary>
    /// The pointer names the requested variant even when the failing color came from an inherited
    /// layer or a built-in.
    /// </summary>
    private static ExtensionContractDiagnostic? DiagnoseContrast(ThemeTokenSet tokens, string variant, string pointer)
    {
        // High-contrast raises the minimums from 4.5 to 7.0 for text and accent text, and from 3.0
        // to 4.5 for muted text.
        var criticalMinimum = variant == "high-contrast" ? 7.0 : 4.5;
        var mutedMinimum = variant == "high-contrast" ? 4.5 : 3.0;
        foreach (var (foregroundName, backgroundName, minimum) in new[]
        {
            ("text", "surface", criticalMinimum),
            ("textMuted", "surface", mutedMinimum),
            ("accentText", "accent", criticalMinimum),
        })
        {
            var ratio = ContrastRatio(tokens.Color[foregroundName], tokens.Color[backgroundName]);
            if (ratio < minimum)
            {
                // The ratio is shown with two decimals, for example "text on surface contrast 3.21
                // is below 4.5".
                return Fail("unreadable_contrast", $"{pointer}/{variant}/tokens/color/{foregroundName}", $"{foregroundName} on {backgroundName} contrast {ratio:0.00} is below {minimum}");
            }
        }
        return null;
    }

    /// <summary>
    /// On failure only Code and Pointer are set; on success Tokens holds the merged set and Variant
    /// the variant actually used.
    /// </summary>
    private readonly record struct ResolveResult(bool Ok, string? Code = null, string? Pointer = null, ThemeTokenSet? Tokens = null, string? Variant = null);

    /// <summary>
    /// R, G and B are 0 to 255, and A is 0 to 1.
    /// </summary>
    private readonly record struct Rgba(double R, double G, double B, double A);

    /// <summary>
    /// Leading and trailing whitespace is trimmed; anything not matching HexColor gives null.
    /// </summary>
    private static Rgba? ParseColor(string value)
    {
        var text = value.Trim();
        if (!HexColor.IsMatch(text)) return null;
        // A six-digit color gets full alpha appended: "#3D6CA8" becomes R=61, G=108, B=168, A=1.
        var hex = text.Length == 7 ? text[1..] + "ff" : text[1..];
        return new(int.Parse(hex[..2], NumberStyles.HexNumber), int.Parse(hex[2..4], NumberStyles.HexNumber), int.Parse(hex[4..6], NumberStyles.HexNumber), int.Parse(hex[6..8], NumberStyles.HexNumber) / 255.0);
    }

    /// <summary>
    /// Standard alpha compositing that yields an opaque color. "#FFFFFF80" over black has A =
    /// 128/255 ≈ 0.502 and blends to about 128 on each channel.
    /// </summary>
    private static Rgba Blend(Rgba fg, Rgba bg) => new(fg.R * fg.A + bg.R * (1 - fg.A), fg.G * fg.A + bg.G * (1 - fg.A), fg.B * fg.A + bg.B * (1 - fg.A), 1);

    /// <summary>
    /// sRGB relative luminance from 0 to 1: each channel is linearized, then weighted, with green
    /// weighted most.
    /// </summary>
    private static double RelativeLuminance(Rgba color)
    {
        static double ToLinear(double channel)
        {
            var normalized = channel / 255.0;
            // Small values are linear, others follow the 2.4 power curve. Channel 15 (0x0F)
            // normalizes to about 0.0588 and linearizes to about 0.0048.
            return normalized <= 0.04045 ? normalized / 12.92 : Math.Pow((normalized + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * ToLinear(color.R) + 0.7152 * ToLinear(color.G) + 0.0722 * ToLinear(color.B);
    }

    /// <summary>
    /// Builds one built-in token set from the given color pairs plus the shared defaults, for
    /// example ui font size 13 and spacing 4, 8, 12, 16.
    /// </summary>
    private static ThemeTokenSet Colors(params (string Name, string Value)[] colors)
    {
        var tokens = new ThemeTokenSet
        {
            FontSize = new() { ["ui"] = 13 },
            FontFamily = new() { ["ui"] = "system-ui", ["mono"] = "ui-mono" },
            Space = new() { ["xs"] = 4, ["sm"] = 8, ["md"] = 12, ["lg"] = 16 },
            Radius = new() { ["sm"] = 4, ["md"] = 8, ["lg"] = 12 },
            Elevation = new() { ["window"] = 2, ["popover"] = 4 },
            MotionDuration = new() { ["fast"] = 120, ["normal"] = 200 },
        };
        foreach (var (name, value) in colors) tokens.Color[name] = value;
        return tokens;
    }

    /// <summary>
    /// "host.accent" or "a__b" gives private_token and "shadow" gives unknown_token; both report
    /// the offending name's own pointer.
    /// </summary>
    private static ExtensionContractDiagnostic DiagnoseUnknownOrPrivate(string name, string pointer)
        => PrivateName.IsMatch(name) || name.StartsWith("--", StringComparison.Ordinal)
            ? Fail("private_token", pointer, "private or host token names are not allowed")
            : Fail("unknown_token", pointer, "unknown field " + name);

    /// <summary>
    /// A null value, such as a missing title, is treated as free of injection.
    /// </summary>
    private static bool InjectionIn(string? value) => value is not null && Injection.IsMatch(value);
    /// <summary>
    /// Succeeds only for a JSON number that fits in an int, so 1.5 or "64" fails and leaves value
    /// at 0.
    /// </summary>
    private static bool TryInt(JsonElement element, string name, out int value)
    {
        value = 0;
        return element.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out value);
    }
    /// <summary>
    /// Returns null for a missing key, a non-string value, or a receiver that is not an object.
    /// </summary>
    private static string? Text(JsonElement document, string name) => document.ValueKind == JsonValueKind.Object && document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// Builds a failed diagnostic; the message is for people, while callers and tests branch on the
    /// code and pointer.
    /// </summary>
    private static ExtensionContractDiagnostic Fail(string code, string pointer, string message) => new(false, code, pointer, message);
}
