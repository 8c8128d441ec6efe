/*
 * Converts one dialect migration record body into a DialectMigrationRecord, copying each field
 * descriptor into a DialectCredentialField.
 */
namespace Dramenex.Code.Server;

internal static class ContributionDialectBodies
{
    /// <summary>
    /// Arguments are positional, so Kind goes after ContributionId here, not in the body's declared
    /// order.
    /// </summary>
    public static DialectMigrationRecord ToDialectRecord(ContributionDialectRecordBody body) =>
        new(
            body.IntegrationAccountId,
            body.ProviderId,
            body.PackageId,
            body.PackageDigest,
            body.ContributionId,
            body.Kind,
            body.Label,
            body.Fields?.Select(field => new DialectCredentialField(field.Id, field.Type, field.Required, field.Secret, field.Label, field.DefaultValue, field.Help)).ToArray() ?? [],
            body.Values ?? new Dictionary<string, string>(StringComparer.Ordinal));
}
