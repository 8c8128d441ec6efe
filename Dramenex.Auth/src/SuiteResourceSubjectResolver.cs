/*
 * Checks whether a resource of a given kind and id belongs to an account. It opens a fresh cell
 * database context and runs one AnyAsync query against the table that the kind string maps to.
 */
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Auth;

public static class SuiteResourceSubjectResolver
{
    /// <summary>
    /// Kind matching is exact and case-sensitive. Any kind not listed returns false without a
    /// query, though the context is still created first.
    /// </summary>
    public static async Task<bool> ExistsAsync(CellDatabaseOptions options, string accountId, string kind, string id, CancellationToken cancellationToken = default)
    {
        // Each call builds and disposes its own context from the options, so no tracked state
        // carries over between calls.
        await using var context = new CellDbContext(CellDbContextFactory.CreateOptions(options));
        // Most kinds match AccountId and Id on their own table; for example, "machine" checks
        // MachineMemberships. "notification-target" instead matches a reference row by Kind,
        // ResourceId and a null RemovedAt, so removed references count as absent.
        return kind switch
        {
            "project" => await context.Projects.AnyAsync(row => row.AccountId == accountId && row.Id == id, cancellationToken).ConfigureAwait(false),
            "workspace" => await context.Workspaces.AnyAsync(row => row.AccountId == accountId && row.Id == id, cancellationToken).ConfigureAwait(false),
            "session" => await context.Sessions.AnyAsync(row => row.AccountId == accountId && row.Id == id, cancellationToken).ConfigureAwait(false),
            "machine" => await context.MachineMemberships.AnyAsync(row => row.AccountId == accountId && row.Id == id, cancellationToken).ConfigureAwait(false),
            "device" => await context.ClientDevices.AnyAsync(row => row.AccountId == accountId && row.Id == id, cancellationToken).ConfigureAwait(false),
            "target" => await context.ExecutionEnvironments.AnyAsync(row => row.AccountId == accountId && row.Id == id, cancellationToken).ConfigureAwait(false),
            "provider-account" => await context.IntegrationAccounts.AnyAsync(row => row.AccountId == accountId && row.Id == id, cancellationToken).ConfigureAwait(false),
            "workflow" => await context.Workflows.AnyAsync(row => row.AccountId == accountId && row.Id == id, cancellationToken).ConfigureAwait(false),
            "notification-target" => await context.SuiteResourceReferences.AnyAsync(row => row.AccountId == accountId && row.Kind == kind && row.ResourceId == id && row.RemovedAt == null, cancellationToken).ConfigureAwait(false),
            _ => false
        };
    }
}
