/*
 * Runs the semantic validation guest, if one is given, and tidies its output. With no guest the
 * result is empty, and any exception from the guest becomes a single root-level semantic_invalid
 * diagnostic. Otherwise the guest's diagnostics go through ContributionSemanticValidation.Sanitize
 * together with the request's schema and public configuration.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Contracts.Extensions;

namespace Dramenex.Code.Server;

internal sealed class HostContributionSemanticValidator : IContributionSemanticValidator
{
    private readonly IContributionValidateConfigurationGuest _guest;
    public HostContributionSemanticValidator(IContributionValidateConfigurationGuest guest = null) => _guest = guest;

    public async Task<IReadOnlyList<SemanticConfigurationDiagnostic>> ValidateAsync(
        SemanticConfigurationRequest request,
        CancellationToken cancellationToken = default)
    {
        if (_guest is null) return [];
        IReadOnlyList<SemanticConfigurationDiagnostic> diagnostics;
        try
        {
            diagnostics = await _guest.ValidateAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // This fallback diagnostic is returned directly and is not passed through Sanitize.
            return [new SemanticConfigurationDiagnostic(
                "semantic_invalid", "/", "validate-configuration failed")];
        }
        return ContributionSemanticValidation.Sanitize(request.Schema, diagnostics, request.PublicConfiguration);
    }
}
