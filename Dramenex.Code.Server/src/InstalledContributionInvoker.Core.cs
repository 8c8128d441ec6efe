/*
 * Runs contributions that installed packages declare (actions, tools, data sources, background
 * services, message middleware, git providers) inside a sidecar host session. For each call it
 * finds the one activatable install of a package by scanning module-install-state.json files under
 * the home's modules directory. It then reads the contribution's declaration from the manifest
 * JSON and checks the component's world and placement, the caller's entitlement and the capability
 * grant. PrepareAsync acquires a sidecar, prepares the component and returns a single-use lease.
 * InvokeAsync consumes that lease (or prepares one itself), re-checks digest, entitlement and
 * grant before and after dispatch, and validates payloads against the declared schemas.
 * ListToolsAsync runs the same checks across every installed package, skipping failures instead of
 * throwing.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Git;
using Dramenex.Extensions.Broker;
using Dramenex.ExtensionHost;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>
/// Holds no mutable per-call state: besides the injected services it keeps only the authority
/// client and static constants, so one instance can serve concurrent calls, each with its own
/// stamped context, leases and tokens.
/// </summary>
internal sealed class InstalledContributionInvoker(
    InstalledContributionInvocationOptions options,
    IExtensionCapabilityBroker broker,
    ExtensionSidecarRegistry sidecars,
    IInvocationEntitlement entitlement,
    IInvocationCapabilityResolver capabilities,
    IInstalledInvocationConfigurationReader configurations,
    InstalledWorkspaceHandleIssuer workspaces,
    InstalledHttpConnectionIssuer connections,
    IInstalledContributionEventSink events,
    IHostedExtensionAuthorityClient? hostedAuthorityClient = null) : IInstalledContributionInvoker
{
    /// <summary>
    /// Built once per invoker when none is injected, and reused for every sidecar start
    /// authorization that PrepareAsync builds.
    /// </summary>
    private readonly IHostedExtensionAuthorityClient _hostedAuthorityClient =
        hostedAuthorityClient ?? new HostedExtensionAuthorityClient();
    /// <summary>
    /// Every prepared, invoked or listed component must report exactly this world (ordinal
    /// comparison). Prepare and invoke throw on a mismatch; listing skips the tool.
    /// </summary>
    public const string World = "dramenex:contribution/contribution@1.0.0";
    /// <summary>
    /// 128 * 1024 = 131,072 bytes, counted as UTF-8 by EnsureSize and applied to the input, the
    /// serialized guest request, the raw result and the serialized tool list.
    /// </summary>
    public const int MaxPayloadBytes = 128 * 1024;
    /// <summary>
    /// Sixty seconds. PrepareAsync links a timer of this length with the caller's token and the
    /// registration token.
    /// </summary>
    public const int MaximumPreparationMilliseconds = 60_000;
    /// <summary>
    /// Kinds that PrepareAsync and InvokeAsync accept, compared ordinally; any other kind is
    /// refused before identity or package lookup. Only four of them map to a grant capability in
    /// DemandContributionGrant, and gitProviders is checked by DemandGitProviderRegistration
    /// instead.
    /// </summary>
    private static readonly HashSet<string> Kinds = new(StringComparer.Ordinal)
    {
        "actions", "tools", "dataSources", "backgroundServices", "messageMiddleware", "gitProviders"
    };
    // Caller authority must already be host-bound; no generated principal or package fallback remains.
    private static void DemandCallingIdentity(ExtensionExecutionContext context)
    {
        // A null context fails with ArgumentNullException, not with the
        // missing_calling_application message.
        ArgumentNullException.ThrowIfNull(context);
        // Three conditions must hold: InvokeCallingIdentity accepts the source, application,
        // principal kind and principal id as host-assigned; the account is non-blank; and it is
        // not a synthetic host account. Any failure gives the same message.
        if (!InvokeCallingIdentity.HasHostAssigned(context.IdentitySource, context.CallingApplicationId, context.CallingPrincipalKind, context.CallingPrincipalId) ||
            string.IsNullOrWhiteSpace(context.AccountId) ||
            ExtensionExecutionContext.IsSyntheticHostAccount(context.AccountId))
        {
            throw new InvalidOperationException("missing_calling_application");
        }
    }

    /// <summary>
    /// Returns a copy bound to one package digest and contribution, with a fresh 32-hex-digit
    /// invocation id ("N" format). A missing session falls back to "contribution:" plus the id, so
    /// contribution "lint" gets "contribution:lint". Every call yields a new InvocationId. The
    /// context PrepareAsync stamps therefore never shares its id with the one InvokeAsync builds.
    /// </summary>
    internal static ExtensionExecutionContext Stamp(
        ExtensionExecutionContext context, string packageId, string digest, string contributionId)
        => context with
        {
            ExtensionId = packageId,
            PackageDigest = digest,
            ContributionId = contributionId,
            InvocationId = Guid.NewGuid().ToString("N"),
            InvocationKind = "contribution-invoke",
            SessionId = context.SessionId ?? "contribution:" + contributionId
        };

    /// <summary>
    /// Order matters. Cheap manifest checks run first, then entitlement and grant under a deadline,
    /// then sidecar acquisition and component preparation. Digest, entitlement and grant are
    /// checked again afterwards because install state can change across those awaits. The returned
    /// lease owns the session, the prepared handle and the sidecar reference. The caller either
    /// hands it to InvokeAsync or disposes it.
    /// </summary>
    public async Task<IAsyncDisposable> PrepareAsync(
        string packageId,
        string contributionId,
        string kind,
        ExtensionExecutionContext context,
        CancellationToken cancellationToken = default,
        string? expectedPackageDigest = null)
    {
        if (!Kinds.Contains(kind)) throw new InvalidOperationException("contribution-kind-unsupported");
        DemandCallingIdentity(context);
        var authority = ResolveAuthority(options.HomeDirectory, packageId);
        var digest = authority.State.PackageDigest;
        // Lets the caller pin the digest it saw earlier. A mismatch throws before any remote work.
        if (expectedPackageDigest is not null && expectedPackageDigest != digest)
            throw new InvalidOperationException("package_digest_changed");
        var declaration = Declaration(authority, kind, contributionId);
        // Git providers need a registered, install-accepted provider before anything else is
        // looked at.
        if (kind == "gitProviders") DemandGitProviderRegistration(authority, contributionId);
        var componentId = declaration.GetProperty("component").GetString()!;
        var component = authority.ComponentFor(componentId) ?? throw new InvalidOperationException("contribution-component-missing");
        // Single throws if zero or several install entries share this component id.
        var install = authority.State.Components.Single(item => item.ComponentId == componentId);
        if (!install.Enabled || !IsLocalPlacement(install))
            throw new InvalidOperationException("contribution-placement-unavailable");
        if (!string.Equals(component.World, World, StringComparison.Ordinal))
            throw new InvalidOperationException("contribution-world-mismatch");

        // Stamping comes before the entitlement check because that check reads the package id,
        // digest and contribution id from the context.
        var stamped = Stamp(context, packageId, digest, contributionId);
        // Entitlement, capability resolution, session creation and preparation all stop on caller
        // cancellation, registration cancellation or the 60 s deadline. These sources are disposed
        // when the method returns, while the lease outlives them.
        using var deadline = new CancellationTokenSource(MaximumPreparationMilliseconds);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, context.RegistrationToken, deadline.Token);
        await DemandEntitlement(stamped, linked.Token).ConfigureAwait(false);
        // The template combines what the package declares with what the install accepted; the
        // resolver turns it into the bundle for this caller.
        var declaredBundle = InstalledPackageBundles.Build(authority);
        var template = new InstalledCapabilityTemplate(
            packageId, digest, contributionId, declaredBundle.Declared, declaredBundle.InstallAccepted);
        var bundle = await capabilities.ResolveAsync(stamped, template, linked.Token).ConfigureAwait(false);
        DemandContributionGrant(kind, contributionId, bundle, stamped.AccountId);
        // The sidecar launches from the provider component, or else the first component. The
        // component actually prepared is the declared one and may differ.
        var launchComponent = authority.Provider ?? authority.Components[0];
        var launch = launchComponent.AbsolutePath;
        // Falls back to resolving the runner from the process layout when options give no host
        // executable.
        var runner = options.HostExecutable ?? RunnerArtifactResolver.ResolveFromProcessLayout();
        // Unique per preparation through the invocation id. The same key goes to ReleaseAsync,
        // either from the catch block or from the lease, never both.
        var owner = "prepare:" + stamped.InvocationId;
        // Keyed by package digest. The options come as a delegate, so the registry decides when to
        // build them; the cache directory and start authorization both sit under the home's
        // modules directory.
        var sidecar = sidecars.Acquire(
            digest,
            owner,
            launch,
            launchComponent.Digest,
            () => InstalledPackageSidecar.OptionsFor(
                packageId, authority.State.Version, digest, launch,
                launchComponent.Digest, runner, broker,
                InstalledPackageSidecar.CacheDirectoryFor(
                    authority.State,
                    Path.Combine(options.HomeDirectory, "modules"),
                    digest),
                startAuthorization: InstalledPackageSidecar.CreateCurrentProcessStartAuthorization(
                    Path.Combine(options.HomeDirectory, "modules"),
                    authority.InstallRoot,
                    authority.State,
                    _hostedAuthorityClient)));
        PreparationLease? lease = null;
        try
        {
            // The broker must still treat this digest as authoritative, and the install on disk
            // must still resolve to it.
            DemandCurrent(packageId, digest);
            // The session is bound to the account, the session id (never null after Stamp), the
            // package version and the resolved bundle.
            var session = await sidecar.GetSessionAsync(
                stamped.AccountId, stamped.SessionId!, packageId,
                authority.State.Version, linked.Token, bundle).ConfigureAwait(false);
            ComponentPreparationResult prepared;
            try
            {
                prepared = await session.PrepareComponentAsync(
                    component.AbsolutePath, component.Digest, linked.Token).ConfigureAwait(false);
            }
            catch
            {
                // No lease owns the session yet, so it is disposed here. The outer catch then
                // releases only the sidecar reference.
                session.Dispose();
                throw;
            }
            // From here the lease owns the session, the handle and the sidecar reference. It
            // stores the unstamped caller context, which Consume compares field by field.
            lease = new PreparationLease(
                this, sidecars, digest, owner, session, prepared.PreparationHandle,
                component.AbsolutePath, component.Digest, packageId, contributionId, kind, context);
            // A second round after the preparation awaits. If the digest, entitlement or grant no
            // longer holds, the catch disposes the lease and rethrows. The new bundle is only
            // checked, never returned.
            DemandCurrent(packageId, digest);
            await DemandEntitlement(stamped, linked.Token).ConfigureAwait(false);
            var nextBundle = await capabilities.ResolveAsync(stamped, template, linked.Token).ConfigureAwait(false);
            DemandContributionGrant(kind, contributionId, nextBundle, stamped.AccountId);
            return lease;
        }
        catch
        {
            // Disposing the lease releases the prepared component, the session and the sidecar
            // reference; without a lease only the reference is left to release.
            if (lease is not null) await lease.DisposeAsync().ConfigureAwait(false);
            else await sidecars.ReleaseAsync(digest, owner).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// A single-use token tying a prepared component handle to the issuing invoker, package,
    /// contribution, kind, digests, path and caller identity.
    /// </summary>
    private sealed class PreparationLease(
        InstalledContributionInvoker issuer,
        ExtensionSidecarRegistry registry,
        string digest,
        string owner,
        ExtensionHostSession session,
        string handle,
        string path,
        string componentDigest,
        string packageId,
        string contributionId,
        string kind,
        ExtensionExecutionContext caller) : IAsyncDisposable
    {
        /// <summary>
        /// Flags are ints so Volatile and Interlocked can read and set them atomically.
        /// </summary>
        private int _disposed;
        private int _consumed;
        public ExtensionHostSession Session => session;
        /// <summary>
        /// Returns the handle only when every recorded value matches the call and the registration
        /// token is not cancelled. The match runs before the consumed flag is set, so a mismatched
        /// call leaves the lease usable. For example, a lease prepared for account A and presented
        /// with account B fails with identity_mismatch but stays unconsumed. A second matching call
        /// gets already_consumed.
        /// </summary>
        public string Consume(
            InstalledContributionInvoker expectedIssuer, string expectedPackage,
            string expectedContribution, string expectedKind, string expectedDigest,
            string expectedPath, string expectedComponentDigest, ExtensionExecutionContext context)
        {
            // ReferenceEquals rejects a lease issued by another invoker instance even if every
            // other field matches.
            if (!ReferenceEquals(expectedIssuer, issuer) || Volatile.Read(ref _disposed) != 0 ||
                packageId != expectedPackage || contributionId != expectedContribution ||
                kind != expectedKind || digest != expectedDigest ||
                path != expectedPath || componentDigest != expectedComponentDigest ||
                caller.AccountId != context.AccountId || caller.SessionId != context.SessionId ||
                caller.CallingApplicationId != context.CallingApplicationId ||
                caller.CallingPrincipalKind != context.CallingPrincipalKind ||
                caller.CallingPrincipalId != context.CallingPrincipalId ||
                caller.RegistrationToken.IsCancellationRequested)
                throw new InvalidOperationException("component_preparation_identity_mismatch");
            if (Interlocked.Exchange(ref _consumed, 1) != 0)
                throw new InvalidOperationException("component_preparation_already_consumed");
            return handle;
        }

        /// <summary>
        /// Only the first call does work. The release is bounded to two seconds. The session is
        /// disposed and the sidecar reference released in finally, even if the release throws or
        /// times out; that exception still propagates afterwards.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            try
            {
                using var release = new CancellationTokenSource(2_000);
                await session.ReleasePreparedComponentAsync(handle, release.Token).ConfigureAwait(false);
            }
            finally
            {
                session.Dispose();
                await registry.ReleaseAsync(digest, owner).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Collects distinct activatable package ids from every install-state file, visits them in
    /// ordinal order, and applies to each tool declaration the checks invoke would. A tool that
    /// fails is omitted rather than failing the listing.
    /// </summary>
    public async Task<IReadOnlyList<InstalledContributionTool>> ListToolsAsync(
        ExtensionExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        DemandCallingIdentity(context);
        var root = Path.GetFullPath(Path.Combine(options.HomeDirectory, "modules"));
        if (!Directory.Exists(root)) return [];
        var packageIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var statePath in Directory.EnumerateFiles(root, "module-install-state.json", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Files that raise IOException, JsonException or InvalidOperationException while
                // being read are skipped.
                var staged = JsonSerializer.Deserialize<ModuleInstallState>(ModuleInstallStateFile.ReadAllText(statePath));
                if (staged is not null && InstalledPackageAuthority.IsActivatable(staged))
                    packageIds.Add(staged.ModuleId);
            }
            catch (Exception exception) when (
                exception is IOException or JsonException or InvalidOperationException)
            {
            }
        }
        var tools = new List<InstalledContributionTool>();
        // Ordinal ordering makes the listing order the same on every call.
        foreach (var packageId in packageIds.Order(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            VerifiedPackageAuthority authority;
            // Packages whose resolution throws InvalidOperationException, such as
            // package_not_active or activation_ambiguous, are left out.
            try { authority = ResolveAuthority(options.HomeDirectory, packageId); }
            catch (InvalidOperationException) { continue; }
            // Parsing refuses nesting deeper than 32 levels. The document is disposed at the end
            // of each package iteration.
            using var manifest = JsonDocument.Parse(authority.Record.Json, new JsonDocumentOptions { MaxDepth = 32 });
            if (!manifest.RootElement.TryGetProperty("contributions", out var contributions) ||
                !contributions.TryGetProperty("tools", out var declarations) ||
                declarations.ValueKind != JsonValueKind.Array) continue;
            foreach (var declaration in declarations.EnumerateArray())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var id = declaration.GetProperty("id").GetString();
                if (string.IsNullOrWhiteSpace(id)) continue;
                var componentId = declaration.GetProperty("component").GetString();
                var component = componentId is null ? null : authority.ComponentFor(componentId);
                // Uses the same world, enablement and local-placement rules as PrepareAsync, but
                // skips instead of throwing; SingleOrDefault lets a missing install entry count as
                // a skip.
                if (component is null || !string.Equals(component.World, World, StringComparison.Ordinal)) continue;
                var install = authority.State.Components.SingleOrDefault(item => item.ComponentId == componentId);
                if (install is null || !install.Enabled || !IsLocalPlacement(install)) continue;
                var digest = authority.State.PackageDigest;
                var stamped = Stamp(context, packageId, digest, id);
                // Only InvalidOperationException is caught, so a failed entitlement, grant or
                // currency check drops just this tool.
                try
                {
                    await DemandEntitlement(stamped, cancellationToken).ConfigureAwait(false);
                    var declaredBundle = InstalledPackageBundles.Build(authority);
                    var template = new InstalledCapabilityTemplate(
                        packageId, digest, id,
                        declaredBundle.Declared, declaredBundle.InstallAccepted);
                    var bundle = await capabilities.ResolveAsync(stamped, template, cancellationToken).ConfigureAwait(false);
                    DemandContributionGrant("tools", id, bundle, stamped.AccountId);
                    // The tool's name is its contribution id. It fills both display fields and,
                    // sanitized, the composed tool id.
                    var name = id;
                    var description = GetString(declaration, "description");
                    // Tools without an object inputSchema are left out. This continue moves on to
                    // the next declaration.
                    if (!declaration.TryGetProperty("inputSchema", out var inputSchema) ||
                        inputSchema.ValueKind != JsonValueKind.Object) continue;
                    JsonElement? outputSchema =
                        declaration.TryGetProperty("outputSchema", out var schema) && schema.ValueKind == JsonValueKind.Object
                            ? schema.Clone() : null;
                    // Checks one last time that the package is current, resolving from disk again,
                    // just before the tool is added.
                    if (!broker.IsAuthoritative(packageId, digest) ||
                        ResolveAuthority(options.HomeDirectory, packageId).State.PackageDigest != digest)
                        continue;
                    // Description falls back to the name. Schemas are cloned because the manifest
                    // document they come from is disposed once this package is done.
                    tools.Add(new InstalledContributionTool(
                        packageId,
                        digest,
                        id,
                        ComposeToolId(packageId, name), name, name,
                        description ?? name, inputSchema.Clone(), outputSchema,
                        "tool.invoke",
                        RequiresConfirmation(declaration)));
                }
                catch (InvalidOperationException) { }
            }
        }
        // More than 128 tools fails the whole listing rather than truncating it. The serialized
        // list must then also fit 128 KiB.
        if (tools.Count > 128) throw new InvalidOperationException("quota_exceeded");
        EnsureSize(JsonSerializer.Serialize(tools, HostProtocol.Json));
        return tools;
    }

    // Each component is sanitized independently, then the two sanitized
    // components are joined by the protocol delimiter.
    private static string ComposeToolId(string packageId, string name)
        => "ext__" + SanitizeToolPart(packageId) + "__" + SanitizeToolPart(name);
    /// <summary>
    /// Replaces each character that is not an ASCII letter or digit with an underscore, so length
    /// is kept. Package "pkg.git-tools" with tool "run lint" becomes
    /// "ext__pkg_git_tools__run_lint".
    /// </summary>
    private static string SanitizeToolPart(string value) => new(value.Select(
        character => char.IsAsciiLetterOrDigit(character) ? character : '_').ToArray());
    /// <summary>
    /// True unless safety is exactly "readonly" and confirmation is not "invoke".
    /// {"safety":"readonly"} gives false, {} gives true (null is not "readonly"), and
    /// {"safety":"readonly","confirmation":"invoke"} gives true.
    /// </summary>
    private static bool RequiresConfirmation(JsonElement declaration)
        => GetString(declaration, "confirmation") == "invoke" ||
           GetString(declaration, "safety") != "readonly";

    /// <summary>
    /// Reads package, digest and contribution from the context, so it needs a stamped context. A
    /// false answer becomes application-not-entitled, which InvokeAsync's first check converts to a
    /// pre-dispatch error.
    /// </summary>
    private async Task DemandEntitlement(ExtensionExecutionContext context, CancellationToken cancellationToken)
    {
        var entitled = await entitlement.IsEntitledAsync(
            context,
            context.ExtensionId,
            context.PackageDigest,
            context.ContributionId,
            cancellationToken).ConfigureAwait(false);
        if (!entitled) throw new InvalidOperationException("application-not-entitled");
    }

    /// <summary>
    /// Kinds without a capability mapping pass unchecked. The scope key is the kind, except that
    /// dataSources uses "sources" and backgroundServices uses "services". For tool "search", the
    /// bundle needs a tool.invoke declaration and a tool.invoke grant for this account, both
    /// listing "search" under scope.tools.
    /// </summary>
    internal static void DemandContributionGrant(
        string kind, string id, CapabilityBundle bundle, string account)
    {
        var capability = kind switch
        {
            "actions" => "host.action",
            "tools" => "tool.invoke",
            "dataSources" => "data.query",
            "backgroundServices" => "service.activate",
            _ => null
        };
        if (capability is null) return;
        var group = kind switch
        {
            "dataSources" => "sources",
            "backgroundServices" => "services",
            _ => kind
        };
        if (!bundle.TryFindDeclaration(capability, out var declaration) ||
            !bundle.TryFindGrant(capability, account, out var grant) ||
            !ContainsId(declaration, group, id) || !ContainsId(grant, group, id))
            throw new InvalidOperationException("missing_grant");
    }

    /// <summary>
    /// Provider ids have the form module id, slash, local id, so module "m" with local id "hub"
    /// needs provider "m/hub". The provider also needs a component, a shipped-v2 manifest origin, a
    /// source kind other than apm, and install acceptance of the git-provider registration
    /// capability. SingleOrDefault throws if two providers match.
    /// </summary>
    private static void DemandGitProviderRegistration(
        VerifiedPackageAuthority authority, string localId)
    {
        var provider = authority.GitProviders.SingleOrDefault(item =>
            item.Id.StartsWith(authority.State.ModuleId + "/", StringComparison.Ordinal) &&
            string.Equals(
                item.Id[(authority.State.ModuleId.Length + 1)..], localId,
                StringComparison.Ordinal));
        if (provider?.Component is null ||
            !string.Equals(authority.State.ManifestOrigin, "shipped-v2", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(authority.State.SourceKind, "apm", StringComparison.OrdinalIgnoreCase) ||
            !InstalledPackageBundles.Build(authority)
                .InstallAccepted.Contains("capability.dramenex.gitProviders.register"))
            throw new InvalidOperationException("git_provider_authority_refused");
    }

    /// <summary>
    /// True only if the element's scope object holds an array under the key that contains the id as
    /// a string.
    /// </summary>
    private static bool ContainsId(JsonElement node, string key, string id)
        => node.TryGetProperty("scope", out var scope) &&
           scope.TryGetProperty(key, out var values) &&
           values.ValueKind == JsonValueKind.Array &&
           values.EnumerateArray().Any(item => item.GetString() == id);

    /// <summary>
    /// Two sources must agree: the broker's view of the authoritative digest and a fresh resolution
    /// of the install on disk.
    /// </summary>
    private void DemandCurrent(string packageId, string digest)
    {
        if (!broker.IsAuthoritative(packageId, digest) ||
            ResolveAuthority(options.HomeDirectory, packageId).State.PackageDigest != digest)
            throw new InvalidOperationException("digest_not_active");
    }

    /// <summary>
    /// Unreadable or malformed state files are skipped, as are those for other modules or ones that
    /// are not activatable. Each match is verified before the count is checked, and exactly one
    /// must remain. Zero gives package_not_active, two or more activation_ambiguous.
    /// </summary>
    internal static VerifiedPackageAuthority ResolveAuthority(string homeDirectory, string packageId)
    {
        var root = Path.GetFullPath(Path.Combine(homeDirectory, "modules"));
        if (!Directory.Exists(root)) throw new InvalidOperationException("package_not_installed");
        var matches = new List<VerifiedPackageAuthority>();
        foreach (var statePath in Directory.EnumerateFiles(root, "module-install-state.json", SearchOption.AllDirectories))
        {
            ModuleInstallState? state;
            try
            {
                state = JsonSerializer.Deserialize<ModuleInstallState>(ModuleInstallStateFile.ReadAllText(statePath));
            }
            catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
            {
                continue;
            }
            if (state?.ModuleId != packageId || !InstalledPackageAuthority.IsActivatable(state)) continue;
            matches.Add(InstalledPackageAuthority.Verify(
                state, Path.GetDirectoryName(statePath)!));
        }
        if (matches.Count != 1)
            throw new InvalidOperationException(matches.Count == 0 ? "package_not_active" : "activation_ambiguous");
        return matches[0];
    }

    /// <summary>
    /// Requires exactly one entry with the id in the kind's array, so a duplicate id counts as
    /// undeclared. The match is cloned because the parsed document is disposed on return.
    /// </summary>
    internal static JsonElement Declaration(
        VerifiedPackageAuthority authority, string kind, string id)
    {
        using var manifest = JsonDocument.Parse(authority.Record.Json);
        if (!manifest.RootElement.TryGetProperty("contributions", out var contributions) ||
            !contributions.TryGetProperty(kind, out var declarations) ||
            declarations.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("contribution_not_declared");
        var matches = declarations.EnumerateArray()
            .Where(item => item.GetProperty("id").GetString() == id).ToArray();
        if (matches.Length != 1) throw new InvalidOperationException("contribution_not_declared");
        return matches[0].Clone();
    }

    /// <summary>
    /// Local means the server cell with either no placement or a placement of kind server or
    /// currentMachine.
    /// </summary>
    internal static bool IsLocalPlacement(ModuleComponentInstallState component)
        => component.Cell == "server" &&
           (component.Placement is null ||
            component.Placement.Kind is "server" or "currentMachine");

    /// <summary>
    /// Null for an absent property or one that is not a string.
    /// </summary>
    private static string? GetString(JsonElement value, string name)
        => value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;

    /// <summary>
    /// Runs checks, preparation, dispatch and post-checks in a fixed order. Digest and first
    /// entitlement or grant failures surface as InstalledContributionPreDispatchException, so the
    /// caller can tell that nothing reached the guest. A caller-supplied lease is consumed but not
    /// disposed here; a self-made one is disposed at return.
    /// </summary>
    public async Task<JsonElement> InvokeAsync(
        string packageId,
        string contributionId,
        string kind,
        JsonElement input,
        ExtensionExecutionContext context,
        CancellationToken cancellationToken = default,
        string? expectedPackageDigest = null,
        int? maximumResults = null,
        IAsyncDisposable? preparation = null,
        InstalledContributionInvocationMaterial? invocationMaterial = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!Kinds.Contains(kind)) throw new InvalidOperationException("contribution-kind-unsupported");
        DemandCallingIdentity(context);
        // Input size is checked before any disk access.
        EnsureSize(input.GetRawText());
        var authority = ResolveAuthority(options.HomeDirectory, packageId);
        if (expectedPackageDigest is not null &&
            !string.Equals(expectedPackageDigest, authority.State.PackageDigest, StringComparison.Ordinal))
            throw new InstalledContributionPreDispatchException("package_digest_changed");
        var declaration = Declaration(authority, kind, contributionId);
        if (kind == "gitProviders") DemandGitProviderRegistration(authority, contributionId);
        // A result limit is allowed only for data sources, within 1 and the declared maxResults.
        // With maxResults 50, the values 0 and 51 are refused and 50 is accepted.
        if (maximumResults is not null &&
            (kind != "dataSources" || maximumResults < 1 ||
             maximumResults > declaration.GetProperty("maxResults").GetInt32()))
            throw new InvalidOperationException("data_source_result_limit_invalid");
        var componentId = declaration.GetProperty("component").GetString()!;
        var component = authority.ComponentFor(componentId) ?? throw new InvalidOperationException("contribution-component-missing");
        if (!string.Equals(component.World, World, StringComparison.Ordinal))
            throw new InvalidOperationException("contribution-world-mismatch");
        var installedComponent = authority.State.Components.Single(item => item.ComponentId == componentId);
        if (!installedComponent.Enabled || !IsLocalPlacement(installedComponent))
            throw new InvalidOperationException("contribution-placement-unavailable");

        var digest = authority.State.PackageDigest;
        // Equivalent to Stamp, plus the provider account from the invocation material.
        var stamped = context with
        {
            ExtensionId = packageId,
            PackageDigest = digest,
            ContributionId = contributionId,
            ProviderAccountId = invocationMaterial?.ProviderAccountId,
            InvocationId = Guid.NewGuid().ToString("N"),
            InvocationKind = "contribution-invoke",
            SessionId = context.SessionId ?? ("contribution:" + contributionId)
        };
        // Only this first entitlement check is translated. Later checks let the raw
        // InvalidOperationException through.
        try
        {
            await DemandEntitlement(stamped, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException exception) when (exception.Message == "application-not-entitled")
        {
            throw new InstalledContributionPreDispatchException("extension_grant_missing");
        }
        var declaredBundle = InstalledPackageBundles.Build(authority);
        var template = new InstalledCapabilityTemplate(
            packageId, digest, contributionId,
            declaredBundle.Declared, declaredBundle.InstallAccepted);
        var bundle = await capabilities.ResolveAsync(stamped, template, cancellationToken).ConfigureAwait(false);
        try { DemandContributionGrant(kind, contributionId, bundle, stamped.AccountId); }
        catch (InvalidOperationException exception) when (exception.Message == "missing_grant")
        {
            throw new InstalledContributionPreDispatchException("extension_grant_missing");
        }
        // Invocation material is accepted only for tools and git providers.
        if (invocationMaterial is not null && kind is not ("tools" or "gitProviders"))
            throw new InvalidOperationException("invocation_material_kind_unsupported");
        // Defaults to 30 s for git providers and 5 s otherwise, then is clamped to 1–30,000 ms. A
        // declared 120000 becomes 30000; 0 becomes 1.
        var timeout = declaration.TryGetProperty("timeoutMs", out var timeoutProperty)
            ? timeoutProperty.GetInt32()
            : kind == "gitProviders" ? 30_000 : 5000;
        timeout = Math.Clamp(timeout, 1, 30_000);
        // This token leaves out the per-call timeout, which only applies from dispatch onward.
        using var effective = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, context.RegistrationToken);
        // Without a lease, prepares one pinned to the digest just resolved. await using disposes
        // only that self-made lease; a supplied lease stays the caller's to dispose.
        await using var ownedPreparation = preparation is null
            ? await PrepareAsync(
                packageId, contributionId, kind, context, effective.Token, digest).ConfigureAwait(false)
            : null;
        // Any IAsyncDisposable that is not this class's lease is refused.
        if ((preparation ?? ownedPreparation) is not PreparationLease typedLease)
            throw new InvalidOperationException("component_preparation_invalid");
        var preparedSession = typedLease.Session;
        // Re-checks after preparation, since the lease may have been prepared much earlier or the
        // awaits above may have let state change.
        DemandCurrent(packageId, digest);
        await DemandEntitlement(stamped, effective.Token).ConfigureAwait(false);
        bundle = await capabilities.ResolveAsync(stamped, template, effective.Token).ConfigureAwait(false);
        DemandContributionGrant(kind, contributionId, bundle, stamped.AccountId);
        // Compares against the raw context, which matches the unstamped caller context the lease
        // stored.
        var preparationHandle = typedLease.Consume(
            this, packageId, contributionId, kind, digest,
            component.AbsolutePath, component.Digest, context);
        // Configuration is read only when the declaration has a configuration property.
        ContributionInvocationConfiguration? configuration =
            declaration.TryGetProperty("configuration", out _)
                ? await configurations.ReadAsync(stamped, effective.Token).ConfigureAwait(false)
                : null;
        // Material values overwrite configuration values with the same key; both are deep-cloned
        // so neither source's nodes are shared. Secrets merge without overwriting. The
        // configuration is named after the material type, and its row id and revision (default 0)
        // are carried over.
        if (invocationMaterial is not null)
        {
            var values = configuration?.Values.DeepClone() as JsonObject ??
                new JsonObject();
            foreach (var property in invocationMaterial.Values)
                values[property.Key] = property.Value?.DeepClone();
            var secrets = configuration?.Secrets.ToDictionary(
                pair => pair.Key, pair => pair.Value,
                StringComparer.Ordinal) ??
                new Dictionary<string, string>(StringComparer.Ordinal);
            // Duplicate resolved-name entries must never overwrite.
            foreach (var property in invocationMaterial.Secrets)
            {
                if (secrets.ContainsKey(property.Key))
                    throw new InvalidOperationException("workflow_extension_secret_name_conflict");
                secrets.Add(property.Key, property.Value);
            }
            configuration = new ContributionInvocationConfiguration(
                invocationMaterial.GetType().Name, values,
                [.. secrets.Keys], secrets, configuration?.RowId,
                configuration?.Revision ?? 0);
        }
        // Validation runs after the merge and before any secret lease is issued.
        ValidateInput(declaration, kind, input);
        DemandSecretPlaceholders(declaration, kind, input, configuration);
        // Each secret gets a short lease; the using statement revokes them all when the method
        // exits.
        using var secretLeases = new InvocationSecretLeases(
            broker, stamped, configuration, invocationMaterial?.ProviderAccountId);
        // The connection comes before the workspace so its grant generation and provider context
        // are already on the stamped context.
        await using var connection = await connections.AcquireAsync(
            bundle, stamped, effective.Token).ConfigureAwait(false);
        // Bind capability authority to the listener generation that will
        // carry this guest request.
        stamped = stamped with
        {
            CapabilityGrantGeneration = connection.CapabilityGrantGeneration,
            ProviderContextJson = connection.ProviderContextJson
        };
        // May be null. When present, its handle goes under "workspace", after the secret handles,
        // so it wins over a secret of that name.
        using var workspace = await workspaces.AcquireAsync(
            stamped, bundle, effective.Token).ConfigureAwait(false);
        var handles = new Dictionary<string, string>(secretLeases.Handles, StringComparer.Ordinal);
        if (workspace is not null) handles["workspace"] = workspace.Handle;
        stamped = stamped with { ResourceHandles = handles };
        // The provider context must contain an "endpoints" property; it is passed into the guest
        // request.
        using var endpointDocument = JsonDocument.Parse(connection.ProviderContextJson);
        var endpoint = endpointDocument.RootElement.GetProperty("endpoints");
        var request = SerializeGuestRequest(
            kind, contributionId, configuration?.Values, input, stamped, endpoint);
        EnsureSize(request);
        // The identity mirrors the final stamped context; the resource handles are copied into a
        // new dictionary.
        var identity = InvokeContextIdentity.FromCaller(
            stamped.AccountId,
            stamped.CallingApplicationId,
            stamped.CallingPrincipalKind,
            stamped.CallingPrincipalId,
            "contribution-invoke");
        identity.ExtensionId = packageId;
        identity.PackageDigest = digest;
        identity.ContributionId = contributionId;
        identity.ProviderAccountId = stamped.ProviderAccountId;
        identity.InvocationId = stamped.InvocationId;
        identity.ResourceHandles = new Dictionary<string, string>(stamped.ResourceHandles);
        identity.CapabilityGrantGeneration = stamped.CapabilityGrantGeneration;
        identity.ProviderContextJson = stamped.ProviderContextJson;
        identity.Budgets = new SandboxBudgets { WallTimeMs = timeout };
        // The dispatch token adds the per-call timeout. The post-dispatch checks below also use
        // it, so they count against the same deadline.
        using var dispatchDeadline = new CancellationTokenSource(timeout);
        using var dispatch = CancellationTokenSource.CreateLinkedTokenSource(
            effective.Token, dispatchDeadline.Token);
        var result = await preparedSession.InvokeContributionAsync(
            request, dispatch.Token, component.AbsolutePath, component.Digest, identity,
            bundle, preparationHandle).ConfigureAwait(false);
        // Size is checked before parsing the result.
        EnsureSize(result);
        // If the package, entitlement or grant changed during the call, the result is dropped by
        // throwing.
        DemandCurrent(packageId, digest);
        await DemandEntitlement(stamped, dispatch.Token).ConfigureAwait(false);
        var finalBundle = await capabilities.ResolveAsync(stamped, template, dispatch.Token).ConfigureAwait(false);
        DemandContributionGrant(kind, contributionId, finalBundle, stamped.AccountId);
        // The result parses with nesting capped at 32 levels.
        using var output = JsonDocument.Parse(result, new JsonDocumentOptions { MaxDepth = 32 });
        ValidateOutput(declaration, kind, output.RootElement, maximumResults);
        // Events are published for every kind except background services, when the output object
        // has an "events" property, using the final bundle.
        if (kind != "backgroundServices" &&
            output.RootElement.ValueKind == JsonValueKind.Object &&
            output.RootElement.TryGetProperty("events", out var declaredEvents))
        {
            await events.PublishAsync(
                stamped, finalBundle, declaredEvents, dispatch.Token).ConfigureAwait(false);
        }
        // Cloned because the parsed document is disposed on return.
        return output.RootElement.Clone();
    }

    /// <summary>
    /// Serializes {kind, contributionId, configuration, input, context{sessionId, handles,
    /// endpoints}}. Null configuration becomes an empty object, and a missing session id is
    /// refused.
    /// </summary>
    internal static string SerializeGuestRequest(
        string kind, string contributionId, JsonObject? configuration, JsonElement input,
        ExtensionExecutionContext stamped, JsonElement endpoints)
    {
        var session = stamped.SessionId ?? throw new InvalidOperationException("contribution_session_missing");
        return JsonSerializer.Serialize(new { kind, contributionId, configuration = configuration ?? new(), input,
            context = new { sessionId = session, handles = stamped.ResourceHandles, endpoints } },
            HostProtocol.Json);
    }

    /// <summary>
    /// Starts from a copy of the context's resource handles and adds one handle per configured
    /// secret, stored under the secret's name. Only handles this instance issued are revoked on
    /// dispose.
    /// </summary>
    private sealed class InvocationSecretLeases : IDisposable
    {
        private readonly SecretLeaseStore? _store;
        private readonly List<string> _owned = [];
        public IReadOnlyDictionary<string, string> Handles { get; }
        public InvocationSecretLeases(
            IExtensionCapabilityBroker broker,
            ExtensionExecutionContext context,
            ContributionInvocationConfiguration? configuration,
            string? providerAccountId)
        {
            var handles = new Dictionary<string, string>(context.ResourceHandles);
            Handles = handles;
            // True when configuration is null (Count is then null) or has no secrets, so no store
            // is needed.
            if (configuration?.Secrets.Count is not > 0) return;
            // The store is reachable only through the concrete ExtensionCapabilityBroker; any
            // other broker is refused once secrets exist.
            _store = (broker as ExtensionCapabilityBroker)?.Secrets ??
                throw new InvalidOperationException("secret_broker_unavailable");
            try
            {
                foreach (var pair in configuration.Secrets)
                {
                    // Each lease is bound to package, digest, account, contribution, application,
                    // principal, session and invocation, and lasts one minute.
                    var lease = _store.Issue(new SecretLeaseRequest
                    {
                        PackageId = context.ExtensionId,
                        AccountId = context.AccountId,
                        SecretName = pair.Key,
                        Value = pair.Value,
                        Digest = context.PackageDigest,
                        ContributionId = context.ContributionId,
                        ProviderAccountId = providerAccountId,
                        ApplicationId = context.CallingApplicationId,
                        PrincipalId = context.CallingPrincipalId,
                        SessionId = context.SessionId,
                        InvocationId = context.InvocationId,
                        Lifetime = TimeSpan.FromMinutes(1)
                    });
                    handles[pair.Key] = lease.Handle;
                    _owned.Add(lease.Handle);
                }
            }
            catch { Dispose(); throw; }
        }
        public void Dispose()
        {
            foreach (var handle in _owned) _store?.Revoke(handle);
            _owned.Clear();
        }
    }

    /// <summary>
    /// Tools use inputSchema, actions parameters and dataSources querySchema. Other kinds, or a
    /// declaration without that key, skip validation.
    /// </summary>
    private static void ValidateInput(JsonElement declaration, string kind, JsonElement input)
    {
        var schemaKey = kind switch { "tools" => "inputSchema", "actions" => "parameters", "dataSources" => "querySchema", _ => null };
        if (schemaKey is not null && declaration.TryGetProperty(schemaKey, out var schema))
            ContributionPayloadValidation.Validate(schema, input);
    }

    /// <summary>
    /// Only tools are checked. Each inputSchema property marked "x-secret": true that the input
    /// supplies must be exactly "secret-ref:" plus its name, and a configured secret of that name
    /// must exist. Property "token" with input "secret-ref:token" and a secret "token" passes; a
    /// literal value fails. An omitted property is not checked.
    /// </summary>
    private static void DemandSecretPlaceholders(
        JsonElement declaration, string kind, JsonElement input,
        ContributionInvocationConfiguration? configuration)
    {
        var schemaKey = kind == "tools" ? "inputSchema" : null;
        if (schemaKey is null ||
            !declaration.TryGetProperty(schemaKey, out var schema) ||
            !schema.TryGetProperty("properties", out var properties) ||
            properties.ValueKind != JsonValueKind.Object) return;
        foreach (var property in properties.EnumerateObject())
        {
            if (!property.Value.TryGetProperty("x-secret", out var declared) ||
                declared.ValueKind != JsonValueKind.True ||
                !input.TryGetProperty(property.Name, out var actual)) continue;
            var placeholder = "secret-ref:" + property.Name;
            if (actual.ValueKind != JsonValueKind.String ||
                actual.GetString() != placeholder
                || configuration?.Secrets.ContainsKey(property.Name) != true)
                throw new InvalidOperationException("workflow_extension_secret_reference_unavailable");
        }
    }

    private static void ValidateOutput(
        JsonElement declaration, string kind, JsonElement output, int? maximumResults = null)
    {
        // Tools use outputSchema, actions result and dataSources resultSchema.
        var schemaKey = kind switch { "tools" => "outputSchema", "actions" => "result", "dataSources" => "resultSchema", _ => null };
        if (schemaKey is not null && declaration.TryGetProperty(schemaKey, out var schema))
            ContributionPayloadValidation.Validate(schema, output);
        // Data sources must return an "items" array. The limit is the caller's maximumResults,
        // else the declared maxResults, so a limit of 10 with 11 items fails with quota_exceeded.
        if (kind == "dataSources" && output.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            if (items.GetArrayLength() > (maximumResults ?? declaration.GetProperty("maxResults").GetInt32()))
                throw new InvalidOperationException("quota_exceeded");
        }
        else if (kind == "dataSources") throw new InvalidOperationException("data_source_result_invalid");
    }

    /// <summary>
    /// Counts UTF-8 bytes, not characters. 43,691 three-byte characters make 131,073 bytes and are
    /// rejected, though far fewer than 131,072 characters.
    /// </summary>
    internal static void EnsureSize(string json)
    {
        if (Encoding.UTF8.GetByteCount(json) > MaxPayloadBytes)
            throw new InvalidOperationException("payload_too_large");
    }
}
