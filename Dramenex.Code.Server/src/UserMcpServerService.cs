using System.Text.Json;
using System.Text.RegularExpressions;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Daemon.Mcp;
using Dramenex.Extensions.Abstractions.Git;
using Dramenex.ServiceCatalog;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// An account's own MCP servers: proposes a registry or custom server as an exact, digested
/// proposal; adopts it once the user confirms that proposal (a custom command also needs a local
/// approval ticket); lists, updates, disables and deletes it, auditing each change. Setting values
/// (environment and headers) live in the host secret store, never in the database.
/// </summary>
internal sealed class UserMcpServerService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, for stored
    /// proposals and name lists alike.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// 1 to 100 characters, the first a letter or digit. For example "git.tools_2" passes, while
    /// "-x" and "" fail.
    /// </summary>
    private static readonly Regex NamePattern = new("^[A-Za-z0-9][A-Za-z0-9_.-]{0,99}$", RegexOptions.Compiled);
    private readonly IDbContextFactory<CellDbContext> _db;
    private readonly IHostSecretService _secrets;
    private readonly McpRegistryProposer _proposer;
    private readonly string _homeDir;
    private readonly McpApprovalService? _approvals;
    private readonly GitProviderAccountService? _gitProviderAccounts;

    public UserMcpServerService(
        IDbContextFactory<CellDbContext> contextFactory,
        IHostSecretService secrets,
        McpRegistryProposer proposer,
        string homeDir,
        McpApprovalService? approvalService = null,
        GitProviderAccountService? gitProviderAccounts = null)
    {
        _db = contextFactory;
        _secrets = secrets;
        _proposer = proposer;
        _homeDir = homeDir;
        _approvals = approvalService;
        _gitProviderAccounts = gitProviderAccounts;
    }

    /// <summary>
    /// Nothing is stored here; the returned view carries the digest that adopt must be given back.
    /// </summary>
    public Task<McpOutcome> ProposeCustomAsync(
        AuthorizedAccountContext actor, CustomMcpServerSpec? spec, CancellationToken cancellationToken)
    {
        var (proposal, code) = BuildCustom(spec);
        return Task.FromResult(proposal is null
            ? McpOutcome.Refused(code!, "The custom server needs a stdio command and a display name.")
            : new McpOutcome(true, "proposed", null, View(proposal)));
    }

    public async Task<McpOutcome> ProposeAsync(
        AuthorizedAccountContext actor, string source, string name, string version, string? packageId,
        string? providerId, string? resourceBindingId, string? integrationAccountId,
        IReadOnlyDictionary<string, string>? providerAccounts, IReadOnlyDictionary<string, string>? arguments,
        CancellationToken cancellationToken)
    {
        var (proposal, refusal) = await ProposeRegistryAsync(source, name, version, providerAccounts, arguments,
            cancellationToken).ConfigureAwait(false);
        return proposal is null ? refusal! : new McpOutcome(true, "proposed", null, View(proposal));
    }

    public async Task<McpOutcome> AdoptAsync(
        AuthorizedAccountContext actor, McpAdoptRequest request, CancellationToken cancellationToken)
    {
        McpServerProposal? proposal;
        // The proposal is built again from the request rather than taken from the caller, so the
        // digest check below compares against what would actually be stored.
        if (string.Equals(request.Source, McpServerProposal.CustomSource, StringComparison.Ordinal))
        {
            var (custom, code) = BuildCustom(request.Custom);
            if (custom is null) return McpOutcome.Refused(code!, "The custom server needs a stdio command and a display name.");
            proposal = custom;
        }
        else
        {
            var (registry, refusal) = await ProposeRegistryAsync(request.Source, request.Name, request.Version,
                request.ProviderAccounts, request.ArgumentValues, cancellationToken).ConfigureAwait(false);
            if (registry is null) return refusal!;
            proposal = registry;
        }

        var view = View(proposal);
        // The user approved one exact proposal; anything that changed since is proposed again.
        if (!McpServerProposal.DigestsEqual(proposal.Digest, request.ProposalDigest))
            return McpOutcome.Refused("proposal_changed", "The server changed since it was proposed.", view);
        // Confirmation is set only for stdio servers, and the user must echo the exact command
        // line.
        if (view.Confirmation is not null && !string.Equals(view.Confirmation, request.Confirmation, StringComparison.Ordinal))
            return McpOutcome.Refused("risk-ack-required", "Confirm the exact command this server runs.", view);
        if (!NamePattern.IsMatch(request.ServerName ?? string.Empty))
            return McpOutcome.Refused("name_invalid", "Use letters, digits, '.', '_' or '-' (at most 100).", view);
        // Environment names match case-sensitively, header names case-insensitively.
        var settingsError = CheckSettings(proposal.EffectiveEnvironmentSettings, request.Env, StringComparer.Ordinal)
            ?? CheckSettings(proposal.EffectiveHeaderSettings, request.Headers, StringComparer.OrdinalIgnoreCase);
        if (settingsError is not null) return McpOutcome.Refused(settingsError, null, view);
        // Every selected provider account must resolve for this actor; the first one that doesn't
        // refuses the whole adoption.
        if (request.ProviderAccounts is { Count: > 0 } selections)
        {
            if (_gitProviderAccounts is null) return McpOutcome.Refused("provider_unavailable", null, view);
            foreach (var accountId in selections.Values)
            {
                try { await _gitProviderAccounts.ResolveAsync(actor, accountId, cancellationToken).ConfigureAwait(false); }
                catch (GitProviderException) { return McpOutcome.Refused("provider_binding_invalid", null, view); }
            }
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Only setting names are kept on the row, sorted ordinally in ConfiguredEnvJson; the
        // values go to the secret store below. Transport is trimmed and lower-cased, so " STDIO "
        // is stored as "stdio".
        var row = new CellUserMcpServer
        {
            Id = "mcs_" + Guid.NewGuid().ToString("N"),
            AccountId = actor.AccountId,
            Name = request.ServerName!,
            Source = proposal.Source,
            SourceName = proposal.SourceName,
            SourceVersion = 1,
            SourceDigest = proposal.SourceDigest,
            ProposalDigest = proposal.Digest,
            ProposalJson = JsonSerializer.Serialize(proposal, Json),
            Transport = proposal.Transport.Trim().ToLowerInvariant(),
            Command = proposal.Command,
            ArgsJson = JsonSerializer.Serialize(proposal.Args, Json),
            Url = proposal.Url,
            ConfiguredEnvJson = JsonSerializer.Serialize(request.Env?.Keys.Order(StringComparer.Ordinal).ToArray() ?? [], Json),
            Enabled = true,
            Revision = 1,
            ConsentedBy = actor.PrincipalId,
            ConsentedAt = now,
            CreatedAt = now,
            UpdatedAt = now,
        };

        await using var context = await _db.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Server names are unique within an account, and ResolveEnabledAsync keys its result by
        // name.
        if (await context.UserMcpServers.AnyAsync(item => item.AccountId == actor.AccountId && item.Name == row.Name,
                cancellationToken).ConfigureAwait(false))
            return McpOutcome.Refused("name_taken", "A server with this name already exists.", view);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // The ticket is consumed through this context, so the consume commits or rolls back with
        // the new server row.
        if (view.LocalApprovalRequired)
        {
            if (_approvals is null) return McpOutcome.Refused("local_approval_unavailable", null, view);
            var approvalError = await _approvals.ConsumeAsync(context, actor, request.ApprovalTicket, proposal.Digest,
                row.Id, now, cancellationToken).ConfigureAwait(false);
            if (approvalError is not null)
            {
                // The refused consume is rolled back first, so the audit write does not wait on it.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                // Both calls use CancellationToken.None so that a cancelled request still rolls
                // back and records the refusal.
                await _approvals.RecordAsync(actor, "approval-refused", row.Id, row.Name, proposal.Digest, approvalError,
                    CancellationToken.None).ConfigureAwait(false);
                return McpOutcome.Refused(approvalError, null, view);
            }
        }
        context.UserMcpServers.Add(row);
        context.UserMcpServerAudit.Add(McpApprovalService.Audit(actor, "adopted", row.Id, row.Name, row.ProposalDigest, null, now));
        // Settings are written only after the rows save, so a failed save stores no values. The
        // commit follows the writes.
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        WriteSettings(row.Id, "env", request.Env);
        WriteSettings(row.Id, "header", request.Headers);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new McpOutcome(true, "adopted", ToView(row));
    }

    public async Task<IReadOnlyList<McpServerView>> ListAsync(AuthorizedAccountContext actor, CancellationToken cancellationToken)
    {
        await using var context = await _db.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var rows = await context.UserMcpServers.AsNoTracking().Where(row => row.AccountId == actor.AccountId)
            .OrderBy(row => row.Name).ToListAsync(cancellationToken).ConfigureAwait(false);
        return rows.Select(ToView).ToArray();
    }

    public async Task<IReadOnlyList<object>> AuditAsync(AuthorizedAccountContext actor, CancellationToken cancellationToken)
    {
        await using var context = await _db.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Only the newest 500 entries are returned.
        return await context.UserMcpServerAudit.AsNoTracking().Where(row => row.AccountId == actor.AccountId)
            .OrderByDescending(row => row.At).Take(500)
            .Select(row => (object)new
            {
                row.Id, row.ServerId, row.ServerName, row.Action, row.ActorPrincipalId, row.ProposalDigest, row.Detail, row.At
            })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<McpOutcome> GetAsync(AuthorizedAccountContext actor, string id, CancellationToken cancellationToken)
    {
        await using var context = await _db.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await context.UserMcpServers.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == actor.AccountId && item.Id == id, cancellationToken).ConfigureAwait(false);
        return row is null ? McpOutcome.Refused("not_found") : new McpOutcome(true, "ok", ToView(row));
    }

    public async Task<McpOutcome> UpdateAsync(
        AuthorizedAccountContext actor, string id, bool? enabled, IReadOnlyDictionary<string, string>? env,
        CancellationToken cancellationToken, IReadOnlyDictionary<string, string>? headers = null,
        IReadOnlyDictionary<string, string>? providerAccounts = null)
    {
        await using var context = await _db.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await context.UserMcpServers
            .SingleOrDefaultAsync(item => item.AccountId == actor.AccountId && item.Id == id, cancellationToken).ConfigureAwait(false);
        if (row is null) return McpOutcome.Refused("not_found");
        // Null when ProposalJson doesn't parse. In that case settings go unchecked and headers are
        // left as they are.
        var proposal = ReadProposal(row);
        // Provider accounts are part of the approved proposal, so a different selection is a new
        // proposal rather than an update.
        if (providerAccounts is not null && !SameSelections(providerAccounts, proposal?.ProviderAccountSelections))
            return McpOutcome.Refused("provider_account_selection_changed", "Propose the server again to change its accounts.");
        if (proposal is not null)
        {
            var settingsError = (env is null ? null : CheckSettings(proposal.EffectiveEnvironmentSettings, env, StringComparer.Ordinal))
                ?? (headers is null ? null : CheckSettings(proposal.EffectiveHeaderSettings, headers, StringComparer.OrdinalIgnoreCase));
            if (settingsError is not null) return McpOutcome.Refused(settingsError);
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var action = "updated";
        // The action names only a change of the enabled flag. Any other update, even one that
        // changes nothing, is "updated", and Revision still goes up by one.
        if (enabled is bool value && value != row.Enabled)
        {
            row.Enabled = value;
            row.DisabledAt = value ? null : now;
            action = value ? "enabled" : "disabled";
        }
        if (env is not null)
        {
            // Secrets under the old names are removed before the new name list replaces them, so
            // dropped names leave no values behind.
            DeleteSettings(row.Id, "env", ReadNames(row.ConfiguredEnvJson));
            row.ConfiguredEnvJson = JsonSerializer.Serialize(env.Keys.Order(StringComparer.Ordinal).ToArray(), Json);
        }
        row.Revision++;
        row.UpdatedAt = now;
        context.UserMcpServerAudit.Add(McpApprovalService.Audit(actor, action, row.Id, row.Name, row.ProposalDigest, null, now));
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // A null env writes nothing and leaves stored values alone.
        WriteSettings(row.Id, "env", env);
        // Headers are replaced as a whole: every declared header secret is deleted, then the given
        // ones are written.
        if (headers is not null && proposal is not null)
        {
            DeleteSettings(row.Id, "header", proposal.EffectiveHeaderSettings.Select(setting => setting.Name));
            WriteSettings(row.Id, "header", headers);
        }
        return new McpOutcome(true, action, ToView(row));
    }

    public async Task<McpOutcome> DeleteAsync(AuthorizedAccountContext actor, string id, CancellationToken cancellationToken)
    {
        await using var context = await _db.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await context.UserMcpServers
            .SingleOrDefaultAsync(item => item.AccountId == actor.AccountId && item.Id == id, cancellationToken).ConfigureAwait(false);
        if (row is null) return McpOutcome.Refused("not_found");
        // The view is taken before removal so the declared header names are still at hand for the
        // secret cleanup.
        var view = ToView(row);
        context.UserMcpServers.Remove(row);
        context.UserMcpServerAudit.Add(McpApprovalService.Audit(actor, "deleted", row.Id, row.Name, row.ProposalDigest, null,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Secrets are deleted only after the row and its audit entry are saved.
        DeleteSettings(row.Id, "env", ReadNames(row.ConfiguredEnvJson));
        DeleteSettings(row.Id, "header", view.HeaderSettings.Select(setting => setting.Name));
        return new McpOutcome(true, "deleted", view);
    }

    /// <summary>The account's enabled servers as session configs, keyed by server name, values revealed.</summary>
    public async Task<IReadOnlyDictionary<string, McpServerConfig>> ResolveEnabledAsync(
        string accountId, CancellationToken cancellationToken)
    {
        var rows = await EnabledRowsAsync(accountId, cancellationToken).ConfigureAwait(false);
        // ToDictionary throws if two enabled rows of the account share a name.
        return rows.ToDictionary(row => row.Name, ToConfig, StringComparer.Ordinal);
    }

    /// <summary>Enabled servers adopted with a provider account: what a workflow may reach through them.</summary>
    public async Task<IReadOnlyList<WorkflowMcpServerGrant>> ResolveWorkflowGrantsAsync(
        string accountId, CancellationToken cancellationToken)
    {
        var rows = await EnabledRowsAsync(accountId, cancellationToken).ConfigureAwait(false);
        // Only the first selected account is granted. Rows without selections, or with an
        // unreadable proposal, yield no grant.
        return rows
            .Select(row => (Row: row, Account: ReadProposal(row)?.ProviderAccountSelections?.Values.FirstOrDefault()))
            .Where(item => item.Account is not null)
            .Select(item => new WorkflowMcpServerGrant(item.Row.Id, item.Account!, item.Row.Name, ToConfig(item.Row),
                item.Row.ProposalDigest, item.Row.Revision))
            .ToArray();
    }

    private async Task<List<CellUserMcpServer>> EnabledRowsAsync(string accountId, CancellationToken cancellationToken)
    {
        await using var context = await _db.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await context.UserMcpServers.AsNoTracking().Where(row => row.AccountId == accountId && row.Enabled)
            .OrderBy(row => row.Name).ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<(McpServerProposal? Proposal, McpOutcome? Refusal)> ProposeRegistryAsync(
        string source, string name, string version, IReadOnlyDictionary<string, string>? providerAccounts,
        IReadOnlyDictionary<string, string>? arguments, CancellationToken cancellationToken)
    {
        if (!string.Equals(source, McpServerProposal.RegistrySource, StringComparison.Ordinal))
            return (null, McpOutcome.Refused("source_unsupported", "Only registry and custom servers can be proposed here."));
        var result = await _proposer.ProposeAsync(name, version, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded || result.Proposal is null)
            return (null, McpOutcome.Refused("registry_unavailable", string.Join(" ", result.Errors)));
        // An empty selection map is stored as null, which SameSelections treats as equal to an
        // empty request.
        return (result.Proposal with
        {
            ProviderAccountSelections = providerAccounts is { Count: > 0 } ? providerAccounts : null,
            ArgumentValues = arguments,
        }, null);
    }

    private static (McpServerProposal? Proposal, string? Code) BuildCustom(CustomMcpServerSpec? spec)
    {
        // Only stdio with a non-blank command and display name is accepted, and both are trimmed.
        // A blank version label becomes "0.0.0".
        if (spec is null || !string.Equals(spec.Transport?.Trim(), "stdio", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(spec.Command) || string.IsNullOrWhiteSpace(spec.DisplayName))
            return (null, "custom_invalid");
        return (new McpServerProposal(
            McpServerProposal.CustomSource,
            spec.DisplayName.Trim(),
            string.IsNullOrWhiteSpace(spec.VersionLabel) ? "0.0.0" : spec.VersionLabel.Trim(),
            null,
            "stdio",
            spec.Command.Trim(),
            spec.Args ?? [],
            null,
            spec.EnvNames ?? [],
            []), null);
    }

    /// <summary>
    /// A local command is quoted back verbatim for the user to confirm; a custom one also needs a
    /// local approval ticket from this host.
    /// </summary>
    private static McpProposalView View(McpServerProposal proposal)
    {
        // Confirmation is the command line for stdio only. Local approval is required only for the
        // custom source.
        var stdio = string.Equals(proposal.Transport.Trim(), "stdio", StringComparison.OrdinalIgnoreCase);
        return new McpProposalView(proposal, proposal.Digest, proposal.CommandLine,
            stdio ? proposal.CommandLine : null,
            string.Equals(proposal.Source, McpServerProposal.CustomSource, StringComparison.Ordinal));
    }

    /// <summary>Only declared settings may be given, and every required one must be.</summary>
    private static string? CheckSettings(
        IReadOnlyList<McpServerSetting> declared, IReadOnlyDictionary<string, string>? values, StringComparer comparer)
    {
        // Example: with A declared required without a default, and B optional, {A:""} gives
        // setting_required because an empty value counts as not given. {C:"x"} gives
        // setting_not_declared.
        var names = declared.Select(setting => setting.Name).ToHashSet(comparer);
        if (values is not null && values.Keys.Any(name => !names.Contains(name))) return "setting_not_declared";
        var given = (values?.Where(pair => !string.IsNullOrEmpty(pair.Value)).Select(pair => pair.Key)
            ?? Array.Empty<string>()).ToHashSet(comparer);
        return declared.Any(setting => setting.Required && !setting.HasDefaultValue && !given.Contains(setting.Name))
            ? "setting_required"
            : null;
    }

    /// <summary>
    /// For example, server "mcs_1", kind "env" and name "TOKEN" give "mcp-server/mcs_1/env/TOKEN".
    /// </summary>
    private static string SecretKey(string serverId, string kind, string name) => $"mcp-server/{serverId}/{kind}/{name}";

    private void WriteSettings(string serverId, string kind, IReadOnlyDictionary<string, string>? values)
    {
        foreach (var (name, value) in values ?? new Dictionary<string, string>())
            _secrets.Put(SecretKey(serverId, kind, name), value);
    }

    private void DeleteSettings(string serverId, string kind, IEnumerable<string> names)
    {
        foreach (var name in names) _secrets.Delete(SecretKey(serverId, kind, name));
    }

    private Dictionary<string, string> RevealSettings(string serverId, string kind, IEnumerable<string> names, StringComparer comparer)
    {
        var values = new Dictionary<string, string>(comparer);
        // Names with no stored secret are left out of the result rather than mapped to empty.
        foreach (var name in names)
            if (_secrets.TryReveal(SecretKey(serverId, kind, name), out var value)) values[name] = value;
        return values;
    }

    private McpServerConfig ToConfig(CellUserMcpServer row)
    {
        var proposal = ReadProposal(row);
        return new McpServerConfig
        {
            Transport = row.Transport,
            Command = row.Command,
            Args = ReadNames(row.ArgsJson),
            Env = RevealSettings(row.Id, "env", ReadNames(row.ConfiguredEnvJson), StringComparer.Ordinal),
            Url = row.Url,
            Headers = RevealSettings(row.Id, "header",
                proposal?.EffectiveHeaderSettings.Select(setting => setting.Name) ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase),
        };
    }

    private McpServerView ToView(CellUserMcpServer row)
    {
        var proposal = ReadProposal(row);
        var headerNames = proposal?.EffectiveHeaderSettings.Select(setting => setting.Name).ToArray() ?? Array.Empty<string>();
        // ConfiguredHeaders lists only declared headers that currently have a value in the secret
        // store. An unreadable proposal gives empty settings lists and an empty SourceVersion.
        return new McpServerView(row.Id, row.Name, row.Source, row.SourceName, proposal?.SourceVersion ?? "",
            row.SourceDigest ?? "", row.ProposalDigest, row.Transport, row.Command, ReadNames(row.ArgsJson), row.Url,
            ReadNames(row.ConfiguredEnvJson), row.Enabled, row.Revision, row.ConsentedBy, row.ConsentedAt, row.DisabledAt)
        {
            ConfiguredHeaders = headerNames.Where(name => _secrets.TryReveal(SecretKey(row.Id, "header", name), out _)).ToArray(),
            EnvironmentSettings = proposal?.EffectiveEnvironmentSettings ?? [],
            HeaderSettings = proposal?.EffectiveHeaderSettings ?? [],
            ProviderBindings = proposal?.EffectiveProviderBindings ?? [],
            ProviderAccounts = proposal?.ProviderAccountSelections ?? new Dictionary<string, string>(),
            ArgumentSettings = proposal?.EffectiveArgumentSettings ?? [],
        };
    }

    private static McpServerProposal? ReadProposal(CellUserMcpServer row)
    {
        // A malformed ProposalJson yields null instead of throwing, so listing and resolving still
        // work.
        try { return JsonSerializer.Deserialize<McpServerProposal>(row.ProposalJson, Json); }
        catch (JsonException) { return null; }
    }

    private static string[] ReadNames(string json)
    {
        // Malformed JSON or the literal null yields an empty array.
        try { return JsonSerializer.Deserialize<string[]>(json, Json) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Counts must match, and every requested pair must equal the stored value ordinally. An empty
    /// request and a null stored map count as the same.
    /// </summary>
    private static bool SameSelections(IReadOnlyDictionary<string, string> requested, IReadOnlyDictionary<string, string>? stored) =>
        requested.Count == (stored?.Count ?? 0) &&
        requested.All(pair => stored!.TryGetValue(pair.Key, out var value) && string.Equals(value, pair.Value, StringComparison.Ordinal));
}
