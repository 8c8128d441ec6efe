/*
 * Turns loopback API request bodies into import project decisions and config.json settings
 * changes, and reads and writes that file. A settings patch collects only recognised keys from the
 * body, then `PatchConfigFile` loads the whole existing file through
 * `ReadConfigAsMutableDictionary`, merges the patch, and writes the result through a temporary
 * file. `ReadConfigForSettings` reads the same file for display, dropping retired template keys
 * and reporting the proxy API key only as a presence flag. The file also declares a static
 * allowlist of machine RPC method names, a workflow authorization record, and prompt helpers for a
 * nested workflow agent invoker.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Dramenex.Auth;
using Dramenex.Crypto;
using Dramenex.Contracts;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Import;
using Dramenex.Daemon.Transport;
using Dramenex.Wire;
using Dramenex.LiteRt;
using Dramenex.Extensions;
using System.ComponentModel;
using Dramenex.ServiceCatalog;
using ModelContextProtocol.Protocol;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Http;

public sealed partial class DaemonLoopbackApiServer : global::System.IAsyncDisposable
{
    /// <summary>
    /// A missing or non-array `projectDecisions` yields an empty list. Non-object items and items
    /// with a blank `groupId` or `sourceKey` are skipped without error:
    /// `[{groupId:"g",sourceKey:"s"}, 5, {groupId:" "}]` gives one decision.
    /// </summary>
    private static IReadOnlyList<ImportProjectDecision> ParseImportProjectDecisions(JsonElement body)
    {
        var decisions = new List<ImportProjectDecision>();
        if (!body.TryGetProperty("projectDecisions", out var raw) || raw.ValueKind != JsonValueKind.Array) return decisions;
        foreach (var item in raw.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var groupId = GetString(item, "groupId", "group_id");
            var sourceKey = GetString(item, "sourceKey", "source_key");
            if (string.IsNullOrWhiteSpace(groupId) || string.IsNullOrWhiteSpace(sourceKey)) continue;
            // Each field is looked up under both its camelCase and snake_case name, and a missing
            // title becomes "Imported project".
            decisions.Add(new ImportProjectDecision(
                groupId,
                sourceKey,
                GetString(item, "title") ?? "Imported project",
                GetBool(item, "selected"),
                GetBool(item, "createProject", "create_project"),
                GetString(item, "existingProjectId", "existing_project_id"),
                GetString(item, "repositoryUrl", "repository_url"),
                GetStringArray(item, "observedPaths", "observed_paths"),
                GetStringArray(item, "sourceTools", "source_tools"),
                GetNonNegativeInt(item, "sessionCount", "session_count"),
                GetNonNegativeInt(item, "messageCount", "message_count"),
                GetNonNegativeLong(item, "approxBytes", "approx_bytes")));
        }

        return decisions;
    }

    /// <summary>
    /// The first listed name that holds an array decides the result, even if filtering leaves it
    /// empty. A name that is present but not an array falls through to the next name. Non-string
    /// elements are dropped, strings are trimmed and blanks removed: `["  a ", 3, " "]` gives
    /// `["a"]`.
    /// </summary>
    private static IReadOnlyList<string> GetStringArray(JsonElement body, params string[] names)
    {
        foreach (var name in names)
        {
            if (!body.TryGetProperty(name, out var raw) || raw.ValueKind != JsonValueKind.Array) continue;
            return raw.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString()?.Trim())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value!)
                .ToArray();
        }

        return [];
    }

    // --- /config/settings write surface ---

    /// <summary>
    /// Apply a partial settings patch to the on-disk config.json so the daemon
    /// owns the changes. Only recognised keys are taken from the body.
    /// </summary>
    private object PatchConfigSettings(JsonElement body)
    {
        // Any exception, including a failed read or write of config.json, becomes an `ok = false`
        // result carrying the message instead of propagating.
        try
        {
            if (body.ValueKind != JsonValueKind.Object)
            {
                return new { ok = false, error = "body must be an object" };
            }

            // The comparer is ordinal, so only exact-case keys from the body are matched.
            var patch = new Dictionary<string, object?>(StringComparer.Ordinal);

            void AddString(string name) => AddStringPatch(body, patch, name);
            void AddBool(string name) => AddBoolPatch(body, patch, name);

            // Only these twelve keys are read, and all other properties are ignored. A value of
            // the wrong JSON kind, such as `"alwaysUseRelay": "true"`, is skipped, not converted.
            AddString("serverUrl");
            AddString("relayServerUrl");
            AddBool("alwaysUseRelay");
            AddString("webappUrl");
            AddString("cliProxyBaseUrl");
            AddString("cliProxyApiKey");
            AddString("cliProxyModel");
            AddBool("forcePolling");
            AddBool("tlsRejectUnauthorized");
            AddBool("autoUpdate");
            AddString("openclawGatewayUrl");
            AddString("ollamaUrl");

            // Keys set to null count toward the patch, so a body of only `{"serverUrl": null}`
            // passes this check and removes that key.
            if (patch.Count == 0)
            {
                return new { ok = false, error = "no recognised settings supplied" };
            }

            // Apply settings, then clear the retired connect-bridge template keys.
            PatchConfigFile(patch);
            // Null values remove these three keys whether or not the file holds them.
            PatchConfigFile(new Dictionary<string, object?>
            {
                ["opencodeUiTunnelConnectUrlTemplate"] = null,
                ["opencodeUiTunnelPublicUrlTemplate"] = null,
                ["opencodeUiTunnelIdTemplate"] = null,
            });
            // `requiresRestart` is true when any of nine listed keys was patched, including by
            // clearing it. Patches touching only `autoUpdate`, `openclawGatewayUrl` or `ollamaUrl`
            // report false.
            return new
            {
                applied = true,
                configPath = ConfigFilePath,
                fields = patch.Keys.OrderBy(k => k).ToArray(),
                requiresRestart = patch.Keys.Any(key => key is
                    "serverUrl" or "webappUrl" or "relayServerUrl" or "alwaysUseRelay"
                    or "cliProxyApiKey" or "cliProxyBaseUrl" or "cliProxyModel"
                    or "forcePolling" or "tlsRejectUnauthorized"),
            };
        }
        catch (Exception ex)
        {
            return new { ok = false, error = ex.Message };
        }
    }

    private static void AddStringPatch(
        JsonElement body,
        IDictionary<string, object?> patch,
        string name)
    {
        if (!body.TryGetProperty(name, out var raw)) return;
        if (raw.ValueKind == JsonValueKind.Null)
        {
            patch[name] = null;
            return;
        }

        if (raw.ValueKind == JsonValueKind.String)
        {
            var value = raw.GetString();
            patch[name] = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }

    /// <summary>
    /// Only JSON true or false are taken. Null and strings are ignored, so this path cannot remove
    /// a boolean setting.
    /// </summary>
    private static void AddBoolPatch(
        JsonElement body,
        IDictionary<string, object?> patch,
        string name)
    {
        if (!body.TryGetProperty(name, out var raw)) return;
        if (raw.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            patch[name] = raw.GetBoolean();
        }
    }

    /// <summary>Resolved path to config.json under the configured <c>DramenexPaths.HomeDir</c>.</summary>
    private string ConfigFilePath => Path.Combine(_paths.HomeDir, "config.json");

    /// <summary>
    /// Patch the on-disk config.json with a sparse set of (key, JSON value)
    /// pairs. A null value removes the key; other keys are left untouched.
    /// </summary>
    private void PatchConfigFile(IDictionary<string, object?> patch)
    {
        ArgumentNullException.ThrowIfNull(patch);
        var configPath = ConfigFilePath;
        // The home directory may not exist yet, and the temporary file below needs it before
        // `File.Create`.
        Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);

        // The patch starts from the full current content, so keys outside the patch, secrets
        // included, are written back unchanged. An unreadable file throws here, before anything is
        // written.
        var doc = ReadConfigAsMutableDictionary(configPath);
        foreach (var (key, value) in patch)
        {
            if (value is null)
            {
                doc.Remove(key);
            }
            else
            {
                doc[key] = value;
            }
        }

        // The temporary file sits beside config.json, so the following replace or move stays
        // within one directory.
        var tempPath = configPath + ".tmp";
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        };
        // The stream is disposed before the swap, so the temporary file is closed when it is
        // renamed over config.json.
        using (var stream = File.Create(tempPath))
        {
            JsonSerializer.Serialize(stream, doc, options);
        }

        // `File.Replace` needs an existing destination, so the first write of a new config uses
        // `File.Move` instead.
        if (File.Exists(configPath))
        {
            File.Replace(tempPath, configPath, destinationBackupFileName: null);
        }
        else
        {
            File.Move(tempPath, configPath);
        }
    }

    /// <summary>
    /// Read config.json as a mutable string-keyed dictionary for patching.
    /// Unlike <see cref="ReadConfigForSettings"/>, this preserves every JSON
    /// value, secrets included, so a patch does not erase them.
    /// </summary>
    private Dictionary<string, object?> ReadConfigAsMutableDictionary(string configPath)
    {
        // A missing or blank file yields an empty dictionary, so that first patch creates a file
        // holding only the patched keys.
        var output = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (!File.Exists(configPath)) return output;

        try
        {
            var raw = File.ReadAllText(configPath);
            if (string.IsNullOrWhiteSpace(raw)) return output;
            // A root that is not an object makes `EnumerateObject` throw, and that exception
            // reaches the catch below.
            using var doc = JsonDocument.Parse(raw);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // A number that fits a long is kept as a long, otherwise as a double: 3 gives 3L
                // and 2.5 gives 2.5. Objects and arrays are reparsed and cloned so they outlive
                // the disposed document and serialize back as the same JSON.
                output[prop.Name] = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Number => prop.Value.TryGetInt64(out var asLong) ? (object?)asLong : prop.Value.GetDouble(),
                    JsonValueKind.Null => null,
                    _ => JsonDocument.Parse(prop.Value.GetRawText()).RootElement.Clone(),
                };
            }
        }
        catch (Exception ex)
        {
            // The failure is passed on, so an unreadable or non-object config.json is never
            // replaced by only the patched keys.
            _logger.LogWarning(ex, "Failed to parse {Path} for patching.", configPath);
            throw;
        }

        return output;
    }

    /// <summary>
    /// Read config.json for <c>GET /config/settings</c>. Top-level scalars
    /// become typed properties, and a presence flag is returned in place of
    /// the API key value so the settings UI can distinguish "configured" from "unset".
    /// </summary>
    private IDictionary<string, object?> ReadConfigForSettings()
    {
        // Missing file, bad JSON or a non-object root all produce an empty dictionary after a
        // logged warning. This method never throws to its caller.
        try
        {
            var configPath = ConfigFilePath;
            if (!File.Exists(configPath)) return new Dictionary<string, object?>(StringComparer.Ordinal);

            var raw = File.ReadAllText(configPath);
            using var doc = JsonDocument.Parse(raw);
            var output = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Connect-bridge templates are retired; skip them if an
                // older config.json still carries them.
                if (prop.NameEquals("opencodeUiTunnelConnectUrlTemplate")
                    || prop.NameEquals("opencodeUiTunnelPublicUrlTemplate")
                    || prop.NameEquals("opencodeUiTunnelIdTemplate"))
                {
                    continue;
                }

                // Redact secret material: report presence, never the value.
                if (prop.NameEquals("cliProxyApiKey"))
                {
                    // The flag is true only for a non-blank string, so `""`, null or a number all
                    // give false. The key's value never appears in the output.
                    output["cliProxyApiKeySet"] = prop.Value.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(prop.Value.GetString());
                    continue;
                }

                // Uses the same conversion as the patch reader: long first, then double, with
                // cloned elements for objects and arrays.
                output[prop.Name] = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Number => prop.Value.TryGetInt64(out var asLong) ? (object?)asLong : prop.Value.GetDouble(),
                    JsonValueKind.Null => null,
                    _ => JsonDocument.Parse(prop.Value.GetRawText()).RootElement.Clone(),
                };
            }

            return output;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read config at '{ConfigPath}' for settings; returning empty config.", ConfigFilePath);
            return new Dictionary<string, object?>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions WorkflowSessionTurnJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Membership is exact and case-sensitive because of the ordinal comparer: "git.Status" does
    /// not match "git.status".
    /// </summary>
    private static readonly IReadOnlySet<string> DaemonLoopbackMachineRpcAllowlist =
        new HashSet<string>(
            [
                "bash",
                "command.run",
                "readFile",
                "writeFile",
                "listDirectory",
                "createDirectory",
                "deletePath",
                "renamePath",
                "copyPath",
                "statPath",
                "getDirectoryTree",
                "ripgrep",
                "git.status",
                "git.diff",
                "fs.watch",
                "fs.unwatch",
                "pty.start",
                "pty.write",
                "pty.resize",
                "pty.kill",
                "pty.cleanup",
                "net.proxy.fetch",
                "filesystem.roots",
                "workspace.ensure",
                "project.materialize",
                "project.export",
                "git.operation",
            ],
            StringComparer.Ordinal);

    /// <summary>Account/model a <c>sessionId</c>-scoped workflow prompt may draw on.</summary>
    private sealed record WorkflowProviderAuthorization(
        string CredentialSessionId,
        string IntegrationAccountId,
        string RequestModel);

    /// <summary>
    /// Memory-pack workflow agent invoker backed by the existing daemon chat runtime.
    /// </summary>
    private sealed partial class MemoryPackWorkflowAgentInvoker : global::Dramenex.CodeAgent.Memory.Workflows.IWorkflowAgentInvoker
    {
        /// <summary>
        /// All dependencies are captured once at construction and reused for each workflow step
        /// this invoker runs.
        /// </summary>
        private readonly global::Dramenex.CodeAgent.Memory.WorkspaceMemoryPack _pack;
        private readonly string _workingDirectory;
        private readonly DramenexOptions _options;
        private readonly IChatClient _chatClient;
        private readonly IHttpClientFactory _httpFactory;
        private readonly string _serverToken;
        private readonly global::Dramenex.CodeAgent.ICodeAgentToolProvider _toolProvider;
        private readonly string _requestModel;
        private readonly string _originatingSessionId;
        private readonly PermissionRoutingHub _permissionHub;
        private readonly ILogger _logger;

        public MemoryPackWorkflowAgentInvoker(
            global::Dramenex.CodeAgent.Memory.WorkspaceMemoryPack pack,
            string workingDirectory,
            DramenexOptions options,
            IChatClient chatClient,
            IHttpClientFactory httpFactory,
            string serverToken,
            global::Dramenex.CodeAgent.ICodeAgentToolProvider toolProvider,
            string requestModel,
            string originatingSessionId,
            PermissionRoutingHub permissionHub,
            ILogger logger)
        {
            _pack = pack;
            _workingDirectory = workingDirectory;
            _options = options;
            // Only the chat client is null-checked. All other arguments are stored as given.
            _chatClient = chatClient ?? throw new ArgumentNullException(nameof(chatClient));
            _httpFactory = httpFactory;
            _serverToken = serverToken;
            _toolProvider = toolProvider;
            _requestModel = requestModel;
            _originatingSessionId = originatingSessionId;
            _permissionHub = permissionHub;
            _logger = logger;
        }

        /// <summary>
        /// The raw string literal strips the indentation up to its closing quotes. Agent name,
        /// slug, description and instructions are inserted verbatim.
        /// </summary>
        private static string BuildAgentSystemPrompt(global::Dramenex.CodeAgent.Memory.Agents.AgentSpec agent)
            => $"""
                You are executing one step inside a Dramenex memory-pack workflow.
                Agent: {agent.Name} ({agent.Slug})
                Description: {agent.Description}

                Follow the agent instructions below. Do only the current workflow step, then return a concise result that later workflow steps can use.

                {agent.Instructions}
                """;

        /// <summary>
        /// Empty inputs return the prompt unchanged. Otherwise one line per input is appended in
        /// dictionary enumeration order: "Go" with {a:"1", b:"2"} becomes "Go\n\nStep inputs:\n- a:
        /// 1\n- b: 2".
        /// </summary>
        private static string BuildStepPrompt(
            string prompt,
            IReadOnlyDictionary<string, string> stepInputs)
        {
            if (stepInputs.Count == 0) return prompt;
            var lines = string.Join('\n', stepInputs.Select(kv => $"- {kv.Key}: {kv.Value}"));
            return $"{prompt}\n\nStep inputs:\n{lines}";
        }

        /// <summary>
        /// Each character that is not a letter or digit becomes an underscore, so the length is
        /// preserved: "my-agent.v2" becomes "my_agent_v2". The check is Unicode-aware, so non-ASCII
        /// letters are kept.
        /// </summary>
        private static string SanitizeAgentId(string slug)
        {
            return new string(slug.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
        }
    }
}
