/*
 * Looks up an MCP server in a registry by name and version, maps it into a module contribution,
 * and returns either a proposal or a list of errors. Only a cancellation escapes as an exception;
 * other failures come back as a failed result. McpCommandLine renders a command and its arguments
 * as one quoted string. A proposer disposes its registry client only when it created that client
 * itself.
 */
namespace Dramenex.ServiceCatalog;

public sealed record McpRegistryProposalResult(
    bool Succeeded,
    McpServerProposal? Proposal,
    IReadOnlyList<string> Errors);

public static class McpCommandLine
{
    /// <summary>
    /// With no command, the URL (or an empty string) stands in for the command line.
    /// </summary>
    public static string Format(string? command, IEnumerable<string> args, string? url) =>
        string.IsNullOrWhiteSpace(command)
            ? url ?? string.Empty
            : string.Join(" ", new[] { Quote(command) }.Concat(args.Select(Quote)));

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes are
    /// not doubled again: a"b becomes "a\"b".
    /// </summary>
    private static string Quote(string value) =>
        value.Length == 0
            ? "\"\""
            : value.Any(static character => char.IsWhiteSpace(character) || character is '"' or '\\')
                ? "\"" + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\""
                : value;
}

public sealed class McpRegistryProposer(IMcpRegistryClient? client = null) : IDisposable
{
    /// <summary>
    /// Set only when no client was passed in, so a caller's client is never disposed here.
    /// </summary>
    private readonly bool _ownsClient = client is null;
    private readonly IMcpRegistryClient _client = client ?? new McpRegistryClient();

    public void Dispose()
    {
        if (_ownsClient && _client is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }

    public async Task<McpRegistryProposalResult> ProposeAsync(string name, string? version = "latest", CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return new(false, null, ["MCP server name is required."]);
        }

        McpRegistryServerDetail? server;
        // The name is trimmed, and a blank version is sent as "latest".
        try
        {
            server = await _client.GetServerAsync(name.Trim(), string.IsNullOrWhiteSpace(version) ? "latest" : version.Trim(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new(false, null, [exception.Message]);
        }

        if (server is null)
        {
            return new(false, null, [$"MCP server '{name}'@{version ?? "latest"} was not found."]);
        }

        // A failed mapping falls back to a generic message when the mapper gives no error.
        var mapped = McpRegistryModuleMapper.TryMap(server);
        if (!mapped.Succeeded || mapped.Contribution is null)
        {
            return new(false, null, [mapped.Error ?? "Could not map registry server to an MCP server."]);
        }

        var contribution = mapped.Contribution;
        // A blank registry version becomes "0.0.0". Missing environment or header settings give
        // empty name arrays, while the full settings are copied through the init properties.
        return new(
            true,
            new McpServerProposal(
                "registry",
                server.Name,
                string.IsNullOrWhiteSpace(server.Version) ? "0.0.0" : server.Version,
                null,
                contribution.Transport,
                contribution.Command,
                contribution.Args,
                contribution.Url,
                (contribution.Environment ?? [])
                    .Select(static item => item.Name)
                    .ToArray(),
                (contribution.HeaderSettings ?? [])
                    .Select(static item => item.Name)
                    .ToArray())
            {
                EnvironmentSettings = contribution.Environment,
                HeaderSettings = contribution.HeaderSettings,
                ArgumentSettings = contribution.ArgumentSettings,
                RuntimeArgumentPrefix = contribution.RuntimeArgumentPrefix,
                PackageSpec = contribution.PackageSpec
            },
            Array.Empty<string>());
    }
}
