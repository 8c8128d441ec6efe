/*
 * Stages and applies a macOS application update in two processes. In the running app, TryStage
 * checks the installed bundle, the package and their signatures. It then copies the current cell
 * executable, the updater and the native libraries into a per-attempt directory under the home's
 * updates/mac-apply, writes plan.json and an active.json marker holding the attempt id, and
 * bootstraps a one-shot launchd job that runs the copied executable with Command and the plan
 * path. RunCliAsync is that job's entry point: it rechecks every recorded path and hash, extracts
 * and verifies a candidate bundle, makes a backup, stops the cell agent and every process running
 * from the bundle, runs UpdateMac apply, requires the result to match the candidate including file
 * modes, and reopens the app. Progress and failure are written atomically to receipt.json, and the
 * marker is removed only by the attempt whose id it holds.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Dramenex.ControlPlane;
using Dramenex.ServiceCatalog;
using Velopack.Locators;

namespace Dramenex.PlatformServices.Update;

public static class MacOsUpdateApply
{
    /// <summary>
    /// Placed in the launchd job's ProgramArguments between the copied executable and the plan
    /// path; RunCliAsync itself accepts exactly one argument, the plan path.
    /// </summary>
    public const string Command = "--mac-update-apply";
    /// <summary>
    /// Marker in updates/mac-apply whose content is the id of the attempt that owns the handoff;
    /// because TryStage creates it with FileMode.CreateNew, a second staging fails while one marker
    /// exists.
    /// </summary>
    const string MarkerName = "active.json";
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, so plan.json written
    /// by AtomicJson in TryStage deserializes back into Plan in RunCliAsync with the same options.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Effective user id; both entry points refuse uid 0, and TryStage records it in the plan so
    /// the helper can require the same user and address that user's gui launchd domain.
    /// </summary>
    [DllImport("libc")] static extern uint geteuid();
    /// <summary>
    /// SetLastError lets Signal read errno through Marshal.GetLastPInvokeError after a failed kill.
    /// </summary>
    [DllImport("libc", SetLastError = true)] static extern int kill(int pid, int signal);
    /// <summary>
    /// Everything the detached helper needs, captured while the old app is still the verified
    /// source; RunCliAsync rejects the plan when any recorded version, path, hash or uid no longer
    /// matches. NativeLibraries is compared with SequenceEqual, so both the order and the record
    /// equality of the library entries matter.
    /// </summary>
    internal sealed record Plan(string Id, string AppId, string AppRoot, string InstallDirectory, string CellExecutable, string Home, string Origin, string Package, string PackageSha256, string SourceVersion, string TargetVersion, string MainExe, string Team, string CoreSha256, string UpdateSha256, MacOsDetachedCore.NativeLibrary[] NativeLibraries, uint Uid, bool PackagedUiSmoke, string? SmokeWebViewUserDataFolder, string? SmokeDataStoreIdentifier);
    /// <summary>
    /// Identity fields read from a nuspec or from a bundle's sq.version; ReadManifest only returns
    /// values with the fixed MainExe and one of two Rids, and record equality lets candidate,
    /// applied and archive manifests be compared in one expression.
    /// </summary>
    internal sealed record Manifest(string Id, string Version, string MainExe, string Rid);
    /// <summary>
    /// ExpandedBytes is the sum of the uncompressed lengths of all entries, which is the input to
    /// the free-space estimates.
    /// </summary>
    internal sealed record ArchiveInfo(Manifest Manifest, long ExpandedBytes);
    /// <summary>
    /// Pid alone can be reused after a process exits, so start time and executable path are kept as
    /// well, and SameProcess requires all three to match before a signal is sent.
    /// </summary>
    internal sealed record OwnedProcess(int Id, long StartTicks, string Executable);
    /// <summary>
    /// Operation holds the tool's file name as set by Run, which also reports Code 124 with empty
    /// output when it killed a tool at its timeout.
    /// </summary>
    internal sealed record Result(int Code, string Output, string Error, string Operation = "native helper");

    /// <summary>
    /// Carries the tool name and exit code out of Check so the failure receipt written by
    /// RunCliAsync can record which native step failed.
    /// </summary>
    internal sealed class NativeOperationException(string operation, int exitCode) : IOException($"{operation} failed with exit code {exitCode}.")
    {
        public string Operation { get; } = operation;
        public int ExitCode { get; } = exitCode;
        /// <summary>
        /// 124 is the code Run substitutes after killing a tool that outlived its timeout.
        /// </summary>
        public bool TimedOut => ExitCode == 124;
    }

    /// <summary>
    /// Returns false instead of throwing for every mismatch or exception, so the caller can fall
    /// back; true means the launchd job was bootstrapped and now owns the marker and attempt
    /// directory. Requires macOS, a non-root user, a .app bundle strictly inside ~/Applications and
    /// a private origin.
    /// </summary>
    public static bool TryStage(IVelopackLocator locator, string package, string targetVersion)
    {
        if (!OperatingSystem.IsMacOS() || geteuid() == 0) return false;
        // id and marker stay null until the marker is about to be created, so the finally block
        // can only ever delete a marker this call wrote; handoffStarted turns true only after a
        // successful bootstrap, after which the helper's own finally removes the marker.
        string? id = null, marker = null;
        bool handoffStarted = false;
        try
        {
            var app = MacOsCellLaunchAgent.CleanPath(locator.RootAppDir ?? "");
            var home = MacOsCellLaunchAgent.CleanPath(RuntimeHomePaths.HomeDir);
            // The origin comes from ASPNETCORE_URLS, is required to pass IsPrivateOrigin below,
            // and is later written into the plan and into the relaunch environment.
            var origin = Environment.GetEnvironmentVariable("ASPNETCORE_URLS") ?? "";
            // Captured before the other checks; when DRAMENEX_PACKAGED_UI_SMOKE is "1" but the
            // related variables fail validation it throws, and the catch turns that into a false
            // result.
            var smokeContext = CapturePackagedUiSmokeContext(home, origin);
            // Within needs a separator after the root, so the ~/Applications folder itself or a
            // sibling such as ~/ApplicationsOld/X.app fails. The pattern match also binds appId
            // for the rest of the method and rejects a null or empty AppId.
            if (!app.EndsWith(".app", StringComparison.Ordinal) || !Within(app, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications")) || !MacOsCellLaunchAgent.IsPrivateOrigin(origin) || locator.AppId is not { Length: > 0 } appId || locator.CurrentlyInstalledVersion is null) return false;
            MacOsCellLaunchAgent.RequireRegularPath(app);
            MacOsCellLaunchAgent.RequireRegularPath(home);
            MacOsCellLaunchAgent.RequireRegularPath(package);
            // Ties the running process to the bundle; the process's DRAMENEX_INSTALL_DIR must
            // equal the resolved product-install root, so a process started for a different
            // installation does not stage.
            var installedPaths = ResolveInstalledCellPaths(app, Environment.ProcessPath ?? "");
            if (Environment.GetEnvironmentVariable("DRAMENEX_INSTALL_DIR") != installedPaths.InstallDirectory)
                return false;
            string cell = installedPaths.CellExecutable;
            var plist = Path.Combine(app, "Contents", "Resources", "sq.version");
            // The installed bundle's sq.version must match the locator's id and version, and the
            // package must target the same Rid and MainExe, which refuses a package built for the
            // other architecture.
            var source = ReadManifest(plist);
            var archive = InspectArchive(package, appId, targetVersion);
            if (source.Id != appId || source.Version != locator.CurrentlyInstalledVersion.ToString() || archive.Manifest.Rid != source.Rid || archive.Manifest.MainExe != source.MainExe) return false;
            // The team is read from the app's own signature and then enforced by VerifySignedApp;
            // every later signature check in both entry points pins this same team.
            string team = ReadTeam(app);
            VerifySignedApp(app, team);
            // Staging root in the user's home, set to owner-only 0700 before anything is written
            // into it.
            var root = Path.Combine(home, "updates", "mac-apply");
            MacOsCellLaunchAgent.RequireRegularPath(root);
            Directory.CreateDirectory(root);
            File.SetUnixFileMode(root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            id = Guid.NewGuid().ToString("N");
            marker = Path.Combine(root, MarkerName);
            // CreateNew throws if a marker already exists; the catch then returns false, and
            // because the finally block compares the marker's content with this id, another
            // attempt's marker is left in place. Flush(true) asks for the bytes to reach the disk
            // before the attempt continues.
            using (var stream = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { var bytes = System.Text.Encoding.UTF8.GetBytes(id); stream.Write(bytes); stream.Flush(true); }
            File.SetUnixFileMode(marker, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            // The attempt directory is named by the 32-hex id, the same name RunCliAsync rebuilds
            // from plan.Id to locate itself.
            var attempt = Path.Combine(root, id);
            Directory.CreateDirectory(attempt);
            File.SetUnixFileMode(attempt, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var updater = locator.UpdateExePath ?? throw new InvalidDataException("Updater missing.");
            // The updater is accepted only at Contents/MacOS/UpdateMac inside this bundle; any
            // other path stops staging.
            if (updater != Path.Combine(app, "Contents", "MacOS", "UpdateMac")) return false;
            var detached = MacOsDetachedCore.ReadLibraries(app);
            // Worked example: ExpandedBytes 1,000,000,000, cell 100,000,000, updater 10,000,000
            // and libraries 40,000,000 give 3,000,000,000 + 150,000,000 + 268,435,456 =
            // 3,418,435,456 bytes required. checked turns an overflow into an exception, which the
            // catch maps to false.
            RequireFreeSpace(app, checked(archive.ExpandedBytes * 3 + new FileInfo(cell).Length + new FileInfo(updater).Length + detached.Sum(library => library.Length) + 268_435_456));
            // The helper runs from these copies outside the bundle that UpdateMac will replace;
            // the copies keep the source files' Unix modes.
            var destinationCell = Path.Combine(attempt, "dramenex");
            var destinationUpdater = Path.Combine(attempt, "UpdateMac");
            File.Copy(cell, destinationCell);
            File.Copy(updater, destinationUpdater);
            File.SetUnixFileMode(destinationCell, File.GetUnixFileMode(cell));
            File.SetUnixFileMode(destinationUpdater, File.GetUnixFileMode(updater));
            MacOsDetachedCore.CopyLibraries(app, attempt, detached);
            // The copies are re-verified against the team, and the copied cell must then pass its
            // own --native-runtime-check within 120 seconds before anything is handed off.
            VerifyDetachedCode(attempt, detached, team);
            Check(Run(destinationCell, ["--native-runtime-check"], 120));
            // CoreSha256 is the hash of the copied cell; RunCliAsync later requires the running
            // helper, the installed cell and the product-root executable all to have this hash.
            var plan = new Plan(id, appId, app, installedPaths.InstallDirectory, installedPaths.CellExecutable, home, origin, Path.GetFullPath(package), Sha256(package), source.Version, targetVersion, source.MainExe, team, Sha256(destinationCell), Sha256(destinationUpdater), detached, geteuid(), smokeContext.Enabled, smokeContext.WebViewUserDataFolder, smokeContext.DataStoreIdentifier);
            var planPath = Path.Combine(attempt, "plan.json");
            AtomicJson(planPath, plan);
            var label = "io.dramenex.update." + id;
            // One-shot launchd job for the current GUI session: RunAtLoad starts it on bootstrap
            // and KeepAlive false stops launchd from relaunching it. Its output goes to the
            // attempt directory. BuildRestartEnvironment throws for an invalid plan, which also
            // ends staging with false.
            var xml = new XDocument(new XElement("plist", new XAttribute("version", "1.0"), new XElement("dict", Pair("Label", new XElement("string", label)), Pair("ProgramArguments", new XElement("array", new XElement("string", destinationCell), new XElement("string", Command), new XElement("string", planPath))), Pair("RunAtLoad", new XElement("true")), Pair("KeepAlive", new XElement("false")), Pair("LimitLoadToSessionType", new XElement("string", "Aqua")), Pair("WorkingDirectory", new XElement("string", attempt)), Pair("StandardOutPath", new XElement("string", Path.Combine(attempt, "helper.log"))), Pair("StandardErrorPath", new XElement("string", Path.Combine(attempt, "helper.err"))), Pair("EnvironmentVariables", EnvironmentDictionary(BuildRestartEnvironment(plan))))));
            var jobPath = Path.Combine(attempt, "job.plist");
            // The plist is written without a byte order mark and readable only by its owner.
            File.WriteAllText(jobPath, xml.ToString(), new System.Text.UTF8Encoding(false));
            File.SetUnixFileMode(jobPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            // The code treats exit code 113 from launchctl print as "label not loaded"; any other
            // result, including an already loaded job with this label, aborts staging.
            var lease = $"gui/{plan.Uid}/{label}";
            if (Run("/bin/launchctl", ["print", lease]).Code != 113)
                return false;
            // Bootstrapping into gui/<uid> starts the job at once because of RunAtLoad.
            if (Run("/bin/launchctl", ["bootstrap", $"gui/{plan.Uid}", jobPath]).Code != 0)
                return false;
            // From here on the marker belongs to the helper, which checks it against plan.Id.
            handoffStarted = true;
            return true;
        }
        catch { return false; }
        finally
        {
            // Deletes the marker only when the handoff did not start and the file still holds this
            // call's id, so a marker owned by a concurrent or earlier attempt survives.
            if (!handoffStarted && marker is not null && id is not null && File.Exists(marker) && File.ReadAllText(marker) == id) File.Delete(marker);
        }
    }

    /// <summary>
    /// Exit codes: 64 for a wrong platform, argument count, user, home, app location or
    /// plan/executable path, returned before attempt is set, so no receipt is written and no
    /// cleanup runs; 1 for any later exception, after a failure receipt; 0 once the app has been
    /// reopened.
    /// </summary>
    public static async Task<int> RunCliAsync(string[] args)
    {
        if (!OperatingSystem.IsMacOS() || args.Length != 1 || geteuid() == 0) return 64;
        Plan? plan = null;
        string? attempt = null;
        // stage, applied and swapStarted are read by the Status local function and by the catch
        // block; stage is updated inline at each step so a failure receipt names the step that
        // failed.
        string stage = "validating";
        bool applied = false;
        bool swapStarted = false;
        try
        {
            var planPath = MacOsCellLaunchAgent.CleanPath(args[0]);
            MacOsCellLaunchAgent.RequireRegularPath(planPath);
            plan = JsonSerializer.Deserialize<Plan>(File.ReadAllText(planPath), JsonOptions) ?? throw new InvalidDataException("Missing apply plan.");
            // The id must be 32 lowercase hex digits, the Guid "N" form TryStage uses, which keeps
            // it a single path segment and a plain label suffix; the plan's uid must equal the
            // current user.
            if (!Regex.IsMatch(plan.Id, "^[0-9a-f]{32}$") || plan.Uid != geteuid())
                throw new InvalidDataException("Apply owner mismatch.");
            // Called only for its checks: it throws for a non-private origin, an install directory
            // that no longer resolves from the app, or inconsistent smoke settings, before any
            // bundle file is read.
            _ = BuildRestartEnvironment(plan);
            if (plan.Home != RuntimeHomePaths.HomeDir || !Within(plan.AppRoot, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications"))) return 64;
            var installedPaths = ResolveInstalledCellPaths(plan.AppRoot, plan.CellExecutable);
            if (installedPaths.InstallDirectory != plan.InstallDirectory)
                throw new InvalidDataException("Apply product install root changed.");
            // The plan path and the running executable must sit exactly in the attempt directory
            // derived from plan.Id, so a plan cannot point the helper at some other directory.
            var expectedAttempt = Path.Combine(plan.Home, "updates", "mac-apply", plan.Id);
            if (planPath != Path.Combine(expectedAttempt, "plan.json")
                || Environment.ProcessPath != Path.Combine(expectedAttempt, "dramenex")) return 64;
            MacOsCellLaunchAgent.RequireRegularPath(expectedAttempt);
            MacOsCellLaunchAgent.RequireRegularPath(Path.Combine(plan.Home, "updates", "mac-apply", MarkerName));
            // attempt is assigned only after those path checks; from here on a failure writes a
            // receipt and the finally block cleans up the marker and the job.
            attempt = expectedAttempt;
            // The marker must still hold this id; a missing or replaced marker means the handoff
            // no longer belongs to this attempt.
            if (File.ReadAllText(Path.Combine(plan.Home, "updates", "mac-apply", MarkerName)) != plan.Id)
                throw new InvalidDataException("Apply handoff mismatch.");
            var meta = ReadManifest(Path.Combine(plan.AppRoot, "Contents", "Resources", "sq.version"));
            // Every input recorded at staging is rechecked. CoreSha256 must equal the hashes of
            // the running helper, the installed cell and the product-root dramenex, so all three
            // are byte-identical copies of the executable that was staged.
            if (meta.Id != plan.AppId || meta.Version != plan.SourceVersion || meta.MainExe != plan.MainExe
                || !MacOsCellLaunchAgent.IsPrivateOrigin(plan.Origin) || Sha256(plan.Package) != plan.PackageSha256
                || Sha256(Environment.ProcessPath!) != plan.CoreSha256 || Sha256(Path.Combine(attempt, "UpdateMac")) != plan.UpdateSha256
                || Sha256(installedPaths.CellExecutable) != plan.CoreSha256
                || Sha256(ProductRuntimePaths.ResolvePath(plan.InstallDirectory, "dramenex", true, false)) != plan.CoreSha256)
                throw new InvalidDataException("Apply inputs changed.");
            // Each phase callback records a stage such as verifying-source-signature or
            // verifying-source-gatekeeper in the receipt before that check runs.
            VerifySignedApp(plan.AppRoot, plan.Team, phase => Status(stage = "verifying-source-" + phase));
            // The library list read now must equal the staged list in content and order, and the
            // copies in the attempt directory are then checked against it and against the team.
            if (!MacOsDetachedCore.ReadLibraries(plan.AppRoot).SequenceEqual(plan.NativeLibraries))
                throw new InvalidDataException("Source native runtime changed before handoff.");
            MacOsDetachedCore.VerifyLibraries(attempt, plan.NativeLibraries);
            VerifyDetachedCode(attempt, plan.NativeLibraries, plan.Team);
            var archive = InspectArchive(plan.Package, plan.AppId, plan.TargetVersion);
            // The backend signer digest is taken from the authenticated source app before the
            // swap; the candidate and the installed result must later carry backend manifests
            // signed by the same certificate.
            var backendSigner = ReadSelectedBackendSigner(plan.AppRoot);
            if (archive.Manifest.Rid != meta.Rid || archive.Manifest.MainExe != meta.MainExe)
                throw new InvalidDataException("Replacement runtime mismatch.");
            // The executable copies already exist, so only three times the expanded package plus
            // 268,435,456 bytes of headroom is required here.
            RequireFreeSpace(plan.AppRoot, checked(archive.ExpandedBytes * 3 + 268_435_456));
            // Writes receipt.json atomically with the current values of applied and swapStarted at
            // the moment of the call.
            void Status(string status) => AtomicJson(Path.Combine(attempt!, "receipt.json"), new { plan.Id, plan.SourceVersion, plan.TargetVersion, PackageSha256 = plan.PackageSha256, Status = status, Applied = applied, SwapStarted = swapStarted, At = DateTimeOffset.UtcNow });
            Status("validating");
            // ExtractApp refuses an existing candidate directory, so a leftover from an earlier
            // run stops this attempt instead of being merged.
            var candidate = Path.Combine(attempt, "candidate.app");
            Status(stage = "extracting-candidate");
            ExtractApp(plan.Package, candidate);
            // Passing backendSigner makes VerifySignedApp restore the backend file modes after the
            // first signature check and then verify the signature again.
            VerifySignedApp(candidate, plan.Team, operation => Status(stage = "verifying-candidate-" + operation), backendSigner);
            // Record equality compares all four manifest fields with the ones read from the
            // package's nuspec.
            if (ReadManifest(Path.Combine(candidate, "Contents", "Resources", "sq.version")) != archive.Manifest)
                throw new InvalidDataException("Replacement manifest mismatch.");
            // The backup sits next to the app under a hidden name containing the id; an existing
            // backup aborts instead of being overwritten.
            var backup = Path.Combine(Path.GetDirectoryName(plan.AppRoot)!, ".dramenex-update-backup-" + plan.Id + ".app");
            if (Directory.Exists(backup))
                throw new IOException("Preserve existing backup.");
            Status(stage = "copying-backup");
            Check(Run("/usr/bin/ditto", [plan.AppRoot, backup], 300));
            VerifySignedApp(backup, plan.Team, operation => Status(stage = "verifying-backup-" + operation));
            // Hashing the backup's product-root executable against CoreSha256 confirms the backup
            // holds the same installation that is running.
            if (Sha256(ProductRuntimePaths.ResolvePath(Path.Combine(backup, "Contents", "Resources", "product-install"), "dramenex", true, false)) != plan.CoreSha256)
                throw new InvalidDataException("Transaction backup mismatch.");
            Status(stage = "prepared");

            // This is the cell's LaunchAgents plist path, not the home directory.
            var home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "LaunchAgents", "io.dramenex.cell.plist");
            MacOsCellLaunchAgent.RequireRegularPath(home);
            var lease = $"gui/{plan.Uid}/io.dramenex.cell";
            // Outcomes: plist present and job loaded (0) requires both to match this installation,
            // then bootout, then 113 as proof it stopped; plist present and 113 proceeds; plist
            // present with any other code throws; no plist but job loaded, or any code other than
            // 113, throws.
            var leaseState = Run("/bin/launchctl", ["print", lease]);
            if (File.Exists(home))
            {
                if (!MacOsCellLaunchAgent.Matches(MacOsCellLaunchAgent.ReadAgent(home), plan.InstallDirectory, plan.CellExecutable, plan.Home, plan.Origin))
                    throw new InvalidDataException("Cell registration belongs to a different installation.");
                if (leaseState.Code == 0)
                {
                    if (!MacOsCellLaunchAgent.LoadedJobMatches(leaseState.Output, plan.InstallDirectory, plan.CellExecutable, plan.Home, plan.Origin))
                        throw new InvalidDataException("Loaded cell belongs to a different installation.");
                    Check(Run("/bin/launchctl", ["bootout", lease]));
                    if (Run("/bin/launchctl", ["print", lease]).Code != 113)
                        throw new IOException("Cell supervisor did not stop.");
                }
                else if (leaseState.Code != 113)
                    throw new IOException("Cannot inspect cell supervisor.");
            }
            else if (leaseState.Code != 113)
                throw new InvalidDataException("Unowned cell supervisor left running.");

            Status(stage = "stopping");
            // Terminates every process whose executable lies inside the bundle, which can take up
            // to 45 seconds.
            await StopInstalledProcessesAsync(plan.AppRoot).ConfigureAwait(false);
            // Rechecked because the package file could change during the wait for processes to
            // stop.
            if (Sha256(plan.Package) != plan.PackageSha256) throw new InvalidDataException("Package changed before apply.");
            Status(stage = "applying");
            // Set before UpdateMac runs, so the catch block skips the launch-ledger reset once the
            // bundle may already have been modified.
            swapStarted = true;
            // The updater copy from the attempt directory applies the full package with
            // --norestart because this helper reopens the app itself after verification.
            Check(Run(Path.Combine(attempt, "UpdateMac"), ["--rootDir", plan.AppRoot, "--packageDir", Path.GetDirectoryName(plan.Package)!, "--silent", "--log", Path.Combine(attempt, "velopack.log"), "apply", "--package", plan.Package, "--norestart"], 300));
            // After the swap the installed bundle must report the package's manifest, pass the
            // pinned-team signature and Gatekeeper checks, and contain exactly the candidate's
            // files, link targets and modes.
            if (ReadManifest(Path.Combine(plan.AppRoot, "Contents", "Resources", "sq.version")) != archive.Manifest)
                throw new InvalidDataException("Applied version mismatch.");
            VerifySignedApp(plan.AppRoot, plan.Team, operation => Status(stage = "verifying-installed-" + operation), backendSigner);
            Status(stage = "verifying-installed-payload");
            VerifySamePayload(candidate, plan.AppRoot);
            // applied is set before reopening, so a failed open still records that the new version
            // is in place.
            applied = true;
            Status(stage = "applied");
            // Relaunches through open with the validated environment; only 20 seconds are allowed.
            Check(Run("/usr/bin/open", BuildRestartOpenArguments(plan), 20));
            Status(stage = "restarted");
            return 0;
        }
        catch (Exception caught)
        {
            if (attempt is not null && plan is not null)
            {
                var restoreIdentityVerified = false;
                // The ledger reset runs only when no swap began and the installed bundle still
                // proves to be the source version with the staged core hash; a plan whose source
                // and target versions are equal is excluded.
                if (!swapStarted && !applied)
                {
                    try
                    {
                        var source = ReadManifest(Path.Combine(plan.AppRoot, "Contents", "Resources", "sq.version"));
                        if (source.Id == plan.AppId
                            && source.Version == plan.SourceVersion
                            && plan.SourceVersion != plan.TargetVersion
                            && Sha256(ProductRuntimePaths.ResolvePath(Path.Combine(plan.AppRoot, "Contents", "Resources", "product-install"), "dramenex", true, false)) == plan.CoreSha256)
                        {
                            // restoreIdentityVerified reports the ledger's own result, so it stays
                            // false when the reset declines or throws.
                            restoreIdentityVerified = new JsonLaunchLedger(Path.Combine(plan.Home, "updates", "launch-ledger.json"))
                                .TryResetUnstartedUpdate(plan.TargetVersion);
                        }
                    }
                    catch
                    {
                        // Failure diagnostics must never prevent status or marker cleanup.
                    }
                }
                // Operation, ExitCode and TimedOut are filled in only when the failure came from
                // Check; for other exceptions they are serialized as null.
                AtomicJson(Path.Combine(attempt, "receipt.json"), new { plan.Id, plan.SourceVersion, plan.TargetVersion, Status = "failed", Stage = stage, Applied = applied, SwapStarted = swapStarted, RestoreIdentityVerified = restoreIdentityVerified, ErrorType = caught.GetType().Name, Operation = (caught as NativeOperationException)?.Operation, ExitCode = (caught as NativeOperationException)?.ExitCode, (caught as NativeOperationException)?.TimedOut, At = DateTimeOffset.UtcNow });
            }
            return 1;
        }
        finally
        {
            if (attempt is not null && plan is not null)
            {
                // The marker is deleted only when it still holds this plan's id.
                var active = Path.Combine(plan.Home, "updates", "mac-apply", MarkerName);
                if (File.Exists(active) && File.ReadAllText(active) == plan.Id) File.Delete(active);
                // Boots out this attempt's own launchd label, the one TryStage created from the
                // same id; the launchctl process is started without waiting for it.
                var startInfo = new ProcessStartInfo("/bin/launchctl") { UseShellExecute = false, CreateNoWindow = true };
                startInfo.ArgumentList.Add("bootout");
                startInfo.ArgumentList.Add("gui/" + plan.Uid + "/io.dramenex.update." + plan.Id);
                using var _ = Process.Start(startInfo);
            }
        }
    }

    /// <summary>
    /// Checks a package without extracting it and returns its nuspec manifest and the total
    /// expanded size; every rejection throws InvalidDataException.
    /// </summary>
    internal static ArchiveInfo InspectArchive(string package, string appId, string version)
    {
        // Only full packages are accepted; a delta package fails here by name.
        if (!package.EndsWith("-full.nupkg", StringComparison.Ordinal)) throw new InvalidDataException("Only full packages may apply.");
        using var zip = ZipFile.OpenRead(package);
        if (zip.Entries.Count > 100_000) throw new InvalidDataException("Package entry limit exceeded.");
        // Paths compare ignoring case, and after FormD normalization when added, so two entries
        // that differ only in case or in Unicode composition count as duplicates.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var links = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        foreach (var entry in zip.Entries)
        {
            // A trailing slash marks a directory entry and is dropped before the checks. The high
            // 16 bits of ExternalAttributes hold the Unix mode, and file type 0xA000 is a symbolic
            // link, so real symlink entries are refused and only .__symlink marker files may
            // describe links.
            var path = entry.FullName.TrimEnd('/');
            if (path.Length == 0
                || path.StartsWith('/') || path.Contains('\\') || path.Contains(':')
                || path.Any(char.IsControl)
                || path.Split('/').Any(segment => segment is "" or "." or "..")
                || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                throw new InvalidDataException("Unsafe archive path or native symlink.");

            // Under lib/ only the chain lib, lib/app, lib/app/Contents and paths below
            // lib/app/Contents/ are allowed; for example lib/app/Info.plist is rejected while
            // lib/app/Contents/Info.plist passes.
            if (path.StartsWith("lib/", StringComparison.Ordinal)
                && !path.StartsWith("lib/app/Contents/", StringComparison.Ordinal)
                && path is not ("lib" or "lib/app" or "lib/app/Contents"))
                throw new InvalidDataException("Unexpected app payload root.");
            // Outside lib/, a path containing a lib/<name>/ segment, such as tools/lib/x/y, is
            // refused, as are the stub and Squirrel executables and a __symlink suffix without its
            // dot.
            if ((!path.StartsWith("lib/", StringComparison.Ordinal) && Regex.IsMatch(path, "lib/[^/]*/"))
                || path.EndsWith("_ExecutionStub.exe", StringComparison.Ordinal)
                || path.EndsWith("Squirrel.exe", StringComparison.Ordinal)
                || (path.EndsWith("__symlink", StringComparison.Ordinal)
                    && !path.EndsWith(".__symlink", StringComparison.Ordinal)))
                throw new InvalidDataException("Ambiguous Velopack extraction path.");

            // ".__symlink" is 10 characters, so lib/app/Contents/Frameworks/A.__symlink becomes
            // lib/app/Contents/Frameworks/A, the path the link will occupy.
            var entryPath = path.EndsWith(".__symlink", StringComparison.Ordinal)
                ? path[..^10]
                : path;
            if (!paths.Add(entryPath.Normalize(NormalizationForm.FormD))) throw new InvalidDataException("Duplicate archive path.");
            // checked turns an overflowing sum into an exception; the total may not exceed 8 GiB.
            expanded = checked(expanded + entry.Length);
            if (expanded > 8L * 1024 * 1024 * 1024) throw new InvalidDataException("Expanded package limit exceeded.");
            if (path.EndsWith(".__symlink", StringComparison.Ordinal))
            {
                // Markers must lie under lib/app/ and hold at most 4096 bytes; the strict UTF-8
                // decoder throws on invalid bytes instead of substituting characters.
                if (!path.StartsWith("lib/app/", StringComparison.Ordinal)
                    || entry.Length > 4096) throw new InvalidDataException("Unsafe symlink marker.");
                using var reader = new StreamReader(entry.Open(), new System.Text.UTF8Encoding(false, true));
                var target = reader.ReadToEnd().TrimEnd('/');
                if (target.Length == 0 || Path.IsPathFullyQualified(target)
                    || target.Contains('\\') || target.Contains(':')
                    || target.Any(char.IsControl))
                    throw new InvalidDataException("Unsafe symlink target.");
                // The target is resolved against a fixed fake root, with no file access, to test
                // containment. Example: source Contents/Frameworks/X with target ../../../etc
                // resolves to the fake root's parent and is rejected; a target resolving to the
                // fake root itself also fails Within.
                var source = path["lib/app/".Length..^10];
                var fakeRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "dramenex-archive-root"));
                var resolved = Path.GetFullPath(Path.Combine(fakeRoot, Path.GetDirectoryName(source)!, target));
                if (!Within(resolved, fakeRoot)) throw new InvalidDataException("Symlink escapes app payload.");
                links.Add(entryPath, target);
            }
        }
        // No entry may lie below a path that will be a symlink; with a link at lib/app/Contents/A,
        // an entry lib/app/Contents/A/b is refused because extraction would write through the
        // link.
        foreach (var link in links.Keys)
            if (paths.Any(candidate => candidate.StartsWith(link.Normalize(NormalizationForm.FormD) + "/", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Archive writes through a symlink.");
        // Exactly one .nuspec of at most 64 KiB is allowed, so the identity read below is
        // unambiguous.
        var nuspecs = zip.Entries.Where(entry => entry.FullName.EndsWith(".nuspec", StringComparison.Ordinal)).ToArray();
        if (nuspecs.Length != 1 || nuspecs[0].Length > 64 * 1024) throw new InvalidDataException("Package manifest ambiguity.");
        using var stream = nuspecs[0].Open();
        var manifest = ReadManifest(stream);
        if (manifest.Id != appId || manifest.Version != version || !Regex.IsMatch(version, @"^\d+\.\d+\.\d+(?:\.\d+|-[0-9A-Za-z.-]+)?$")) throw new InvalidDataException("Package identity/version mismatch.");
        return new(manifest, expanded);
    }

    /// <summary>
    /// Confirms an installed directory holds exactly a package's lib/app payload: each expected
    /// entry maps a relative path to its SHA-256 or to "link:" plus its target, and Census of the
    /// directory without modes must give the same map.
    /// </summary>
    internal static void VerifyInstalledPackage(string package, string installed, string appId, string version)
    {
        InspectArchive(package, appId, version);
        using var zip = ZipFile.OpenRead(package);
        var expected = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("lib/app/", StringComparison.Ordinal) && !e.FullName.EndsWith('/')))
        {
            // 8 is the length of "lib/app/"; separators are converted so the keys match the
            // relative paths Census produces.
            var path = entry.FullName[8..].Replace('/', Path.DirectorySeparatorChar);
            using var stream = entry.Open();
            if (path.EndsWith(".__symlink", StringComparison.Ordinal))
            {
                using var reader = new StreamReader(stream, new System.Text.UTF8Encoding(false, true));
                expected.Add(path[..^10], "link:" + reader.ReadToEnd().TrimEnd('/'));
            }
            else expected.Add(path, Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream)));
        }
        var actual = Census(installed);
        if (expected.Count != actual.Count || expected.Any(pair => !actual.TryGetValue(pair.Key, out var digest) || pair.Value != digest)) throw new InvalidDataException("Rollback package differs from the running installed payload.");
    }

    /// <summary>
    /// Extracts lib/app into a new directory, writing every regular file first and creating
    /// symlinks only afterwards, so no file write can pass through a link from the archive; each
    /// link must then resolve to a final target inside the destination.
    /// </summary>
    internal static void ExtractApp(string package, string destination)
    {
        if (Directory.Exists(destination)) throw new IOException("Preserve existing candidate.");
        Directory.CreateDirectory(destination);
        using var zip = ZipFile.OpenRead(package);
        var symlinks = new List<(string Link, string Target)>();
        foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("lib/app/", StringComparison.Ordinal) && !e.FullName.EndsWith('/')))
        {
            var relative = entry.FullName[8..];
            var isSymlink = relative.EndsWith(".__symlink", StringComparison.Ordinal);
            var target = Path.GetFullPath(Path.Combine(destination, isSymlink ? relative[..^10] : relative));
            // GetFullPath collapses any ".." before the containment test.
            if (!Within(target, destination)) throw new InvalidDataException("Extraction escapes candidate.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (isSymlink)
            {
                using var reader = new StreamReader(entry.Open(), new System.Text.UTF8Encoding(false, true));
                symlinks.Add((target, reader.ReadToEnd().TrimEnd('/')));
                continue;
            }
            // ExtractToFile without overwrite throws if a file already exists. Every extracted
            // file gets mode 0755, which RestoreSelectedBackendModes later narrows for backend
            // files.
            entry.ExtractToFile(target);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        }
        foreach (var (link, target) in symlinks) File.CreateSymbolicLink(link, target);
        foreach (var (link, _) in symlinks)
            if (!Within((File.ResolveLinkTarget(link, true) ?? throw new InvalidDataException("Broken candidate symlink.")).FullName, destination)) throw new InvalidDataException("Candidate symlink escapes bundle.");
    }

    /// <summary>
    /// Reads a nuspec or sq.version with DTDs prohibited, no resolver and a 64 Ki-character cap.
    /// Elements match by local name, so namespaces are ignored, and Single throws when metadata or
    /// a key is missing or repeated.
    /// </summary>
    static Manifest ReadManifest(string file) { using var stream = File.OpenRead(file); return ReadManifest(stream); }
    static Manifest ReadManifest(Stream stream)
    {
        using var reader = System.Xml.XmlReader.Create(stream, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 64 * 1024 });
        var root = XDocument.Load(reader).Root?.Elements().Single(e => e.Name.LocalName == "metadata") ?? throw new InvalidDataException("No manifest.");
        string Value(string key) => root.Elements().Single(e => e.Name.LocalName == key).Value;
        var value = new Manifest(Value("id"), Value("version"), Value("mainExe"), Value("rid"));
        // Only the dramenex-code main executable and the two macOS Rids are accepted; any other
        // value throws.
        if (value.MainExe != "Contents/MacOS/dramenex-code" || value.Rid is not "osx-x64" and not "osx-arm64") throw new InvalidDataException("Unexpected Mac executable or runtime.");
        return value;
    }

    /// <summary>
    /// Purely textual ordinal prefix test with no normalization or link resolution. With root
    /// /Users/u/Applications, /Users/u/Applications/X.app is inside, while the root itself and
    /// /Users/u/ApplicationsOld/X are not.
    /// </summary>
    internal static bool Within(string path, string root) => path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    internal static bool SameProcess(OwnedProcess snapshot, OwnedProcess current) => snapshot.Id == current.Id && snapshot.StartTicks == current.StartTicks && snapshot.Executable == current.Executable;
    /// <summary>
    /// Returns null when the process exited while being read or its details cannot be read, so
    /// callers skip it.
    /// </summary>
    static OwnedProcess? Snapshot(Process process)
    {
        try
        {
            return new OwnedProcess(process.Id, process.StartTime.ToUniversalTime().Ticks, process.MainModule?.FileName ?? "");
        }
        catch (InvalidOperationException)
        {
            return null; // The process exited while its ordinary Process handle was being inspected.
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }
    /// <summary>
    /// Lists other processes whose executable lies inside root; the helper's own pid is excluded,
    /// and each Process handle is disposed after its snapshot is taken.
    /// </summary>
    static OwnedProcess[] InstalledProcesses(string root)
    {
        var result = new List<OwnedProcess>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                var snapshot = Snapshot(process);
                if (snapshot is not null && snapshot.Id != Environment.ProcessId && Within(snapshot.Executable, root))
                    result.Add(snapshot);
            }
        }
        return result.ToArray();
    }
    /// <summary>
    /// Reopens the pid and signals it only when pid, start time and executable still match the
    /// snapshot. errno 3 (ESRCH, no such process) from kill is tolerated, and ArgumentException
    /// from GetProcessById means the process is already gone.
    /// </summary>
    static void Signal(OwnedProcess snapshot, int signal)
    {
        try
        {
            using var process = Process.GetProcessById(snapshot.Id);
            var current = Snapshot(process);
            if (current is not null && SameProcess(snapshot, current) && kill(snapshot.Id, signal) != 0 && Marshal.GetLastPInvokeError() != 3)
                throw new IOException("Cannot stop owned installation process.");
        }
        catch (ArgumentException)
        {
            // The exact process has exited.
        }
    }
    /// <summary>
    /// Sends SIGTERM (15) to every owned process, waits 3 seconds, then sends SIGKILL (9) to
    /// survivors every half second until none remain or 45 seconds from the start have passed, in
    /// which case it throws.
    /// </summary>
    static async Task StopInstalledProcessesAsync(string root)
    {
        var deadline = DateTimeOffset.UtcNow.AddSeconds(45);
        foreach (var process in InstalledProcesses(root)) Signal(process, 15);
        await Task.Delay(3000).ConfigureAwait(false);
        while (DateTimeOffset.UtcNow < deadline)
        {
            var remaining = InstalledProcesses(root);
            if (remaining.Length == 0) return;
            foreach (var process in remaining) Signal(process, 9);
            await Task.Delay(500).ConfigureAwait(false);
        }
        throw new IOException("Owned installation did not quiesce.");
    }
    static string ReadTeam(string app)
    {
        // codesign prints its details on standard error, so the TeamIdentifier line is taken from
        // Error; it must be exactly 10 uppercase letters or digits.
        var r = Run("/usr/bin/codesign", ["-dv", "--verbose=4", app]);
        Check(r);
        var match = Regex.Match(r.Error, @"^TeamIdentifier=([A-Z0-9]{10})\r?$", RegexOptions.Multiline);
        if (!match.Success) throw new InvalidDataException("No Developer ID team.");
        return match.Groups[1].Value;
    }
    /// <summary>
    /// Verifies a bundle with a requirement pinned to the team, then asks Gatekeeper (spctl) to
    /// assess it. The team is checked against a 10-character pattern before being put into the
    /// requirement string. phase is called with "signature" and then "gatekeeper".
    /// </summary>
    static void VerifySignedApp(string app, string team, Action<string>? phase = null, string? expectedBackendSigner = null)
    {
        MacOsCellLaunchAgent.RequireRegularPath(app);
        if (!Regex.IsMatch(team, "^[A-Z0-9]{10}$")) throw new InvalidDataException("Invalid signing team.");
        var requirement = $"anchor apple generic and certificate leaf[subject.OU] = \"{team}\" and certificate leaf[field.1.2.840.113635.100.6.1.13] exists";
        phase?.Invoke("signature");
        // Deep strict verification with a 120-second limit; the spctl assessment below gets 600
        // seconds.
        Check(Run("/usr/bin/codesign", ["--verify", "--deep", "--strict", "-R=" + requirement, app], 120));
        if (expectedBackendSigner is not null)
        {
            // Only when a backend signer is given are the extracted backend modes restored,
            // followed by a second full signature check of the bundle.
            RestoreSelectedBackendModes(app, expectedBackendSigner);
            Check(Run("/usr/bin/codesign", ["--verify", "--deep", "--strict", "-R=" + requirement, app], 120));
        }
        phase?.Invoke("gatekeeper");
        Check(Run("/usr/sbin/spctl", ["--assess", "--type", "execute", app], 600));
    }
    /// <summary>Extraction leaves every selected backend file with the uniform 0755 mode. All
    /// contained paths are therefore checked against the authenticated signature manifest first;
    /// exact expected modes are then applied and strictly re-verified.</summary>
    internal static void RestoreSelectedBackendModes(string app, string expectedSigner)
    {
        if (OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        MacOsCellLaunchAgent.RequireRegularPath(app);
        var resources = Path.Combine(app, "Contents", "Resources");
        var products = Path.Combine(resources, "product-install");
        var selection = Path.Combine(resources, "desktop-components", "selection.json");
        MacOsCellLaunchAgent.RequireRegularPath(selection);
        using var selected = JsonDocument.Parse(File.ReadAllBytes(selection));
        // Both selection schemas are supported; v2 keeps the backend files in product-install, v1
        // in the digest-named files directory.
        var schema = selected.RootElement.GetProperty("schemaVersion").GetString();
        if (schema is not "dramenex.desktop-component-selection.v1" and not "dramenex.desktop-component-selection.v2")
            throw new InvalidDataException("Unsupported selected backend layout.");
        // The backend directory is named by the manifest digest, and the manifest's bytes, at most
        // 4 MiB, must hash back to that name.
        var manifestDigest = selected.RootElement.GetProperty("backendManifestSha256").GetString();
        if (manifestDigest is null || !Regex.IsMatch(manifestDigest, "^[a-f0-9]{64}$"))
            throw new InvalidDataException("Invalid selected backend manifest digest.");
        var backend = Path.Combine(resources, "desktop-components", "backend", manifestDigest);
        var manifestPath = Path.Combine(backend, "component-manifest.json");
        MacOsCellLaunchAgent.RequireRegularPath(manifestPath);
        var manifestBytes = File.ReadAllBytes(manifestPath);
        if (manifestBytes.Length > 4 * 1024 * 1024 || Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(manifestBytes)) != manifestDigest)
            throw new InvalidDataException("Selected backend manifest changed.");
        var certificate = Path.Combine(backend, "signing-certificate.pem");
        var signature = Path.Combine(backend, "component-signature.json");
        MacOsCellLaunchAgent.RequireRegularPath(certificate);
        MacOsCellLaunchAgent.RequireRegularPath(signature);
        // The PEM certificate's DER digest must equal expectedSigner from the source app and the
        // digest recorded in the signature document, and its RSA key must verify a PKCS#1 v1.5
        // SHA-256 signature over the exact manifest bytes.
        using var signer = X509Certificate2.CreateFromPem(File.ReadAllText(certificate));
        var signerDigest = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(signer.RawData));
        using var document = JsonDocument.Parse(File.ReadAllBytes(signature));
        using var rsa = signer.GetRSAPublicKey();
        if (!Regex.IsMatch(expectedSigner, "^[a-f0-9]{64}$") || signerDigest != expectedSigner || rsa is null || document.RootElement.GetProperty("schemaVersion").GetString() != "dramenex.detached-manifest-signature.v1"
            || document.RootElement.GetProperty("algorithm").GetString() != "RSA-SHA256"
            || document.RootElement.GetProperty("signerCertificateSha256").GetString() != signerDigest
            || !rsa.VerifyData(manifestBytes, Convert.FromBase64String(document.RootElement.GetProperty("signatureBase64").GetString()!), System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("Selected backend signature differs from the authenticated source signer.");

        using var manifest = JsonDocument.Parse(manifestBytes);
        var root = manifest.RootElement;
        // The manifest must describe the desktop backend for macOS on one of the two Mac Rids with
        // native bridge API version 1.
        if (root.GetProperty("schemaVersion").GetString() != "dramenex.desktop-backend-component.v1"
            || root.GetProperty("componentId").GetString() != "desktop.backend"
            || root.GetProperty("nativeBridgeApiVersion").GetInt32() != 1
            || root.GetProperty("targetOs").GetString() != "macos"
            || root.GetProperty("targetRid").GetString() is not "osx-x64" and not "osx-arm64")
            throw new InvalidDataException("Selected backend identity differs.");
        // product.json in product-install must name the dramenex-code product in both fields.
        var installedProduct = Path.Combine(products, "product.json");
        MacOsCellLaunchAgent.RequireRegularPath(installedProduct);
        using var identity = JsonDocument.Parse(File.ReadAllBytes(installedProduct));
        if (identity.RootElement.GetProperty("id").GetString() != "dramenex-code" || identity.RootElement.GetProperty("product").GetString() != "dramenex-code")
            throw new InvalidDataException("Selected backend belongs to another product.");

        // For v2 a backend/files directory must not exist alongside the product root; for v1 each
        // declared file is checked in both the component files directory and product-install.
        var filesRoot = schema == "dramenex.desktop-component-selection.v2" ? products : Path.Combine(backend, "files");
        if (schema == "dramenex.desktop-component-selection.v2" && Directory.Exists(Path.Combine(backend, "files")))
            throw new InvalidDataException("Installed backend has duplicate payloads.");
        var declared = new HashSet<string>(StringComparer.Ordinal);
        var plannedFiles = new List<(string Path, long Length, string Digest, UnixFileMode Mode)>();
        long declaredBytes = 0;
        // Each declaration needs a relative, non-empty path without backslash, colon, control
        // characters or empty, "." and ".." segments, declared once, a mode of 0x124 or 0x16D, a
        // size from 0 to 512 MiB and a 64-hex digest.
        foreach (var file in root.GetProperty("files").EnumerateArray())
        {
            var relative = file.GetProperty("path").GetString();
            var mode = file.GetProperty("mode").GetInt32();
            var length = file.GetProperty("sizeBytes").GetInt64();
            var digest = file.GetProperty("sha256").GetString();
            // 0x16D is required for dramenex. Any other file may be 0x124 or 0x16D.
            if (string.IsNullOrEmpty(relative) || relative.Contains('\\') || relative.Contains(':') || relative.Any(char.IsControl)
                || Path.IsPathRooted(relative) || relative.Split('/').Any(part => part is "" or "." or "..") || !declared.Add(relative)
                || mode is not (0x124 or 0x16D) || (relative == "dramenex" && mode != 0x16D)
                || length < 0 || length > 512L * 1024 * 1024 || digest is null || !Regex.IsMatch(digest, "^[a-f0-9]{64}$")) // 0o444/0o555
                throw new InvalidDataException("Invalid selected backend file declaration.");
            // checked guards the running sum, which may not exceed 1 GiB.
            declaredBytes = checked(declaredBytes + length);
            if (declaredBytes > 1024L * 1024 * 1024) throw new InvalidDataException("Selected backend size exceeds its limit.");
            foreach (var searchRoot in schema == "dramenex.desktop-component-selection.v2" ? new[] { filesRoot } : new[] { filesRoot, products })
            {
                var candidate = Path.GetFullPath(Path.Combine(searchRoot, relative));
                if (!Within(candidate, searchRoot)) throw new InvalidDataException("Backend file escapes its selected root.");
                MacOsCellLaunchAgent.RequireRegularPath(candidate);
                var info = new FileInfo(candidate);
                // A file is accepted at either its declared mode or the 0755 that extraction
                // leaves; size and hash must already match exactly.
                var current = File.GetUnixFileMode(candidate);
                if (!info.Exists || info.Length != length || Sha256(candidate) != digest
                    || ((int)current != mode && current != (UnixFileMode.OtherExecute | UnixFileMode.OtherRead | UnixFileMode.GroupExecute | UnixFileMode.GroupRead | UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead)))
                    throw new InvalidDataException("Selected backend bytes or extraction mode differ.");
                plannedFiles.Add((candidate, length, digest, (UnixFileMode)mode));
            }
        }
        // The declarations must include the dramenex executable.
        if (!declared.Contains("dramenex")) throw new InvalidDataException("Selected backend executable is missing.");
        // Second pass re-reads every planned file right before any mode changes, so a change since
        // the first pass aborts before chmod.
        foreach (var file in plannedFiles)
        {
            MacOsCellLaunchAgent.RequireRegularPath(file.Path);
            var current = File.GetUnixFileMode(file.Path);
            if (new FileInfo(file.Path).Length != file.Length || Sha256(file.Path) != file.Digest
                || (current != file.Mode && current != (UnixFileMode.OtherExecute | UnixFileMode.OtherRead | UnixFileMode.GroupExecute | UnixFileMode.GroupRead | UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead)))
                throw new InvalidDataException("Selected backend changed before mode restoration.");
        }
        // Files still at 0755 get their declared mode, for example 0755 to 0x16D for dramenex; a
        // file at any third mode aborts.
        foreach (var file in plannedFiles)
        {
            MacOsCellLaunchAgent.RequireRegularPath(file.Path);
            var current = File.GetUnixFileMode(file.Path);
            if (current == (UnixFileMode.OtherExecute | UnixFileMode.OtherRead | UnixFileMode.GroupExecute | UnixFileMode.GroupRead | UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead))
                File.SetUnixFileMode(file.Path, file.Mode);
            else if (current != file.Mode)
                throw new InvalidDataException("Backend mode changed during restoration.");
        }
        // Final strict check: every file must now have exactly its declared mode, size and hash.
        foreach (var file in plannedFiles)
            if (File.GetUnixFileMode(file.Path) != file.Mode || new FileInfo(file.Path).Length != file.Length || Sha256(file.Path) != file.Digest)
                throw new InvalidDataException("Selected backend failed strict post-restoration verification.");
    }

    /// <summary>
    /// Returns the SHA-256 of the DER certificate of the backend selected by the source app, the
    /// value later passed as expectedSigner; the selection schema is not checked here.
    /// </summary>
    static string ReadSelectedBackendSigner(string authenticatedSourceApp)
    {
        var resources = Path.Combine(authenticatedSourceApp, "Contents", "Resources", "desktop-components");
        var selection = Path.Combine(resources, "selection.json");
        MacOsCellLaunchAgent.RequireRegularPath(selection);
        using var document = JsonDocument.Parse(File.ReadAllBytes(selection));
        var digest = document.RootElement.GetProperty("backendManifestSha256").GetString();
        if (digest is null || !Regex.IsMatch(digest, "^[a-f0-9]{64}$"))
            throw new InvalidDataException("Invalid source backend selection.");
        var certificate = Path.Combine(resources, "backend", digest, "signing-certificate.pem");
        MacOsCellLaunchAgent.RequireRegularPath(certificate);
        using var signer = X509Certificate2.CreateFromPem(File.ReadAllText(certificate));
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(signer.RawData));
    }

    /// <summary>
    /// Verifies each copied file individually, without --deep, against the same team requirement
    /// VerifySignedApp uses.
    /// </summary>
    static void VerifyDetachedCode(string directory, MacOsDetachedCore.NativeLibrary[] libraries, string team)
    {
        if (!Regex.IsMatch(team, "^[A-Z0-9]{10}$")) throw new InvalidDataException("Invalid signing team.");
        var requirement = $"anchor apple generic and certificate leaf[subject.OU] = \"{team}\" and certificate leaf[field.1.2.840.113635.100.6.1.13] exists";
        foreach (var name in new[] { "dramenex", "UpdateMac" }.Concat(libraries.Select(library => library.Name)))
            Check(Run("/usr/bin/codesign", ["--verify", "--strict", "-R=" + requirement, Path.Combine(directory, name)], 120));
    }

    /// <summary>
    /// Includes modes, so a file with correct bytes but a different mode than the candidate counts
    /// as a difference.
    /// </summary>
    static void VerifySamePayload(string candidate, string installed)
    {
        var expected = Census(candidate, true);
        var actual = Census(installed, true);
        if (expected.Count != actual.Count || expected.Any(pair => !actual.TryGetValue(pair.Key, out var digest) || pair.Value != digest)) throw new InvalidDataException("Installed payload differs from verified candidate.");
    }
    /// <summary>
    /// Walks the tree with an explicit stack; symlinks, including links to directories, are
    /// recorded as "link:" plus target and not followed. Files map to their hash, prefixed by the
    /// decimal mode when includeModes is set, for example "493:" plus the hash for a 0755 file.
    /// </summary>
    static Dictionary<string, string> Census(string root, bool includeModes = false)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var work = new Stack<string>();
        work.Push(root);
        while (work.TryPop(out var directory))
        {
            foreach (var info in new DirectoryInfo(directory).EnumerateFileSystemInfos())
            {
                var relative = Path.GetRelativePath(root, info.FullName);
                if (info.LinkTarget is { } target) result.Add(relative, "link:" + target);
                else if (info is DirectoryInfo) work.Push(info.FullName);
                else result.Add(relative, (includeModes && !OperatingSystem.IsWindows() ? ((int)File.GetUnixFileMode(info.FullName)) + ":" : "") + Sha256(info.FullName));
            }
        }
        return result;
    }
    /// <summary>
    /// Lowercase hexadecimal SHA-256 of a file's content, the form compared against every recorded
    /// digest.
    /// </summary>
    static string Sha256(string file) { using var stream = File.OpenRead(file); return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream)); }
    /// <summary>
    /// XElement flattens the array, so a plist dict gets a key element followed by its value
    /// element.
    /// </summary>
    static object[] Pair(string key, object value) => [new XElement("key", key), value];
    /// <summary>
    /// The temporary file sits in the target's directory with a random suffix, is set to 0600 on
    /// macOS and then moved over the target, so readers see either the old or the new complete
    /// JSON.
    /// </summary>
    static void AtomicJson(string file, object value) { var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(value, JsonOptions), new System.Text.UTF8Encoding(false)); if (OperatingSystem.IsMacOS()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite); File.Move(temp, file, true); }
    /// <summary>
    /// df -Pk prints POSIX format in 1024-byte blocks, and the fourth field of the last line is the
    /// available space. Example: 52,428,800 available blocks give 53,687,091,200 bytes; fewer than
    /// six fields or a non-numeric value throws.
    /// </summary>
    static void RequireFreeSpace(string path, long needed) { var r = Run("/bin/df", ["-Pk", path]); Check(r); var fields = r.Output.Trim().Split('\n').Last().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries); if (fields.Length < 6 || !long.TryParse(fields[3], out var kilobytes) || checked(kilobytes * 1024) < needed) throw new IOException("Insufficient space for verified update and backup."); }
    /// <summary>
    /// Builds the variables the relaunched app receives, used for the launchd job, for plan
    /// validation in RunCliAsync and for the open arguments. It throws when the origin is not
    /// private, when the install directory no longer resolves from the app root, or when a normal
    /// plan carries smoke settings.
    /// </summary>
    internal static Dictionary<string, string> BuildRestartEnvironment(Plan plan)
    {
        if (!MacOsCellLaunchAgent.IsPrivateOrigin(plan.Origin))
            throw new InvalidDataException("Restart origin is not an owned loopback URL.");
        if (ResolveProductInstallDirectory(plan.AppRoot) != MacOsCellLaunchAgent.CleanPath(plan.InstallDirectory))
            throw new InvalidDataException("Restart product install root is not the selected app resource root.");
        var environment = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["DRAMENEX_HOME_DIR"] = MacOsCellLaunchAgent.CleanPath(plan.Home),
            ["DRAMENEX_INSTALL_DIR"] = plan.InstallDirectory,
            ["LANVEDOR_PGLITE_PACKAGE_DIR"] = Path.Combine(plan.InstallDirectory, "packages", "lanvedor-pglite"),
            ["DRAMENEX_NODE_PATH"] = Path.Combine(plan.InstallDirectory, "runtime", "node", "node"),
            ["ASPNETCORE_URLS"] = plan.Origin
        };
        if (!plan.PackagedUiSmoke)
        {
            if (plan.SmokeWebViewUserDataFolder is not null
                || plan.SmokeDataStoreIdentifier is not null)
                throw new InvalidDataException("Normal update plan contains unexpected smoke settings.");
            return environment;
        }

        // Smoke plans are revalidated here instead of trusting the values stored in plan.json.
        var smoke = ValidatePackagedUiSmokeContext(
            plan.Home,
            plan.Origin,
            plan.SmokeWebViewUserDataFolder,
            plan.SmokeDataStoreIdentifier);
        environment["DRAMENEX_PACKAGED_UI_SMOKE"] = "1";
        environment["DRAMENEX_SERVER_URL"] = plan.Origin;
        environment["WEBVIEW2_USER_DATA_FOLDER"] = smoke.WebViewUserDataFolder;
        environment["DRAMENEX_MACOS_TEST_DATA_STORE_ID"] = smoke.DataStoreIdentifier;
        return environment;
    }

    /// <summary>
    /// Resolves the product install root from the bundle's Contents/Resources/product-install
    /// directory after making the app root absolute.
    /// </summary>
    static string ResolveProductInstallDirectory(string appRoot)
    {
        appRoot = Path.GetFullPath(appRoot);
        var resources = Path.Combine(appRoot, "Contents", "Resources");
        var containingDirectory = Path.Combine(resources, "product-install");
        return ProductRuntimePaths.ResolveInstallRoot(containingDirectory, containingDirectory, "dramenex");
    }

    /// <summary>Resolves a product launch from the replacement app and verifies that an optional
    /// selected backend executable is that same active, digest-owned bundle.</summary>
    internal static InstalledCellPaths ResolveInstalledCellPaths(string appRoot, string selectedBackendExecutable)
    {
        // Two layouts are accepted: the executable may be the canonical product-root dramenex, or
        // backend/<64-hex>/files/dramenex with the same bytes as the canonical one.
        appRoot = Path.GetFullPath(appRoot);
        var resources = Path.Combine(appRoot, "Contents", "Resources");
        var productInstallDirectory = ResolveProductInstallDirectory(appRoot);
        var selectedCell = Path.GetFullPath(selectedBackendExecutable);
        var canonicalCell = ProductRuntimePaths.ResolvePath(productInstallDirectory, "dramenex", true, false);

        if (selectedCell == canonicalCell)
        {
            // A one-payload package publishes every component at the product root. Validate the
            // normalized one-payload component layout before accepting the canonical executable.
            var selectionPath = Path.Combine(resources, "desktop-components", "selection.json");
            MacOsCellLaunchAgent.RequireRegularPath(selectionPath);
            using var selection = JsonDocument.Parse(File.ReadAllBytes(selectionPath));
            if (selection.RootElement.GetProperty("schemaVersion").GetString()
                != "dramenex.desktop-component-selection.v2")
                throw new InvalidDataException("Product-root execution requires the single-payload package layout.");
            var backendDigest = selection.RootElement
                .GetProperty("backendManifestSha256")
                .GetString();
            if (backendDigest is null || !Regex.IsMatch(backendDigest, "^[a-f0-9]{64}$"))
                throw new InvalidDataException("Selected Mac backend manifest digest is invalid.");
            var selectedComponentDirectory = Path.Combine(resources, "desktop-components", "backend", backendDigest);
            foreach (var file in new[] { "component-manifest.json", "component-signature.json", "signing-certificate.pem" })
                MacOsCellLaunchAgent.RequireRegularPath(Path.Combine(selectedComponentDirectory, file));
            // Called for its checks only; the returned library list is discarded.
            MacOsDetachedCore.ReadLibraries(appRoot);
            return new InstalledCellPaths(productInstallDirectory, selectedCell);
        }

        var backendRoot = Path.Combine(resources, "desktop-components", "backend");
        var suppliedBackendRoot = Path.EndsInDirectorySeparator(backendRoot)
            ? backendRoot
            : backendRoot + Path.DirectorySeparatorChar;
        // The prefix test includes the trailing separator, so a sibling directory whose name
        // merely starts with backend does not match.
        if (!selectedCell.StartsWith(suppliedBackendRoot, StringComparison.Ordinal))
            throw new InvalidDataException("Selected Mac cell executable is outside the bundled signed backend root.");
        var relativeSelection = Path.GetRelativePath(backendRoot, selectedCell);
        var selectionParts = relativeSelection.Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);
        // Otherwise the path must be backend/<64-hex>/files/dramenex, and the directory name must
        // equal its manifest's digest.
        if (selectionParts.Length != 3
            || !Regex.IsMatch(selectionParts[0], "^[a-f0-9]{64}$")
            || selectionParts[1] != "files"
            || selectionParts[2] != "dramenex")
            throw new InvalidDataException("Selected Mac cell executable does not have the fixed component layout.");

        // All three component files must exist as regular paths, and the manifest must hash to the
        // directory's own name.
        var componentDirectory = Path.Combine(backendRoot, selectionParts[0]);
        var manifest = Path.Combine(componentDirectory, "component-manifest.json");
        var signature = Path.Combine(componentDirectory, "component-signature.json");
        var certificate = Path.Combine(componentDirectory, "signing-certificate.pem");
        MacOsCellLaunchAgent.RequireRegularPath(manifest);
        MacOsCellLaunchAgent.RequireRegularPath(signature);
        MacOsCellLaunchAgent.RequireRegularPath(certificate);
        MacOsCellLaunchAgent.RequireRegularPath(selectedCell);
        if (Sha256(manifest) != selectionParts[0])
            throw new InvalidDataException("Selected Mac component directory does not match its manifest digest.");
        if (Sha256(selectedCell) != Sha256(canonicalCell))
            throw new InvalidDataException("Selected Mac cell executable differs from the canonical product-root artifact.");

        // The selected executable must be byte-identical to the canonical product-root artifact
        // of the exact active bundle being replaced.
        return new InstalledCellPaths(productInstallDirectory, selectedCell);
    }

    /// <summary>The replacement application is relaunched with the same authenticated runtime
    /// environment that the apply helper was given.</summary>
    internal static string[] BuildRestartOpenArguments(Plan plan)
    {
        // Produces pairs such as --env, DRAMENEX_HOME_DIR=<home>, followed by -a <app root> --args
        // --veloapp-restarted, so open starts that exact bundle with the validated environment.
        var arguments = new List<string>();
        foreach (var (key, value) in BuildRestartEnvironment(plan))
        {
            arguments.Add("--env");
            arguments.Add(key + "=" + value);
        }
        arguments.Add("-a");
        arguments.Add(plan.AppRoot);
        arguments.Add("--args");
        arguments.Add("--veloapp-restarted");
        return arguments.ToArray();
    }

    /// <summary>Packaged UI smoke overrides are inherited from the apply helper by the replacement
    /// application, but never accepted implicitly by a normal update.</summary>
    static PackagedUiSmokeContext CapturePackagedUiSmokeContext(string home, string origin)
    {
        // Any value other than "1" disables smoke mode, and the other smoke variables are then
        // left out of the plan.
        if (Environment.GetEnvironmentVariable("DRAMENEX_PACKAGED_UI_SMOKE") != "1")
            return new PackagedUiSmokeContext(false, null, null);

        // The smoke server URL must equal the already validated origin.
        if (Environment.GetEnvironmentVariable("DRAMENEX_SERVER_URL") != origin)
            throw new InvalidDataException("Packaged UI smoke server URL does not match the validated app origin.");
        var smoke = ValidatePackagedUiSmokeContext(
            home,
            origin,
            Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER"),
            Environment.GetEnvironmentVariable("DRAMENEX_MACOS_TEST_DATA_STORE_ID"));
        return new PackagedUiSmokeContext(
            true,
            smoke.WebViewUserDataFolder,
            smoke.DataStoreIdentifier);
    }

    static ValidatedPackagedUiSmokeContext ValidatePackagedUiSmokeContext(
        string home,
        string origin,
        string? webViewUserDataFolder,
        string? dataStoreIdentifier)
    {
        if (!MacOsCellLaunchAgent.IsPrivateOrigin(origin))
            throw new InvalidDataException("Packaged UI smoke origin is invalid.");

        string profile;
        // A CleanPath failure, including for a missing value, is reported as a non-absolute
        // profile path.
        try { profile = MacOsCellLaunchAgent.CleanPath(webViewUserDataFolder ?? ""); }
        catch { throw new InvalidDataException("Packaged UI smoke WebView profile must be an absolute path."); }
        // Compared ignoring case, so a profile that differs from the home directory only in letter
        // case is still rejected.
        if (string.Equals(MacOsCellLaunchAgent.CleanPath(home), profile, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Packaged UI smoke WebView profile must be separate from DRAMENEX_HOME_DIR.");
        MacOsCellLaunchAgent.RequireRegularPath(profile);

        // The identifier must be 32 lowercase hex digits and not all zeros.
        if (dataStoreIdentifier is null
            || !Regex.IsMatch(dataStoreIdentifier, "^[0-9a-f]{32}$")
            || dataStoreIdentifier.All(character => character == '0'))
            throw new InvalidDataException("Packaged UI smoke data store identifier is invalid.");
        return new ValidatedPackagedUiSmokeContext(profile, dataStoreIdentifier);
    }

    /// <summary>
    /// launchd's EnvironmentVariables dict alternates key and string elements.
    /// </summary>
    static XElement EnvironmentDictionary(Dictionary<string, string> environment) =>
        new("dict", environment.SelectMany(pair => new object[] { new XElement("key", pair.Key), new XElement("string", pair.Value) }));
    /// <summary>
    /// Any non-zero exit, including the 124 for a timeout, becomes a NativeOperationException that
    /// names the tool.
    /// </summary>
    internal static void Check(Result result) { if (result.Code != 0) throw new NativeOperationException(result.Operation, result.Code); }
    /// <summary>
    /// Runs a tool with arguments passed as a list, without a shell, and waits up to
    /// timeoutSeconds, 20 by default.
    /// </summary>
    static Result Run(string executable, string[] args, int timeoutSeconds = 20)
    {
        var startInfo = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in args) startInfo.ArgumentList.Add(argument);
        // DRAMENEX_GUARDIAN_APPLY_ID is never passed to child tools.
        startInfo.Environment.Remove("DRAMENEX_GUARDIAN_APPLY_ID");
        using var process = Process.Start(startInfo) ?? throw new IOException("Native helper could not start.");
        // Both streams are read asynchronously before waiting, so a tool that fills one pipe
        // cannot block while only the other is drained.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(timeoutSeconds * 1000))
        {
            // A tool still running at the timeout is killed and waited for; its output is
            // discarded and 124 is returned.
            process.Kill();
            process.WaitForExit();
            return new Result(124, "", "", Path.GetFileName(executable));
        }
        return new Result(process.ExitCode, output.GetAwaiter().GetResult(), error.GetAwaiter().GetResult(), Path.GetFileName(executable));
    }
    /// <summary>
    /// Raw smoke settings captured at staging; both strings are null when Enabled is false.
    /// </summary>
    sealed record PackagedUiSmokeContext(bool Enabled, string? WebViewUserDataFolder, string? DataStoreIdentifier);
    sealed record ValidatedPackagedUiSmokeContext(string WebViewUserDataFolder, string DataStoreIdentifier);
    /// <summary>
    /// Product install root and the selected cell executable, both confirmed against the same app
    /// bundle by ResolveInstalledCellPaths.
    /// </summary>
    internal sealed record InstalledCellPaths(string InstallDirectory, string CellExecutable);
}
