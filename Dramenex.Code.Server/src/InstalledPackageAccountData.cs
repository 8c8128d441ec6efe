/*
 * Deletes every database row tied to one package id across five tables in a single save, then
 * removes secret-store entries for the secret fields found in each configuration's schema. It
 * returns the number of rows deleted.
 */
using System.Text.Json;
using Dramenex.Contracts.Extensions;
using Dramenex.ServiceCatalog;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed class InstalledPackageAccountData(IDbContextFactory<CellDbContext> contextFactory, IHostSecretService? secrets = null) : IInstalledPackageAccountData
{
    public async Task<int> DeleteAsync(string packageId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageId);
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var configurations = await context.ContributionConfigurations
            .Where(row => row.PackageId == packageId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Secret keys are collected while the configuration rows and their schemas are still
        // loaded; each secret field yields two keys, the base key and the same key with
        // "|refresh".
        var secretKeys = new List<string>();
        foreach (var configuration in configurations)
        {
            foreach (var field in SecretFields(configuration.SchemaJson))
            {
                var key = ContributionConfigurationService.SecretKey(configuration.AccountId, configuration, field);
                secretKeys.Add(key);
                secretKeys.Add(key + "|refresh");
            }
        }
        var deadLetters = await context.ExtensionEventDeadLetters
            .Where(row => row.PackageId == packageId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var consumers = await context.ExtensionEventConsumers
            .Where(row => row.PackageId == packageId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var grants = await context.ExtensionAccountGrants
            .Where(row => row.PackageId == packageId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var entitlements = await context.AppEntitlements
            .Where(row => row.PackageId == packageId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        context.ContributionConfigurations.RemoveRange(configurations);
        context.ExtensionEventDeadLetters.RemoveRange(deadLetters);
        context.ExtensionEventConsumers.RemoveRange(consumers);
        context.ExtensionAccountGrants.RemoveRange(grants);
        context.AppEntitlements.RemoveRange(entitlements);
        // All removals commit together, and secrets are deleted only after the save succeeds, so a
        // failed save leaves them in place.
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Without a secret service, only the database rows are removed.
        if (secrets is not null)
        {
            foreach (var key in secretKeys)
            {
                secrets.Delete(key);
            }
        }
        // The count covers database rows only, not deleted secret keys.
        return configurations.Count + deadLetters.Count + consumers.Count + grants.Count + entitlements.Count;
    }

    /// <summary>
    /// A schema that fails to parse, or has no "properties" object, yields no fields; the iterator
    /// is lazy and disposes the document when enumeration ends.
    /// </summary>
    private static IEnumerable<string> SecretFields(string schemaJson)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(schemaJson);
        }
        catch (JsonException)
        {
            yield break;
        }
        using (document)
        {
            if (!document.RootElement.TryGetProperty("properties", out var properties) || properties.ValueKind != JsonValueKind.Object)
            {
                yield break;
            }
            foreach (var property in properties.EnumerateObject())
            {
                // ExtensionConfigurationValidation decides from each property's schema whether
                // that property is a secret.
                if (ExtensionConfigurationValidation.IsSecret(property.Value))
                {
                    yield return property.Name;
                }
            }
        }
    }
}
