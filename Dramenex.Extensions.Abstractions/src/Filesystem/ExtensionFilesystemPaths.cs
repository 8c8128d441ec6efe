/*
 * Validates and normalizes relative, slash-separated paths and uses them to answer containment
 * questions against roots. TryNormalize is the gate every other method passes through. It turns
 * backslashes into slashes, drops empty segments, and rejects absolute, drive-letter, UNC,
 * URL-like, dot and colon-bearing paths, so later checks only compare plain segments ordinally.
 * Containment works on segment boundaries: a path is inside a root only if it equals the root or
 * starts with the root plus a slash. Any path or root that fails normalization makes a check
 * return false or be skipped.
 */
namespace Dramenex.Extensions.Abstractions.Filesystem;

public static class ExtensionFilesystemPaths
{
	public static bool TryNormalize(string path, out string normalized)
	{
		// The output stays empty on every failing return, so callers never see a partial result.
		normalized = "";
		if (string.IsNullOrWhiteSpace(path))
		{
			return false;
		}

		string slash = path.Replace('\\', '/').Trim();
		if (slash.Length == 0 || slash is "." or "..")
		{
			return false;
		}

		if (slash.StartsWith('/') || slash.StartsWith("//", StringComparison.Ordinal))
		{
			return false;
		}
		// Both the raw and the converted strings are checked, so a drive letter is caught whether
		// or not surrounding whitespace or backslashes were present.
		if (LooksAbsoluteWindows(path, slash))
		{
			return false;
		}

		if (slash.Contains("://", StringComparison.Ordinal))
		{
			return false;
		}

		// Empty entries are removed here, so "a//b/" normalizes to "a/b".
		string[] segments = slash.Split('/', StringSplitOptions.RemoveEmptyEntries);
		if (segments.Length == 0)
		{
			return false;
		}

		foreach (string segment in segments)
		{
			if (segment is "." or "..")
			{
				return false;
			}
			if (segment.Contains(':'))
			{
				return false;
			}
		}

		normalized = string.Join('/', segments);
		return true;
	}

	public static bool IsWithinRoot(string path, string root)
	{
		if (!TryNormalize(path, out string normalizedPath) || !TryNormalize(root, out string normalizedRoot))
		{
			return false;
		}

		// Appending the slash stops "src/application" from counting as inside "src/app".
		return string.Equals(normalizedPath, normalizedRoot, StringComparison.Ordinal)
			|| normalizedPath.StartsWith(normalizedRoot + "/", StringComparison.Ordinal);
	}

	public static bool IsWithinAny(string path, IEnumerable<string> roots)
	{
		foreach (string root in roots)
		{
			if (IsWithinRoot(path, root))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// For each related pair of declared and granted roots, the narrower one is kept. Declared
	/// "src" with granted "src/lib" yields "src/lib", and declared "src/lib" with granted "src"
	/// also yields "src/lib". Unrelated pairs add nothing, and an empty side yields an empty list.
	/// </summary>
	public static IReadOnlyList<string> IntersectRoots(IEnumerable<string> declared, IEnumerable<string> granted)
	{
		List<string> declaredRoots = NormalizeAll(declared);
		List<string> grantedRoots = NormalizeAll(granted);
		if (declaredRoots.Count == 0 || grantedRoots.Count == 0)
		{
			return [];
		}

		List<string> result = new List<string>();
		foreach (string candidate in declaredRoots)
		{
			foreach (string grantedRoot in grantedRoots)
			{
				if (IsWithinRoot(candidate, grantedRoot))
				{
					AddUnique(result, candidate);
				}
				else if (IsWithinRoot(grantedRoot, candidate))
				{
					AddUnique(result, grantedRoot);
				}
			}
		}

		return result;
	}

	public static bool IsDirectChildOrSelf(string path, string root)
	{
		if (!TryNormalize(path, out string candidate) || !TryNormalize(root, out string normalizedRoot))
		{
			return false;
		}

		if (string.Equals(candidate, normalizedRoot, StringComparison.Ordinal))
		{
			return true;
		}

		if (!candidate.StartsWith(normalizedRoot + "/", StringComparison.Ordinal))
		{
			return false;
		}

		// With root "a", path "a/b" leaves "b" and is a direct child, while "a/b/c" leaves "b/c"
		// and is rejected.
		string remainder = candidate[(normalizedRoot.Length + 1)..];
		return !remainder.Contains('/');
	}

	public static bool TryRelativeTo(string path, string root, out string relative)
	{
		relative = "";
		if (!TryNormalize(path, out string candidate) || !TryNormalize(root, out string normalizedRoot))
		{
			return false;
		}

		if (string.Equals(candidate, normalizedRoot, StringComparison.Ordinal))
		{
			// The root itself maps to ".", which keeps a successful result distinct from the empty
			// string set on failure.
			relative = ".";
			return true;
		}

		if (!candidate.StartsWith(normalizedRoot + "/", StringComparison.Ordinal))
		{
			return false;
		}

		relative = candidate[(normalizedRoot.Length + 1)..];
		return true;
	}

	public static bool IsAllowedWatchKind(string kind)
	{
		return kind is "changed" or "created" or "deleted" or "renamed" or "overflow" or "rescan";
	}

	public static bool ContainsLinkSegment(string path)
	{
		if (!TryNormalize(path, out string normalized))
		{
			return false;
		}

		// Only whole segment names are matched, ignoring case, so "symlinks/x" is not flagged but
		// "a/Symlink/b" is.
		foreach (string segment in normalized.Split('/'))
		{
			if (segment.Equals("symlink", StringComparison.OrdinalIgnoreCase)
				|| segment.Equals("junction", StringComparison.OrdinalIgnoreCase)
				|| segment.Equals("reparse", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
		}

		return false;
	}

	private static List<string> NormalizeAll(IEnumerable<string> roots)
	{
		List<string> result = [];
		// A null sequence is treated as empty instead of throwing.
		foreach (string root in roots ?? [])
		{
			if (TryNormalize(root, out string normalized))
			{
				AddUnique(result, normalized);
			}
		}

		return result;
	}

	/// <summary>
	/// This is a linear ordinal de-duplication that keeps the first-seen order.
	/// </summary>
	private static void AddUnique(List<string> roots, string root)
	{
		if (!roots.Exists(item => string.Equals(item, root, StringComparison.Ordinal)))
		{
			roots.Add(root);
		}
	}

	private static bool LooksAbsoluteWindows(string original, string normalized)
	{
		if (original.Length >= 2 && char.IsLetter(original[0]) && original[1] == ':')
		{
			return true;
		}

		if (normalized.Length >= 2 && char.IsLetter(normalized[0]) && normalized[1] == ':')
		{
			return true;
		}

		return original.StartsWith("\\\\", StringComparison.Ordinal);
	}
}
