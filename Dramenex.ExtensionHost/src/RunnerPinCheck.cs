namespace Dramenex.ExtensionHost;
using System.Text.Json;
/// <summary>A public, redacted runner-trust probe result. No search paths are
/// included and the hash is emitted only after manifest and file-hash
/// verification succeed.</summary>
public sealed record RunnerPinCheckResult(
    bool Ok,
    string Code,
    string? Rid,
    string? Pinned,
    string? Actual)
{
    /// <summary>
    /// Serialized with default options: PascalCase names and nulls written, unlike the resolver's
    /// Json options.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(
        new { Ok, Code, Rid, Pinned, Actual });
}

public static class RunnerPinCheck
{
    public const string Command = "runner-pin-check";

    public static RunnerPinCheckResult Check(
        string appDirectory,
        string? rid = null,
        RunnerTrustAnchor? anchor = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appDirectory);
        // A blank rid counts as absent.
        rid = string.IsNullOrWhiteSpace(rid)
            ? RunnerArtifactResolver.CurrentRid
            : rid;
        anchor ??= RunnerTrustAnchor.Embedded();
        // Looked up before the kind test; it is always null for None and DevelopmentLayout, whose
        // maps are empty.
        string? expected = anchor.PinFor(rid);
        // Only Pinned continues. DevelopmentLayout also reports runner-trust-anchor-missing here,
        // so this probe never succeeds without embedded pins.
        if (anchor.Kind != RunnerTrustKind.Pinned)
        {
            return new(false, "runner-trust-anchor-missing", rid, null, null);
        }

        VerifiedRunnerArtifact artifact;
        try
        {
            // Use the same exact-RID layout and manifest/path/file policy as
            // real host startup. No appDirectory entry can select another RID.
            artifact = RunnerArtifactResolver.ResolveFromAppDirectory(appDirectory, rid);
        }
        catch (Exception ex) when (
            ex is InvalidOperationException or
                  FileNotFoundException or
                  IOException or
                  UnauthorizedAccessException)
        {
            // The exception message becomes Code. Actual stays null because no hash has been
            // reported yet. Other exception types propagate.
            return new(false, ex.Message, rid, expected, null);
        }

        // The same production Verify method runs only after manifest, size,
        // and file-hash verification above all pass. Its exceptions carry the
        // mismatch/missing codes.
        string actual = RunnerArtifactResolver.Sha256File(artifact.ExecutablePath);
        try
        {
            anchor.Verify(artifact);
        }
        catch (InvalidOperationException ex)
        {
            // Actual is reported on mismatch only after manifest size and hash checks have passed.
            return new(false, ex.Message, rid, expected, actual);
        }

        return new(true, "ok", rid, expected, actual);
    }

    public static int RunCli(
        IReadOnlyList<string> args,
        TextWriter output,
        string? defaultAppDirectory = null,
        RunnerTrustAnchor? anchor = null)
    {
        string appDirectory = defaultAppDirectory ?? AppContext.BaseDirectory;
        string? rid = null;
        for (int index = 0; index < args.Count; index++)
        {
            switch (args[index])
            {
                // A flag given as the last argument with no value falls through to the usage
                // error. A repeated flag overrides the earlier value.
                case "--app-dir" when index + 1 < args.Count:
                    appDirectory = args[++index];
                    break;
                case "--rid" when index + 1 < args.Count:
                    rid = args[++index];
                    break;
                default:
                    output.WriteLine(JsonSerializer.Serialize(
                        new { Ok = false, Code = "usage:" + args[index] }));
                    // 64 is the sysexits EX_USAGE code. Parsing stops at the first unknown
                    // argument, and no check runs.
                    return 64;
            }
        }

        RunnerPinCheckResult result = Check(appDirectory, rid, anchor);
        output.WriteLine(result.ToJson());
        // Exit 2 separates a deliberately sanitized pin probe failure from a
        // usage failure, while the JSON Code still lets callers report the
        // pin-mismatch, missing-anchor, and missing-runner cases.
        return result.Ok ? 0 : 2;
    }
}
