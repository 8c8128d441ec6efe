/*
 * Turns a bounded source snapshot into de-duplicated symbol observations plus one outcome per
 * file. Analyze visits files in ordinal path order. Markdown, MSBuild and Rust/Python manifests go
 * through ReadProjectFacts, C# files are parsed with Roslyn for type declarations, and
 * package.json is read with System.Text.Json. Every fact becomes a SymbolFragment with a key.
 * Fragments are grouped by key, and groups with several locations are dropped as ambiguous unless
 * all are partial. Only the first MaxObservations are returned, and each analyzed file's status is
 * restated from how many returned locations point at it.
 */
namespace Dramenex.CodeAgent;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

/// <summary>Static analysis of an exact redacted selected-source snapshot.</summary>
public static class ProjectIntelligenceSymbolAnalysis
{
    /// <summary>
    /// Observations past this cap are not returned; they are only counted in the result's last
    /// value.
    /// </summary>
    public const int MaxObservations = 24;
    /// <summary>
    /// A key with more fragments than this is dropped, even when every fragment is partial, and its
    /// files are marked ambiguous.
    /// </summary>
    public const int MaxLocationsPerObservation = 8;

    /// <summary>
    /// Returns null for any file that is not markdown, an MSBuild file or one of the three named
    /// manifests, so Analyze tries its C# and package.json branches next. Malformed XML also
    /// returns null, and that file then ends up as unsupported_language.
    /// </summary>
    private static IReadOnlyList<SymbolFragment>? ReadProjectFacts(ProjectIntelligenceSourceFile file)
    {
        var facts = new List<SymbolFragment>();
        // Analyze only calls this for captured files with non-null content.
        var content = file.Content!;
        var extension = Path.GetExtension(file.Path).ToLowerInvariant();
        var name = Path.GetFileName(file.Path).ToLowerInvariant();
        if (extension is ".md")
        {
            var lines = content.Split('\n');
            var inFence = false;
            // Each format stops at 32 facts.
            for (var index = 0; index < lines.Length && facts.Count < 32; index++)
            {
                var line = lines[index].Trim();
                if (line.StartsWith("```", StringComparison.Ordinal) || line.StartsWith("~~~", StringComparison.Ordinal))
                {
                    // Either fence marker flips the state, so headings inside code blocks are not
                    // taken as sections.
                    inFence = !inFence;
                    continue;
                }
                if (inFence || !line.StartsWith('#') || line.Length > 240) continue;
                var title = line.TrimStart('#').Trim();
                if (title.Length == 0) continue;
                var end = index + 1;
                while (end < lines.Length && end < index + 9 && !lines[end].TrimStart().StartsWith('#')) end++;
                var body = string.Join('\n', lines[(index + 1)..end]).Trim();
                // The key uses the zero-based line index, so every heading in a file gets a
                // distinct key.
                AddFact("section:" + index, name == "agents.md" ? "documented instruction" : "documented section", title + (body.Length == 0 ? "" : ": " + body), index + 1, Math.Max(index + 1, end), "markdown");
            }
            return facts;
        }
        if (extension is ".csproj" or ".fsproj" or ".vbproj" or ".props" or ".targets")
        {
            try
            {
                // DTDs are refused, nothing external is resolved, and input over 131072 characters
                // throws XmlException, which becomes null below.
                using var reader = XmlReader.Create(new StringReader(content), new()
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 131072
                });
                // Line info is kept so that the IXmlLineInfo cast below yields real line numbers.
                var document = XDocument.Load(reader, LoadOptions.SetLineInfo);
                // Take runs before the blank-value check, so blank matching elements still use up
                // the 32-element quota.
                foreach (var element in document.Descendants()
                    .Where(item => item.Name.LocalName is "TargetFramework" or "TargetFrameworks" or "PackageReference" or "ProjectReference" or "Target")
                    .Take(32))
                {
                    // A null attribute concatenates as empty. A PackageReference with neither
                    // attribute gives " " and is skipped as whitespace.
                    var value = element.Name.LocalName switch
                    {
                        "PackageReference" => (string?)element.Attribute("Include") + " " + (string?)element.Attribute("Version"),
                        "ProjectReference" => (string?)element.Attribute("Include"),
                        "Target" => (string?)element.Attribute("Name"),
                        _ => element.Value
                    };
                    if (string.IsNullOrWhiteSpace(value)) continue;
                    var line = ((IXmlLineInfo)element).LineNumber;
                    // Keys include the line, so two same-named elements on one line share a key
                    // and are later dropped as ambiguous.
                    AddFact(element.Name.LocalName + ":" + line, "declared " + element.Name.LocalName, value, line, line, "msbuild");
                }
            }
            catch (XmlException) { return null; }
            return facts;
        }
        if (name is "cargo.toml" or "pyproject.toml" or "requirements.txt")
        {
            var lines = content.Split('\n');
            var section = "";
            for (var index = 0; index < lines.Length && facts.Count < 32; index++)
            {
                var line = lines[index].Trim();
                // Any bracketed header becomes the current section, including nested ones such as
                // [tool.poetry.dependencies].
                if (line.StartsWith('['))
                {
                    section = line;
                    continue;
                }
                if (line.Length == 0 || line.StartsWith('#')) continue;
                // requirements.txt keeps every line not starting with '-'. TOML keeps key=value
                // lines under [package], [project] or a header containing "dependencies". For
                // example, foo = "1.0" under [tool.poetry.dependencies] is kept.
                if (name == "requirements.txt")
                {
                    if (!line.StartsWith('-')) AddFact("dependency:" + index, "declared Python dependency", line, index + 1, index + 1, "python-manifest");
                }
                else if (line.Contains('=') && (section is "[package]" or "[project]" || section.Contains("dependencies", StringComparison.Ordinal)))
                    AddFact("field:" + index, "declared " + section, line, index + 1, index + 1, "toml");
            }
            return facts;
        }
        return null;

