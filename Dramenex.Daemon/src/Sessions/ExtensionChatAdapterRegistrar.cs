using Dramenex.CodeAgent.Runtime;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Resolves extension-contributed code-agent LLM adapters and registers
/// them into the PROCESS-LOCAL <see cref="AdapterRegistry"/> chat lookup for a
/// given <see cref="AdapterRegistry.SessionAdapterScope"/>.
/// This is the thin glue over the generic manifest seam: for every enabled
/// extension, each declared <c>dramenex.adapter.llm.v1</c> stdio contribution whose
/// implementation id does not collide with a reserved built-in provider kind
/// nor with an already-registered extension adapter is registered in the
/// session's adapter scope as a factory that spawns the contribution's verified
/// <c>command</c> + <c>argv</c>, passing the resolved profile credentials to it
/// as environment variables and wrapping the adapter's stdio
/// (<see cref="ExtensionProxyChatClient"/>).
/// </summary>
/// <remarks>
/// <para>
/// <b>Session-scoping.</b> Registration targets the adapter scope the caller
/// passes in, NEVER the ambient process default. This is what keeps two
/// concurrent sessions enabling different extension adapters from racing on
/// one shared chat registry.
/// </para>
/// <para>
/// <b>Secrets stay daemon-side.</b> The profile secrets (<c>apiKey</c> /
/// <c>baseUrl</c>) are resolved HERE, on the daemon, and exposed to the
/// subprocess ONLY as the neutral <c>DRAMENEX_ADAPTER_API_KEY</c> /
/// <c>DRAMENEX_ADAPTER_BASE_URL</c> / <c>DRAMENEX_ADAPTER_MODEL</c> env vars.
/// </para>
/// </remarks>
internal static class ExtensionChatAdapterRegistrar
{
    /// <summary>
    /// Walks every enabled extension's manifest, validates each declared LLM
    /// adapter contribution, and registers the supported ones into
    /// <paramref name="scope"/>. Returns the number of adapters registered for
    /// this session.
    /// </summary>
    public static int Register(
        AdapterRegistry registry,
        AdapterRegistry.SessionAdapterScope scope,
        IReadOnlyList<EnabledExtension> extensions,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(extensions);
        ArgumentNullException.ThrowIfNull(logger);

        var registered = 0;
        // Track which extension claimed each implementation id WITHIN THIS
        // SESSION'S SCOPE (case-insensitive), so a second contributor is named
        // explicitly instead of silently last-writer-winning.
        var claimed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Extension order decides which contributor wins an id clash, because the first accepted
        // registration is kept.
        foreach (var extension in extensions)
        {
            foreach (var contribution in extension.AdapterContributions)
            {
                // The contract id is matched case-insensitively. An unsupported contract is logged
                // only at Information, whereas a wrong transport below is a warning.
                if (!string.Equals(
                        contribution.ContractId,
                        "dramenex.adapter.llm.v1",
                        StringComparison.OrdinalIgnoreCase))
                {
                    logger.LogInformation(
                        "Extension {ExtensionId} v{Version}: adapter '{ImplementationId}' declares unsupported contract '{ContractId}'; skipping.",
                        extension.Id,
                        extension.Version,
                        contribution.ImplementationId,
                        contribution.ContractId);
                    continue;
                }

                if (!string.Equals(
                        contribution.Transport,
                        "stdio",
                        StringComparison.OrdinalIgnoreCase))
                {
                    logger.LogWarning(
                        "Extension {ExtensionId} v{Version}: adapter '{ImplementationId}' transport '{Transport}' is not supported (only stdio); skipping.",
                        extension.Id,
                        extension.Version,
                        contribution.ImplementationId,
                        contribution.Transport);
                    continue;
                }

                // Refuse to override a reserved built-in provider kind.
                if (registry.IsBuiltInAdapter(contribution.ImplementationId))
                {
                    // The built-in check runs before the claim check, so reserved ids are never
                    // recorded as claimed by an extension.
                    logger.LogWarning(
                        "Extension {ExtensionId} v{Version}: adapter '{ImplementationId}' collides with a reserved built-in provider kind and was refused. Built-in kinds ({BuiltIns}) cannot be overridden by an extension.",
                        extension.Id,
                        extension.Version,
                        contribution.ImplementationId,
                        string.Join(", ", registry.BuiltInAdapterIds));
                    continue;
                }

                // Refuse to override ANOTHER extension's adapter registration
                // in this session: first-registered wins, and the collision is
                // logged by name so the masked contributor is discoverable.
                if (claimed.TryGetValue(contribution.ImplementationId, out var firstOwner)
                    && !string.Equals(firstOwner, extension.Id, StringComparison.OrdinalIgnoreCase))
                {
                    logger.LogWarning(
                        "Extension {ExtensionId} v{Version}: adapter '{ImplementationId}' collides with the same adapter id already registered by extension '{FirstOwner}'; keeping the first registration and skipping this one.",
                        extension.Id,
                        extension.Version,
                        contribution.ImplementationId,
                        firstOwner);
                    continue;
                }

                // The factory runs later, once per chat client. These locals are the values it
                // captures, so every spawned process uses the same command, args, env and install
                // directory.
                var command = contribution.Command;
                var args = contribution.Args;
                var declaredEnv = contribution.Env;
                var workingDirectory = extension.InstallDirectory;

                // Register INTO THIS SESSION'S SCOPE ONLY. The factory opens a
                // fresh stdio subprocess per chat client. The resolved profile
                // secrets are exported as neutral DRAMENEX_ADAPTER_* env vars,
                // layered on top of the manifest's declared `env`.
                var added = scope.TryRegisterChatAdapter(
                    contribution.ImplementationId,
                    (profile, _, adapterLogger) =>
                    {
                        // Each chat client gets its own copy of the manifest env, so the keys
                        // added below never leak into the shared declared dictionary. Keys are
                        // compared ordinally, so names differing only in case stay separate
                        // entries.
                        var env = new Dictionary<string, string>(declaredEnv, StringComparer.Ordinal);
                        // A missing or empty apiKey leaves the variable unset rather than blank.
                        // Any manifest-declared value under the same name then survives, while a
                        // non-empty secret overwrites it.
                        if (profile.Secrets.TryGetValue("apiKey", out var apiKey) && !string.IsNullOrEmpty(apiKey))
                        {
                            env["DRAMENEX_ADAPTER_API_KEY"] = apiKey;
                        }

                        if (profile.Secrets.TryGetValue("baseUrl", out var baseUrl) && !string.IsNullOrEmpty(baseUrl))
                        {
                            env["DRAMENEX_ADAPTER_BASE_URL"] = baseUrl;
                        }

                        // The model is always written, after the declared env, so the profile's
                        // DefaultModel wins over any manifest value of that name.
                        env["DRAMENEX_ADAPTER_MODEL"] = profile.DefaultModel;

                        return new ExtensionProxyChatClient(
                            new AdapterProcessConfig(command, args, env, workingDirectory),
                            profile.DefaultModel,
                            adapterLogger);
                    });

                if (!added)
                {
                    logger.LogWarning(
                        "Extension {ExtensionId} v{Version}: adapter '{ImplementationId}' was refused by the session scope (reserved kind); skipping.",
                        extension.Id,
                        extension.Version,
                        contribution.ImplementationId);
                    continue;
                }

                // Only adapters the scope accepted are counted toward the returned total.
                registered++;
                // The id is claimed only after the scope accepts it, so a refused registration
                // does not block a later extension from taking that id. The same extension
                // re-declaring an id passes the claim check and is left to the scope.
                claimed[contribution.ImplementationId] = extension.Id;

                // Only the command and working directory are logged here. The env map holding the
                // secrets is never written out.
                logger.LogInformation(
                    "codeAgent registered extension LLM adapter (session-scoped): extension={ExtensionId} implementationId={ImplementationId} command={Command} cwd={WorkingDirectory}.",
                    extension.Id,
                    contribution.ImplementationId,
                    command,
                    workingDirectory);
            }
        }

        // With no extensions, or every contribution skipped, this returns 0 and writes no summary
        // line.
        if (registered > 0)
        {
            logger.LogInformation("codeAgent extension LLM adapters registered: count={Count}.", registered);
        }

        return registered;
    }
}
