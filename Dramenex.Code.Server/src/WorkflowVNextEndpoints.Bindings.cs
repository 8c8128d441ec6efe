using Dramenex.ExtensionHost;

namespace Dramenex.Code.Server;

/// <summary>The binding status and configuration view of an extension node, moved unchanged from WorkflowVNextEndpoints.StatusAndExtensionNodeRoutes.OtherVersion.</summary>
internal static partial class WorkflowVNextEndpoints
{
    private static async Task<object> BindingConfigurationDtoAsync(
        WorkflowExtensionNodeBindingRecord binding,
        IHostSecretService secrets,
        string status,
        IInstalledPackageDirectory packages,
        IInstalledContributionInvoker invoker,
        string accountId,
        string definitionId,
        CancellationToken cancellationToken)
    {
        var selections = await ResolveExtensionToolSelections(
            packages,
            invoker,
            accountId,
            definitionId,
            cancellationToken);
        // The match includes version here. When no installed tool matches, the title falls back to
        // the contribution id and the description is null.
        var tool = selections.SingleOrDefault(item =>
            item.Package.PackageId == binding.PackageId &&
            item.Package.Version == binding.PackageVersion &&
            item.Package.PackageDigest == binding.PackageDigest &&
            item.Tool.ContributionId == binding.ContributionId)?.Tool;
        return new
        {
            bindingId = binding.BindingId,
            nodeId = binding.NodeId,
            status,
            packageId = binding.PackageId,
            packageVersion = binding.PackageVersion,
            packageDigest = binding.PackageDigest,
            contributionId = binding.ContributionId,
            contributionTitle = tool?.Title ?? binding.ContributionId,
            contributionDescription = tool?.Description,
            contributionVersion = (string?)null,
            inputSchema = binding.InputSchema,
            configuration = binding.Configuration,
            secrets = WorkflowExtensionNodeSecrets.Metadata(binding, secrets),
            configurationEtag = binding.ConfigurationEtag,
            draftRevision = binding.DraftRevision,
            draftEtag = binding.DraftEtag,
            boundProperties = binding.BoundProperties
        };
    }

    /// <summary>
    /// Same package, digest, grant and confirmation checks as the draft-wide validation, for one
    /// binding. Secret slots are not checked here, so "ready" can come back while a configured
    /// secret is not ready.
    /// </summary>
    private static async Task<string> CurrentBindingStatus(
        IInstalledPackageDirectory packages,
        IInstalledContributionInvoker invoker,
        string accountId,
        string definitionId,
        WorkflowExtensionNodeBindingRecord binding,
        CancellationToken cancellationToken)
    {
        var package = packages.Resolve(binding.PackageId).Package;
        if (package is null)
        {
            return "workflow_extension_package_unavailable";
        }

        if (package.PackageDigest != binding.PackageDigest || package.Version != binding.PackageVersion)
        {
            return "workflow_extension_package_digest_changed";
        }

        var selection = (await ResolveExtensionToolSelections(packages, invoker, accountId, definitionId, cancellationToken))
            .SingleOrDefault(item => item.Package.PackageId == binding.PackageId &&
                                     item.Package.PackageDigest == binding.PackageDigest &&
                                     item.Tool.ContributionId == binding.ContributionId);
        if (selection is null)
        {
            return "extension_grant_missing";
        }

        return selection.Tool.RequiresConfirmation
            ? "workflow_extension_confirmation_required"
            : "ready";
    }
}
