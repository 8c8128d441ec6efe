using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Extensions.Broker;

/// <summary>
/// Runtime capability bundle used by the host while evaluating packaged
/// declarations and selected grants.
/// </summary>
public sealed class CapabilityBundle
{
    /// <summary>
    /// Empty declaration and grant bundle.
    /// </summary>
    public static CapabilityBundle Empty { get; } = new();

    /// <summary>
    /// Packaged permission declarations available to the extension.
    /// </summary>
    public IReadOnlyList<JsonElement> Declarations { get; init; } = Array.Empty<JsonElement>();

    /// <summary>
    /// Account-scoped grants available to the extension at runtime.
    /// </summary>
    public IReadOnlyList<JsonElement> Grants { get; init; } = Array.Empty<JsonElement>();

    /// <summary>
    /// Production policy context copied into policy input documents.
    /// </summary>
    public JsonElement? Policy { get; init; }

    /// <summary>
    /// Account identifier for this capability bundle.
    /// </summary>
    public string? AccountId { get; init; }

    /// <summary>
    /// Extension identifier for this capability bundle.
    /// </summary>
    public string? ExtensionId { get; init; }

    /// <summary>
    /// Opaque resource handle names used by declarations.
    /// </summary>
    public IReadOnlyDictionary<string, string> ResourceHandles { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Application identifier that initiated the current invocation.
    /// </summary>
    public string? CallingApplicationId { get; init; }

    /// <summary>
    /// Principal kind that initiated the current invocation, for example `client`.
    /// </summary>
    public string? CallingPrincipalKind { get; init; }

    /// <summary>
    /// Principal identifier that initiated the current invocation.
    /// </summary>
    public string? CallingPrincipalId { get; init; }

    /// <summary>
    /// Invocation kind for the current broker call.
    /// </summary>
    public string InvocationKind { get; init; } = "broker-call";

    /// <summary>
    /// Builds the execution context for one invocation.
    /// </summary>
    /// <param name="invocationId">Invocation identifier.</param>
    /// <returns>A populated execution context.</returns>
    public Abstractions.Context.ExtensionExecutionContext ExecutionContext(string? invocationId = null) => new(
        AccountId: AccountId ?? "",
        SessionId: null,
        InvocationId: invocationId,
        ResourceHandles: ResourceHandles,
        CallingApplicationId: CallingApplicationId,
        CallingPrincipalKind: CallingPrincipalKind,
        CallingPrincipalId: CallingPrincipalId,
        InvocationKind: InvocationKind,
        IdentitySource: string.IsNullOrWhiteSpace(CallingApplicationId) ? null : Abstractions.Context.InvokeCallingIdentity.HostSource)
    {
        ExtensionId = ExtensionId,
    };

    /// <summary>
    /// Sets calling application and principal fields.
    /// </summary>
    /// <returns>A bundle with updated calling identity.</returns>
    public CapabilityBundle WithCallingIdentity(
        string applicationId = "app.dramenex-code",
        string principalKind = "client",
        string principalId = "prn-test",
        string invocationKind = "broker-call") => new()
        {
            Declarations = Declarations,
            Grants = Grants,
            Policy = Policy,
            AccountId = AccountId,
            ExtensionId = ExtensionId,
            ResourceHandles = ResourceHandles,
            CallingApplicationId = applicationId,
            CallingPrincipalKind = principalKind,
            CallingPrincipalId = principalId,
            InvocationKind = invocationKind,
        };

    /// <summary>
    /// Attempts to find a declaration by permission identifier.
    /// </summary>
    /// <param name="permissionId">Permission identifier.</param>
    /// <param name="declaration">Matching declaration.</param>
    /// <returns>True when found.</returns>
    public bool TryFindDeclaration(string permissionId, out JsonElement declaration)
    {
        foreach (var node in Declarations)
        {
            // The first declaration with this id wins, and later duplicates are never seen. Each
            // entry must be a JSON object, since TryGetProperty throws on other kinds.
            if (node.TryGetProperty("id", out var id) && id.GetString() == permissionId)
            {
                declaration = node;
                return true;
            }
        }

        declaration = default;
        return false;
    }

    /// <summary>
    /// Attempts to find an event-type-scoped permission declaration.
    /// </summary>
    /// <param name="permissionId">Permission identifier.</param>
    /// <param name="eventType">Event type.</param>
    /// <param name="declaration">Matching declaration.</param>
    /// <returns>True when found.</returns>
    public bool TryFindEventDeclaration(string permissionId, string eventType, out JsonElement declaration)
    {
        foreach (var node in Declarations)
        {
            // A declaration whose id matches but whose scope does not name the event is skipped.
            // Several declarations may therefore share an id with different event scopes.
            if (!node.TryGetProperty("id", out var id) || id.GetString() != permissionId)
            {
                continue;
            }

            if (!EventTypeMatches(node, eventType))
            {
                continue;
            }

            declaration = node;
            return true;
        }

        declaration = default;
        return false;
    }

    /// <summary>
    /// Attempts to find a grant by permission identifier.
    /// </summary>
    /// <param name="permissionId">Permission identifier.</param>
    /// <param name="grant">Matching grant.</param>
    /// <returns>True when found.</returns>
    public bool TryFindGrant(string permissionId, out JsonElement grant)
        => TryFindGrant(permissionId, accountId: null, out grant);

    /// <summary>
    /// Attempts to find a grant for a specific account.
    /// </summary>
    /// <param name="permissionId">Permission identifier.</param>
    /// <param name="accountId">Required account identifier for scoped grants.</param>
    /// <param name="grant">Matching grant.</param>
    /// <returns>True when found.</returns>
    public bool TryFindGrant(string permissionId, string? accountId, out JsonElement grant)
    {
        // A grant naming the requested account wins if it is active, and an expired one for that
        // account is never replaced by a fallback. With no requested account (null or whitespace),
        // the first active grant with this id is returned, whatever account it names. With a
        // requested account, grants naming other accounts are skipped and only account-less grants
        // can serve as fallback. Example: grants [{id:"x", account:"a", expired}, {id:"x"}] give
        // false for "a", the second grant for "b", and the second grant for null.
        JsonElement? permanentFallback = null;
        // This is set for every grant of the requested account, active or not, so seeing any such
        // grant disables the fallback at the end.
        var foundExpired = false;

        foreach (var node in Grants)
        {
            if (!node.TryGetProperty("id", out var id) || id.GetString() != permissionId)
            {
                continue;
            }

            if (node.TryGetProperty("account", out var entryAccount)
                && entryAccount.ValueKind == JsonValueKind.String)
            {
                var grantAccountId = entryAccount.GetString();
                // An empty account string goes on to the account-less branch below, as do a
                // non-string account and no account at all.
                if (grantAccountId is { Length: > 0 })
                {
                    if (!string.IsNullOrWhiteSpace(accountId)
                        && string.Equals(grantAccountId, accountId, StringComparison.Ordinal))
                    {
                        foundExpired = true;
                        if (IsGrantActive(node))
                        {
                            grant = node;
                            return true;
                        }

                        // Later grants for the same account are still tried, so an expired entry
                        // followed by an active one for that account still succeeds.
                        continue;
                    }

                    // This is reached for a grant naming a different account, or when no account
                    // was requested. Only in the second case is the first active one kept.
                    if (!string.IsNullOrWhiteSpace(accountId)
                        || permanentFallback is not null
                        || !IsGrantActive(node))
                    {
                        continue;
                    }

                    permanentFallback = node;
                    continue;
                }
            }

            if (IsGrantActive(node))
            {
                // The ??= keeps the earliest active candidate in list order.
                permanentFallback ??= node;
            }
        }

        if (!foundExpired && permanentFallback is { } fallback)
        {
            grant = fallback;
            return true;
        }

        grant = default;
        return false;
    }

    /// <summary>
    /// Returns whether a grant has no expiry or its expiry timestamp is in the future.
    /// </summary>
    /// <param name="grant">Grant JSON.</param>
    /// <returns>True when active.</returns>
    public static bool IsGrantActive(JsonElement grant)
    {
        // A non-object grant is never active, and an object without "expiresAt" never expires.
        if (grant.ValueKind != JsonValueKind.Object || !grant.TryGetProperty("expiresAt", out var expiresAt))
        {
            return grant.ValueKind == JsonValueKind.Object;
        }

        // Only an integral JSON number in Int64 range is read here. A fractional or out-of-range
        // number falls through to false. A non-number "expiresAt", including null, makes
        // TryGetInt64 throw InvalidOperationException. Example: at now = 1,700,000,000,000 ms,
        // 1,700,000,060,000 stays active for one more minute, and 0 is already expired.
        if (expiresAt.TryGetInt64(out var unixMs))
        {
            // The test is strictly greater, so a grant expiring at exactly the current millisecond
            // is inactive.
            return unixMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        return false;
    }

    /// <summary>
    /// Returns the optional grant expiry in Unix milliseconds.
    /// </summary>
    /// <param name="grant">Grant JSON.</param>
    /// <returns>Expiry timestamp, or null when none is defined.</returns>
    public static long? GrantExpiresAtUnixMilliseconds(JsonElement grant)
    {
        if (grant.ValueKind != JsonValueKind.Object || !grant.TryGetProperty("expiresAt", out var expiresAt))
        {
            return null;
        }

        // Null means only that "expiresAt" is absent. A present value that is zero, negative or
        // not integral comes back as 0, so -5 and 1.5 both give 0. A non-number value throws, as
        // in IsGrantActive.
        return expiresAt.TryGetInt64(out var unixMs) && unixMs > 0 ? unixMs : 0;
    }

    /// <summary>
    /// Returns whether an account-bearing grant is registered for an identifier.
    /// </summary>
    /// <param name="accountId">Account identifier to search for.</param>
    /// <returns>True when a matching account grant exists.</returns>
    public bool HasGrantForAccount(string? accountId)
    {
        // Blank identifiers never match. The scan ignores permission id and expiry, so an expired
        // grant still counts.
        if (string.IsNullOrWhiteSpace(accountId))
        {
            return false;
        }

        foreach (var node in Grants)
        {
            // A JSON null account reads as null and never matches. A number or object account
            // makes GetString throw.
            if (node.TryGetProperty("account", out var account)
                && string.Equals(account.GetString(), accountId, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns a copy of this bundle with an account-specific set of grants applied.
    /// </summary>
    /// <param name="grants">Account-owned grants.</param>
    /// <param name="accountId">Account identifier for executing this invocation.</param>
    /// <returns>A capability bundle scoped to the supplied account bindings.</returns>
    public CapabilityBundle WithAccountGrants(IEnumerable<JsonElement> grants, string accountId)
    {
        // The grants are taken as given, with no filtering by account or expiry. The spread
        // enumerates the source once, so later changes to it do not reach the bundle.
        ArgumentNullException.ThrowIfNull(grants);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);

        // Every property must be listed in this copy and in those in WithCallingIdentity,
        // BindInvocationAccount and ForAccount. One left out falls back to its default.
        return new CapabilityBundle
        {
            Declarations = Declarations,
            Grants = [.. grants],
            Policy = Policy,
            AccountId = accountId,
            ExtensionId = ExtensionId,
            ResourceHandles = ResourceHandles,
            CallingApplicationId = CallingApplicationId,
            CallingPrincipalKind = CallingPrincipalKind,
            CallingPrincipalId = CallingPrincipalId,
            InvocationKind = InvocationKind,
        };
    }

    /// <summary>
    /// Binds any executed invocation to the selected account without relying on
    /// an ambient account from the source bundle.
    /// </summary>
    /// <param name="accountId">The selected invocation account.</param>
    /// <returns>A scoped bundle for the selected account.</returns>
    public CapabilityBundle BindInvocationAccount(string accountId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);

        // Only grants naming a different non-empty account are dropped. Account-less,
        // empty-account and non-string-account grants stay, whatever the bundle's AccountId was.
        // Example: grants for "a", for "b" and one without account, bound to "b", keep the last
        // two.
        var grants = new List<JsonElement>();
        foreach (var grant in Grants)
        {
            if (grant.TryGetProperty("account", out var account)
                && account.ValueKind == JsonValueKind.String
                && account.GetString() is { Length: > 0 } grantAccount
                && !string.Equals(grantAccount, accountId, StringComparison.Ordinal))
            {
                continue;
            }

            grants.Add(grant);
        }

        return new CapabilityBundle
        {
            Declarations = Declarations,
            Grants = grants,
            Policy = Policy,
            AccountId = accountId,
            ExtensionId = ExtensionId,
            ResourceHandles = ResourceHandles,
            CallingApplicationId = CallingApplicationId,
            CallingPrincipalKind = CallingPrincipalKind,
            CallingPrincipalId = CallingPrincipalId,
            InvocationKind = InvocationKind,
        };
    }

    /// <summary>
    /// Returns a bundle limited to one account's account-owned grants.
    /// </summary>
    /// <param name="accountId">Account identifier.</param>
    /// <returns>A bundle for a single account.</returns>
    public CapabilityBundle ForAccount(string accountId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);

        var accountGrants = new List<JsonElement>();
        foreach (var grant in Grants)
        {
            // Grants without a string account belong to the bundle's own AccountId, so they
            // survive only when that equals the requested account. Example: a bundle for "a" with
            // grants for "a", for "b" and one without account keeps the first and third for "a",
            // but only the second for "b".
            if (!grant.TryGetProperty("account", out var grantAccount) || grantAccount.ValueKind != JsonValueKind.String)
            {
                if (string.Equals(AccountId, accountId, StringComparison.Ordinal))
                {
                    accountGrants.Add(grant);
                }

                continue;
            }

            // An empty-string account never equals the non-blank accountId, so such grants are
            // dropped here, while BindInvocationAccount keeps them.
            if (string.Equals(grantAccount.GetString(), accountId, StringComparison.Ordinal))
            {
                accountGrants.Add(grant);
            }
        }

        return new CapabilityBundle
        {
            Declarations = Declarations,
            Grants = accountGrants,
            Policy = Policy,
            AccountId = accountId,
            ExtensionId = ExtensionId,
            ResourceHandles = ResourceHandles,
            CallingApplicationId = CallingApplicationId,
            CallingPrincipalKind = CallingPrincipalKind,
            CallingPrincipalId = CallingPrincipalId,
            InvocationKind = InvocationKind,
        };
    }

    /// <summary>
    /// Converts a policy-style vector into a bundle.
    /// </summary>
    /// <param name="vector">Policy-style root payload.</param>
    /// <returns>A converted bundle.</returns>
    public static CapabilityBundle FromPolicyVector(JsonElement vector)
    {
        var declarations = new List<JsonElement>();
        var grants = new List<JsonElement>();

        if (vector.TryGetProperty("declaration", out var declaration))
        {
            // Clone detaches the element from the caller's document, which Parse disposes as soon
            // as this returns.
            declarations.Add(declaration.Clone());
        }

        if (vector.TryGetProperty("grant", out var grant))
        {
            grants.Add(grant.Clone());
        }

        var policy = vector.TryGetProperty("policy", out var policyElement) ? policyElement.Clone() : (JsonElement?)null;
        string? accountId = null;
        // AccountId comes from the first grant only. The vector carries no extension id or
        // resource handles, so those keep their defaults.
        if (grants.Count > 0 && grants[0].TryGetProperty("account", out var account))
        {
            accountId = account.GetString();
        }

        return new CapabilityBundle
        {
            Declarations = declarations,
            Grants = grants,
            Policy = policy,
            AccountId = accountId,
        };
    }

    /// <summary>
    /// Creates a bundle from raw JSON.
    /// </summary>
    /// <param name="json">JSON text.</param>
    /// <returns>A capability bundle.</returns>
    public static CapabilityBundle Parse(string json)
    {
        // The document is disposed on return, which is why everything taken from it is cloned.
        using var doc = JsonDocument.Parse(json);
        return FromObject(doc.RootElement);
    }

    /// <summary>
    /// Creates a bundle from the canonical root object.
    /// </summary>
    /// <param name="root">Root element.</param>
    /// <returns>A capability bundle.</returns>
    public static CapabilityBundle FromObject(JsonElement root)
    {
        // A "kind" that is present but neither a string nor null makes GetString throw.
        if (root.TryGetProperty("kind", out var kind) && kind.GetString() == "permission-vector")
        {
            return FromPolicyVector(root);
        }

        var declarations = ReadArrayOrSingle(root, "declarations", "declaration");
        var grants = ReadArrayOrSingle(root, "grants", "grant");
        var policy = root.TryGetProperty("policy", out var policyElement) ? policyElement.Clone() : (JsonElement?)null;
        // An explicit "accountId" wins even when it is JSON null. That gives a null AccountId
        // without falling back to the first grant's account.
        var accountId = root.TryGetProperty("accountId", out var accountElement)
            ? accountElement.GetString()
            : (grants.Count > 0 && grants[0].TryGetProperty("account", out var account) ? account.GetString() : null);
        var extensionId = root.TryGetProperty("extensionId", out var extensionElement) ? extensionElement.GetString() : null;

        var resourceHandles = new Dictionary<string, string>();
        // Only string values are kept. A JSON null value is skipped, while a number or object
        // makes GetString throw. A repeated name keeps its last value.
        if (root.TryGetProperty("resourceHandles", out var rh) && rh.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in rh.EnumerateObject())
            {
                var val = prop.Value.GetString();
                if (val is not null)
                {
                    resourceHandles[prop.Name] = val;
                }
            }
        }

        return new CapabilityBundle
        {
            Declarations = declarations,
            Grants = grants,
            Policy = policy,
            AccountId = accountId,
            ExtensionId = extensionId,
            ResourceHandles = resourceHandles,
        };
    }

    /// <summary>
    /// Builds a sample bundle used for HTTP/secret/log tests.
    /// </summary>
    /// <param name="host">Allowed host.</param>
    /// <param name="secretHandle">Secret handle.</param>
    /// <param name="accountId">Account identifier.</param>
    /// <param name="extensionId">Extension identifier.</param>
    /// <param name="digest">Package digest.</param>
    /// <returns>A sample capability bundle.</returns>
    public static CapabilityBundle AllowHttpSecretAndLog(
        string host,
        string secretHandle,
        string accountId = "acct-a",
        string extensionId = "ext-echo",
        string digest = "sha256:aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")
    {
        // Arguments are spliced into the JSON text without escaping, so a quote or backslash in
        // any of them makes Parse throw. In this $$ raw string, {{x}} interpolates and single
        // braces are literal.
        var bundleJson = $$"""
        {
          "accountId": "{{accountId}}",
          "extensionId": "{{extensionId}}",
          "resourceHandles": { "api-key": "{{secretHandle}}" },
          "policy": { "production": true },
          "declarations": [
            { "id": "http.client", "digest": "{{digest}}", "scope": { "hosts": ["{{host}}"], "methods": ["GET"] }, "reason": "test http" },
            { "id": "secret.use", "digest": "{{digest}}", "scope": { "names": ["{{secretHandle}}"], "via": "http-injection" }, "reason": "test inject" },
            { "id": "log.emit", "digest": "{{digest}}", "reason": "test log" }
          ],
          "grants": [
            { "id": "http.client", "digest": "{{digest}}", "account": "{{accountId}}", "scope": { "hosts": ["{{host}}"] } },
            { "id": "secret.use", "digest": "{{digest}}", "account": "{{accountId}}", "scope": { "names": ["{{secretHandle}}"] } },
            { "id": "log.emit", "digest": "{{digest}}", "account": "{{accountId}}" }
          ]
        }
        """;
        // Every sample grant names accountId, so ForAccount and BindInvocationAccount keep all of
        // them for that account. WithCallingIdentity adds the default test caller.
        return Parse(bundleJson).WithCallingIdentity();
    }

    /// <summary>
    /// Builds a bundle for a provider/compat extension using http + secret + log.
    /// </summary>
    /// <param name="host">Allowed host.</param>
    /// <param name="secretHandle">Secret reference.</param>
    /// <param name="accountId">Account identifier.</param>
    /// <param name="extensionId">Extension identifier.</param>
    /// <param name="digest">Package digest.</param>
    /// <returns>A capability bundle.</returns>
    public static CapabilityBundle AllowLlmProvider(
        string host,
        string secretHandle,
        string accountId,
        string extensionId,
        string digest)
    {
        var bundleJson = $$"""
        {
          "accountId": "{{accountId}}",
          "extensionId": "{{extensionId}}",
          "resourceHandles": { "apiKey": "{{secretHandle}}" },
          "policy": { "production": true },
          "declarations": [
            { "id": "http.client", "digest": "{{digest}}", "scope": { "hosts": ["{{host}}"], "methods": ["GET", "POST"] }, "reason": "compat llm" },
            { "id": "secret.use", "digest": "{{digest}}", "scope": { "names": ["{{secretHandle}}", "apiKey"], "via": "http-injection" }, "reason": "compat secret" },
            { "id": "log.emit", "digest": "{{digest}}", "reason": "compat log" }
          ],
          "grants": [
            { "id": "http.client", "digest": "{{digest}}", "account": "{{accountId}}", "scope": { "hosts": ["{{host}}"] } },
            { "id": "secret.use", "digest": "{{digest}}", "account": "{{accountId}}", "scope": { "names": ["{{secretHandle}}", "apiKey"] } },
            { "id": "log.emit", "digest": "{{digest}}", "account": "{{accountId}}" }
          ]
        }
        """;

        return Parse(bundleJson).WithCallingIdentity();
    }

    /// <summary>
    /// Builds a bundle for a download/progress extension using http + secret + log + storage.
    /// </summary>
    /// <param name="host">Allowed host.</param>
    /// <param name="secretHandle">Secret reference.</param>
    /// <param name="accountId">Account identifier.</param>
    /// <param name="extensionId">Extension identifier.</param>
    /// <param name="digest">Package digest.</param>
    /// <returns>A capability bundle.</returns>
    public static CapabilityBundle AllowStorageProvider(
        string host,
        string secretHandle,
        string accountId,
        string extensionId,
        string digest)
    {
        var bundleJson = $$"""
        {
          "accountId": "{{accountId}}",
          "extensionId": "{{extensionId}}",
          "resourceHandles": { "oauth": "{{secretHandle}}" },
          "policy": { "production": true },
          "declarations": [
            { "id": "http.client", "digest": "{{digest}}", "scope": { "hosts": ["{{host}}"], "methods": ["GET", "POST"] }, "reason": "storage http" },
            { "id": "secret.use", "digest": "{{digest}}", "scope": { "names": ["{{secretHandle}}", "oauth"], "via": "http-injection" }, "reason": "storage secret" },
            { "id": "log.emit", "digest": "{{digest}}", "reason": "storage log" },
            { "id": "storage.extension", "digest": "{{digest}}", "reason": "storage state" }
          ],
          "grants": [
            { "id": "http.client", "digest": "{{digest}}", "account": "{{accountId}}", "scope": { "hosts": ["{{host}}"] } },
            { "id": "secret.use", "digest": "{{digest}}", "account": "{{accountId}}", "scope": { "names": ["{{secretHandle}}", "oauth"] } },
            { "id": "log.emit", "digest": "{{digest}}", "account": "{{accountId}}" },
            { "id": "storage.extension", "digest": "{{digest}}", "account": "{{accountId}}" }
          ]
        }
        """;

        return Parse(bundleJson).WithCallingIdentity();
    }

    /// <summary>
    /// Builds a bundle with filesystem watch permissions for a root.
    /// </summary>
    /// <param name="root">Watch root path.</param>
    /// <param name="handle">Resource handle key, e.g. &quot;handle.chats&quot;.</param>
    /// <param name="accountId">Account identifier.</param>
    /// <param name="extensionId">Extension identifier.</param>
    /// <param name="digest">Package digest.</param>
    /// <returns>A capability bundle.</returns>
    public static CapabilityBundle AllowFsWatch(
        string root,
        string handle,
        string accountId = "acct-a",
        string extensionId = "ext-echo",
        string digest = "sha256:aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")
    {
        var bundleJson = $$"""
        {
          "accountId": "{{accountId}}",
          "extensionId": "{{extensionId}}",
          "resourceHandles": { "{{handle}}": "{{root}}" },
          "policy": { "production": true },
          "declarations": [
            { "id": "fs.handle", "digest": "{{digest}}", "scope": { "roots": ["{{root}}"] }, "reason": "test handle" },
            { "id": "fs.watch", "digest": "{{digest}}", "scope": { "roots": ["{{root}}"] }, "reason": "test watch" },
            { "id": "fs.unwatch", "digest": "{{digest}}", "scope": { "roots": ["{{root}}"] }, "reason": "test unwatch" }
          ],
          "grants": [
            { "id": "fs.handle", "digest": "{{digest}}", "account": "{{accountId}}", "scope": { "roots": ["{{root}}"] } },
            { "id": "fs.watch", "digest": "{{digest}}", "account": "{{accountId}}", "scope": { "roots": ["{{root}}"] } },
            { "id": "fs.unwatch", "digest": "{{digest}}", "account": "{{accountId}}", "scope": { "roots": ["{{root}}"] } }
          ]
        }
        """;
        return Parse(bundleJson).WithCallingIdentity();
    }

    /// <summary>
    /// Formats a policy input document from declaration + grant + operation.
    /// </summary>
    /// <param name="declaration">Matching declaration.</param>
    /// <param name="grant">Matching grant.</param>
    /// <param name="operation">Operation payload.</param>
    /// <returns>Policy input JSON.</returns>
    public JsonObject PolicyInput(JsonElement declaration, JsonElement grant, JsonObject operation)
    {
        // Reparsing the raw text gives nodes independent of the source documents. A default
        // JsonElement, as left by a failed TryFind call, makes GetRawText throw. The operation
        // node is attached as is and must not already have a parent.
        var input = new JsonObject
        {
            ["declaration"] = JsonNode.Parse(declaration.GetRawText()),
            ["grant"] = JsonNode.Parse(grant.GetRawText()),
            ["operation"] = operation,
        };

        // The "policy" key is present only when the bundle carries a policy.
        if (Policy is { } policy)
        {
            input["policy"] = JsonNode.Parse(policy.GetRawText());
        }

        return input;
    }

    private static bool EventTypeMatches(JsonElement node, string eventType)
    {
        // A declaration without an object "scope" matches no event type. Both "type" and "types"
        // are compared ordinally and case-sensitively.
        if (!node.TryGetProperty("scope", out var scope) || scope.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (scope.TryGetProperty("type", out var type) && type.GetString() == eventType)
        {
            return true;
        }

        if (scope.TryGetProperty("types", out var types) && types.ValueKind == JsonValueKind.Array)
        {
            foreach (var candidate in types.EnumerateArray())
            {
                if (candidate.GetString() == eventType)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static List<JsonElement> ReadArrayOrSingle(JsonElement root, string arrayName, string singleName)
    {
        var nodes = new List<JsonElement>();

        // The plural array takes precedence, and the singular name is then ignored. A plural that
        // is present but not an array falls back to the singular. Each item is cloned so it
        // outlives the source document.
        if (root.TryGetProperty(arrayName, out var arrayValue) && arrayValue.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arrayValue.EnumerateArray())
            {
                nodes.Add(item.Clone());
            }
        }
        else if (root.TryGetProperty(singleName, out var single))
        {
            nodes.Add(single.Clone());
        }

        return nodes;
    }
}
