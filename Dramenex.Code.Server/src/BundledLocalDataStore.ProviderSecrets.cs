/*
 * Stores and reads per-provider credential values, and manages integration accounts, projects,
 * workspaces and machine system contexts in the bundled local store. Credential values come from a
 * JSON token payload in one of three shapes: a plain "values" object, an encrypted
 * "protectedValues" envelope, or a flat root object. Encryption uses DPAPI on Windows and AES-GCM
 * elsewhere, with a key file that is created on first use. The mutating account and project
 * methods hold `_gate` for the whole Load, change, Save sequence, and the integration methods
 * raise NotifyEntityChanged only after Save. Machine system contexts are keyed by a source
 * reference built from the machine, the environment and, for control and browse contexts, a
 * SHA-256 token of the root path.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Dramenex.CodeAgent.Providers;
using Dramenex.Contracts;
using Dramenex.Roaming;
using Dramenex.Analytics.Db;
using Dramenex.Auth;
using Dramenex.ExtensionHost;
using Dramenex.ServiceCatalog;
using Dramenex.Wire;
using Dramenex.ControlPlane;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Snapshot;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class BundledLocalDataStore : IMachineBoundIntegrationAccountStore
{
    /// <summary>
    /// Matches "ollama", any id that ExternalCliProxyConnection.IsProvider accepts, and the four
    /// cliproxy OAuth ids, all compared case-insensitively.
    /// </summary>
    private static bool IsBuiltInProviderAlias(string providerId) =>
        string.Equals(providerId, "ollama", StringComparison.OrdinalIgnoreCase)
        || ExternalCliProxyConnection.IsProvider(providerId)
        || string.Equals(providerId, "cliproxy-oauth", StringComparison.OrdinalIgnoreCase)
        || string.Equals(providerId, "cliproxy-gemini-oauth", StringComparison.OrdinalIgnoreCase)
        || string.Equals(providerId, "cliproxy-anthropic-oauth", StringComparison.OrdinalIgnoreCase)
        || string.Equals(providerId, "cliproxy-openai-oauth", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The provider argument is ignored, so the result depends only on the payload.
    /// </summary>
    private IReadOnlyDictionary<string, string>? ReadProviderSecretValues(StorageProviderContribution provider, string? tokenPayload) =>
        ReadProviderSecretValues(tokenPayload);

    private IReadOnlyDictionary<string, string>? ReadProviderSecretValues(string? tokenPayload)
    {
        // A null or whitespace payload yields null, not an empty dictionary, so callers can tell
        // "no payload" from "payload with no values".
        if (string.IsNullOrWhiteSpace(tokenPayload)) return null;
        try
        {
            using var doc = JsonDocument.Parse(tokenPayload);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            // Copies only string-valued properties with ordinal keys. Numbers, booleans, nulls and
            // nested objects are dropped, and a repeated name keeps its last value.
            IReadOnlyDictionary<string, string> ReadValuesObject(JsonElement values)
            {
                var dict = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var p in values.EnumerateObject())
                {
                    if (p.Value.ValueKind != JsonValueKind.String) continue;
                    var s = p.Value.GetString();
                    if (s is not null) dict[p.Name] = s;
                }
                return dict;
            }

            // Precedence: a "values" object wins over "protectedValues", and with neither the root
            // itself is read as a flat map. For example, {"apiKey":"x","port":8080} yields only
            // apiKey = "x".
            if (root.TryGetProperty("values", out var values) && values.ValueKind == JsonValueKind.Object) return ReadValuesObject(values);
            if (root.TryGetProperty("protectedValues", out var protectedValues) && protectedValues.ValueKind == JsonValueKind.Object)
            {
                // Any envelope that fails to decrypt or parse comes back as null rather than an
                // exception.
                return UnprotectProviderSecretValues(protectedValues);
            }
            return ReadValuesObject(root);
        }
        catch (JsonException)
        {
            // Malformed JSON is treated the same as an absent payload.
            return null;
        }
    }

    /// <summary>
    /// Serializes the dictionary to UTF-8 JSON and tags the result with a scheme name, which
    /// UnprotectProviderSecretValues uses to pick the matching decryption path.
    /// </summary>
    private ProtectedProviderSecretPayload ProtectProviderSecretValues(IReadOnlyDictionary<string, string> values)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(values, JsonOptions);
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // CurrentUser scope with no extra entropy means only the same Windows user profile can
            // decrypt the blob.
            var protectedBytes = ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);
            return new ProtectedProviderSecretPayload(ProtectedValuesDpapiScheme, Convert.ToBase64String(protectedBytes));
        }

        // On other platforms the AES-GCM key comes from a file under the home directory and is
        // generated on first use.
        var key = ReadOrCreateProviderSecretKey();
        var encrypted = EncryptProviderSecretValues(plaintext, key);
        return new ProtectedProviderSecretPayload(ProtectedValuesLocalAesGcmScheme, Convert.ToBase64String(encrypted));
    }

    /// <summary>
    /// Expects an envelope with string "scheme" and "blob" properties. Any missing, non-string or
    /// empty part yields null.
    /// </summary>
    private IReadOnlyDictionary<string, string>? UnprotectProviderSecretValues(JsonElement protectedValues)
    {
        if (!protectedValues.TryGetProperty("scheme", out var schemeProp) || schemeProp.ValueKind != JsonValueKind.String
            || !protectedValues.TryGetProperty("blob", out var blobProp) || blobProp.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var scheme = schemeProp.GetString();
        var blob = blobProp.GetString();
        if (string.IsNullOrEmpty(scheme) || string.IsNullOrEmpty(blob))
        {
            return null;
        }

        try
        {
            var protectedBytes = Convert.FromBase64String(blob);
            byte[] plaintext;
            // A DPAPI blob cannot be opened off Windows, so it yields null instead of throwing.
            if (string.Equals(scheme, ProtectedValuesDpapiScheme, StringComparison.Ordinal))
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return null;
                plaintext = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            }
            else if (string.Equals(scheme, ProtectedValuesLocalAesGcmScheme, StringComparison.Ordinal))
            {
                // If the key file was regenerated after this blob was written, Decrypt fails the
                // tag check and the catch below turns that into null.
                var key = ReadOrCreateProviderSecretKey();
                plaintext = DecryptProviderSecretValues(protectedBytes, key);
            }
            else
            {
                return null;
            }

            // Plaintext JSON holding non-string values fails to deserialize, and that
            // JsonException is caught below.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(plaintext, JsonOptions);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException or IOException or UnauthorizedAccessException)
        {
            // Only crypto, Base64, JSON and file-access failures are swallowed. Any other
            // exception propagates to the caller.
            return null;
        }
    }

    /// <summary>
    /// Reuses the stored key only if it decodes from Base64 and has exactly LocalAesGcmKeyBytes
    /// bytes. A wrong length or bad Base64 falls through and writes a fresh key. Blobs encrypted
    /// with the old key then no longer decrypt.
    /// </summary>
    private byte[] ReadOrCreateProviderSecretKey()
    {
        var keyPath = ProviderSecretKeyPath();
        if (File.Exists(keyPath))
        {
            try
            {
                var existing = Convert.FromBase64String(File.ReadAllText(keyPath).Trim());
                if (existing.Length == LocalAesGcmKeyBytes) return existing;
            }
            catch (FormatException)
            {
                // Replace malformed local key and re-encrypt future secret writes with the new key.
            }
            catch (IOException)
            {
                // Rethrowing stops a read failure from falling through to the regeneration below,
                // which would overwrite the existing key file.
                throw;
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
        }

        var key = RandomNumberGenerator.GetBytes(LocalAesGcmKeyBytes);
        // The path is always `_homeDir`/secrets/file, so the directory name is non-null.
        // CreateDirectory is a no-op when the directory already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(keyPath)!);
        File.WriteAllText(keyPath, Convert.ToBase64String(key));
        // The new key file is restricted to owner read/write where the platform supports it.
        TryRestrictSecretFile(keyPath);
        return key;
    }

    private string ProviderSecretKeyPath() =>
        Path.Combine(_homeDir, "secrets", "provider-secrets.key");

    /// <summary>
    /// Draws a fresh random nonce on every call and binds ProviderSecretAssociatedData as
    /// associated data. Decryption must supply the same associated data, or the tag check fails.
    /// </summary>
    private static byte[] EncryptProviderSecretValues(byte[] plaintext, byte[] key)
    {
        var nonce = RandomNumberGenerator.GetBytes(LocalAesGcmNonceBytes);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[LocalAesGcmTagBytes];
        using (var aesGcm = new AesGcm(key, LocalAesGcmTagBytes))
        {
            aesGcm.Encrypt(nonce, plaintext, ciphertext, tag, ProviderSecretAssociatedData);
        }

        // The bundle layout is nonce, then ciphertext, then tag. GCM ciphertext has the same
        // length as the plaintext, so a 40-byte plaintext gives a bundle of nonce length + 40 +
        // tag length.
        var bundle = new byte[nonce.Length + ciphertext.Length + tag.Length];
        var offset = 0;
        nonce.CopyTo(bundle, offset);
        offset += nonce.Length;
        ciphertext.CopyTo(bundle, offset);
        offset += ciphertext.Length;
        tag.CopyTo(bundle, offset);
        return bundle;
    }

    private static byte[] DecryptProviderSecretValues(byte[] bundle, byte[] key)
    {
        // A bundle exactly as long as nonce plus tag is accepted and decrypts to an empty
        // plaintext. Anything shorter cannot hold both parts.
        if (bundle.Length < LocalAesGcmNonceBytes + LocalAesGcmTagBytes)
        {
            throw new CryptographicException("Provider secret payload is too short.");
        }

        var nonce = bundle.AsSpan(0, LocalAesGcmNonceBytes);
        // The tag is read from the end and the ciphertext is whatever lies between nonce and tag,
        // mirroring EncryptProviderSecretValues.
        var tagStart = bundle.Length - LocalAesGcmTagBytes;
        var ciphertext = bundle.AsSpan(LocalAesGcmNonceBytes, tagStart - LocalAesGcmNonceBytes);
        var tag = bundle.AsSpan(tagStart, LocalAesGcmTagBytes);
        var plaintext = new byte[ciphertext.Length];
        using var aesGcm = new AesGcm(key, LocalAesGcmTagBytes);
        // Throws CryptographicException on a wrong key, altered bytes or mismatched associated
        // data. UnprotectProviderSecretValues catches that exception.
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext, ProviderSecretAssociatedData);
        return plaintext;
    }

    /// <summary>
    /// Off Windows this sets owner read/write only. On Windows the file's permissions are left as
    /// they are, and any failure is ignored.
    /// </summary>
    private static void TryRestrictSecretFile(string path)
    {
        try
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch
        {
            // Restricting file permissions is best-effort on platforms where it is available.
        }
    }

    /// <summary>
    /// Runs two passes. First, every supplied key must be a declared field id, compared ordinally
    /// and so case-sensitively. Second, every required field must be present and non-whitespace.
    /// For example, {"ApiKey":"x"} fails if the declared id is "apiKey", even when "apiKey" is
    /// optional.
    /// </summary>
    private static void ValidateProviderSecretValues(LlmProviderContribution provider, IReadOnlyDictionary<string, string> values)
    {
        var allowed = provider.CredentialFields.Select(field => field.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var key in values.Keys)
        {
            if (!allowed.Contains(key))
            {
                throw new InvalidOperationException($"Credential field '{key}' is not declared by provider '{provider.Id}'.");
            }
        }
        foreach (var field in provider.CredentialFields)
        {
            if (!field.Required) continue;
            if (!values.TryGetValue(field.Id, out var value) || string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException($"Credential field '{field.Id}' is required by provider '{provider.Id}'.");
            }
        }
    }

    /// <summary>
    /// Applies the same two rules to storage provider credential fields.
    /// </summary>
    private static void ValidateProviderSecretValues(StorageProviderContribution provider, IReadOnlyDictionary<string, string> values)
    {
        var allowed = provider.CredentialFields.Select(field => field.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var key in values.Keys)
        {
            if (!allowed.Contains(key))
            {
                throw new InvalidOperationException($"Credential field '{key}' is not declared by provider '{provider.Id}'.");
            }
        }
        foreach (var field in provider.CredentialFields)
        {
            if (!field.Required) continue;
            if (!values.TryGetValue(field.Id, out var value) || string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException($"Credential field '{field.Id}' is required by provider '{provider.Id}'.");
            }
        }
    }

    /// <summary>
    /// Decides whether a route may take a requested model. The order is: reject generic names,
    /// match the explicit list, honour the restriction flag, defer to discovered models, then fall
    /// back to family, glob and provider-id rules.
    /// </summary>
    private bool ProviderRouteServesModel(LlmProviderRouteProfile route, string? model)
    {
        var requested = model?.Trim();
        if (string.IsNullOrWhiteSpace(requested)
            || string.Equals(requested, "auto", StringComparison.OrdinalIgnoreCase)
            || string.Equals(requested, "default", StringComparison.OrdinalIgnoreCase))
        {
            // Blank, "auto" and "default" never select a route by name.
            return false;
        }
        // An explicit model list match wins, case-insensitively, even when routing is restricted
        // to account models.
        if (route.Models.Any(configured => string.Equals(configured, requested, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        // With the restriction set, only the explicit list above counts.
        if (route.RestrictRoutingToAccountModels) return false;

        var providerContribution = _llmProviders.FindProvider(route.ProviderId);
        if (providerContribution?.ModelDiscovery is not null)
        {
            // When discovery has produced any models for this integration account, the broader
            // fallbacks below are skipped and the answer is false. They apply only when nothing
            // was discovered or the provider has no discovery.
            var (_, discoveredCount) = _llmProviders.ReadDiscoveredModels(providerContribution.ExtensionId, route.IntegrationAccountId);
            if (discoveredCount > 0)
            {
                return false;
            }
        }

        // A family is a case-insensitive prefix, so family "gpt-4" serves "gpt-4o-mini". A model
        // equal to the provider id also matches.
        return route.ServesAllFamilies
            || route.Families.Any(family => requested.StartsWith(family, StringComparison.OrdinalIgnoreCase))
            || route.Patterns.Any(pattern => GlobMatches(pattern, requested))
            || string.Equals(route.ProviderId, requested, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Escapes the pattern, restores * as ".*" and ? as ".", then anchors both ends. For example,
    /// "claude-*" matches "Claude-3-opus" but not "x-claude-3". A blank pattern matches nothing.
    /// </summary>
    internal static bool GlobMatches(string pattern, string value)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return false;
        var escaped = Regex.Escape(pattern.Trim())
            .Replace("\\*", ".*")
            .Replace("\\?", ".");
        return Regex.IsMatch(value, $"^{escaped}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Passing models as null keeps the account's current model list.
    /// </summary>
    public object? UpdateIntegrationLabel(string accountId, string id, string? label) =>
        UpdateIntegrationAccount(accountId, id, label, models: null);

    public object? UpdateIntegrationAccount(string accountId, string id, string? label, IReadOnlyList<string>? models, bool updateLabel = true) =>
        UpdateIntegrationAccountCore(accountId, id, label, models, updateLabel);

    /// <summary>
    /// Returns null when no row matches both the account and the id ordinally, and nothing is saved
    /// in that case.
    /// </summary>
    private object? UpdateIntegrationAccountCore(string accountId, string id, string? label, IReadOnlyList<string>? models, bool updateLabel)
    {
        lock (_gate)
        {
            var db = Load();
            var row = db.IntegrationAccounts.FirstOrDefault(a =>
                string.Equals(a.AccountId, accountId, StringComparison.Ordinal)
                && string.Equals(a.Id, id, StringComparison.Ordinal));
            if (row is null) return null;

            IReadOnlyList<string> nextModels = row.Models;
            if (models is not null)
            {
                // Setting models requires the row to resolve to an LLM provider. The list is
                // validated through ValidateAccountModels before it replaces the current one.
                var provider = ResolvePersistedLlmProvider(row);
                if (provider is null) throw new ArgumentException("integration_models_require_llm_provider", nameof(models));
                nextModels = ValidateAccountModels(provider, row.Id, models);
            }

            // When updateLabel is false the label is untouched. Otherwise a whitespace label
            // clears it to null, and any other label is trimmed.
            if (updateLabel) row.Label = string.IsNullOrWhiteSpace(label) ? null : label.Trim();
            row.Models = nextModels.ToList();
            // UpdatedAt is bumped and the row is saved even when no value actually changed.
            row.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Save(db);
            // Notifying after Save means listeners that reload see the persisted change.
            NotifyEntityChanged(accountId, "integration", id);
            return ToIntegrationAccountDto(row);
        }
    }

    public bool DeleteIntegrationAccount(string accountId, string id)
    {
        lock (_gate)
        {
            var db = Load();
            var removed = db.IntegrationAccounts.RemoveAll(a =>
                string.Equals(a.AccountId, accountId, StringComparison.Ordinal)
                && string.Equals(a.Id, id, StringComparison.Ordinal));
            // With no matching row, nothing is saved or notified.
            if (removed == 0) return false;
            Save(db);
            NotifyEntityChanged(accountId, "integration", id);
            return true;
        }
    }

    public int ReassignMachineBoundIntegrationAccounts(string accountId, string oldMachineId, string newMachineId)
    {
        // Blank machine ids return 0 without loading the store.
        if (string.IsNullOrWhiteSpace(oldMachineId) || string.IsNullOrWhiteSpace(newMachineId))
        {
            return 0;
        }

        lock (_gate)
        {
            var db = Load();
            var rows = db.IntegrationAccounts
                .Where(row => string.Equals(row.AccountId, accountId, StringComparison.Ordinal)
                              && string.Equals(row.MachineId, oldMachineId, StringComparison.Ordinal))
                .ToArray();
            if (rows.Length == 0)
            {
                return 0;
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Every matching row gets the same timestamp. The rows are saved once, and then each
            // one raises its own notification.
            foreach (var row in rows)
            {
                row.MachineId = newMachineId;
                row.UpdatedAt = now;
            }
            Save(db);
            foreach (var row in rows)
            {
                NotifyEntityChanged(accountId, "integration", row.Id);
            }
            // Rows are counted even when oldMachineId equals newMachineId.
            return rows.Length;
        }
    }

    public bool ProjectExists(string accountId, string projectId)
    {
        // A blank project id returns false without taking the lock.
        if (string.IsNullOrWhiteSpace(projectId)) return false;
        lock (_gate)
        {
            return Load().Projects.Any(p =>
                string.Equals(p.AccountId, accountId, StringComparison.Ordinal)
                && string.Equals(p.Id, projectId, StringComparison.Ordinal));
        }
    }

    public object BootstrapProject(string accountId, BootstrapProjectInput input)
    {
        lock (_gate)
        {
            var db = Load();
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The stored cwd is normalized at comparison time too, and paths compare
            // case-insensitively, so stored and requested forms that differ only in normalization
            // or case still match.
            var cwd = NormalizeWorkspaceCwd(input.Cwd);
            var executionEnvironmentId = RequiredExecutionEnvironment(input.ExecutionEnvironmentId);

            var existingWorkspace = db.Workspaces.FirstOrDefault(workspace =>
                string.Equals(workspace.AccountId, accountId, StringComparison.Ordinal)
                && string.Equals(workspace.ExecutionEnvironmentId, executionEnvironmentId, StringComparison.Ordinal)
                && string.Equals(NormalizeWorkspaceCwd(workspace.Cwd), cwd, StringComparison.OrdinalIgnoreCase));
            if (existingWorkspace is not null)
            {
                var existingProject = db.Projects.FirstOrDefault(project =>
                    string.Equals(project.Id, existingWorkspace.ProjectId, StringComparison.Ordinal)
                    && string.Equals(project.AccountId, accountId, StringComparison.Ordinal));
                // The existing workspace is reused only if its project belongs to the account and
                // is not a machine system project. Otherwise a new project and workspace are
                // created, even though a workspace with this cwd exists.
                if (existingProject is not null && !IsMachineSystemProject(existingProject))
                {
                    return new
                    {
                        projectId = existingProject.Id,
                        projectTitle = existingProject.Title,
                        projectIntelligenceEnabled = existingProject.ProjectIntelligenceEnabled,
                        workspaceId = existingWorkspace.Id,
                        workspaceTitle = existingWorkspace.Title,
                        bootstrapSource = "dramenex-starter-bootstrap",
                        reusedWorkspace = true
                    };
                }
            }

            // The name derives from the cwd and is made unique within the account. The workspace
            // name builds on the resolved project name, not the raw one.
            var projectName = DeriveProjectName(cwd);
            var resolvedProjectName = ResolveProjectNameCollision(db, accountId, projectName);
            var workspaceName = DeriveWorkspaceName(resolvedProjectName, input.EnvironmentName);
            // A whitespace model becomes null. The model is set only as the project default, and
            // the workspace default stays null.
            var model = string.IsNullOrWhiteSpace(input.Model) ? null : input.Model.Trim();

            var project = new CellProjectRow
            {
                Id = NewId("proj"),
                AccountId = accountId,
                Title = resolvedProjectName,
                DefaultModel = model,
                MemoryRoot = "user",
                CreatedAt = now,
                UpdatedAt = now
            };
            db.Projects.Add(project);

            var workspace = new CellWorkspaceRow
            {
                Id = NewId("ws"),
                AccountId = accountId,
                ProjectId = project.Id,
                Title = workspaceName,
                Cwd = cwd,
                ExecutionEnvironmentId = executionEnvironmentId,
                DefaultModel = null,
                MemoryRoot = "user",
                CreatedAt = now,
                UpdatedAt = now
            };
            db.Workspaces.Add(workspace);
            // The project and workspace are persisted together in a single Save.
            Save(db);

            // Same shape as the reuse result, with reusedWorkspace false.
            return new
            {
                projectId = project.Id,
                projectTitle = project.Title,
                projectIntelligenceEnabled = project.ProjectIntelligenceEnabled,
                workspaceId = workspace.Id,
                workspaceTitle = workspace.Title,
                bootstrapSource = "dramenex-starter-bootstrap",
                reusedWorkspace = false
            };
        }
    }

    public IReadOnlyList<object> ListWorkspaces(string accountId)
    {
        lock (_gate)
        {
            var db = Load();
            // Workspaces that belong to this account's machine system projects are excluded from
            // the listing.
            var hiddenProjectIds = db.Projects
                .Where(project => string.Equals(project.AccountId, accountId, StringComparison.Ordinal)
                                  && IsMachineSystemProject(project))
                .Select(project => project.Id)
                .ToHashSet(StringComparer.Ordinal);
            return db.Workspaces
                .Where(workspace => string.Equals(workspace.AccountId, accountId, StringComparison.Ordinal))
                .Where(workspace => !hiddenProjectIds.Contains(workspace.ProjectId))
                .Select(workspace => ToWorkspaceDto(db, workspace))
                .Cast<object>()
                .ToArray();
        }
    }

    public MachineSystemContext EnsureMachineControlContext(string accountId, string machineId, string executionEnvironmentId, string projectRoot)
    {
        if (string.IsNullOrWhiteSpace(projectRoot))
        {
            throw new ArgumentException("Machine control root is required.", nameof(projectRoot));
        }

        var normalizedRoot = projectRoot.Trim();
        // Takes the first 16 lowercase hex characters of the SHA-256 digest of the trimmed root,
        // that is 8 digest bytes. The same root always yields the same source reference, so
        // repeated calls find one context per machine, environment and root.
        var pathToken = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedRoot))).ToLowerInvariant().Substring(0, 16);
        var sourceRef = $"{MachineControlSourcePrefix}{machineId.Trim()}:{executionEnvironmentId.Trim()}:{pathToken}";
        return EnsureMachineSystemContext(
            accountId,
            machineId,
            executionEnvironmentId,
            normalizedRoot,
            sourceRef,
            "Machine control",
            "Machine project root",
            $"machine-control:{machineId.Trim()}:{executionEnvironmentId.Trim()}:{pathToken}");
    }

    public MachineSystemContext EnsureMachineBrowseContext(string accountId, string machineId, string executionEnvironmentId, string browseRoot)
    {
        // Unlike the control variant, all four inputs are checked for blanks here.
        if (string.IsNullOrWhiteSpace(accountId)) throw new ArgumentException("Account is required.", nameof(accountId));
        if (string.IsNullOrWhiteSpace(machineId)) throw new ArgumentException("Machine is required.", nameof(machineId));
        if (string.IsNullOrWhiteSpace(executionEnvironmentId)) throw new ArgumentException("Execution environment is required.", nameof(executionEnvironmentId));
        if (string.IsNullOrWhiteSpace(browseRoot)) throw new ArgumentException("Browse root is required.", nameof(browseRoot));

        var normalizedRoot = browseRoot.Trim();
        var pathToken = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedRoot))).ToLowerInvariant().Substring(0, 16);
        var sourceRef = $"{MachineBrowseSourcePrefix}{machineId.Trim()}:{executionEnvironmentId.Trim()}:{pathToken}";
        return EnsureMachineSystemContext(
            accountId,
            machineId,
            executionEnvironmentId,
            normalizedRoot,
            sourceRef,
            "Machine folder browser",
            "Folder browser",
            $"machine-browse:{machineId.Trim()}:{executionEnvironmentId.Trim()}:{pathToken}");
    }

    /// <summary>
    /// No path token is used, so there is one chat context per machine and environment, whatever
    /// authorizationRoot is passed. The root is also passed on without trimming.
    /// </summary>
    public MachineSystemContext EnsureMachineChatContext(string accountId, string machineId, string executionEnvironmentId, string authorizationRoot) =>
        EnsureMachineSystemContext(
            accountId,
            machineId,
            executionEnvironmentId,
            authorizationRoot,
            MachineChatSourcePrefix + machineId.Trim() + ":" + executionEnvironmentId.Trim(),
            "Internal chat authorization",
            "Internal chat authorization",
            "machine-chat:" + machineId.Trim() + ":" + executionEnvironmentId.Trim());
}
