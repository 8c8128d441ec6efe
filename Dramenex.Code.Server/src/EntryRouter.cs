/*
 * Chooses how the process starts and which arguments reach the host. Decide picks Cell, Server or
 * Cli from the first argument and the DRAMENEX_CELL variable. ResolveHostArgs removes a leading
 * cell or server verb and, in Cell mode only, turns a --url option into --urls or appends the
 * default URL when no URL setting exists. Environment lookups come through the env delegate, so
 * callers can pass any lookup.
 */
using System;
using System.Linq;

namespace Dramenex.Code.Server;

public static class EntryRouter
{
    public const string DefaultCellUrl = "http://127.0.0.1:13040";

    public static EntryMode Decide(string[] args, Func<string, string> env)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(env);

        // With no arguments the verb is null, which later selects Cell.
        var verb = args.Length > 0 ? args[0] : null;
        if (IsVerb(verb, "cell")) return EntryMode.Cell;
        if (IsVerb(verb, "server")) return EntryMode.Server;
        // With no arguments, or with DRAMENEX_CELL set to "1" or "true" (case-insensitive for
        // "true"), this runs as Cell; otherwise the first argument is treated as a CLI command.
        if (verb is null || IsCellFlag(env("DRAMENEX_CELL"))) return EntryMode.Cell;
        return EntryMode.Cli;
    }

    internal static string[] ResolveHostArgs(string[] args, EntryMode mode, Func<string, string> env)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(env);

        // Only a leading cell or server verb is stripped; any other first argument stays in place.
        var hostArgs = args.Length > 0 && (IsVerb(args[0], "cell") || IsVerb(args[0], "server"))
            ? args[1..]
            : args;

        if (mode != EntryMode.Cell)
            return hostArgs;

        for (var index = 0; index < hostArgs.Length; index++)
        {
            if (string.Equals(hostArgs[index], "--url", StringComparison.OrdinalIgnoreCase))
            {
                var rewritten = hostArgs.ToArray();
                rewritten[index] = "--urls";
                return rewritten;
            }

            if (hostArgs[index].StartsWith("--url=", StringComparison.OrdinalIgnoreCase))
            {
                var rewritten = hostArgs.ToArray();
                rewritten[index] = "--urls=" + hostArgs[index]["--url=".Length..];
                return rewritten;
            }
        }

        var hasUrlSettings = hostArgs.Any(argument =>
            string.Equals(argument, "--urls", StringComparison.OrdinalIgnoreCase)
            || argument.StartsWith("--urls=", StringComparison.OrdinalIgnoreCase));

        // Variables holding only whitespace count as unset here.
        if (hasUrlSettings
            || HasValue(env("ASPNETCORE_URLS"))
            || HasValue(env("DOTNET_URLS"))
            || HasValue(env("ASPNETCORE_HTTP_PORTS"))
            || HasValue(env("ASPNETCORE_HTTPS_PORTS")))
        {
            return hostArgs;
        }

        return [.. hostArgs, "--urls", DefaultCellUrl];
    }

    /// <summary>
    /// A null verb never matches, so missing arguments fall through to the later checks.
    /// </summary>
    private static bool IsVerb(string? verb, string expected) =>
        verb is not null
        && string.Equals(verb, expected, StringComparison.OrdinalIgnoreCase);

    private static bool HasValue(string? value) => !string.IsNullOrWhiteSpace(value);
    private static bool IsCellFlag(string? flag) =>
        string.Equals(flag, "1", StringComparison.Ordinal)
        || string.Equals(flag, "true", StringComparison.OrdinalIgnoreCase);
}
