namespace Dramenex.Daemon.Sessions;

using System;
using System.Collections.Generic;
using System.IO;

using Dramenex.Wire;

/// <summary>
/// Validates paths for tool execution: rejects path traversal outside the working directory,
/// resolves symbolic links in any existing prefix so a symlink cannot escape, and expands
/// tilde home prefixes.
/// </summary>
public static class PathSecurity
{
   /// <summary>Validates <paramref name="userSuppliedPath"/> against <paramref name="workingDirectory"/>.</summary>
   /// <param name="enforceBoundary">false to skip the working-directory containment check.</param>
   public static Result Validate(string userSuppliedPath, string workingDirectory, bool enforceBoundary = true)
   {
      // Empty input is rejected before any file-system work, so the later Path calls never see an
      // empty string.
      if (string.IsNullOrEmpty(userSuppliedPath))
      {
         return Result.Reject("path is required");
      }

      if (string.IsNullOrEmpty(workingDirectory))
      {
         return Result.Reject("working directory is not set");
      }

      try
      {
         // Home expansion runs before the rooted check so that "~/x" is treated as an absolute
         // path under home, not as a folder named "~".
         var expanded = ExpandHome(userSuppliedPath);
         var candidate = Path.IsPathRooted(expanded)
            ? expanded
            : Path.Combine(workingDirectory, expanded);

         // On native Android, /data/data is an alias of /data/user/0; normalize so both
         // spellings compare equal.
         var full = NormalizeAndroidDataAlias(ResolveSymlinks(Path.GetFullPath(candidate)));
         // With the boundary off, the path is still fully resolved; only the containment test is
         // skipped.
         if (!enforceBoundary)
         {
            return Result.Ok(full);
         }

         // The root goes through the same resolution as the candidate, so both sides compare in
         // one canonical form even when the working directory itself sits behind a link.
         var root = NormalizeAndroidDataAlias(ResolveSymlinks(Path.GetFullPath(workingDirectory)));

         // Windows paths compare case-insensitively; elsewhere "Work" and "work" are different
         // folders.
         var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

         // The trailing separator stops sibling folders from passing as children: with root
         // "/w/a", "/w/ab/x" must not match the prefix "/w/a".
         var rootPrefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;

         // The working directory itself is accepted, not only paths below it.
         if (!string.Equals(full, root, comparison) &&
             !full.StartsWith(rootPrefix, comparison))
         {
            return Result.Reject(
               $"Path '{userSuppliedPath}' resolves outside the session working directory.");
         }

         return Result.Ok(full);
      }
      catch (Exception ex)
      {
         // Any resolution failure, such as invalid characters, becomes a rejection instead of
         // propagating to the tool.
         return Result.Reject($"Invalid path '{userSuppliedPath}': {ex.Message}");
      }
   }

   // Resolves symlinks in the deepest existing prefix of the path (the full path may not
   // exist yet, as with write-to-new-file), then re-appends the not-yet-existing tail.
   private static string ResolveSymlinks(string fullPath)
   {
      var existingPrefix = fullPath;
      var tail = new List<string>();

      // Example: for "/w/new/dir/f.txt" where only "/w" exists, tail becomes [f.txt, dir, new] and
      // "/w" is canonicalized.
      while (!File.Exists(existingPrefix) && !Directory.Exists(existingPrefix))
      {
         var parent = Path.GetDirectoryName(existingPrefix);
         // GetDirectoryName returns null or the same string at the root, which ends the walk.
         if (string.IsNullOrEmpty(parent) || parent == existingPrefix)
         {
            return fullPath; // no existing ancestor at all; cannot resolve
         }

         tail.Add(Path.GetFileName(existingPrefix));
         existingPrefix = parent;
      }

      var resolved = CanonicalizeExisting(existingPrefix);

      // The tail was collected leaf-first, so it is re-appended in reverse.
      for (var i = tail.Count - 1; i >= 0; i--)
      {
         resolved = Path.Combine(resolved, tail[i]);
      }

      return resolved;
   }

   private static string NormalizeAndroidDataAlias(string path) =>
      RuntimeHostPlatform.IsNativeAndroid && (path == "/data/data" || path.StartsWith("/data/data/", StringComparison.Ordinal))
         ? "/data/user/0" + path["/data/data".Length..]
         : path;

   // Resolves link targets link-by-link so a symlink ancestor cannot escape the containment check.
   private static string CanonicalizeExisting(string existingPath)
   {
      var root = Path.GetPathRoot(existingPath);
      if (string.IsNullOrEmpty(root))
      {
         return existingPath; // relative after all — cannot contain a link we can resolve
      }

      var parts = existingPath[root.Length..].Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);

      var current = root;

      foreach (var part in parts)
      {
         current = Path.Combine(current, part);

         var info = Directory.Exists(current)
            ? (FileSystemInfo)new DirectoryInfo(current)
            : new FileInfo(current);

         if (info.LinkTarget != null)
         {
            // returnFinalTarget follows chained links to the last target.
            var resolved = info.ResolveLinkTarget(returnFinalTarget: true);
            if (resolved != null)
            {
               // Later segments are appended to the link target, so a linked ancestor moves the
               // whole remaining path.
               current = Path.GetFullPath(resolved.FullName);
            }
         }
      }

      return current;
   }

   private static string ExpandHome(string path)
   {
      if (string.IsNullOrEmpty(path) || path[0] != '~')
      {
         return path;
      }

      if (path.Length == 1)
      {
         return GetHome();
      }

      // Only "~/" and "~\" expand; "~user" is returned unchanged, and with no home the path stays
      // relative to the working directory.
      return path[1] switch
      {
         '/' or '\\' when GetHome() is { Length: > 0 } home => Path.Combine(home, path[2..]),
         _ => path,
      };
   }

   private static string GetHome()
   {
      var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

      if (!string.IsNullOrEmpty(profile))
      {
         return profile;
      }

      // Used only when the profile folder lookup comes back empty.
      return Environment.GetEnvironmentVariable("HOME")
         ?? Environment.GetEnvironmentVariable("USERPROFILE")
         ?? string.Empty;
   }

   /// <summary>Outcome of validating a path.</summary>
   /// <param name="IsValid">true when the path is within the working directory.</param>
   /// <param name="ResolvedPath">the absolute resolved path when valid.</param>
   /// <param name="Error">the rejection reason when invalid.</param>
   public sealed record Result(bool IsValid, string? ResolvedPath = null, string? Error = null)
   {
      public static Result Ok(string path) => new(true, ResolvedPath: path);

      public static Result Reject(string error) => new(false, Error: error);
   }
}
