/*
 * Handles the contribution-scoped operations: the four state.* calls on per-contribution storage,
 * plus read-only workspace file reads and file-name searches. EvaluateContributionOperation
 * returns null for any other operation, so EvaluateCore goes on to its general permission path.
 * For these operations it checks identity, the active digest, ticket staleness, the declaration
 * and the grant, in that order. It then narrows each request by the scope objects of both the
 * declaration and the grant. Failures, and I/O or decoding errors, come back as denial codes
 * through Finish, and each allowed result is audited through AuditAllow.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Contracts.Extensions;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Events;
using Dramenex.Extensions.Abstractions.Filesystem;
using Dramenex.Extensions.Abstractions.Mapping;

namespace Dramenex.Extensions.Broker;

public sealed partial class ExtensionCapabilityBroker
{
    private BrokerResult? EvaluateContributionOperation(BrokerRequest request, ExtensionExecutionContext execution, SandboxBudgets budgets)
    {
        // The four state.* operations share the single capability id "storage.extension", so one
        // declaration and one grant cover all of them. The two workspace operations each need
        // their own capability.
        var operation = request.Operation switch
        {
            "state.get" or "state.set" or "state.list" or "state.delete" => "storage.extension",
            "fs.workspace.search" => "fs.workspace.search",
            "fs.workspace.read" => "fs.workspace.read",
            _ => null
        };
        if (operation is null) return null;
        // A host identity that is not a complete installed native-service identity, or a request
        // naming another account or extension, is denied before any bundle lookup.
        if (!execution.HasCompleteInstalledNativeServiceIdentity || EscalatedIdentity(request, execution))
            return Finish(false, "missing_calling_application", request, execution, operation);
        // A bundle whose extension or account differs from the execution also gets
        // "digest_not_active", the same code as a package digest that is not the authoritative
        // one.
        if (request.Bundle.ExtensionId != execution.ExtensionId || request.Bundle.AccountId != execution.AccountId || !IsAuthoritative(execution.ExtensionId, execution.PackageDigest))
            return Finish(false, "digest_not_active", request, execution, operation);
        if (TicketStale(request, execution) is { } stale) return stale;
        if (!request.Bundle.TryFindDeclaration(operation, out var declaration)) return Finish(false, "missing_declaration", request, execution, operation);
        if (!request.Bundle.TryFindGrant(operation, execution.AccountId, out var grant)) return Finish(false, "missing_grant", request, execution, operation);
        try
        {
            if (operation == "storage.extension")
            {
                var key = request.Key ?? "";
                // The key must be at most 512 UTF-8 bytes and start with a prefix listed in both
                // the declaration and the grant. For example, prefixes ["cache/"] allow "cache/a"
                // but deny "cfg".
                if (Encoding.UTF8.GetByteCount(key) > 512 || !PrefixAllows(declaration, key) || !PrefixAllows(grant, key))
                    return Finish(false, "scope_mismatch", request, execution, operation);
                // The storage owner is a JSON array of extension id, calling application id and
                // contribution id. Each distinct triple therefore gets its own owner string, even
                // when ids contain separator characters.
                var owner = JsonSerializer.Serialize(new[] { request.Bundle.ExtensionId, execution.CallingApplicationId, execution.ContributionId });
                // state.get yields null for a missing key. state.list is capped at
                // budgets.MaxStateKeys. state.list and state.delete return their results
                // serialized as JSON.
                var result = request.Operation switch
                {
                    "state.get" => _state.TryGet(owner, execution.AccountId, key, out var value) ? value : null,
                    "state.set" => _state.Set(owner, execution.AccountId, key, request.Value ?? "", budgets),
                    "state.list" => JsonSerializer.Serialize(_state.List(owner, execution.AccountId, key, budgets.MaxStateKeys)),
                    "state.delete" => JsonSerializer.Serialize(_state.Delete(owner, execution.AccountId, key)),
                    _ => null
                };
                return BrokerResult.Ok(result, AuditAllow(request, execution, operation));
            }
            if (!WorkspaceHandles.Resolve(request.Handle ?? "", execution, out var project, out var root))
                return Finish(false, "missing_handle", request, execution, operation);
            if (!ProjectAllows(declaration, project) || !ProjectAllows(grant, project)) return Finish(false, "scope_mismatch", request, execution, operation);
            // The byte allowance is the smaller of the two scope maxBytes values, each already
            // limited to 128 KiB by ReadMaximum.
            var allowedBytes = Math.Min(ReadMaximum(declaration), ReadMaximum(grant));
            // Value must be a positive integer in both branches. For a read it is the byte count
            // the caller accepts; for a search it is the number of results wanted.
            if (!int.TryParse(request.Value, out var requested) || requested <= 0) return Finish(false, "schema_invalid", request, execution, operation);
            if (request.Operation == "fs.workspace.read")
            {
                var relative = request.Key ?? "";
                if (relative.Length > 1024 || Path.IsPathRooted(relative)) return Finish(false, "path_forbidden", request, execution, operation);
                var target = Path.GetFullPath(Path.Combine(root, relative));
                // The target must lie strictly under root plus a separator, so root itself and
                // escapes are rejected. With root "/w/p", "../p2/x" resolves to "/w/p2/x", which
                // fails this test. The comparison ignores case only on Windows.
                if (!target.StartsWith(root + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return Finish(false, "path_forbidden", request, execution, operation);
                ContributionWorkspaceHandles.RejectLinks(target);
                // The effective cap is the smallest of the scope allowance, the requested size and
                // 128 KiB. For example, a 4096-byte allowance with a request of 100000 gives 4096.
                var maximum = Math.Min(Math.Min(allowedBytes, requested), 128 * 1024);
                using var stream = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (stream.Length > maximum) return Finish(false, "payload_too_large", request, execution, operation);
                var buffer = new byte[checked((int)stream.Length)];
                stream.ReadExactly(buffer);
                // The decoder throws on invalid UTF-8. Its DecoderFallbackException is an
                // ArgumentException, so a binary file ends up as "path_forbidden" through the last
                // catch.
                return BrokerResult.Ok(new UTF8Encoding(false, true).GetString(buffer), AuditAllow(request, execution, operation));
            }
            var pattern = request.Key ?? "";
            if (pattern.Length > 256) return Finish(false, "schema_invalid", request, execution, operation);
            // The result count is limited to 1..100, and the search runs depth-first with an
            // explicit stack starting at root.
            var resultLimit = Math.Clamp(requested, 1, 100);
            var matches = new List<object>();
            var stack = new Stack<string>();
            stack.Push(root);
            var inspected = 0;
            var cumulativeBytes = 0;
            var metadataTruncated = false;
            while (stack.Count > 0)
            {
                request.Cancellation.ThrowIfCancellationRequested();
                var current = stack.Pop();
                ContributionWorkspaceHandles.RejectLinks(current);
                foreach (var entry in Directory.EnumerateFileSystemEntries(current))
                {
                    // At most 10,000 entries are inspected in total. Going past that marks the
                    // result truncated and stops both loops.
                    if (++inspected > 10_000) { metadataTruncated = true; break; }
                    var attributes = File.GetAttributes(entry);
                    if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
                    if ((attributes & FileAttributes.Directory) != 0)
                    {
                        // Subdirectories named .git, node_modules, bin or obj are never descended
                        // into. Other directories are pushed onto the stack.
                        if (Path.GetFileName(entry) is not (".git" or "node_modules" or "bin" or "obj")) stack.Push(entry);
                        continue;
                    }
                    var relative = Path.GetRelativePath(root, entry).Replace('\\', '/');
                    // Matching is a case-insensitive substring test on the forward-slash relative
                    // path, so an empty pattern matches every file.
                    if (!relative.Contains(pattern, StringComparison.OrdinalIgnoreCase)) continue;
                    // Each match costs its UTF-8 path length plus 64 bytes. The match that reaches
                    // the count limit or passes the byte budget is not added, and it sets
                    // truncated. With a limit of 2, the third match stops the search.
                    cumulativeBytes += Encoding.UTF8.GetByteCount(relative) + 64;
                    if (matches.Count >= resultLimit || cumulativeBytes > Math.Min(allowedBytes, 128 * 1024))
                    {
                        metadataTruncated = true;
                        break;
                    }
                    matches.Add(new { path = relative, bytes = new FileInfo(entry).Length });
                }
                if (metadataTruncated) break;
            }
            return BrokerResult.Ok(JsonSerializer.Serialize(new { matches, truncated = metadataTruncated }), AuditAllow(request, execution, operation));
        }
        catch (QuotaExceededException) { return Finish(false, "quota_exceeded", request, execution, operation); }
        catch (InvalidOperationException exception) when (exception.Message == "path_forbidden") { return Finish(false, "path_forbidden", request, execution, operation); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { return Finish(false, "path_forbidden", request, execution, operation); }
    }
    /// <summary>
    /// Prefixes use ordinal StartsWith, and non-string entries are ignored. An empty-string prefix
    /// allows every key, and a scope without a prefixes array allows none.
    /// </summary>
    private static bool PrefixAllows(JsonElement capability, string key) =>
        capability.TryGetProperty("scope", out var scope) && scope.TryGetProperty("prefixes", out var prefixes) && prefixes.ValueKind == JsonValueKind.Array &&
        prefixes.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String && key.StartsWith(item.GetString()!, StringComparison.Ordinal));
    /// <summary>
    /// An entry equal to "selected" admits any project handle resolved by WorkspaceHandles.
    /// Otherwise the names must be equal.
    /// </summary>
    private static bool ProjectAllows(JsonElement capability, string project) =>
        capability.TryGetProperty("scope", out var scope) && scope.TryGetProperty("projects", out var projects) &&
        projects.ValueKind == JsonValueKind.Array && projects.EnumerateArray().Any(item => item.GetString() == project || item.GetString() == "selected");
    /// <summary>
    /// A missing or non-int32 maxBytes defaults to 128 KiB. A present value is clamped to 1..128
    /// KiB, so 0 becomes 1.
    /// </summary>
    private static int ReadMaximum(JsonElement capability) => capability.TryGetProperty("scope", out var scope) && scope.TryGetProperty("maxBytes", out var value) && value.TryGetInt32(out var n) ? Math.Clamp(n, 1, 128 * 1024) : 128 * 1024;
}
