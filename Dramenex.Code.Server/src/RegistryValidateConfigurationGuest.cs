/*
 * Finds a locally registered LLM or storage provider for the request's contribution, asks it to
 * validate the public configuration serialized as JSON, and turns its report into semantic
 * diagnostics. Requests that look like storage skip the LLM registry; all others try it first and
 * fall back to the storage registry when it yields no report. A missing registry, no matching
 * entry or a provider exception produces no report, and in that case the result is an empty
 * diagnostic list.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Contracts.Extensions;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Llm;
using Dramenex.Extensions.Abstractions.Registry;
using Dramenex.Extensions.Abstractions.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

/// <summary>
/// Invokes locally active provider contributions through the host extension registry.
/// </summary>
internal sealed class RegistryValidateConfigurationGuest : IContributionValidateConfigurationGuest
{
    private readonly IServiceProvider _services;
    public RegistryValidateConfigurationGuest(IServiceProvider services) => _services = services;

    public async Task<IReadOnlyList<SemanticConfigurationDiagnostic>> ValidateAsync(
        SemanticConfigurationRequest request,
        CancellationToken cancellationToken = default)
    {
        var configuration = request.PublicConfiguration.ToJsonString();
        var isStorage = IsStorage(request);
        ConfigurationReport report = null;
        if (!isStorage)
        {
            report = await TryLlmAsync(request, configuration, cancellationToken).ConfigureAwait(false);
        }
        // This is also reached for LLM requests whenever TryLlmAsync returned null, so a failure
        // there still lets a matching storage provider answer.
        report ??= await TryStorageAsync(request, configuration, cancellationToken).ConfigureAwait(false);
        return report is null ? [] : Map(report);
    }

    private async Task<ConfigurationReport> TryLlmAsync(
        SemanticConfigurationRequest request, string json, CancellationToken cancellationToken)
    {
        var registry = _services.GetService<IContributionRegistry<IDramenexLlmProvider>>();
        if (registry is null) return null;
        var entry = Match(registry.Snapshot(), request);
        if (entry is null) return null;
        try
        {
            var provider = registry.Resolve(entry.ContributionId, ExtensionExecutionContext.ForTrustedHost());
            return await provider.ValidateConfigurationAsync(json, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    private async Task<ConfigurationReport> TryStorageAsync(
        SemanticConfigurationRequest request, string json, CancellationToken cancellationToken)
    {
        var registry = _services.GetService<IContributionRegistry<IDramenexStorageProvider>>();
        if (registry is null) return null;
        var entry = Match(registry.Snapshot(), request);
        if (entry is null) return null;
        try
        {
            var provider = registry.Resolve(entry.ContributionId, ExtensionExecutionContext.ForTrustedHost());
            return await provider.ValidateConfigurationAsync(json, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Takes the first snapshot entry whose contribution id matches, whose package id matches, or
    /// whose implementation id equals the request's contribution id; snapshot order decides the
    /// winner when several qualify.
    /// </summary>
    private static RegistryEntry<T> Match<T>(IReadOnlyList<RegistryEntry<T>> snapshot, SemanticConfigurationRequest request)
        => snapshot.FirstOrDefault(entry => string.Equals(entry.ContributionId, request.ContributionId, StringComparison.Ordinal)
            || string.Equals(entry.PackageId, request.PackageId, StringComparison.Ordinal)
            || string.Equals(entry.ImplementationId, request.ContributionId, StringComparison.Ordinal));

    /// <summary>
    /// A request counts as storage when its kind is exactly storageProviders or its package id
    /// contains "storage" in any letter case, as in My.Storage.Pack.
    /// </summary>
    private static bool IsStorage(SemanticConfigurationRequest request)
        => string.Equals(request.Kind, "storageProviders", StringComparison.Ordinal)
            || request.PackageId.Contains("storage", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A valid report with no diagnostics maps to an empty list. Each nonblank text becomes one
    /// root-level diagnostic whose message is the full text, even on a valid report. An invalid
    /// report whose texts are all blank or absent gets one generic semantic_invalid entry.
    /// </summary>
    private static IReadOnlyList<SemanticConfigurationDiagnostic> Map(ConfigurationReport report)
    {
        if (report.Valid && (report.Diagnostics is null || report.Diagnostics.Count == 0)) return [];
        var diagnostics = new List<SemanticConfigurationDiagnostic>();
        foreach (var diagnostic in report.Diagnostics ?? [])
        {
            if (!string.IsNullOrWhiteSpace(diagnostic))
            {
                diagnostics.Add(new SemanticConfigurationDiagnostic(
                    NormalizeCode(diagnostic), "/", diagnostic));
            }
        }
        if (!report.Valid && diagnostics.Count == 0)
        {
            diagnostics.Add(new SemanticConfigurationDiagnostic("semantic_invalid", "/", "invalid configuration"));
        }
        return diagnostics;
    }

    /// <summary>
    /// The code is the trimmed text up to the first space, colon or pipe, so "missing_region:
    /// region is required" gives missing_region. A separator at position 0 leaves the whole trimmed
    /// text as the code.
    /// </summary>
    private static string NormalizeCode(string diagnostic)
    {
        var code = diagnostic.Trim();
        var separator = code.IndexOfAny([' ', ':', '|']);
        if (separator > 0) code = code[..separator];
        return string.IsNullOrWhiteSpace(code) ? "semantic_invalid" : code;
    }
}
