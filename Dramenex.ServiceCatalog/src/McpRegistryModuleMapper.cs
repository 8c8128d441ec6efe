/*
 * Converts an MCP registry server entry into a mapped contribution, and then into a module
 * manifest. TryMap prefers the first remote with a URL and an http or sse transport. Failing that,
 * it walks the packages in order and hands npm or pypi ones to the package mappers, which build a
 * stdio launch command from runtime arguments, a versioned package token and package arguments.
 * Headers, environment variables and arguments become setting records, and only plain, non-secret,
 * untemplated defaults are copied into the value dictionaries. BuildManifest expects the
 * contribution from a successful TryMap and wraps it in an extension manifest whose contributes
 * block holds one mcpServers entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Dramenex.ServiceCatalog;

public static class McpRegistryModuleMapper
{
    /// <summary>
    /// Remotes are checked before packages, so a server offering both becomes a remote
    /// contribution. Every failure returns a result with a null contribution and a message instead
    /// of throwing; only a null server throws.
    /// </summary>
    public static McpRegistryMapResult TryMap(McpRegistryServerDetail server)
    {
        ArgumentNullException.ThrowIfNull(server);
        if (string.IsNullOrWhiteSpace(server.Name))
            return new McpRegistryMapResult(false, null, "Registry server is missing a name.");

        var title = server.Name;
        // A blank description falls back to the server name, so the contribution always has text.
        var description = string.IsNullOrWhiteSpace(server.Description) ? server.Name : server.Description!;
        // Slashes are replaced with underscores before the sanitizer sees the name, so
        // "io.example/weather" arrives as "io.example_weather".
        var contributionId = SyntheticModuleMaterializer.SanitizeContributionId(server.Name.Replace('/', '_'));

        foreach (var remote in server.Remotes ?? Array.Empty<McpRegistryRemote>())
        {
            if (string.IsNullOrWhiteSpace(remote.Url)) continue;
            // A null type becomes an empty string, falls to the default arm and yields a null
            // transport.
            var type = (remote.Type ?? "").Trim().ToLowerInvariant();
            var transport = type switch
            {
                "streamable-http" or "http" or "streamable_http" => "http",
                "sse" => "sse",
                _ => null
            };
            // A remote with an unknown type is skipped, and the next remote is tried.
            if (transport is null) continue;
            var settings = MapHeaders(remote.Headers);
            // Header names are compared case-insensitively here, so "Authorization" and
            // "authorization" fail the whole mapping rather than just skipping this remote.
            if (HasDuplicateNames(settings, StringComparer.OrdinalIgnoreCase))
                return new McpRegistryMapResult(false, null, "Remote MCP headers must have distinct names.");
            // The settings keep the full header metadata, while the values hold only the defaults
            // that can be sent as they are.
            var values = BuildValues(settings);
            return new McpRegistryMapResult(true, new McpRegistryMappedContribution(
                contributionId, title, description, transport,
                Command: null, Args: Array.Empty<string>(), Env: new Dictionary<string, string>(),
                Url: remote.Url, Headers: values, Environment: Array.Empty<McpServerSetting>(), HeaderSettings: settings), null);
        }

        foreach (var pkg in server.Packages ?? Array.Empty<McpRegistryPackage>())
        {
            var rt = (pkg.RegistryType ?? "").Trim().ToLowerInvariant();
            // A container package aborts the mapping at once, even if a later package in the list
            // is npm or pypi, so package order matters.
            if (rt is "oci" or "docker" or "container")
                return new McpRegistryMapResult(false, null, $"Unsupported MCP package type '{pkg.RegistryType}'. Install npm/pypi or HTTP remotes in v1.");

            if (rt is "npm" or "node")
                return MapNpmPackage(server, pkg, contributionId, title, description);

            if (rt is "pypi" or "python")
                return MapPypiPackage(server, pkg, contributionId, title, description);
        }

        // Reached only when packages exist but none has a recognized type. Each raw type is
        // listed, with "?" standing in for a null one.
        if ((server.Packages?.Count ?? 0) > 0)
        {
            var types = string.Join(", ", server.Packages!.Select(p => p.RegistryType ?? "?"));
            return new McpRegistryMapResult(false, null, $"No supported MCP package type among [{types}]. Supported: npm, pypi, or HTTP remotes.");
        }

        // Reached when no remote qualified and the package list is null or empty.
        return new McpRegistryMapResult(false, null, "Registry server has no remotes or packages to install.");
    }

    public static ModuleManifest BuildManifest(
        McpRegistryServerDetail server,
        McpRegistryMappedContribution contribution,
        bool grantMcpCapability = true)
    {
        // A missing version becomes "0.0.0"; any other version goes through SanitizeVersion, which
        // may also fall back to "0.0.0".
        var version = string.IsNullOrWhiteSpace(server.Version)
            ? "0.0.0"
            : SanitizeVersion(server.Version!);

        var moduleId = SyntheticModuleMaterializer.SanitizeModuleId("mcp.registry", server.Name);
        var requires = new List<string> { "capability.dramenex.agent.mcp.register" };
        var permissions = new List<string> { "capability.dramenex.agent.mcp.register" };

        // This dictionary is serialized to JSON, so optional keys are added below only when they
        // carry something.
        var mcpServer = new Dictionary<string, object?>
        {
            ["id"] = contribution.ContributionId,
            ["title"] = contribution.Title,
            ["description"] = contribution.Description,
            ["transport"] = contribution.Transport,
            ["scopes"] = (string[])["workspace", "project", "session"],
            ["capability"] = "dramenex.agent.mcp.register"
        };

        // Only package contributions set a command, so only they get command and args keys; remote
        // contributions get a url key instead.
        if (!string.IsNullOrWhiteSpace(contribution.Command))
        {
            mcpServer["command"] = contribution.Command;
            mcpServer["args"] = contribution.Args.ToArray();
        }

        if (!string.IsNullOrWhiteSpace(contribution.Url))
            mcpServer["url"] = contribution.Url;

        if (contribution.Env.Count > 0)
            mcpServer["env"] = contribution.Env;

        if (contribution.Headers.Count > 0)
            mcpServer["headers"] = contribution.Headers;

        var contributes = new Dictionary<string, object?>
        {
            ["mcpServers"] = new object[] { mcpServer }
        };

        // The contributes block is stored as a JsonElement under the manifest extensions, not as a
        // typed property.
        var extensions = new Dictionary<string, JsonElement>
        {
            ["contributes"] = JsonSerializer.SerializeToElement(contributes)
        };

        // Name is truncated to 80 characters only when a description exists; otherwise the full
        // server name is used. The entry is a fixed echo command, and the server's real launch
        // details live in the contributes entry.
        return new ModuleManifest
        {
            ManifestVersion = 1,
            Id = moduleId,
            Name = string.IsNullOrWhiteSpace(server.Description) ? server.Name : Truncate(server.Name, 80),
            Description = server.Description ?? $"MCP server {server.Name} from the official registry.",
            Version = version,
            Kind = "extension",
            ProtocolVersion = "0",
            Runtime = new ModuleRuntime { Kind = "node", Version = "20" },
            Entry = new ModuleEntry { Command = "echo", Args = ["mcp-registry-module-has-no-runtime-process"] },
            Capabilities = (string[])["dramenex.mcp.registry.server"],
            Requires = requires,
            Permissions = permissions,
            Extensions = extensions
        };
    }

    /// <summary>
    /// A runtime hint other than npx or node, in any casing, is replaced with npx.
    /// </summary>
    private static McpRegistryMapResult MapNpmPackage(
        McpRegistryServerDetail server,
        McpRegistryPackage package,
        string contributionId,
        string title,
        string description)
    {
        if (string.IsNullOrWhiteSpace(package.Identifier))
            return new McpRegistryMapResult(false, null, "npm package is missing identifier.");

        var runtime = string.IsNullOrWhiteSpace(package.RuntimeHint) ? "npx" : package.RuntimeHint.Trim();
        if (!string.Equals(runtime, "npx", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(runtime, "node", StringComparison.OrdinalIgnoreCase))
            runtime = "npx";

        var runtimeArguments = MapArguments(package.RuntimeArguments, target: "runtime");
        var packageArguments = MapArguments(package.PackageArguments, target: "package");
        var prefixArgs = new List<string>();
        // "-y" is prepended only when the runtime is npx and the runtime arguments do not already
        // contain it. It is also passed separately as the prefix arguments of the contribution.
        if (!runtimeArguments.CommandLineArguments.Any(a => string.Equals(a, "-y", StringComparison.OrdinalIgnoreCase)) &&
            string.Equals(runtime, "npx", StringComparison.OrdinalIgnoreCase))
            prefixArgs.Add("-y");
        var args = prefixArgs.Concat(runtimeArguments.CommandLineArguments).ToList();
        var packageToken = package.Identifier!;
        if (!string.IsNullOrWhiteSpace(package.Version))
        {
            if (packageToken.StartsWith('@'))
            {
                if (packageToken.Count(c => c == '@') == 1)
                    packageToken = $"{packageToken}@{package.Version}";
            }
            else if (!packageToken.Contains('@', StringComparison.Ordinal))
            {
                packageToken = $"{packageToken}@{package.Version}";
            }
        }

        args.Add(packageToken);
        args.AddRange(packageArguments.CommandLineArguments);

        var settings = MapEnvironment(package.EnvironmentVariables);
        // Environment variable names are compared case-sensitively, unlike header names.
        if (HasDuplicateNames(settings, StringComparer.Ordinal))
            return new McpRegistryMapResult(false, null, "Package MCP environment variables must have distinct names.");
        var values = BuildValues(settings);
        // The environment settings fill the Environment slot and the header settings are empty.
        // The runtime argument settings come first, followed by the package argument settings.
        return new McpRegistryMapResult(
            true,
            new McpRegistryMappedContribution(
                contributionId,
                title,
                description,
                "stdio",
                runtime,
                args,
                values,
                null,
                new Dictionary<string, string>(),
                settings,
                Array.Empty<McpServerSetting>(),
                runtimeArguments.Settings.Concat(packageArguments.Settings).ToArray(),
                prefixArgs,
                packageToken),
            null);
    }

    private static McpRegistryMapResult MapPypiPackage(
        McpRegistryServerDetail server,
        McpRegistryPackage package,
        string contributionId,
        string title,
        string description)
    {
        if (string.IsNullOrWhiteSpace(package.Identifier))
            return new McpRegistryMapResult(false, null, "pypi package is missing identifier.");

        // Any runtime hint is forced to uvx, so the hint only matters when it already says uvx.
        var runtime = string.IsNullOrWhiteSpace(package.RuntimeHint) ? "uvx" : package.RuntimeHint.Trim();
        if (!string.Equals(runtime, "uvx", StringComparison.OrdinalIgnoreCase))
            runtime = "uvx";
        var runtimeArguments = MapArguments(package.RuntimeArguments, target: "runtime");
        var packageArguments = MapArguments(package.PackageArguments, target: "package");
        var args = runtimeArguments.CommandLineArguments.ToList();
        var packageToken = package.Identifier!;
        // The version is always appended with "==", for example "mcp-x==0.3.1", without checking
        // whether the identifier already contains a specifier.
        if (!string.IsNullOrWhiteSpace(package.Version))
            packageToken = $"{packageToken}=={package.Version}";
        args.Add(packageToken);
        args.AddRange(packageArguments.CommandLineArguments);

        var settings = MapEnvironment(package.EnvironmentVariables);
        if (HasDuplicateNames(settings, StringComparer.Ordinal))
            return new McpRegistryMapResult(false, null, "Package MCP environment variables must have distinct names.");
        var values = BuildValues(settings);
        return new McpRegistryMapResult(
            true,
            new McpRegistryMappedContribution(
                contributionId,
                title,
                description,
                "stdio",
                runtime,
                args,
                values,
                null,
                new Dictionary<string, string>(),
                settings,
                Array.Empty<McpServerSetting>(),
                runtimeArguments.Settings.Concat(packageArguments.Settings).ToArray(),
                Array.Empty<string>(),
                packageToken),
            null);
    }

    /// <summary>
    /// Entries with blank names are dropped, and each variable's Default becomes the setting's
    /// default value.
    /// </summary>
    private static IReadOnlyList<McpServerSetting> MapEnvironment(IReadOnlyList<McpRegistryEnvVar> vars) =>
        (vars ?? [])
        .Where(variable => !string.IsNullOrWhiteSpace(variable.Name))
        .Select(variable => Setting(
            variable.Name,
            "environment",
            variable.Description,
            variable.IsRequired,
            variable.IsSecret,
            variable.Type,
            variable.Default,
            variable.Choices,
            variable.TemplateBinding))
        .ToArray();

    /// <summary>
    /// Every argument yields a setting record, but only non-secret arguments with a literal Value
    /// reach the command line.
    /// </summary>
    private static MappedArguments MapArguments(IReadOnlyList<McpRegistryArgument> arguments, string target)
    {
        var settings = new List<McpServerArgumentSetting>();
        var args = new List<string>();
        foreach (var argument in arguments ?? [])
        {
            var directSecret = argument.IsSecret == true;
            // Variables are sorted by key with ordinal comparison, so the settings come out in a
            // stable order whatever the source dictionary's order.
            var variables = (argument.Variables ?? new Dictionary<string, McpRegistryArgumentInput>())
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => ArgumentVariableSetting(pair.Key, pair.Value, directSecret))
                .ToArray();
            // An argument counts as secret if it is marked secret itself or if any of its
            // variables is. A secret parent also marks all of its variables secret.
            var secret = directSecret || variables.Any(variable => variable.Secret);
            var requiredSecret = secret && (argument.IsRequired == true || variables.Any(variable => variable.Secret && variable.Required));
            var format = string.IsNullOrWhiteSpace(argument.Format) ? "string" : argument.Format!;
            var required = argument.IsRequired == true;
            // Secret arguments are tagged unsupported because secrets cannot be placed in argv.
            // The tag is the required variant when the argument or any secret variable is
            // required. Non-secret arguments are tagged only when a required value is missing.
            var unsupported = secret
                ? (requiredSecret ? "required-secret-argv-unsupported" : "secret-argv-unsupported")
                : IsRequiredArgumentUnconfigured(argument, variables)
                    ? "required-argument-configuration-required"
                    : null;
            // Value, default and placeholder are nulled for secrets, but their Has flags still
            // record whether the registry supplied them.
            settings.Add(new McpServerArgumentSetting(
                argument.Type,
                argument.Name,
                argument.ValueHint,
                argument.Description,
                required,
                format,
                secret ? null : argument.Value,
                argument.Value is not null,
                secret,
                secret ? null : argument.Default,
                argument.Default is not null,
                secret ? null : argument.Placeholder,
                argument.Placeholder is not null,
                argument.Choices?.ToArray() ?? [],
                argument.IsRepeated == true,
                variables,
                target,
                unsupported));
            // A non-secret argument with only a Default and no Value adds nothing to the command
            // line.
            if (!secret && argument.Value is not null)
            {
                var token = BuildArgumentToken(argument);
                if (token is not null) args.Add(token);
            }
        }
        return new MappedArguments(settings, args);
    }

    private static McpServerArgumentVariableSetting ArgumentVariableSetting(
        string name,
        McpRegistryArgumentInput input,
        bool redactForParentSecret)
    {
        // Every variable of a secret parent is redacted, whatever its own flag says.
        var secret = input.IsSecret == true || redactForParentSecret;
        var required = input.IsRequired == true;
        var hasValue = input.Value is not null;
        var hasDefault = input.Default is not null;
        var unsupported = secret
            ? (required ? "required-secret-argv-unsupported" : "secret-argv-unsupported")
            : required && !hasValue && !hasDefault
                ? "required-argument-configuration-required"
                : null;
        return new McpServerArgumentVariableSetting(
            name,
            input.Description,
            required,
            string.IsNullOrWhiteSpace(input.Format) ? "string" : input.Format!,
            secret ? null : input.Value,
            hasValue,
            secret,
            secret ? null : input.Default,
            hasDefault,
            secret ? null : input.Placeholder,
            input.Placeholder is not null,
            input.Choices?.ToArray() ?? [],
            unsupported);
    }

    private static bool IsRequiredArgumentUnconfigured(
        McpRegistryArgument argument,
        IReadOnlyList<McpServerArgumentVariableSetting> variables)
    {
        // A required parent counts as unconfigured only when it has neither a value nor a default.
        // A variable counts when it is required, not secret and lacks both.
        var parentUnconfigured = argument.IsRequired == true && argument.Value is null && argument.Default is null;
        var requiredVariableUnconfigured = variables.Any(variable =>
            variable.Required && !variable.Secret && !variable.HasValue && !variable.HasDefaultValue);
        return parentUnconfigured || requiredVariableUnconfigured;
    }

    private static string? BuildArgumentToken(McpRegistryArgument argument)
    {
        if (argument.Value is null) return null;
        // A named argument with Name "--port" and Value "8080" gives "--port=8080". A positional
        // argument, or a named one with a blank name, gives the bare value.
        if (string.Equals(argument.Type, "named", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(argument.Name))
            return $"{argument.Name}={argument.Value}";
        return argument.Value;
    }

    /// <summary>
    /// A header's Value, not a default field, becomes the setting's default value.
    /// </summary>
    private static IReadOnlyList<McpServerSetting> MapHeaders(IReadOnlyList<McpRegistryHeader> headers) =>
        (headers ?? [])
        .Where(header => !string.IsNullOrWhiteSpace(header.Name))
        .Select(header => Setting(
            header.Name,
            "header",
            header.Description,
            header.IsRequired,
            header.IsSecret,
            header.Type,
            header.Value,
            header.Choices,
            header.TemplateBinding))
        .ToArray();

    private static McpServerSetting Setting(
        string name,
        string kind,
        string? description,
        bool? required,
        bool? secret,
        string? type,
        string? defaultValue,
        IReadOnlyList<string>? choices,
        string? templateBinding)
    {
        var secretValue = secret == true;
        // A default containing '{' is treated as an unresolved template. "Bearer {token}" on a
        // non-secret header gives a null DefaultValue and the TemplateBinding "Bearer {token}",
        // unless an explicit binding was given.
        var hasUnresolvedDefault = defaultValue?.Contains('{') == true;
        return new McpServerSetting(
            name,
            kind,
            description,
            required == true,
            secretValue,
            string.IsNullOrWhiteSpace(type) ? "string" : type.Trim(),
            secretValue || hasUnresolvedDefault ? null : defaultValue,
            defaultValue is not null,
            choices?.ToArray() ?? [],
            templateBinding ?? (hasUnresolvedDefault && !secretValue ? defaultValue : null));
    }

    /// <summary>
    /// A setting contributes a value only when it is not secret, has no template binding and has a
    /// default. This keeps secrets and placeholders out of the env and header dictionaries.
    /// </summary>
    private static Dictionary<string, string> BuildValues(IReadOnlyList<McpServerSetting> settings)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var setting in settings)
        {
            if (!setting.Secret && setting.TemplateBinding is null && setting.DefaultValue is not null)
                values[setting.Name] = setting.DefaultValue;
        }
        return values;
    }

    /// <summary>
    /// Duplicates are found by comparing the count of distinct names with the total count.
    /// </summary>
    private static bool HasDuplicateNames(IReadOnlyList<McpServerSetting> settings, StringComparer comparer) =>
        settings.Select(setting => setting.Name).Distinct(comparer).Count() != settings.Count;

    private sealed record MappedArguments(
        IReadOnlyList<McpServerArgumentSetting> Settings,
        IReadOnlyList<string> CommandLineArguments);

    /// <summary>
    /// Characters other than ASCII letters, digits, '+', '-' and '.' become '-', and the result is
    /// capped at 64 characters. For example, "v1.2 beta" becomes "v1.2-beta", while "^1.0" becomes
    /// "-1.0" and is rejected, giving "0.0.0".
    /// </summary>
    private static string SanitizeVersion(string version)
    {
        var safe = new string(version.Trim().Select(ch => char.IsAsciiLetterOrDigit(ch) || ch is '+' or '-' or '.' ? ch : '-').ToArray());
        if (string.IsNullOrWhiteSpace(safe) || !char.IsAsciiLetterOrDigit(safe[0]))
            return "0.0.0";
        return safe.Length <= 64 ? safe : safe[..64];
    }

    private static string Truncate(string value, int max) =>
        value.Length <= max ? value : value[..max];
}
