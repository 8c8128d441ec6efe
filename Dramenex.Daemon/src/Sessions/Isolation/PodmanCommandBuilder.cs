using System.Collections.Generic;
using System.Globalization;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Builds `podman run`/`exec` command lines. Every member is internal: callers outside this assembly can only observe the
/// secure launch paths these delegate to.
/// </summary>
internal static class PodmanCommandBuilder
{
    /// <summary>
    /// This UID:GID is used when privileges are dropped and no user is given.
    /// </summary>
    internal const string NobodyUser = "65534:65534";

    /// <summary>
    /// Every option is added before the image. Anything after the image is the container command
    /// and its arguments.
    /// </summary>
    internal static IReadOnlyList<string> BuildRunArgs(
        SandboxLaunchSpec spec,
        bool useGvisorRuntime,
        bool addRootlessGvisorRuntimeFlag = true)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (string.IsNullOrWhiteSpace(spec.Image))
        {
            throw new ArgumentException("Sandbox image is required.", nameof(spec));
        }

        if (spec.Command.Count == 0)
        {
            throw new ArgumentException("Command must have at least the executable.", nameof(spec));
        }

        if (string.IsNullOrWhiteSpace(spec.WorkspaceHostPath))
        {
            throw new ArgumentException("Workspace host path is required.", nameof(spec));
        }

        var args = new List<string>
        {
            "run"
        };

        // AutoRemove and Detached are independent here. PersistentSandboxContainer requires
        // detached runs without --rm.
        if (spec.AutoRemove)
        {
            args.Add("--rm");
        }

        if (spec.Detached)
        {
            args.Add("--detach");
        }

        if (spec.Interactive)
        {
            args.Add("--interactive");
        }

        if (spec.AllocateTty)
        {
            args.Add("--tty");
        }

        if (useGvisorRuntime)
        {
            // If the requested OCI runtime cannot be found, podman fails immediately. The fallback path must never
            // silently retry without gVisor; the provider decides whether runsc is actually usable before calling this.
            args.Add("--runtime=runsc");
            if (addRootlessGvisorRuntimeFlag)
            {
                // In rootless Podman (especially inside the WSL host/user namespace), runsc can fail to create its
                // cgroup subtree after container-environment setup has already succeeded. A runtime flag cannot be
                // supplied through OCI spec annotations because runsc rejects the flag under that namespace.
                // ignore-cgroups is runsc's documented escape hatch for this rootless-mode failure and still leaves
                // runsc/Sentry plus seccomp, no-new-privs, read-only rootfs, dropped capabilities, and network=none in
                // effect. Do not fall back to crun when this exact path fails.
                args.Add("--runtime-flag");
                args.Add("ignore-cgroups");
            }
        }

        // Without a label no --name is passed, and exec or lifecycle commands cannot address the
        // container by label.
        if (!string.IsNullOrWhiteSpace(spec.Label))
        {
            args.Add("--name");
            args.Add(ContainerNameForLabel(spec.Label));
        }

        // Any other enum value adds no --network option.
        switch (spec.Network)
        {
            case SandboxNetworkPolicy.None:
                args.Add("--network");
                args.Add("none");
                break;
            case SandboxNetworkPolicy.EgressOnly:
                args.Add("--network");
                args.Add("bridge");
                break;
            case SandboxNetworkPolicy.Host:
                args.Add("--network");
                args.Add("host");
                break;
        }

        if (spec.DropPrivileges)
        {
            // Keep the isolation controls identical on rootful Linux Podman, rootless Podman/WSL, and gVisor. A client
            // cannot weaken these by replacing the provider's launch request.
            var runAsUser = string.IsNullOrWhiteSpace(spec.RunAsUser) ? NobodyUser : spec.RunAsUser.Trim();
            args.Add("--userns");
            // The keep-id mapping is derived from the same user passed to --user, so the two
            // cannot disagree.
            args.Add(BuildKeepIdMapping(runAsUser));
            args.Add("--read-only");
            args.Add("--tmpfs");
            args.Add("/tmp:rw,nosuid,nodev");
            args.Add("--cap-drop");
            args.Add("ALL");
            args.Add("--security-opt");
            args.Add("no-new-privileges");
            args.Add("--user");
            args.Add(runAsUser);
        }
        else if (!string.IsNullOrWhiteSpace(spec.RunAsUser))
        {
            args.Add("--user");
            args.Add(spec.RunAsUser);
        }

        if (spec.MemoryLimitBytes is { } memoryLimitBytes)
        {
            // Zero and negative values are rejected. The value is passed to podman as a plain byte
            // count.
            if (memoryLimitBytes <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(spec), "Memory limit must be positive.");
            }