        // Every key carries the file path, so these facts never group across files. Values are cut
        // to 1000 characters, and IsPartial is false.
        void AddFact(string key, string kind, string value, int line, int end, string language)
            => facts.Add(new SymbolFragment(language + ":" + file.Path + ":" + key, kind, value[..Math.Min(value.Length, 1000)], language, new ProjectIntelligenceSymbolLocation(file.Path, line, end), false));
    }

    public static ProjectIntelligenceSymbolAnalysisResult Analyze(ProjectIntelligenceSourceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Limits are 32 files and 1048576 bytes read in total; larger snapshots are rejected
        // before any parsing.
        if (snapshot.Files.Count > 32 || snapshot.Files.Sum(static file => file.SourceBytesRead) > 1048576)
            throw new ArgumentException("Analysis requires a bounded selected-source snapshot.", nameof(snapshot));
        var facts = new List<SymbolFragment>();
        var outcomes = new List<ProjectIntelligenceAnalysisFileOutcome>(snapshot.Files.Count);
        // Ordinal path order makes outcome order deterministic.
        foreach (var file in snapshot.Files.OrderBy(static file => file.Path, StringComparer.Ordinal))
        {
            if (file.Status != "captured" || file.Content is null)
            {
                // Non-captured files keep their own status, with truncated renamed, and contribute
                // no facts.
                var status = file.Status == "truncated" ? "truncated_source" : file.Status;
                outcomes.Add(new(file.Path, status, file.ExclusionReason, 0));
                continue;
            }
            // Project facts are checked first, so a non-null result never reaches the C# or
            // package.json branches.
            var projectFacts = ReadProjectFacts(file);
            if (projectFacts is not null)
            {
                facts.AddRange(projectFacts);
                outcomes.Add(new(file.Path, "analyzed", null, 0));
            }
            else if (file.Path.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
            {
                var tree = CSharpSyntaxTree.ParseText(file.Content, new(LanguageVersion.Preview), path: "", encoding: null);
                // A single error diagnostic rejects the whole file, and no types are taken from
                // it.
                if (tree.GetDiagnostics().Any(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error))
                {
                    outcomes.Add(new(file.Path, "parse_error", "csharp_syntax_error", 0));
                    continue;
                }
                // Nested types are included, and enums are caught through
                // BaseTypeDeclarationSyntax.
                foreach (var declaration in tree.GetRoot().DescendantNodes().OfType<BaseTypeDeclarationSyntax>())
                {
                    var kind = declaration switch
                    {
                        ClassDeclarationSyntax => "class",
                        StructDeclarationSyntax => "struct",
                        InterfaceDeclarationSyntax => "interface",
                        EnumDeclarationSyntax => "enum",
                        RecordDeclarationSyntax => "record",
                        _ => "type"
                    };
                    // The name lists namespaces outer-first, then containing types outer-first.
                    // Inner inside Outer in namespace A.B becomes A.B.Outer.Inner, and generic
                    // arity is not part of it.
                    var containers = declaration.Ancestors().OfType<BaseNamespaceDeclarationSyntax>()
                        .Reverse().Select(item => item.Name.ToString())
                        .Concat(declaration.Ancestors().OfType<TypeDeclarationSyntax>().Reverse().Select(item => item.Identifier.ValueText));
                    var name = string.Join('.', containers.Append(declaration.Identifier.ValueText));
                    // Lines are 1-based and cover the identifier only, not the whole declaration.
                    var span = tree.GetLineSpan(declaration.Identifier.Span);
                    // The key has no path, so one type declared in several files groups together,
                    // and the partial flag decides whether that group survives.
                    facts.Add(new(
                        "csharp:type:" + kind + ":" + name,
                        kind,
                        name,
                        "csharp",
                        new(file.Path, span.StartLinePosition.Line + 1, span.EndLinePosition.Line + 1),
                        declaration.Modifiers.Any(modifier => modifier.IsKind(SyntaxKind.PartialKeyword))));
                }
                outcomes.Add(new(file.Path, "analyzed", null, 0));
            }
            else if (string.Equals(Path.GetFileName(file.Path), "package.json", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    using var json = JsonDocument.Parse(file.Content);
                    // Throwing here sends non-object roots to the same parse_error outcome as
                    // invalid JSON.
                    if (json.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException("Package manifest root is not an object.");
                    // Name and type are kept only as non-blank strings whose top-level line can be
                    // found.
                    foreach (var propertyName in new[] { "name", "type" })
                        if (json.RootElement.TryGetProperty(propertyName, out var property) && property.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(property.GetString()))
                        {
                            var line = TopLevelJsonPropertyLine(file.Content, propertyName);
                            if (line is not null) facts.Add(new("json:package:" + file.Path + ":" + propertyName, "package " + propertyName, property.GetString()!, "json", new(file.Path, line.Value, line.Value), false));
                        }
                    // Each section yields up to 32 entries, sorted by name; non-string values are
                    // skipped after Take and still use the quota.
                    foreach (var section in new[] { "scripts", "dependencies", "devDependencies" })
                        if (json.RootElement.TryGetProperty(section, out var values) && values.ValueKind == JsonValueKind.Object)
                            foreach (var item in values.EnumerateObject().OrderBy(static value => value.Name, StringComparer.Ordinal).Take(32))
                                if (item.Value.ValueKind == JsonValueKind.String)
                                {
                                    var line = TopLevelJsonPropertyLine(file.Content, section) ?? 1;
                                    facts.Add(new("json:package:" + file.Path + ":" + section + ":" + item.Name,
                                        section == "scripts" ? "project command " + item.Name : "declared dependency " + item.Name,
                                        item.Value.GetString()![..Math.Min(item.Value.GetString()!.Length, 1000)], "json", new(file.Path, line, line), false));
                                }
                    outcomes.Add(new(file.Path, "analyzed", null, 0));
                }
                catch (JsonException)
                {
                    outcomes.Add(new(file.Path, "parse_error", "invalid_package_json", 0));
                }
            }
            else
            {
                // The reason is the lowercased extension, which is empty for a file without one.
                outcomes.Add(new(file.Path, "unsupported_language", Path.GetExtension(file.Path).ToLowerInvariant(), 0));
            }
        }
        var observations = new List<ProjectIntelligenceSymbolObservation>();
        // Collects paths that had fragments dropped for ambiguity or excess locations.
        var ambiguousPaths = new HashSet<string>(StringComparer.Ordinal);
        // Groups run in ordinal key order, so observation order and the MaxObservations cut are
        // stable.
        foreach (var group in facts.GroupBy(static item => item.Key, StringComparer.Ordinal).OrderBy(static item => item.Key, StringComparer.Ordinal))
        {
            var locations = group.OrderBy(static item => item.Location.Path, StringComparer.Ordinal).ThenBy(static item => item.Location.StartLine).ToArray();
            // Two non-partial class Foo declarations in different files share a key, so both paths
            // are marked ambiguous and no observation is made.
            if (locations.Length > 1 && !locations.All(static item => item.IsPartial))
            {
                foreach (var location in locations) ambiguousPaths.Add(location.Location.Path);
                continue;
            }
            if (locations.Length > MaxLocationsPerObservation)
            {
                foreach (var item in locations) ambiguousPaths.Add(item.Location.Path);
                continue;
            }
            var first = locations[0];
            var retained = locations.Select(static item => item.Location).ToArray();
            // C# summaries list the distinct files. Others read like "declared PackageReference is
            // Foo 1.0".
            var summary = first.Language == "csharp"
                ? $"{first.Kind} {first.Name} is declared in {string.Join(", ", retained.Select(static item => item.Path).Distinct(StringComparer.Ordinal))}."
                : $"{first.Kind} is {first.Name}.";
            observations.Add(new(group.Key, first.Kind, summary, first.Language, retained));
        }
        var rendered = observations.Take(MaxObservations).ToArray();
        // Counts come from returned observations only, one per location, so a partial type with
        // two parts in one file counts 2 for that file.
        var counts = rendered.SelectMany(item => item.Locations.Select(location => location.Path))
            .GroupBy(static path => path, StringComparer.Ordinal)
            .ToDictionary(static group => group.Key, static group => group.Count(), StringComparer.Ordinal);
        // Analyzed files with no returned locations become ambiguous_symbols if any of their
        // fragments were dropped, and no_observations otherwise. Files whose observations all fell
        // past the cap are also no_observations.
        var resultOutcomes = outcomes.Select(item =>
        {
            counts.TryGetValue(item.Path, out var count);
            return item with
            {
                Status = item.Status == "analyzed" && ambiguousPaths.Contains(item.Path) && count == 0 ? "ambiguous_symbols" :
                         item.Status == "analyzed" && count == 0 ? "no_observations" : item.Status,
                ObservationCount = count
            };
        }).ToArray();
        // The last value is the number of observations cut by MaxObservations.
        return new(rendered, resultOutcomes, observations.Count - rendered.Length);
    }

    /// <summary>
    /// IsPartial is true only for C# types declared partial; it lets several locations share one
    /// key.
    /// </summary>
    private sealed record SymbolFragment(string Key, string Kind, string Name, string Language, ProjectIntelligenceSymbolLocation Location, bool IsPartial);

    private static int? TopLevelJsonPropertyLine(string json, string propertyName)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
        var reader = new Utf8JsonReader(bytes);
        while (reader.Read())
            if (reader.TokenType == JsonTokenType.PropertyName && reader.CurrentDepth == 1 && reader.ValueTextEquals(propertyName))
            {
                var index = checked((int)reader.TokenStartIndex);
                var line = 1;
                for (var scan = 0; scan < index; scan++) if (bytes[scan] == '\n') line++;
                return line;
            }
        return null;
    }
}
