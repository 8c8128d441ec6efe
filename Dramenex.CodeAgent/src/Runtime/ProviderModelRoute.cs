/*
 * Maps model names to the integration account and provider that serve them. Normalize trims the
 * ids and default model and cleans the three lists. Matches and MatchesExact then compare
 * case-insensitively against those lists, the default model and the provider id.
 */
using System.Text.RegularExpressions;

namespace Dramenex.CodeAgent.Runtime;

public sealed record ProviderModelRoute(
	string IntegrationAccountId,
	string ProviderId,
	IReadOnlyList<string>? Families = null,
	IReadOnlyList<string>? Patterns = null,
	bool ServesAllFamilies = false,
	IReadOnlyList<string>? Models = null,
	string? DefaultModel = null,
	bool AllowAutomaticProviderSwitching = true)
{
	public ProviderModelRoute Normalize() =>
		this with
		{
			IntegrationAccountId = IntegrationAccountId.Trim(),
			ProviderId = ProviderId.Trim(),
			Families = NormalizeList(Families),
			Patterns = NormalizeList(Patterns),
			Models = NormalizeList(Models),
			DefaultModel = string.IsNullOrWhiteSpace(DefaultModel) ? null : DefaultModel.Trim(),
		};

	/// <summary>
	/// Checks run in order and the first hit wins. A serves-all route answers with allowServesAll
	/// alone and ignores its lists. Otherwise the order is exact model, default model, family
	/// prefix, glob pattern, then the provider id itself.
	/// </summary>
	public bool Matches(string model, bool allowServesAll)
	{
		if (ServesAllFamilies)
		{
			return allowServesAll;
		}

		if (Models?.Any(candidate => string.Equals(candidate, model, StringComparison.OrdinalIgnoreCase)) == true)
		{
			return true;
		}

		if (!string.IsNullOrWhiteSpace(DefaultModel) && string.Equals(DefaultModel, model, StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}

		if (Families?.Any(family => ModelMatchesFamily(model, family)) == true)
		{
			return true;
		}

		if (Patterns?.Any(pattern => GlobMatches(pattern, model)) == true)
		{
			return true;
		}

		return string.Equals(ProviderId, model, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Unlike Matches, this ignores families, patterns and ServesAllFamilies, so only a listed
	/// model, the default model or the provider id counts.
	/// </summary>
	public bool MatchesExact(string model) =>
		Models?.Any(candidate => string.Equals(candidate, model, StringComparison.OrdinalIgnoreCase)) == true
		|| (!string.IsNullOrWhiteSpace(DefaultModel) && string.Equals(DefaultModel, model, StringComparison.OrdinalIgnoreCase))
		|| string.Equals(ProviderId, model, StringComparison.OrdinalIgnoreCase);

	private static bool ModelMatchesFamily(string model, string family)
	{
		if (string.IsNullOrWhiteSpace(family))
		{
			return false;
		}

		var normalized = family.Trim();
		// Family matching is a prefix test, so family gpt-4 matches gpt-4o-mini.
		return model.StartsWith(normalized, StringComparison.OrdinalIgnoreCase)
			|| string.Equals(model, normalized, StringComparison.OrdinalIgnoreCase);
	}

	private static bool GlobMatches(string pattern, string value)
	{
		if (string.IsNullOrWhiteSpace(pattern))
		{
			return false;
		}

		// Regex.Escape turns * into \* and ? into \?, and these are turned back into wildcards;
		// claude-* becomes ^claude-.*$, which matches claude-3-opus but not my-claude.
		var escaped = Regex.Escape(pattern.Trim())
			.Replace(@"\*", ".*", StringComparison.Ordinal)
			.Replace(@"\?", ".", StringComparison.Ordinal);
		return Regex.IsMatch(value, $"^{escaped}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	}

	/// <summary>
	/// A null list becomes an empty array rather than null. Entries are trimmed, blank ones are
	/// dropped, and case-insensitive duplicates are removed, keeping the first spelling.
	/// </summary>
	private static IReadOnlyList<string>? NormalizeList(IReadOnlyList<string>? values) =>
		values is null
			? []
			: values
				.Select(value => value?.Trim())
				.Where(value => !string.IsNullOrWhiteSpace(value))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.Select(value => value!)
				.ToArray();
}

public sealed record ProviderFallbackRoute(
	string IntegrationAccountId,
	string ProviderId,
	string ModelId);