            args.Add("--memory");
            args.Add(memoryLimitBytes.ToString(CultureInfo.InvariantCulture));
        }

        if (spec.ProcessLimit is { } processLimit)
        {
            // Accepted range is 1 to 128 inclusive.
            if (processLimit is < 1 or > 128)
            {
                throw new ArgumentOutOfRangeException(nameof(spec), "Process limit is outside the native operation envelope.");
            }

            args.Add("--pids-limit");
            args.Add(processLimit.ToString(CultureInfo.InvariantCulture));
        }

        if (spec.CpuLimitMillicores is { } cpuLimitMillicores)
        {
            // Millicores convert to --cpus values: 1500 becomes "1.5", 250 becomes "0.25", 1
            // becomes "0.001" and 2000 becomes "2".
            if (cpuLimitMillicores is < 1 or > 2000)
            {
                throw new ArgumentOutOfRangeException(nameof(spec), "CPU limit is outside the native operation envelope.");
            }

            args.Add("--cpus");
            args.Add((cpuLimitMillicores / 1000m).ToString("0.###", CultureInfo.InvariantCulture));
        }

        args.Add("--mount");
        // The workspace bind is always added and carries no ro option.
        args.Add($"type=bind,source={spec.WorkspaceHostPath},target={spec.WorkspaceMountTarget}");
        foreach (var mount in spec.AdditionalMounts)
        {
            if (string.IsNullOrWhiteSpace(mount.HostPath) || string.IsNullOrWhiteSpace(mount.ContainerPath))
            {
                throw new ArgumentException("Additional sandbox mounts require host and container paths.", nameof(spec));
            }
            args.Add("--mount");
            // Read-only mounts get ",ro" appended, e.g. "type=bind,source=/h,target=/c,ro".
            args.Add($"type=bind,source={mount.HostPath},target={mount.ContainerPath}{(mount.ReadOnly ? ",ro" : string.Empty)}");
        }

        args.Add("--workdir");
        args.Add(spec.WorkingDirectory);

        foreach (var (key, value) in spec.Environment)
        {
            args.Add("--env");
            args.Add($"{key}={value}");
        }

        if (!string.IsNullOrWhiteSpace(spec.EntrypointOverride))
        {
            // The override must be absolute and free of control characters.
            if (!spec.EntrypointOverride.StartsWith("/", StringComparison.Ordinal) ||
                spec.EntrypointOverride.Any(char.IsControl))
            {
                throw new ArgumentException("Entrypoint override must be a canonical container path.", nameof(spec));
            }

            args.Add("--entrypoint");
            args.Add(spec.EntrypointOverride);
        }

        args.Add(spec.Image);
        args.AddRange(spec.Command);
        return args;
    }

    internal static IReadOnlyList<string> BuildExecArgs(SandboxExecSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (string.IsNullOrWhiteSpace(spec.ContainerLabel))
        {
            throw new ArgumentException("Sandbox container label is required.", nameof(spec));
        }

        if (spec.Command.Count == 0)
        {
            throw new ArgumentException("Command must have at least the executable.", nameof(spec));
        }

        // Exec requires an absolute working directory. An empty or relative value throws.
        if (string.IsNullOrWhiteSpace(spec.WorkingDirectory) || !spec.WorkingDirectory.StartsWith("/", StringComparison.Ordinal))
        {
            throw new ArgumentException("An absolute container working directory is required.", nameof(spec));
        }

        var args = new List<string>
        {
            "exec"
        };

        if (spec.Interactive)
        {
            args.Add("--interactive");
        }

        if (spec.AllocateTty)
        {
            args.Add("--tty");
        }

        args.Add("--workdir");
        args.Add(spec.WorkingDirectory);

        // Exec has no privilege-drop default. --user is passed only when a user is given.
        if (!string.IsNullOrWhiteSpace(spec.RunAsUser))
        {
            args.Add("--user");
            args.Add(spec.RunAsUser);
        }

        foreach (var (key, value) in spec.Environment)
        {
            args.Add("--env");
            args.Add($"{key}={value}");
        }

        // The container is addressed through the same derived name that BuildRunArgs assigns.
        args.Add(ContainerNameForLabel(spec.ContainerLabel));
        args.AddRange(spec.Command);
        return args;
    }

    /// <summary>
    /// Podman container names are subject to daemon metadata/name collisions, so derive one stable, label-addressable name
    /// from a sanitized label. managed Daemon prefixes managed sandbox containers, so deterministic reconciliation and
    /// collision reporting are not an attempt to reconstruct the label from a truncated Podman ID.
    /// </summary>
    internal static string ContainerNameForLabel(string label)
    {
        // Characters other than letters, digits, '-' and '_' become '-', e.g. "job/42 a" becomes
        // "dramenex-sbx-job-42-a". Distinct labels such as "a.b" and "a/b" therefore map to the
        // same name.
        var safe = new string(label.Select(
                character => char.IsLetterOrDigit(character) || character is '-' or '_'
                    ? character
                    : '-')
            .ToArray());
        return $"dramenex-sbx-{safe}";
    }

    internal static IReadOnlyList<string> BuildLifecycleArgs(SandboxLaunchSpec spec, params string[] arguments)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (string.IsNullOrWhiteSpace(spec.Label))
        {
            throw new ArgumentException(
                "Sandbox label is required for container lifecycle operations.",
                nameof(spec));
        }

        // The name always comes last, e.g. arguments ("stop") with label "x" give ["stop",
        // "dramenex-sbx-x"].
        return new List<string>(arguments) { ContainerNameForLabel(spec.Label) };
    }

    /// <summary>
    /// Maps files newly created by the current host user back to the configured non-root execution principal. This keeps
    /// delta publication ownership independent from the distro/host account while preserving rootless subordinate-ID
    /// isolation for all other UIDs/GIDs.
    /// </summary>
    private static string BuildKeepIdMapping(string runAsUser)
    {
        // Only a numeric pair gets explicit IDs: "1000:1000" becomes "keep-id:uid=1000,gid=1000".
        // Values like "1000" or "user:grp" fall back to plain "keep-id".
        var parts = runAsUser.Split(':', 2, StringSplitOptions.TrimEntries);
        if (parts.Length == 2 && uint.TryParse(parts[0], out _) && uint.TryParse(parts[1], out _))
        {
            return $"keep-id:uid={parts[0]},gid={parts[1]}";
        }

        return "keep-id";
    }
}
