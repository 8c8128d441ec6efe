/*
 * Looks up the workspace that a Project Intelligence read grant belongs to and supplies shared
 * helpers: the error factory, a step descriptor check, and snapshot and scope records.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceSessionExecutionGrantService
{
	private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);
	/// <summary>
	/// Web defaults use camelCase property names and read names case-insensitively.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private async Task<string> ResolveGrantWorkspaceIdAsync(
        DeviceAuthClaims machine,
        string token,
        CancellationToken cancellationToken
    )
    {
        // Blank tokens are rejected before any database work.
        if (string.IsNullOrWhiteSpace(token))
            throw Error("invalid_grant_token", "The read grant token is invalid.");
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Grants are matched by the token's hash plus the caller's account, so another account's
        // token finds nothing; more than one matching row makes SingleOrDefaultAsync throw.
        var grant = await context.ProjectIntelligenceReadGrants.AsNoTracking().SingleOrDefaultAsync(grant => grant.TokenHash == Hash(token) && grant.AccountId == machine.AccountId, cancellationToken).ConfigureAwait(false);
        return grant?.WorkspaceId ?? throw Error("grant_not_found", "The Project Intelligence read grant was not found.");
    }
	private static ProjectIntelligenceSessionExecutionGrantException Error(string code, string message) => new(code, message);

	/// <summary>
	/// A null observed value always passes; otherwise the match is exact and ordinal, so "Build"
	/// versus "build" fails.
	/// </summary>
	internal static bool PreservesCanonicalStepDescriptor(string? observed, string selectedValue) => observed is null || selectedValue is not null && string.Equals(observed, selectedValue, StringComparison.Ordinal);
	/// <summary>
	/// ExpectedRevision defaults to null and Depth to zero.
	/// </summary>
	private sealed record TodoSnapshotNode(string Id, string Content, string Status, string? ParentId, int DisplayOrder, int SourceOrder, long? ExpectedRevision = null, int Depth = 0);

	private sealed record LiveScope(
		string AccountId,
		string ProjectId,
		string WorkspaceId,
		string SessionId,
		string ExecutionEnvironmentId,
		bool ProjectIntelligenceEnabled,
		bool IsProjectTriage
	);
}
