/*
 * Prepares a per-user data directory and, on first run, migrates an allowlisted set of files into
 * it from an older directory. A named mutex keyed on the destination path serializes runs.
 * InitializeLocked then either verifies an existing directory's marker file, or copies files into
 * a randomly named stage directory beside the destination and renames the stage into place in one
 * move. Each path it touches is checked for reparse points and compared with its handle-resolved
 * physical path, and the legacy listing is taken before and after copying so that concurrent
 * changes abort the run. Derived caches that fail to parse are left in place and counted in a
 * notice file, which ReadRecoveryNotice turns into a message and AcknowledgeRecoveryNotice
 * deletes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace UsageWidget
{
    public static class WidgetDataProfile
    {
        /// <summary>
        /// The marker is written last into the stage, and ValidateMarker requires the exact bytes
        /// of MarkerContents, so a directory without it is never treated as initialized.
        /// </summary>
        internal const string MarkerName = ".profile-version";
        internal const string MarkerContents = "Evvatra profile 1\n";
        internal const string RecoveryNoticeName = ".profile-recovery";
        /// <summary>
        /// Caps both the number of migrated names in FindFiles and the database count accepted from
        /// a notice file.
        /// </summary>
        const int MaximumFiles = 256;
        /// <summary>
        /// 160 MiB, which is 167,772,160 bytes, summed over copied files only; skipped recoverable
        /// files do not count. The tools executable alone may use 128 MiB of it.
        /// </summary>
        const long MaximumCohortBytes = 160 * 1024 * 1024;

        public static string DataDirectory
        {
            get
            {
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // A missing or relative profile path aborts instead of resolving the data
                // directory against the current directory.
                if (String.IsNullOrWhiteSpace(profile) || !Path.IsPathRooted(profile)) throw Failure("InvalidLocation");
                return Path.Combine(profile, ".evvatra");
            }
        }
        public static string LegacyInstallationDirectory
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UsageWidget");
            }
        }

        public static void Initialize()
        {
            // Passes no callback, so nothing runs between taking the inventory and copying.
            InitializeForTests(DataDirectory, LegacyInstallationDirectory, ResolvePhysicalPath, null);
        }
        public static string ReadRecoveryNotice(bool english = false)
        {
            return ReadRecoveryNoticeFrom(DataDirectory, english);
        }
        /// <summary>
        /// Any failure, including a missing file, a reparse point or a malformed body, yields null,
        /// so callers only ever show a message or nothing.
        /// </summary>
        internal static string ReadRecoveryNoticeFrom(string directory, bool english = false)
        {
            try
            {
                string path = Path.Combine(directory, RecoveryNoticeName);
                ValidateNoReparse(path);
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (stream.Length == 0 || stream.Length > 128) return null;
                    string[] lines;
                    using (var reader = new StreamReader(stream, new UTF8Encoding(false, true))) lines = reader.ReadToEnd().Split('\n');
                    int databases, metadata;
                    // The body must be a header line, two counts and a trailing newline, so Split
                    // gives four parts with an empty last one. For example, counts 2 and 1 pass; 0
                    // and 0 return null because there is nothing to report. The metadata count is
                    // at most 1 because only one journal file is recoverable.
                    if (lines.Length != 4 || lines[0] != "Evvatra recovery 1" || lines[3] != "" || !Int32.TryParse(lines[1], out databases) || !Int32.TryParse(lines[2], out metadata) || databases < 0 || databases > MaximumFiles || metadata < 0 || metadata > 1 || databases + metadata == 0) return null;
                    // A lost journal takes precedence: if both counts are nonzero, only the
                    // history message is returned.
                    if (metadata != 0)
                        return english
                            ? "Some saved history could not be read, so new history will start here. The original files are preserved in the previous settings folder. Service connections were migrated safely. Contact Evvatra support to recover the previous history."
                            : "일부 사용 이력을 읽을 수 없어 새 이력 기록을 시작합니다. 원본은 이전 설정 폴더에 보존되어 있으며, 서비스 연결 정보는 안전하게 이전했습니다. 이전 이력 복구가 필요하면 Evvatra 지원에 문의해 주세요.";
                    return english
                        ? "Some saved usage or update cache could not be read. Usage will refresh automatically; if Claude Code needs reconnection, open service settings. Service connections were migrated safely, and the original files are preserved in the previous settings folder."
                        : "일부 사용량 또는 업데이트 캐시를 읽을 수 없어 자동 조회로 다시 가져옵니다. Claude Code 재연결이 필요하면 서비스 설정을 열어 주세요. 서비스 연결 정보는 안전하게 이전했으며 원본은 이전 설정 폴더에 보존했습니다.";
                }
            }
            catch { return null; }
        }
        public static void AcknowledgeRecoveryNotice()
        {
            AcknowledgeRecoveryNoticeAt(DataDirectory);
        }
        internal static void AcknowledgeRecoveryNoticeAt(string directory)
        {
            // The reparse check on the path and its ancestors throws rather than deleting through
            // a link; a missing notice is not an error.
            string path = Path.Combine(directory, RecoveryNoticeName);
            ValidateNoReparse(path);
            if (File.Exists(path)) File.Delete(path);
        }
        /// <summary>
        /// Core entry point with an injectable path resolver and a callback that runs before each
        /// file copy. Only ProfileInitializationException, or exceptions of types not in the list
        /// below, leave this method.
        /// </summary>
        internal static void InitializeForTests(string destination, string legacy, Func<string, string> resolvePhysicalPath, Action<string> beforeCopy)
        {
                try
                {
                destination = Normalize(destination);
                legacy = Normalize(legacy);
                // Same or nested directories are refused, because the stage and the final move
                // would otherwise land inside the source. For example, a legacy directory one
                // level under the destination makes IsBelow true, so the run fails with
                // InvalidLocation.
                if (String.Equals(destination, legacy, StringComparison.OrdinalIgnoreCase) || IsBelow(destination, legacy) || IsBelow(legacy, destination)) throw Failure("InvalidLocation");
                string lockName;
                using (SHA256 hash = SHA256.Create())
                    lockName = "Local\\Evvatra.Profile.v1." + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(destination.ToUpperInvariant()))).Replace("-", "");
                using (var mutex = new Mutex(false, lockName))
                {
                    bool locked = false;
                    // Waits up to 20 seconds. An abandoned mutex still grants ownership, so a
                    // crashed holder does not block later runs; its stage directory has a
                    // different random name.
                    try { try { locked = mutex.WaitOne(TimeSpan.FromSeconds(20)); } catch (AbandonedMutexException) { locked = true; }
                        if (!locked) throw Failure("ProfileBusy");
                        InitializeLocked(destination, legacy, resolvePhysicalPath ?? ResolvePhysicalPath, beforeCopy);
                    }
                    finally { if (locked) mutex.ReleaseMutex(); }
                }
                }
                catch (ProfileInitializationException) { throw; }
                catch (Exception exception)
                {
                    // Unexpected evidence should stop startup rather than fall through
                    // and create empty defaults in the real user directory.
                    if (exception is IOException || exception is UnauthorizedAccessException || exception is System.Security.SecurityException || exception is ArgumentException || exception is NotSupportedException)
                        throw Failure("MigrationFailed");
                    // Exception types outside that list propagate unchanged.
                    throw;
                }
        }

        private static void InitializeLocked(string destination, string legacy, Func<string, string> resolve, Action<string> beforeCopy)
        {
            ValidateUnredirected(destination, resolve, "UnsafeProfilePath");
            FileAttributes attributes;
            // The final move creates the destination in a single step, so an existing directory
            // means migration already finished and only its marker is checked. A file at that path
            // is refused.
            if (TryAttributes(destination, out attributes))
            {
                if ((attributes & FileAttributes.Directory) == 0) throw Failure("UninitializedProfile");
                ValidateMarker(destination);
                return;
            }
            // Legacy paths under the per-package local data folder are rejected before any
            // resolution is attempted.
            if (legacy.IndexOf("\\AppData\\Local\\Packages\\", StringComparison.OrdinalIgnoreCase) >= 0) throw Failure("RedirectedLegacyProfile");
            ValidateUnredirected(legacy, resolve, "RedirectedLegacyProfile");
            FileAttributes legacyAttributes;
            bool hasLegacy = TryAttributes(legacy, out legacyAttributes);
            // A missing legacy directory is allowed and produces a profile holding only the
            // marker; a legacy path that is a file aborts.
            if (hasLegacy && (legacyAttributes & FileAttributes.Directory) == 0) throw Failure("MigrationFailed");

            string parent = Path.GetDirectoryName(destination);
            if (!Directory.Exists(parent)) throw Failure("InvalidLocation");
            // The stage sits beside the destination so the final move is a rename within one
            // parent. Its fixed prefix plus 32 hex digits is how CleanupStage recognizes it.
            string stage = destination + ".migrating-" + Guid.NewGuid().ToString("N");
            var sources = new List<SourceFile>();
            var created = new List<string>();
            try
            {
                List<string> first = hasLegacy ? FindFiles(legacy) : new List<string>();
                long total = 0;
                int recoveredDatabases = 0, recoveredMetadata = 0;
                foreach (string name in first)
                {
                    string source = Path.Combine(legacy, name);
                    ValidateUnredirected(source, resolve, "UnsafeLegacyPath");
                    // Each stream stays open, with read-only sharing, from inventory until the
                    // finally block, so the copy reads the same files that were validated.
                    var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
                    try
                    {
                        // Revalidate the descriptor handed back by .NET, not just the looked-up path.
                        if (!String.Equals(Normalize(ResolveHandle(stream.SafeFileHandle)), Normalize(resolve(source)), StringComparison.OrdinalIgnoreCase)) throw Failure("UnsafeLegacyPath");
                        // Only recoverable names that fail parsing are skipped. A recoverable file
                        // that parses still goes through the size and total checks below.
                        bool recover = IsRecoverableFile(name) && !IsValidDerivedObject(stream, SizeLimit(name));
                        if (recover)
                        {
                            if (String.Equals(name, "usage-journal.json", StringComparison.OrdinalIgnoreCase)) recoveredMetadata++; else recoveredDatabases++;
                        }
                        else
                        {
                            // Kept files must be non-empty and within their own limit; for
                            // example, a 70,000-byte settings file exceeds 65,536 and aborts the
                            // run.
                            if (stream.Length == 0 || stream.Length > SizeLimit(name)) throw Failure("InvalidLegacyFile");
                            total += stream.Length;
                            if (total > MaximumCohortBytes) throw Failure("InvalidLegacyFile");
                        }
                        // Ownership of the stream passes to the list; nulling the local stops the
                        // finally block from disposing it.
                        sources.Add(new SourceFile(name, stream, !recover)); stream = null;
                    }
                    finally { if (stream != null) stream.Dispose(); }
                }

                Directory.CreateDirectory(stage);
                ValidateUnredirected(stage, resolve, "UnsafeProfilePath");
                foreach (SourceFile source in sources)
                {
                    // Recovered files are not carried into the atomically published
                    // profile. Keep the original cohort intact in place for diagnosis.
                    if (!source.Copy) continue;
                    // Test-only hook: changes a source after its descriptor was inventoried,
                    // before any destination bytes are written.
                    if (beforeCopy != null) beforeCopy(source.RelativeName);
                    string target = Path.Combine(stage, source.RelativeName);
                    // Only the tools executable has a separator in its name, so only it needs the
                    // stage's tools subdirectory.
                    if (source.RelativeName.IndexOf(Path.DirectorySeparatorChar) >= 0) Directory.CreateDirectory(Path.GetDirectoryName(target));
                    ValidateUnredirected(target, resolve, "UnsafeProfilePath");
                    // Recorded before the file is created, so cleanup also removes a partially
                    // written target.
                    created.Add(target);
                    // CreateNew fails if the target already exists. Write-through plus Flush(true)
                    // pushes the bytes to disk before the stage is published.
                    using (var dest = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
                    {
                        source.Stream.CopyTo(dest);
                        dest.Flush(true);
                        // A short copy is treated as failure rather than being published.
                        if (dest.Length != source.Stream.Length) throw Failure("MigrationFailed");
                    }
                }
                FileAttributes lateAttributes;
                // A legacy directory appearing during the run means another writer is active.
                if (!hasLegacy && TryAttributes(legacy, out lateAttributes)) throw Failure("ProfileBusy");
                List<string> second = hasLegacy ? FindFiles(legacy) : new List<string>();
                // Both listings are sorted, so any added, removed or renamed allowlisted entry
                // shows up as a mismatch.
                if (!SameNames(first, second)) throw Failure("ProfileBusy");
                ValidateUnredirected(legacy, resolve, "RedirectedLegacyProfile");
                ValidateUnredirected(destination, resolve, "UnsafeProfilePath");
                // The notice is written only when something was skipped; its format matches what
                // ReadRecoveryNoticeFrom accepts.
                if (recoveredDatabases + recoveredMetadata != 0)
                {
                    string notice = Path.Combine(stage, RecoveryNoticeName);
                    created.Add(notice);
                    WriteDurable(notice, "Evvatra recovery 1\n" + recoveredDatabases.ToString(CultureInfo.InvariantCulture) + "\n" + recoveredMetadata.ToString(CultureInfo.InvariantCulture) + "\n");
                }
                string marker = Path.Combine(stage, MarkerName);
                created.Add(marker);
                // The marker is written after every copied file, immediately before publishing.
                WriteDurable(marker, MarkerContents);
                // Publishing the whole stage in one move means the destination either does not
                // exist or is complete.
                Directory.Move(stage, destination);
            }
            finally
            {
                foreach (SourceFile source in sources) source.Stream.Dispose();
                // Runs on success too; after the move the stage path no longer exists, so
                // CleanupStage returns early.
                CleanupStage(stage, destination, created);
            }
        }
        private static void WriteDurable(string path, string contents)
        {
            // CreateNew refuses to overwrite anything already in the stage.
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(contents);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }

        /// <summary>
        /// The per-key cache names count only when SizeLimit accepts their key, which keeps this
        /// set inside the FindFiles allowlist.
        /// </summary>
        static bool IsRecoverableFile(string name)
        {
            return String.Equals(name, "update-attempt.json", StringComparison.OrdinalIgnoreCase) || String.Equals(name, "usage-journal.json", StringComparison.OrdinalIgnoreCase) || String.Equals(name, "claude-usage.json", StringComparison.OrdinalIgnoreCase)
                || (SizeLimit(name) > 0 && (name.StartsWith("claude-usage-", StringComparison.Ordinal) || name.StartsWith("claude-hook-", StringComparison.Ordinal)));
        }
        static bool IsValidDerivedObject(FileStream source, long limit)
        {
            if (source.Length == 0 || source.Length > limit) return false;
            try
            {
                string text;
                // The reader leaves the stream open, and the finally block rewinds it, so a file
                // that passes validation is still copied from its first byte.
                using (var reader = new StreamReader(source, new UTF8Encoding(false, true), true, 4096, true)) text = reader.ReadToEnd();
                var value = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = (int)limit, RecursionLimit = 32 }.DeserializeObject(text);
                // Only a JSON object counts as valid; an array, a scalar or a parse error marks
                // the file for recovery.
                return value is Dictionary<string, object>;
            }
            // Malformed or deliberately oversized derived data must not block migration.
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            finally { source.Position = 0; }
        }

        static void ValidateMarker(string directory)
        {
            string marker = Path.Combine(directory, MarkerName);
            ValidateNoReparse(marker);
            FileAttributes attributes;
            if (!TryAttributes(marker, out attributes) || (attributes & FileAttributes.Directory) != 0) throw Failure("UninitializedProfile");
            using (var stream = new FileStream(marker, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The length is compared before reading, so an oversized marker is rejected
                // without being read.
                if (stream.Length != Encoding.UTF8.GetByteCount(MarkerContents)) throw Failure("UninitializedProfile");
                using (var reader = new StreamReader(stream, new UTF8Encoding(false, true)))
                    if (reader.ReadToEnd() != MarkerContents) throw Failure("UninitializedProfile");
            }
        }
        /// <summary>
        /// Lists top-level entries whose names have a nonzero SizeLimit. Every other entry is
        /// skipped but still counts toward the 4096-entry cap.
        /// </summary>
        static List<string> FindFiles(string directory)
        {
            var files = new List<string>();
            int inventory = 0;
            foreach (string path in Directory.EnumerateFileSystemEntries(directory))
            {
                if (++inventory > 4096) throw Failure("InvalidLegacyFile");
                string name = Path.GetFileName(path);
                if (SizeLimit(name) == 0) continue;
                // An allowed name that is a directory aborts instead of being skipped.
                if ((File.GetAttributes(path) & FileAttributes.Directory) != 0) throw Failure("InvalidLegacyFile");
                files.Add(name);
                if (files.Count > MaximumFiles) throw Failure("InvalidLegacyFile");
            }
            // The tools executable is one level down, so it is probed separately rather than found
            // by enumeration.
            string tool = Path.Combine("tools", "higgsfield.exe");
            FileAttributes toolAttributes;
            if (TryAttributes(Path.Combine(directory, tool), out toolAttributes))
            {
                if ((toolAttributes & FileAttributes.Directory) != 0) throw Failure("InvalidLegacyFile");
                files.Add(tool);
                if (files.Count > MaximumFiles) throw Failure("InvalidLegacyFile");
            }
            // Sorting lets SameNames compare the two inventories position by position.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }

        /// <summary>
        /// Returns the byte limit for a migratable name, or 0 for any name that must not be
        /// migrated, including the two listed with an explicit 0.
        /// </summary>
        static long SizeLimit(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "settings.json": case "extra-settings.json": return 64 * 1024;
                case "higgsfield-settings.json": return 8 * 1024;
                case "plan-settings.json": case "update-attempt.json": return 4 * 1024;
                case "membership-session.dat": case "membership-reauth-required.json": return 0;
                case "elevenlabs-key.dat": case "openai-admin-key.dat": return 32 * 1024;
                case "usage-journal.json": return 16 * 1024 * 1024;
                case "claude-usage.json": return 16 * 1024;
            }
            // 134,217,728 bytes is 128 MiB.
            if (String.Equals(name, Path.Combine("tools", "higgsfield.exe"), StringComparison.OrdinalIgnoreCase)) return 134217728;
            bool hook = name.StartsWith("claude-hook-", StringComparison.Ordinal);
            if (hook || name.StartsWith("claude-usage-", StringComparison.Ordinal))
            {
                if (name.EndsWith(".json", StringComparison.Ordinal))
                {
                    // The hook prefix is 12 characters and the usage prefix 13, and the final 5
                    // strips the extension. For example, a usage name holding win- plus 64
                    // lowercase hex digits leaves a 64-character key after win- is removed, so it
                    // gets 16 KiB; uppercase hex returns 0.
                    int start = hook ? 12 : 13;
                    string key = name.Substring(start, name.Length - start - 5);
                    if (!hook && key.StartsWith("win-", StringComparison.Ordinal)) key = key.Substring(4);
                    if (key.Length != 64) return 0;
                    for (int index = 0; index < key.Length; index++)
                    {
                        char c = key[index];
                        if ((c < 'a' || c > 'f') && (c < '0' || c > '9')) return 0;
                    }
                    return 16 * 1024;
                }
            }
            return 0;
        }

        static bool SameNames(List<string> first, List<string> second)
        {
            if (first.Count != second.Count) return false;
            for (int index = 0; index < first.Count; index++)
                if (!String.Equals(first[index], second[index], StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// Pairs a name with its open stream; Copy is false for files that failed validation and
        /// stay only in the legacy directory.
        /// </summary>
        sealed class SourceFile
        {
            internal readonly string RelativeName; internal readonly FileStream Stream; internal readonly bool Copy;
            internal SourceFile(string name, FileStream stream, bool copy) { RelativeName = name; Stream = stream; Copy = copy; }
        }

        static void ValidateUnredirected(string path, Func<string, string> resolve, string reason)
        {
            ValidateNoReparse(path);
            // Catches redirection that is not visible as a reparse attribute, by comparing the
            // path with what the resolver says it physically is.
            if (!String.Equals(Normalize(path), Normalize(resolve(path)), StringComparison.OrdinalIgnoreCase)) throw Failure(reason);
        }
        /// <summary>
        /// Walks from the path up to its root and rejects any existing component marked as a
        /// reparse point; missing components are skipped.
        /// </summary>
        static void ValidateNoReparse(string path)
        {
            string current = Normalize(path);
            while (!String.IsNullOrEmpty(current))
            {
                FileAttributes attributes;
                if (TryAttributes(current, out attributes) && (attributes & FileAttributes.ReparsePoint) != 0)
                    throw Failure("UnsafeProfilePath");
                string parent = Path.GetDirectoryName(current);
                if (String.Equals(parent, current, StringComparison.OrdinalIgnoreCase)) return;
                current = parent;
            }
        }
        static bool TryAttributes(string path, out FileAttributes attributes)
        {
            // Only not-found errors map to false; access errors propagate to the caller.
            try { attributes = File.GetAttributes(path); return true; }
            catch (FileNotFoundException) { attributes = 0; return false; }
            catch (DirectoryNotFoundException) { attributes = 0; return false; }
        }

        /// <summary>
        /// Resolves the deepest existing ancestor and re-appends the missing tail. For example, if
        /// the data directory does not exist yet but its parent does, the parent's final path is
        /// resolved and the data directory's name is added back.
        /// </summary>
        internal static string ResolvePhysicalPath(string path)
        {
            string full = Normalize(path);
            var missing = new Stack<string>();
            FileAttributes attributes;
            while (!TryAttributes(full, out attributes))
            {
                missing.Push(Path.GetFileName(full));
                string parent = Path.GetDirectoryName(full);
                if (String.IsNullOrEmpty(parent) || parent == full) throw Failure("InvalidLocation");
                full = parent;
            }
            string resolved;
            // Access 0, disposition 3 (OPEN_EXISTING) and flag 0x02000000
            // (FILE_FLAG_BACKUP_SEMANTICS) open the existing item without reading it; the
            // backup-semantics flag is what allows directories to be opened.
            using (var handle = CreateFile(full, 0, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero))
            {
                if (handle.IsInvalid) throw new IOException("Cannot resolve profile location.");
                resolved = ResolveHandle(handle);
            }
            while (missing.Count > 0) resolved = Path.Combine(resolved, missing.Pop());
            return resolved;
        }
        static string ResolveHandle(SafeFileHandle handle)
        {
            var path = new StringBuilder(32768);
            uint length = GetFinalPathNameByHandle(handle, path, (uint)path.Capacity, 0);
            // A result of zero or at least the buffer capacity means failure or truncation.
            if (length == 0 || length >= path.Capacity) throw new IOException("Cannot resolve profile location.");
            string value = path.ToString();
            // Strips the extended-length prefix so results compare with normal paths: the UNC form
            // becomes a double-backslash server path, and the drive form becomes a plain drive
            // path.
            if (value.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + value.Substring(8);
            return value.StartsWith(@"\\?\", StringComparison.Ordinal) ? value.Substring(4) : value;
        }
        static string Normalize(string path)
        {
            string full = Path.GetFullPath(path);
            // Trailing separators are trimmed except on a root, so a bare drive root keeps its
            // backslash.
            return String.Equals(full, Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase) ? full : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        /// <summary>
        /// Appending a separator means a sibling whose name merely starts with the parent's name is
        /// not counted as below it.
        /// </summary>
        static bool IsBelow(string path, string parent) { return path.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
        static void CleanupStage(string stage, string destination, List<string> createdFiles)
        {
            try
            {
                // Only a directory matching the stage naming pattern, in the same parent as the
                // destination, is ever deleted.
                if (!stage.StartsWith(destination + ".migrating-", StringComparison.OrdinalIgnoreCase) || Path.GetDirectoryName(stage) != Path.GetDirectoryName(destination)) return;
                ValidateNoReparse(stage);
                if (!Directory.Exists(stage)) return;
                foreach (string file in createdFiles)
                {
                    // Cleanup stops at the first recorded path outside the stage.
                    if (!IsBelow(file, stage)) return;
                    ValidateNoReparse(file);
                    if (File.Exists(file)) File.Delete(file);
                }
                string tools = Path.Combine(stage, "tools");
                ValidateNoReparse(tools);
                if (Directory.Exists(tools)) Directory.Delete(tools, false);
                // Both deletes are non-recursive, so any file this run did not create makes them
                // throw. That exception is swallowed and the stage is left in place.
                Directory.Delete(stage, false);
            }
            catch { }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string name, uint access, FileShare share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, uint length, uint flags);

        /// <summary>
        /// Maps a reason code to paired Korean and English messages. Reasons without their own case
        /// share the default text, and the code itself is kept in the exception.
        /// </summary>
        static ProfileInitializationException Failure(string reason)
        {
            string korean;
            string english;
            switch (reason)
            {
                case "RedirectedLegacyProfile":
                    korean = "실행 환경의 설정 폴더가 분리되어 있습니다. Windows 시작 메뉴에서 설치된 Evvatra를 한 번 실행해 로그인 정보를 안전하게 이전해 주세요. 기존 정보는 변경하지 않았습니다.";
                    english = "This launch environment uses a separate settings folder. Open the installed Evvatra from the Windows Start menu once to migrate your sign-in safely. Your existing data was not changed.";
                    break;
                case "UninitializedProfile":
                    korean = "저장된 프로필을 확인할 수 없어 시작을 중단했습니다. 기존 로그인과 연결 정보는 보존되어 있습니다. Evvatra 지원에 문의해 주세요.";
                    english = "Evvatra stopped because the saved profile could not be verified. Your existing sign-in and connections have been preserved. Please contact Evvatra support.";
                    break;
                case "ProfileBusy":
                    korean = "다른 Evvatra 작업이 로그인 정보를 사용 중입니다. 잠시 후 다시 실행해 주세요. 기존 정보는 변경하지 않았습니다.";
                    english = "Another Evvatra task is using your sign-in data. Please try again shortly. Your existing data was not changed.";
                    break;
                default:
                    korean = "로그인과 연결 정보를 안전하게 불러오지 못해 시작을 중단했습니다. Windows 시작 메뉴에서 다시 실행해 주세요. 문제가 계속되면 Evvatra 지원에 문의해 주세요. 기존 정보는 변경하지 않았습니다.";
                    english = "Evvatra stopped because your sign-in and connections could not be loaded safely. Open it from the Windows Start menu and contact Evvatra support if the issue continues. Your existing data was not changed.";
                    break;
            }
            return new ProfileInitializationException(reason, korean, english);
        }
    }

    sealed class WidgetInstallResult
    {
        internal string ExecutablePath;
        internal bool AlreadyInstalled;
        internal bool StartupUpdated;
    }
}
