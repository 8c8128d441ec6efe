using System.Diagnostics;
using System.Text.Json;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// <c>code_ripgrep</c> — search file contents by regular expression with ripgrep
/// (<c>rg --line-number</c>), honouring <c>.gitignore</c>. Where rg is not installed the managed
/// <see cref="ManagedSearch.Grep"/> fallback gives the same <c>path:line:content</c> shape.
/// </summary>
public static class RipgrepTool
{
    /// <summary>
    /// Caps the lines handed back to the model; the managed fallback gets the same cap, so both
    /// paths truncate alike.
    /// </summary>
    private const int MaxOutputLines = 400;
    private const int SearchTimeoutMs = 30_000;

    public static ToolDefinition Build() => new()
    {
        Name = "code_ripgrep",
        Description = "Search file contents with a regular expression (ripgrep; honours .gitignore). " +
                      "Returns path:line:content matches. Use `glob` to limit file types and " +
                      "`files_with_matches` to list only paths.",
        ParametersSchema = JsonSchemas.Parse("""
            {
              "type": "object",
              "required": ["pattern"],
              "properties": {
                "pattern":           { "type": "string", "description": "Regular expression to search for." },
                "path":              { "type": "string", "description": "Directory or file to search. Defaults to the session cwd." },
                "glob":              { "type": "string", "description": "Only search files matching this glob, e.g. \"*.cs\"." },
                "ignore_case":       { "type": "boolean", "description": "Case-insensitive search." },
                "context":           { "type": "integer", "description": "Lines of context around each match (0-10)." },
                "files_with_matches":{ "type": "boolean", "description": "List matching file paths only." },
                "max_count":         { "type": "integer", "description": "Stop after this many matches per file." }
              }
            }
            """),
        ReadOnly = true,
        TitleFactory = input => JsonSchemas.GetString(input, "pattern") ?? "ripgrep",
        Execute = ExecuteAsync,
    };

    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        var pattern = JsonSchemas.GetString(input, "pattern")
                      ?? throw new ArgumentException("`pattern` is required");
        var searchRoot = ctx.WorkingDirectory;
        var path = JsonSchemas.GetString(input, "path");
        if (path is not null)
            searchRoot = WorkingDirectoryGuard.Resolve(
                ctx.WorkingDirectory, path, WorkingDirectoryGuard.PermissionModeAllowsEscape(ctx.PermissionMode));
        var glob = JsonSchemas.GetString(input, "glob");
        var ignoreCase = JsonSchemas.GetBool(input, "ignore_case") ?? false;
        // Out-of-range context is clamped rather than rejected, e.g. 25 becomes 10 and -3 becomes
        // 0; at 0 no -C flag is passed.
        var context = Math.Clamp(JsonSchemas.GetInt(input, "context") ?? 0, 0, 10);
        var filesOnly = JsonSchemas.GetBool(input, "files_with_matches") ?? false;
        // Only a positive max_count is kept; 0 or a negative value means no per-file cap, not zero
        // matches.
        var maxCount = JsonSchemas.GetInt(input, "max_count") is > 0 and var count ? count : (int?)null;

        // Once rg has been found missing, later calls go straight to the managed search instead of
        // failing to start a process each time.
        if (ManagedSearch.RgKnownMissing)
            return Fallback();

        var psi = new ProcessStartInfo
        {
            FileName = "rg",
            WorkingDirectory = Directory.Exists(searchRoot) ? searchRoot : ctx.WorkingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add("--line-number");
        psi.ArgumentList.Add("--no-heading");
        psi.ArgumentList.Add("--color=never");
        if (ignoreCase) psi.ArgumentList.Add("--ignore-case");
        if (context > 0) { psi.ArgumentList.Add("-C"); psi.ArgumentList.Add(context.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        if (filesOnly) psi.ArgumentList.Add("--files-with-matches");
        if (maxCount is { } max) { psi.ArgumentList.Add("--max-count"); psi.ArgumentList.Add(max.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        if (glob is not null) { psi.ArgumentList.Add("-g"); psi.ArgumentList.Add(glob); }
        // "--" ends the options, so a pattern starting with '-' is still a pattern.
        psi.ArgumentList.Add("--");
        psi.ArgumentList.Add(pattern);
        // For a directory root rg runs inside it and searches ".", so the reported paths are
        // relative to that root, not to the session cwd.
        psi.ArgumentList.Add(Directory.Exists(searchRoot) ? "." : searchRoot);

        try
        {
            var result = await ProcessExec
                .RunAsync(psi, timeoutMs: SearchTimeoutMs, ct: ctx.CancellationToken)
                .ConfigureAwait(false);
            // Getting here means the process started, so rg is recorded as present even if the
            // search itself then fails.
            ManagedSearch.NoteRgAvailable();
            if (result.TimedOut)
                return $"rg timed out after {SearchTimeoutMs / 1000}s — narrow the pattern, add a `glob` or pass a `path`.";
            // Exit 0 = matches; 1 = no matches. Anything else is an rg error such as a bad regex.
            if (result.ExitCode == 1)
                return $"(no matches for '{pattern}')";
            if (result.ExitCode != 0)
                return $"rg exit {result.ExitCode}: {result.Stderr}";

            // RemoveEmptyEntries drops the empty piece after the final newline. The count includes
            // context lines and rg's group separators, not just matches.
            var lines = result.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var shown = string.Join('\n', lines.Take(MaxOutputLines));
            // E.g. 450 output lines give the first 400 plus "[50 more lines — narrow the
            // pattern]".
            if (lines.Length > MaxOutputLines)
                shown += $"\n[{lines.Length - MaxOutputLines} more lines — narrow the pattern]";
            return shown;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            ManagedSearch.NoteRgMissing();
            return Fallback();
        }

        string Fallback() => ManagedSearch.Grep(
            searchRoot, pattern, glob, ignoreCase, context, filesOnly, maxCount, MaxOutputLines, ctx.CancellationToken);
    }
}
