/*
 * Installs a staged update by relaunching a byte-identical copy of the installed executable as a
 * helper worker. In the running app, StartPreparedUpdate checks the stage, manifest and version,
 * copies the executable and its config into the stage, and starts the helper with its own process
 * id and start time. It then waits for a per-stage named ready event. In the helper, TryRunWorker
 * holds a session-wide mutex, validates its parent, signals ready and waits for the parent to
 * exit. It then backs up the payload, runs the installer silently, checks the new version and
 * restarts the app, restoring the backup on some failures. Outcomes go to result.json in the stage
 * and last-result.json under the update root; CleanupOldStages later deletes stale stages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace UsageWidget {
    /// <summary>
    /// Outcome record parsed by ReadResult; Code holds one of the short result codes that
    /// WriteResult writes.
    /// </summary>
    internal sealed class AutoUpdateInstallResult {
        internal string Version;
        internal string Code;
        internal bool Success;
        internal DateTime TimestampUtc;
    }

    internal static class AutoUpdateInstaller {
        /// <summary>
        /// File name of the helper copy; TryRunWorker refuses to run under any other name, and
        /// RejectRunningHelper finds live helpers by this name without its extension.
        /// </summary>
        private const string WorkerName = "NephyloUpdater.exe";
        /// <summary>
        /// Files backed up before installing and restored on rollback; only the executable and its
        /// config must exist, and absent optional files are recorded as null so a rollback deletes
        /// them.
        /// </summary>
        private static readonly string[] PayloadFiles = {
            "UsageWidget.exe", "UsageWidget.exe.config", "widget.ico", "widget.png", "README.txt", "THIRD-PARTY-NOTICES.txt"
        };
        private static string FixedDataDirectory { get { return SettingsStore.InstallDirectory; } }
        /// <summary>
        /// The only executable location accepted as the installed app; both the app and the helper
        /// compare against it.
        /// </summary>
        private static string FixedExecutable {
            get { return Path.Combine(FixedDataDirectory, "App", "UsageWidget.exe"); }
        }
        /// <summary>
        /// Stages must be direct children of this folder, named by a GUID in "N" format (see
        /// ValidateStage).
        /// </summary>
        private static string UpdateRoot { get { return Path.Combine(FixedDataDirectory, "Updates"); } }
        private static string InstallerMutexName { get { return @"Local\UsageWidget.Install.v1"; } }

        /// <summary>
        /// True only when the running assembly sits at the fixed executable path, no component of
        /// that path is a reparse point, and ValidateExecutable accepts it; any exception yields
        /// false.
        /// </summary>
        internal static bool CanAutoInstall() {
            try {
                string actual = System.Reflection.Assembly.GetExecutingAssembly().Location;
                RejectReparsePath(actual);
                return SamePath(actual, FixedExecutable) && ValidateExecutable(actual) != null;
            } catch { return false; }
        }

        internal static void StartPreparedUpdate(PreparedUpdate update) {
            if (!CanAutoInstall()) throw new InvalidOperationException("Automatic installation requires the installed Nephylo application.");
            if (update == null) throw new ArgumentNullException("update");
            // The stage path is normalised here, and every later path is rebuilt from it rather
            // than taken from the caller.
            string stage = ValidateStage(update.DirectoryPath, UpdateRoot);
            // The caller's manifest and installer paths must equal the canonical paths derived
            // from the stage, so a PreparedUpdate cannot point outside it.
            if (!SamePath(update.ManifestJsonPath, Path.Combine(stage, "update.json"))) throw new InvalidDataException("Invalid update manifest path.");
            AutoUpdateManifest manifest = ReadManifest(stage);
            if (!SamePath(update.InstallerPath, Path.Combine(stage, manifest.FileName))) throw new InvalidDataException("Invalid installer path.");
            Version installed = ValidateExecutable(FixedExecutable);
            if (!manifest.IsNewerThan(installed)) throw new InvalidOperationException("The update is not newer than the installed version.");
            manifest.VerifyInstaller(update.InstallerPath);

            // The helper is the installed executable itself, copied under the worker name; started
            // with --apply-update, the same code takes the TryRunWorker path.
            string helper = Path.Combine(stage, WorkerName);
            RejectReparsePath(helper);
            // Checked before copying so a second helper is never launched while one from this same
            // stage path is still running.
            RejectRunningHelper(helper);
            CopyHelperFile(FixedExecutable, helper);
            string config = FixedExecutable + ".config";
            RejectReparsePath(config);
            CopyHelperFile(config, helper + ".config");
            // The helper must be byte-identical to the installed executable; the worker repeats
            // this comparison against the fixed executable before doing anything.
            if (!string.Equals(Digest(FixedExecutable), Digest(helper), StringComparison.Ordinal)) throw new IOException("Updater copy verification failed.");

            // The process id and its UTC start ticks are passed together, because an id alone can
            // be reused by a later process; ValidateParent checks both.
            using (System.Diagnostics.Process expected = System.Diagnostics.Process.GetCurrentProcess())
            using (System.Threading.EventWaitHandle ready = new System.Threading.EventWaitHandle(
                   false, System.Threading.EventResetMode.ManualReset, ReadyEvent(stage))) {
                // The manual-reset event is named per stage and may still be set from an earlier
                // attempt, so it is cleared before the helper starts.
                ready.Reset();
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(helper,
                    "--apply-update " + expected.Id.ToString(CultureInfo.InvariantCulture) + " " +
                    expected.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture)) {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    WorkingDirectory = stage
                };
                using (System.Diagnostics.Process child = System.Diagnostics.Process.Start(startInfo)) {
                    if (child == null) throw new IOException("Updater could not be started.");
                    // The helper sets the event only after its own checks pass, so a timeout after
                    // 8 seconds, or a helper that has already exited, means the update was not
                    // accepted and the app keeps running.
                    if (!ready.WaitOne(TimeSpan.FromSeconds(8)) || child.HasExited) throw new IOException("Updater did not become ready. Nephylo will remain open.");
                }
            }
        }

        /// <summary>
        /// Returns false only when "--apply-update" is absent; every other path, including
        /// malformed arguments and failed installs, returns true.
        /// </summary>
        internal static bool TryRunWorker(string[] args) {
            if (args == null || Array.IndexOf(args, "--apply-update") < 0) return false;
            int parentPid;
            long parentStartTicks;
            // Requires exactly three arguments in a fixed order; NumberStyles.None rejects signs
            // and whitespace, so "-5" or " 12" fail and the call ends without doing anything.
            if (args.Length != 3 || args[0] != "--apply-update" ||
                !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out parentPid) ||
                !long.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out parentStartTicks) ||
                parentPid <= 0 || parentStartTicks <= 0) return true;

            // These flags record how far the install got, so the catch block can choose between
            // restore, restart and result code.
            string stagePath = null;
            AutoUpdateManifest manifest = null;
            bool parentExited = false;
            bool rollbackStarted = false;
            bool installerBusy = false;
            bool rollbackFailed = false;
            bool rollbackPreservedNewer = false;
            bool restartReported = false;
            Version originalVersion = null;
            bool installerStarted = false;
            int installerExit = -1;
            Dictionary<string, string> backup = null;
            try {
                string selfPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // The worker must run as the helper copy inside a stage, never as the installed
                // executable.
                if (Path.GetFileName(selfPath) != WorkerName) throw new InvalidDataException("Invalid updater executable.");
                string stage = ValidateStage(Path.GetDirectoryName(selfPath), UpdateRoot);
                stagePath = stage;
                RejectReparsePath(selfPath);
                RejectReparsePath(FixedExecutable);
                manifest = ReadManifest(stage);
                string installerPath = Path.Combine(stage, manifest.FileName);
                manifest.VerifyInstaller(installerPath);
                // The same name is taken by CleanupOldStages, so only one worker runs at a time
                // and cleanup skips while a worker holds it.
                using (System.Threading.Mutex mutex = new System.Threading.Mutex(false, @"Local\UsageWidget.AutoUpdate.v1")) {
                    bool mutexOwned = false;
                    try {
                        // Non-blocking attempt; an abandoned mutex means its last owner died, and
                        // ownership then passes to this thread.
                        try { mutexOwned = mutex.WaitOne(0); }
                        catch (System.Threading.AbandonedMutexException) { mutexOwned = true; }
                        if (!mutexOwned) throw new IOException("An update is already running.");
                        // GetProcessById throws if the parent has already gone; the catch block
                        // then writes install-failed without a restart, because parentExited is
                        // still false.
                        using (System.Diagnostics.Process parent = System.Diagnostics.Process.GetProcessById(parentPid)) {
                            ValidateParent(parent, parentStartTicks, FixedExecutable);
                            if (!string.Equals(Digest(selfPath), Digest(FixedExecutable), StringComparison.Ordinal)) throw new InvalidDataException("Updater identity did not match its parent.");
                            if (!manifest.IsNewerThan(ValidateExecutable(FixedExecutable))) throw new InvalidDataException("Update would not advance the installed version.");
                            // Signalled only after the parent, digest and version checks pass,
                            // which is what releases the app's 8-second wait.
                            using (System.Threading.EventWaitHandle ready = System.Threading.EventWaitHandle.OpenExisting(ReadyEvent(stage))) { ready.Set(); }
                            // Waits up to two minutes for the app to close; if it stays open,
                            // nothing is installed and the mutex is released by the finally block
                            // on return.
                            if (!parent.WaitForExit(120000)) {
                                WriteResult(stage, manifest.VersionText, false, "parent-still-running");
                                return true;
                            }
                            parentExited = true;
                        }

                        RejectReparsePath(installerPath);
                        // The installer stays open with read-only sharing, so it cannot be written
                        // or deleted between this second verification and its launch.
                        using (FileStream installerLock = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                            manifest.VerifyInstaller(installerPath);
                            // The installer reservation is held while the version is read and the
                            // payload is backed up, and it is released before the installer
                            // starts.
                            using (InstallerReservation install = TryReserveInstaller()) {
                                if (install == null) {
                                    installerBusy = true;
                                    throw new IOException("Another installer is active.");
                                }
                                originalVersion = ValidateExecutable(FixedExecutable);
                                // If the installed version already reaches the manifest version,
                                // nothing is backed up or run and the app is restarted.
                                if (originalVersion >= manifest.Version) { RecordInstalledAndRestart(stage, manifest.VersionText, "already-installed"); return true; }
                                // The backup lives in stage\previous; rollbackStarted marks it as
                                // complete enough for RestorePayload.
                                backup = BackupPayload(stage, Path.GetDirectoryName(FixedExecutable));
                                rollbackStarted = true;
                            }
                            using (System.Diagnostics.Process child = System.Diagnostics.Process.Start(
                                CreateInstallerStartInfo(installerPath, Path.Combine(stage, "setup.log")))) {
                                if (child == null) throw new IOException("Installer could not be started.");
                                installerStarted = true;
                                // After ten minutes the installer may still be running, so
                                // installerBusy is set and this return bypasses the catch block,
                                // leaving files alone and the app unstarted.
                                if (!child.WaitForExit(600000)) {
                                    installerBusy = true;
                                    WriteResult(stage, manifest.VersionText, false, "installer-timeout");
                                    return true;
                                }
                                installerExit = child.ExitCode;
                            }
                            // A non-zero exit reaches the catch block with installerStarted and
                            // installerExit set, where ShouldRollbackPayload judges the code.
                            if (installerExit != 0) throw new IOException("Installer returned an unsuccessful exit code.");
                            using (InstallerReservation install = TryReserveInstaller()) {
                                if (install == null) {
                                    installerBusy = true;
                                    throw new IOException("Another installer is active.");
                                }
                                // The installed assembly version must equal the manifest version
                                // exactly, not merely be newer.
                                if (ValidateExecutable(FixedExecutable) != manifest.Version) throw new InvalidDataException("Installed version did not match the signed release.");
                                RecordInstalledAndRestart(stage, manifest.VersionText, "installed");
                            }
                        }
                    } finally {
                        // ReleaseMutex is only legal for the owner, hence the guard.
                        if (mutexOwned) mutex.ReleaseMutex();
                    }
                }
            } catch {
                // A rollback is tried only when a backup exists and no installer is known to be
                // active.
                if (rollbackStarted && !installerBusy) {
                    try {
                        using (InstallerReservation install = TryReserveInstaller()) {
                            if (install == null) installerBusy = true;
                            else {
                            Version current = null;
                            // An unreadable or invalid executable leaves current null, which
                            // disables the newer-version check below.
                            try { current = ValidateExecutable(FixedExecutable); } catch { }
                            rollbackPreservedNewer = current != null && originalVersion != null && current > originalVersion &&
                                (!ShouldRollbackPayload(installerStarted, installerExit) || current > manifest.Version);
                            if (!rollbackPreservedNewer && ShouldRollbackPayload(installerStarted, installerExit)) {
                                RestorePayload(stagePath, Path.GetDirectoryName(FixedExecutable), backup);
                            }
                            // restartReported is set even if the restart fails, so the result
                            // written here is not overwritten below.
                            WriteResult(stagePath, manifest == null ? "" : manifest.VersionText, false,
                                rollbackPreservedNewer ? "newer-installation-preserved" : "install-failed");
                                restartReported = true;
                                try { RestartInstalled(); } catch { }
                            }
                        }
                    } catch { rollbackFailed = true; }
                }
                // Writes one code with the precedence another-installer-running, rollback-failed,
                // newer-installation-preserved, then install-failed; an empty version is used when
                // the manifest was never read.
                if (stagePath != null && !restartReported) WriteResult(stagePath, manifest == null ? "" : manifest.VersionText, false,
                    installerBusy ? "another-installer-running" : rollbackFailed ? "rollback-failed" :
                    rollbackPreservedNewer ? "newer-installation-preserved" : "install-failed");
                // After a failure that came once the app had closed but before any backup was
                // made, the app is restarted, provided no installer holds the reservation.
                if (parentExited && !rollbackStarted && !installerBusy && !rollbackFailed) {
                    try { using (InstallerReservation install = TryReserveInstaller()) { if (install != null) RestartInstalled(); } } catch { }
                }
            }
            return true;
        }

        /// <summary>
        /// The log path is placed inside quotes in the argument string, so a quote in either path
        /// would end that quoting early; such paths are refused.
        /// </summary>
        internal static System.Diagnostics.ProcessStartInfo CreateInstallerStartInfo(string installer, string log) {
            if (installer.IndexOf('"') >= 0 || log.IndexOf('"') >= 0) throw new InvalidDataException("Invalid installer path.");
            return new System.Diagnostics.ProcessStartInfo(installer,
                "/SP- /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCLOSEAPPLICATIONS /NOFORCECLOSEAPPLICATIONS /NORESTARTAPPLICATIONS /LOG=\"" + log + "\"") {
                UseShellExecute = false, CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(installer)
            };
        }

        /// <summary>
        /// Owns a named mutex acquired by TryReserveInstaller; Dispose releases and disposes it
        /// once, and later calls do nothing.
        /// </summary>
        internal sealed class InstallerReservation : IDisposable {
            private System.Threading.Mutex mutex;
            internal InstallerReservation(System.Threading.Mutex value) { mutex = value; }
            public void Dispose() {
                if (mutex == null) return;
                try { mutex.ReleaseMutex(); } finally { mutex.Dispose(); mutex = null; }
            }
        }

        /// <summary>
        /// Succeeds only when this call creates the named mutex and so owns it; any other open
        /// handle to that name, owned or not, makes it return null without waiting.
        /// </summary>
        internal static InstallerReservation TryReserveInstaller() {
            bool created;
            System.Threading.Mutex mutex = new System.Threading.Mutex(true, InstallerMutexName, out created);
            if (created) return new InstallerReservation(mutex);
            mutex.Dispose();
            return null;
        }

        /// <summary>
        /// Restoring applies only after the installer actually started; exit codes 1, 2, 3, 7 and 8
        /// keep the current files, and any other code, 0 included, allows a restore.
        /// </summary>
        internal static bool ShouldRollbackPayload(bool installerStarted, int exitCode) {
            return installerStarted && exitCode != 1 && exitCode != 2 && exitCode != 3 && exitCode != 7 && exitCode != 8;
        }

        /// <summary>
        /// The parent must still be alive, must not be this process, must have the exact start
        /// ticks passed on the command line, and must run the installed executable. Reading
        /// MainModule can throw, and that exception passes to the caller.
        /// </summary>
        internal static void ValidateParent(System.Diagnostics.Process parent, long startTicks, string installedExecutable) {
            if (parent.HasExited || parent.Id == System.Diagnostics.Process.GetCurrentProcess().Id ||
                parent.StartTime.ToUniversalTime().Ticks != startTicks || !SamePath(parent.MainModule.FileName, installedExecutable))
                throw new InvalidDataException("Updater parent identity was invalid.");
        }

        /// <summary>
        /// installation-complete is written first so a record exists even if the restart never
        /// returns; it is then replaced by readyCode with success, or by startup-failed.
        /// </summary>
        private static void RecordInstalledAndRestart(string stage, string version, string readyCode) {
            WriteResult(stage, version, false, "installation-complete");
            try { RestartInstalled(); WriteResult(stage, version, true, readyCode); }
            catch { WriteResult(stage, version, false, "startup-failed"); }
        }

        internal static void RestartInstalled() {
            RejectReparsePath(FixedExecutable);
            // 1.25.8 pioneers startup confirmation; older builds follow the proven old restart path.
            if (ValidateExecutable(FixedExecutable) >= new Version(1, 25, 8, 0)) {
                // The newer executable path waits up to 75 seconds for WidgetStartup to confirm
                // readiness; the older path only launches the process and returns.
                TimeSpan timeout = TimeSpan.FromSeconds(75);
                if (!WidgetStartup.RestartInstalledAndWait(FixedExecutable, timeout))
                    throw new IOException("Nephylo did not confirm startup readiness.");
            } else {
                using (System.Diagnostics.Process child = System.Diagnostics.Process.Start(
                       new System.Diagnostics.ProcessStartInfo(FixedExecutable) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(FixedExecutable) })) {
                    if (child == null) throw new IOException("Nephylo could not be restarted.");
                }
            }
        }

        /// <summary>
        /// The manifest must be between 1 byte and MaximumManifestBytes long; the decoder throws on
        /// invalid UTF-8 instead of substituting characters.
        /// </summary>
        private static AutoUpdateManifest ReadManifest(string stage) {
            string path = Path.Combine(stage, "update.json");
            RejectReparsePath(path);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (stream.Length < 1 || stream.Length > AutoUpdateManifest.MaximumManifestBytes) throw new InvalidDataException("Invalid update manifest size.");
                using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true))) return AutoUpdateManifest.ParseAndVerify(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Returns the normalised stage path. Example: root C:\D\Updates accepts
        /// C:\D\Updates\&lt;32 hex digits&gt;\ after trimming the trailing separator, but rejects
        /// C:\D\Updates\x\&lt;guid&gt; (wrong parent) and hyphenated GUID names (not "N" format).
        /// </summary>
        internal static string ValidateStage(string stage, string root) {
            if (string.IsNullOrEmpty(stage) || string.IsNullOrEmpty(root)) throw new InvalidDataException("Missing update staging path.");
            string full = Path.GetFullPath(stage).TrimEnd(Path.DirectorySeparatorChar);
            string expectedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            Guid ignored;
            if (!SamePath(Path.GetDirectoryName(full), expectedRoot) || !Guid.TryParseExact(Path.GetFileName(full), "N", out ignored))
                throw new InvalidDataException("Update stage is not an owned directory.");
            RejectReparsePath(full);
            if (!Directory.Exists(full)) throw new DirectoryNotFoundException("Update stage is missing.");
            return full;
        }

        /// <summary>
        /// Copies each payload file into stage\previous and returns name to Base64 SHA-256, with
        /// null for absent optional files. The backup folder must not exist yet, so an earlier
        /// backup is never overwritten. Files over 64 MiB are refused, and each copy must match its
        /// source digest.
        /// </summary>
        internal static Dictionary<string, string> BackupPayload(string stage, string app) {
            RejectReparsePath(stage); RejectReparsePath(app);
            string backup = Path.Combine(stage, "previous");
            RejectReparsePath(backup);
            if (Directory.Exists(backup)) throw new IOException("Update backup already exists.");
            Directory.CreateDirectory(backup);
            Dictionary<string, string> original = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string name in PayloadFiles) {
                string source = Path.Combine(app, name), destination = Path.Combine(backup, name);
                RejectReparsePath(source);
                if (Directory.Exists(source)) throw new InvalidDataException("A payload path is not a file.");
                if (!File.Exists(source)) {
                    if (name == "UsageWidget.exe" || name == "UsageWidget.exe.config") throw new InvalidDataException("Required installed file is missing.");
                    original.Add(name, null);
                    continue;
                }
                if (new FileInfo(source).Length > 67108864L) throw new InvalidDataException("Installed payload file is too large.");
                File.Copy(source, destination, false);
                string digest = Digest(source);
                if (digest != Digest(destination)) throw new IOException("Backup verification failed.");
                original.Add(name, digest);
            }
            return original;
        }

        /// <summary>
        /// Every payload name must appear in the map; null entries delete the installed file. The
        /// backup's digest is rechecked first, and files already matching are skipped.
        /// </summary>
        internal static void RestorePayload(string stage, string app, Dictionary<string, string> originals) {
            RejectReparsePath(stage); RejectReparsePath(app);
            foreach (string name in PayloadFiles) {
                if (originals == null || !originals.ContainsKey(name)) throw new InvalidDataException("Incomplete update backup.");
                string expected = originals[name];
                string target = Path.Combine(app, name), backup = Path.Combine(stage, "previous", name);
                RejectReparsePath(target); RejectReparsePath(backup);
                if (expected == null) { if (File.Exists(target)) File.Delete(target); continue; }
                if (Digest(backup) != expected) throw new InvalidDataException("Update backup was changed.");
                if (File.Exists(target) && Digest(target) == expected) continue;
                // The temporary copy sits in the app folder itself so Replace or Move swaps it
                // into place on the same volume; the finally block removes it if the swap did not
                // happen.
                string temp = Path.Combine(app, ".update-restore-" + Guid.NewGuid().ToString("N"));
                try {
                    File.Copy(backup, temp, false);
                    if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
                    if (Digest(target) != expected) throw new IOException("Restored update file failed verification.");
                } finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }

        /// <summary>
        /// Reads the assembly name without loading the file; the assembly name, product name and a
        /// non-null assembly version must all match, and the assembly version, not the file
        /// version, is returned.
        /// </summary>
        internal static Version ValidateExecutable(string path) {
            RejectReparsePath(path);
            System.Reflection.AssemblyName name = System.Reflection.AssemblyName.GetAssemblyName(path);
            System.Diagnostics.FileVersionInfo info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            if (name.Name != "UsageWidget" || info.ProductName != "Nephylo" || name.Version == null) throw new InvalidDataException("Installed Nephylo identity is invalid.");
            return name.Version;
        }

        internal static AutoUpdateInstallResult ReadLastResult() {
            return ReadResult(Path.Combine(UpdateRoot, "last-result.json"));
        }

        /// <summary>
        /// The out flag reports creation of the named mutex; when a worker already has it open,
        /// cleanup returns at once. All errors are ignored.
        /// </summary>
        internal static void CleanupOldStages() {
            try {
                bool owned; using (System.Threading.Mutex mutex = new System.Threading.Mutex(true, @"Local\UsageWidget.AutoUpdate.v1", out owned)) {
                    if (!owned) return; try { CleanupOldStages(UpdateRoot, DateTime.UtcNow); } finally { mutex.ReleaseMutex(); } }
            } catch { }
        }
        /// <summary>
        /// Deletes a stage only when every check passes; any exception inside the loop skips that
        /// stage.
        /// </summary>
        internal static void CleanupOldStages(string root, DateTime utcNow) {
            if (!Directory.Exists(root)) return;
            RejectReparsePath(root);
            int inspected = 0;
            foreach (string directory in Directory.EnumerateDirectories(root)) {
                // At most 64 directories are examined per call, whether or not they are deleted.
                if (++inspected > 64) break;
                try {
                    string stage = ValidateStage(directory, root);
                    // Example: with utcNow on the 10th, a stage last written on the 5th is later
                    // than the 3rd and is kept.
                    if (Directory.GetLastWriteTimeUtc(stage) > utcNow.AddDays(-7)) continue;
                    RejectRunningHelper(Path.Combine(stage, WorkerName));
                    AutoUpdateInstallResult result = ReadResult(Path.Combine(stage, "result.json"));
                    // Stages recording other codes, such as installer-timeout or rollback-failed,
                    // are kept.
                    if (result != null && result.Code != "installed" && result.Code != "already-installed" &&
                        result.Code != "install-failed" && result.Code != "parent-still-running" && result.Code != "restart-failed") continue;
                    string[] dirs = Directory.GetDirectories(stage);
                    // The only subfolder allowed is the backup folder "previous".
                    if ((dirs.Length > 1) || (dirs.Length == 1 && Path.GetFileName(dirs[0]) != "previous")) continue;
                    // A stage without a result is deleted only if it has no subfolder and no
                    // helper executable.
                    if (result == null && (dirs.Length != 0 || File.Exists(Path.Combine(stage, WorkerName)))) continue;
                    List<string> files = new List<string>(Directory.GetFiles(stage));
                    bool allowed = files.Count <= 12;
                    foreach (string file in files) {
                        RejectReparsePath(file);
                        string name = Path.GetFileName(file);
                        // Anchored match: "Nephylo-Setup-1.25.8.exe" passes, while
                        // "Nephylo-Setup-1.2.exe" or a name with a trailing suffix does not.
                        if (name != WorkerName && name != "NephyloUpdater.exe.config" && name != "update.json" && name != "result.json" && name != "setup.log" &&
                            !System.Text.RegularExpressions.Regex.IsMatch(name, @"\ANephylo-Setup-[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}\.exe\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)) allowed = false;
                    }
                    if (dirs.Length == 1) {
                        string previous = dirs[0]; RejectReparsePath(previous);
                        if (Directory.GetDirectories(previous).Length != 0) allowed = false;
                        foreach (string file in Directory.GetFiles(previous)) {
                            RejectReparsePath(file);
                            if (Array.IndexOf(PayloadFiles, Path.GetFileName(file)) < 0) allowed = false;
                            files.Add(file);
                        }
                    }
                    if (!allowed) continue;
                    // Non-recursive deletes make the call throw, and the stage stay, if anything
                    // appeared after the listing.
                    foreach (string file in files) File.Delete(file);
                    if (dirs.Length == 1) Directory.Delete(dirs[0], false);
                    Directory.Delete(stage, false);
                } catch { }
            }
        }

        /// <summary>
        /// Returns null for a missing file, a file over 2048 bytes, a wrong key or type, overlong
        /// strings, a timestamp that is not round-trip UTC, or any exception.
        /// </summary>
        internal static AutoUpdateInstallResult ReadResult(string path) {
            try {
                RejectReparsePath(path);
                if (!File.Exists(path) || new FileInfo(path).Length > 2048) return null;
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 2048, RecursionLimit = 3 };
                Dictionary<string, object> values = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
                object version, code, success, timestampObj;
                if (!values.TryGetValue("version", out version) || !values.TryGetValue("code", out code) ||
                    !values.TryGetValue("success", out success) || !values.TryGetValue("timestampUtc", out timestampObj) ||
                    !(version is string) || !(code is string) || !(success is bool) || !(timestampObj is string) ||
                    ((string)version).Length > 40 || ((string)code).Length > 60) return null;
                DateTime timestamp;
                // With RoundtripKind, a "Z" suffix yields Utc while an offset yields Local, which
                // is rejected.
                if (!DateTime.TryParseExact((string)timestampObj, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out timestamp) ||
                    timestamp.Kind != DateTimeKind.Utc) return null;
                return new AutoUpdateInstallResult { Version = (string)version, Code = (string)code, Success = (bool)success, TimestampUtc = timestamp };
            } catch { return null; }
        }

        /// <summary>
        /// Writes the same JSON to the stage and to the root; failures are swallowed, so a missing
        /// result file is possible.
        /// </summary>
        private static void WriteResult(string stage, string version, bool success, string code) {
            try {
                ValidateStage(stage, UpdateRoot);
                string json = new JavaScriptSerializer().Serialize(new {
                    version = version, code = code, success = success, timestampUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                });
                WriteResultFile(Path.Combine(stage, "result.json"), json);
                WriteResultFile(Path.Combine(UpdateRoot, "last-result.json"), json);
            } catch { }
        }
        /// <summary>
        /// The JSON is written to a uniquely named sibling first, then swapped in, so a reader
        /// never sees a half-written file.
        /// </summary>
        private static void WriteResultFile(string target, string json) {
            RejectReparsePath(target);
            string temp = target + "." + Guid.NewGuid().ToString("N");
            try {
                File.WriteAllText(temp, json, new UTF8Encoding(false));
                if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Both processes derive the name from the stage's GUID folder, so each stage has its own
        /// event in the session namespace.
        /// </summary>
        private static string ReadyEvent(string stage) { return @"Local\UsageWidget.Update.Ready." + Path.GetFileName(stage); }
        /// <summary>
        /// An existing destination is never overwritten; it is accepted only when its digest equals
        /// the source's.
        /// </summary>
        private static void CopyHelperFile(string source, string destination) {
            RejectReparsePath(source); RejectReparsePath(destination);
            if (File.Exists(destination)) {
                if (Digest(source) != Digest(destination)) throw new InvalidDataException("Existing updater helper did not match this installation.");
            } else {
                File.Copy(source, destination, false);
            }
        }
        /// <summary>
        /// If a helper's path cannot be read, the update stops instead of assuming the process is
        /// unrelated.
        /// </summary>
        private static void RejectRunningHelper(string helper) {
            foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(WorkerName))) {
                using (process) {
                    if (process.HasExited) continue;
                    try { if (SamePath(process.MainModule.FileName, helper)) throw new IOException("This update helper is already running."); }
                    catch (System.ComponentModel.Win32Exception) { throw new IOException("An update helper could not be checked."); }
                }
            }
        }

        /// <summary>
        /// Compares full, case-insensitive paths with trailing separators removed; null or empty
        /// input is never equal. Links are not resolved here.
        /// </summary>
        private static bool SamePath(string left, string right) {
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right)) return false;
            string a = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar);
            string b = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar);
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Walks from the full path up to the drive root, checking only components that exist; for
        /// C:\a\b it checks C:\a\b, C:\a, then C:\.
        /// </summary>
        internal static void RejectReparsePath(string path) {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current)) {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Update path contains a symbolic link or junction.");
                string parent = Path.GetDirectoryName(current);
                if (string.Equals(parent, current, StringComparison.OrdinalIgnoreCase)) break;
                current = parent;
            }
        }
        /// <summary>
        /// Base64 SHA-256 of the file's contents, compared with ordinal equality by callers.
        /// </summary>
        private static string Digest(string path) {
            using (SHA256 sha256 = SHA256.Create()) using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return Convert.ToBase64String(sha256.ComputeHash(stream));
        }
    }

    /// <summary>
    /// Last attempted update version and time, stored as update-attempt.json in the data directory.
    /// </summary>
    internal sealed class AutoUpdateAttempt {
        public string Version { get; set; }
        public DateTime AttemptUtc { get; set; }

        /// <summary>
        /// Example: at 12:00, an attempt for the same version at 09:00 cools down; one 25 hours
        /// earlier, or at 12:10 beyond the 5-minute clock tolerance, does not.
        /// </summary>
        internal bool IsCoolingDown(string version, DateTime now) {
            return Version == version && AttemptUtc <= now.AddMinutes(5) && AttemptUtc > now.AddHours(-24);
        }

        /// <summary>
        /// A missing, oversized (above 4096 bytes) or unreadable file yields an empty attempt,
        /// whose default time never counts as cooling down.
        /// </summary>
        internal static AutoUpdateAttempt Load() {
            try {
                string path = Path.Combine(SettingsStore.DataDirectory, "update-attempt.json");
                if (!File.Exists(path) || new FileInfo(path).Length > 4096) return new AutoUpdateAttempt();
                return new JavaScriptSerializer().Deserialize<AutoUpdateAttempt>(File.ReadAllText(path, Encoding.UTF8)) ?? new AutoUpdateAttempt();
            } catch { return new AutoUpdateAttempt(); }
        }

        /// <summary>
        /// Written to a temporary file and swapped in, so a failed write leaves the previous record
        /// intact.
        /// </summary>
        internal void Save() {
            Directory.CreateDirectory(SettingsStore.DataDirectory);
            string path = Path.Combine(SettingsStore.DataDirectory, "update-attempt.json");
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllText(temp, new JavaScriptSerializer().Serialize(this), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
