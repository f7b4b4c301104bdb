/*
 * Bridges Claude Code's status line to the widget. It edits the Windows or WSL settings file so
 * that Claude Code runs this executable with a flag and a source id. The same executable, started
 * that way, reads the piped status JSON, keeps only the two rate-limit windows and writes them to
 * a per-source record in the data folder, which ReadLatest turns into rows. The source id is empty
 * for the default Windows folder, otherwise a SHA-256 hex string, and it sets both the command's
 * last argument and the record's file name, so writer and reader meet only when both resolve the
 * same folder or distribution. Record writes and settings edits each go through a temporary file
 * and a lock, and settings edits stop when the file changed since it was read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace UsageWidget {
    /// <summary>
    /// Claude Code's status line connection: the widget registers itself as statusLine.command in
    /// &lt;config&gt;/settings.json (Windows) or ~/.claude/settings.json (WSL), Claude Code pipes its
    /// status JSON to that command after each response, and the receiver stores the rate limits in
    /// &lt;DataDirectory&gt;/claude-usage*.json, where ReadLatest and the direct query's CaptureJson meet.
    /// </summary>
    internal static class ClaudeUsageService {
        /// <summary>
        /// The first argument Claude Code passes back; RunStatusLine rejects any call whose first
        /// argument differs, and the command pattern requires it right after the quoted executable.
        /// </summary>
        internal const string Flag = "--claude-statusline";
        /// <summary>
        /// Limits both settings.json on disk and the serializer's MaxJsonLength, so larger files
        /// are refused before deserializing.
        /// </summary>
        private const int MaxSettingsBytes = 1024 * 1024;
        /// <summary>
        /// Caps the stored record when it is written and again when it is read.
        /// </summary>
        private const int MaxCacheBytes = 16 * 1024;
        /// <summary>
        /// RunStatusLine reads at most one character past this, so longer input fails Record's
        /// length check instead of being cut into shorter text.
        /// </summary>
        private const int MaxStatusInput = 1024 * 1024;
        private const string StatusLineGuide = "https://code.claude.com/docs/en/statusline";
        /// <summary>
        /// Thrown by ResolveWindowsConfigDirectory for any path it cannot turn into a full path;
        /// StatusLineStatus shows it as the status text.
        /// </summary>
        private const string RelativeConfig = "Claude 설정 폴더는 이 PC의 전체 경로로 입력해 주세요.";
        /// <summary>
        /// Thrown by ReadLatest while no record file exists yet for the source.
        /// </summary>
        private const string Waiting = "Claude Code 연결 후 대화를 시작하면 사용량이 표시됩니다.";
        /// <summary>
        /// Used for a record that is too large, not valid UTF-8, malformed, or without a parseable
        /// observedAt.
        /// </summary>
        private const string Unreadable = "Claude Code 사용량 기록을 읽지 못했습니다. 다음 응답 후 다시 확인해 주세요.";
        /// <summary>
        /// Raised when settings.json is not strict UTF-8 or its root is not a JSON object; no edit
        /// is made in that case.
        /// </summary>
        private const string InvalidSettings = "Claude 설정 JSON 형식이 올바르지 않아 변경하지 않았습니다.";
        // The widget's own command: a quoted executable, the flag and an optional source id.
        private static readonly Regex WidgetCommand = new Regex("^(?:\"[^\"]+\"|'(?:[^']|'\\\\'')+') " + Flag + "(?: (?:win:)?[0-9a-f]{64})?$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Cache of Windows-to-/mnt path translations keyed by distribution, a NUL and the
        /// executable path; GetStatusLineCommandAsync fills it and Locate reads it, each access
        /// under a lock on the dictionary.
        /// </summary>
        private static readonly Dictionary<string, string> LinuxPaths = new Dictionary<string, string>(StringComparer.Ordinal);
        // Runs under the distribution's default user. Arguments: the SHA-256 of the settings file
        // as read (or "absent"), "backup" or "keep", and "install" (the command runs a Windows
        // program, so interop must be on) or "remove". The new file arrives on stdin.
        private const string SettingsScript = "set -u\ndir=\"$HOME/.claude\"; file=\"$dir/settings.json\"\n" +
            "if [ \"$3\" = install ] && [ ! -e /proc/sys/fs/binfmt_misc/WSLInterop ] && [ ! -e /proc/sys/fs/binfmt_misc/WSLInterop-late ]; then exit 72; fi\n" +
            "command -v flock >/dev/null 2>&1 || exit 74\n[ -L \"$dir\" ] || [ -L \"$file\" ] && exit 73\nmkdir -p \"$dir\" || exit 71\n" +
            "exec 9<\"$dir\" || exit 71\nflock -w 5 9 || exit 75\n" +
            "if [ -e \"$file\" ]; then current=$(sha256sum < \"$file\" | cut -c1-64) || exit 71; else current=absent; fi\n[ \"$current\" = \"$1\" ] || exit 76\n" +
            "tmp=\"$file.tmp.$$\"\ncat > \"$tmp\" || { rm -f \"$tmp\"; exit 71; }\n" +
            "if [ \"$2\" = backup ] && [ -e \"$file\" ]; then cp -p \"$file\" \"$file.backup-$(date +%Y%m%d%H%M%S)\" || { rm -f \"$tmp\"; exit 71; }; fi\n" +
            "mv -f \"$tmp\" \"$file\" || { rm -f \"$tmp\"; exit 71; }\n";

        /// <summary>
        /// Blank means %CLAUDE_CONFIG_DIR%, else &lt;home&gt;/.claude; the result is a full path without
        /// a trailing separator. A relative or drive-relative path throws the message
        /// ConnectionDiagnostics recognises.
        /// </summary>
        public static string ResolveWindowsConfigDirectory(string directory) {
            // Precedence is the given folder, then the environment variable, then the profile
            // default; each value is trimmed, so whitespace counts as blank.
            string value = (directory ?? "").Trim();
            if (value.Length == 0) value = (Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR") ?? "").Trim();
            if (value.Length == 0) value = DefaultConfigDirectory();
            try {
                // Relative and drive-relative input is rejected before GetFullPath, which would
                // otherwise resolve it against the current directory.
                if (!HiggsfieldSettingsStore.FullyQualifiedPath(value)) throw new InvalidOperationException(RelativeConfig);
                string full = Path.GetFullPath(value);
                // A root such as C:\ keeps its separator because trimming would leave C:, a
                // drive-relative path; C:\Users\a\.claude\ becomes C:\Users\a\.claude.
                return String.Equals(full, Path.GetPathRoot(full), StringComparison.Ordinal) ? full : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            } catch (ArgumentException) { throw new InvalidOperationException(RelativeConfig); }
            catch (NotSupportedException) { throw new InvalidOperationException(RelativeConfig); }
            catch (PathTooLongException) { throw new InvalidOperationException(RelativeConfig); }
        }

        private static string DefaultConfigDirectory() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude"); }

        /// <summary>
        /// "" for the default config folder (claude-usage.json), otherwise "win:" and the hash of the
        /// resolved folder (claude-usage-win-&lt;hash&gt;.json).
        /// </summary>
        public static string GetWindowsSourceId(string directory) {
            string config = ResolveWindowsConfigDirectory(directory);
            // Compared case-insensitively and hashed upper-cased, so C:\Work\Cfg and c:\work\cfg
            // give the same id; resolving the default too means naming the default folder
            // explicitly still yields the empty id and claude-usage.json.
            return String.Equals(config, ResolveWindowsConfigDirectory(DefaultConfigDirectory()), StringComparison.OrdinalIgnoreCase) ? "" : "win:" + Hash(config.ToUpperInvariant());
        }

        /// <summary>
        /// The hash of a WSL distribution name (claude-usage-&lt;hash&gt;.json).
        /// </summary>
        public static string GetSourceId(string distribution) {
            if (!WslRuntime.IsValidDistributionName(distribution)) throw WslRuntime.Problem("distribution");
            // Hashed exactly as given, so a differently cased distribution name gives a different
            // id and a different record.
            return Hash(distribution);
        }

        /// <summary>
        /// Accepts exactly the empty id, 64 lowercase hex digits, or win: followed by them, so a
        /// source can never add path separators to the record's file name.
        /// </summary>
        private static bool IsSourceId(string source) { return source != null && Regex.IsMatch(source, "^(?:(?:win:)?[0-9a-f]{64})?$", RegexOptions.CultureInvariant); }

        private static string CachePath(string source) {
            if (!IsSourceId(source)) throw new ArgumentException("Invalid Claude source.", "source");
            // The colon is replaced because Windows file names cannot contain it: win:ab…ef is
            // stored as claude-usage-win-ab…ef.json.
            return Path.Combine(SettingsStore.DataDirectory, source.Length == 0 ? "claude-usage.json" : "claude-usage-" + source.Replace(':', '-') + ".json");
        }

        private static string Hash(string value) { return Hash(Encoding.UTF8.GetBytes(value)); }
        /// <summary>
        /// Lowercase hex without dashes, 64 characters for SHA-256, the form IsSourceId accepts and
        /// the settings script's sha256sum output matches.
        /// </summary>
        private static string Hash(byte[] value) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Each call gets a fresh serializer; the recursion limit bounds how deeply parsed input
        /// may nest.
        /// </summary>
        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = MaxSettingsBytes, RecursionLimit = 64 }; }

        /// <summary>
        /// The stored reading for the target. Throws the "waiting" message while nothing has been
        /// received, and the "unreadable" message for a damaged record.
        /// </summary>
        public static ClaudeUsageResult ReadLatest(string distribution, string directory) {
            // An empty distribution selects the Windows folder; either id lookup can throw before
            // any file is touched.
            string path = CachePath(String.IsNullOrEmpty(distribution) ? GetWindowsSourceId(directory) : GetSourceId(distribution)), text;
            try {
                var file = new FileInfo(path);
                // This InvalidOperationException is not caught below, so the waiting message
                // reaches the caller unchanged.
                if (!file.Exists) throw new InvalidOperationException(Waiting);
                if (file.Length > MaxCacheBytes) throw new InvalidOperationException(Unreadable);
                // The throwing UTF-8 decoder turns invalid bytes into an ArgumentException,
                // reported as unreadable.
                text = File.ReadAllText(path, new UTF8Encoding(false, true));
            } catch (IOException) { throw new InvalidOperationException(Unreadable); }
            catch (UnauthorizedAccessException) { throw new InvalidOperationException(Unreadable); }
            catch (ArgumentException) { throw new InvalidOperationException(Unreadable); }
            // Malformed JSON surfaces from the serializer as ArgumentException and is reported as
            // unreadable; ParseCache's own InvalidOperationException passes through.
            try { return ParseCache(text, DateTimeOffset.UtcNow); } catch (ArgumentException) { throw new InvalidOperationException(Unreadable); }
        }

        /// <summary>
        /// Turns a stored record ({observedAt, rate_limits, queryAccount}) into rows: remaining is
        /// 100 − used; a window whose reset time is at or before now is kept as a waiting row
        /// without a percentage. A queryAccount marks a direct query and is kept as the fingerprint.
        /// </summary>
        internal static ClaudeUsageResult ParseCache(string json, DateTimeOffset now) {
            // A root that is an array or a plain value casts to null and is rejected on the next
            // line.
            var root = Json().DeserializeObject(json) as Dictionary<string, object>;
            DateTimeOffset observed;
            // RoundtripKind keeps the offset written by Record's "o" format.
            if (root == null || !DateTimeOffset.TryParse(UsageJson.String(root, "observedAt"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out observed)) throw new InvalidOperationException(Unreadable);
            // The fingerprint is null for a status line reading and present only when a direct
            // query stored one; the note shows local time.
            string account = UsageJson.String(root, "queryAccount"), time = observed.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            var result = new ClaudeUsageResult { ObservedAt = observed, AccountFingerprint = account, IsDirectQuery = account != null };
            result.Snapshot = new UsageSnapshot { Note = result.IsDirectQuery ? "Claude Code에서 대화 없이 조회한 계정 구독 한도입니다. 마지막 확인: " + time : "Claude Code 마지막 응답에서 받은 구독 한도입니다. 다른 기기에서 사용한 내용은 다음 응답 후 반영됩니다. 마지막 수신: " + time };
            var limits = UsageJson.Object(root, "rate_limits");
            // Each pair is the JSON key and the row label; a window without used_percentage adds
            // no row.
            foreach (var window in new[] { new[] { "five_hour", "5시간 한도" }, new[] { "seven_day", "주간 한도" } }) {
                var values = UsageJson.Object(limits, window[0]);
                double? used = UsageJson.Number(values, "used_percentage");
                if (!used.HasValue) continue;
                DateTimeOffset? reset = UsageJson.Epoch(values, "resets_at");
                // A missing resets_at never counts as expired; with now at 12:00, a reset at 11:59
                // or exactly 12:00 makes a waiting row without a percentage.
                bool expired = reset.HasValue && reset.Value <= now;
                // At most one decimal is shown, e.g. a clamped 42.06 prints as 42.1.
                string detail = "현재 한도에서 " + UsageJson.Clamp(used.Value).ToString("0.#", CultureInfo.InvariantCulture) + "% 사용";
                result.Snapshot.Rows.Add(new UsageRow { Label = expired ? window[1] + " · 수신 대기" : window[1], RemainingPercent = expired ? (double?)null : UsageJson.Clamp(100 - used.Value), ResetsAt = reset, Detail = expired ? detail + " · 초기화 시간이 지났습니다. 다음 Claude Code 응답 후 새 한도가 표시됩니다." : detail });
                // Tells the caller whether any live or any expired window was seen; both stay
                // false when no row was added.
                if (expired) result.HasExpiredWindows = true; else result.HasQuotaData = true;
            }
            return result;
        }

        /// <summary>
        /// Keeps only the two windows' used_percentage (0–100) and resets_at (Unix seconds) from a
        /// status or query JSON, so no prompt, path or cost from the status input is stored.
        /// </summary>
        private static Dictionary<string, object> Record(string json, DateTimeOffset observedAt, string accountFingerprint) {
            // Length is checked before parsing, so oversized input never reaches the serializer.
            if (json == null || json.Length > MaxStatusInput) throw new InvalidOperationException("Claude 수신 데이터를 확인해 주세요");
            var root = Json().DeserializeObject(json) as Dictionary<string, object>;
            if (root == null) throw new InvalidOperationException("Claude 수신 데이터를 확인해 주세요");
            // Stored in UTC with the round-trip "o" format that ParseCache reads back.
            var record = new Dictionary<string, object> { { "observedAt", observedAt.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) } };
            var limits = UsageJson.Object(root, "rate_limits");
            // Without rate_limits in the input, the record has no rate_limits key at all.
            if (limits != null) {
                var kept = new Dictionary<string, object>();
                foreach (string name in new[] { "five_hour", "seven_day" }) {
                    var window = UsageJson.Object(limits, name);
                    double? used = UsageJson.Number(window, "used_percentage"), reset = UsageJson.Number(window, "resets_at");
                    // Out-of-range values drop the whole window instead of being clamped: 120 or
                    // -1 leaves that window out.
                    if (!used.HasValue || used.Value < 0 || used.Value > 100) continue;
                    var value = new Dictionary<string, object> { { "used_percentage", used.Value } };
                    // The cast truncates fractional seconds, so 123.9 is stored as 123.
                    if (reset.HasValue) value["resets_at"] = (long)reset.Value;
                    kept[name] = value;
                }
                // Kept even when no window passed, e.g. for input whose rate_limits is {}.
                record["rate_limits"] = kept;
            }
            if (accountFingerprint != null) record["queryAccount"] = accountFingerprint;
            return record;
        }

        /// <summary>
        /// Stores a reading for the source atomically (temporary file, then replace). Returns false
        /// when another writer holds the record; an older reading never replaces a newer one.
        /// </summary>
        public static bool CaptureJson(string json, DateTimeOffset observedAt, string source, string accountFingerprint) {
            // Record runs first, so unusable input throws before the folder or the mutex is
            // touched.
            string path = CachePath(source), text = Json().Serialize(Record(json, observedAt, accountFingerprint));
            // The data folder is not created here; its absence is an error.
            if (!Directory.Exists(Path.GetDirectoryName(path))) throw new DirectoryNotFoundException("The data folder does not exist.");
            // Checked against the same byte cap ReadLatest enforces, so a written record never
            // fails the read-side size check.
            if (Encoding.UTF8.GetByteCount(text) > MaxCacheBytes) throw new InvalidOperationException("Claude 수신 데이터를 확인해 주세요");
            // The name hashes the upper-cased path, so every process writing the same record
            // shares one lock whatever the path's casing; Local\ scopes it to the session.
            using (var mutex = new Mutex(false, "Local\\UsageWidget.ClaudeUsage." + Hash(path.ToUpperInvariant()))) {
                bool locked;
                // An abandoned mutex means a previous holder ended without releasing it; ownership
                // passes to this thread, so the write proceeds.
                try { locked = mutex.WaitOne(TimeSpan.FromSeconds(2)); } catch (AbandonedMutexException) { locked = true; }
                if (!locked) return false;
                try {
                    // A damaged existing record throws here and is ignored, so it gets
                    // overwritten; returning true for a newer stored reading counts as success.
                    try { if (File.Exists(path) && ParseCache(File.ReadAllText(path, Encoding.UTF8), observedAt).ObservedAt > observedAt) return true; }
                    catch (InvalidOperationException) { } catch (ArgumentException) { }
                    // A unique temporary name next to the record keeps the swap on one volume and
                    // avoids any other writer's temporary file.
                    string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
                    try {
                        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                            byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                            // Flush(true) forces the bytes to disk before the file is swapped in.
                            stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
                        }
                        // File.Replace needs an existing destination, so the first write moves the
                        // temporary file into place instead.
                        if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
                    } finally { if (File.Exists(temporary)) File.Delete(temporary); }
                    return true;
                } finally { mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// What runs when Claude Code calls the registered command (args: --claude-statusline
        /// [source] [--check]): reads the piped status JSON, stores its limits and prints one short
        /// status line. --check parses and answers without storing, for VerifyWindowsBridgeAsync.
        /// Returns 0 on success, 1 for unusable input, 2 for bad arguments, 3 when the record could
        /// not be written.
        /// </summary>
        internal static int RunStatusLine(string[] args, TextReader input, TextWriter output) {
            string source = ""; bool check = false;
            // Any other first argument means the process was not started as a status line command.
            if (args == null || args.Length == 0 || args[0] != Flag) { output.WriteLine("Claude 연결 명령 실행을 확인하지 못했습니다"); return 2; }
            for (int i = 1; i < args.Length; i++) {
                // --check may appear anywhere after the flag, but a source only directly after it:
                // "--check win:…" fails because the id sits in second place.
                if (args[i] == "--check") check = true;
                else if (i == 1 && IsSourceId(args[i])) source = args[i];
                else { output.WriteLine("Claude 연결 명령 실행을 확인하지 못했습니다"); return 2; }
            }
            // The buffer is one character larger than the limit, so over-long input fills it and
            // Record rejects it; shorter input is read to the end of the stream.
            var buffer = new char[MaxStatusInput + 1]; int length = 0, read;
            while (length < buffer.Length && (read = input.Read(buffer, length, buffer.Length - length)) > 0) length += read;
            string json = new string(buffer, 0, length);
            var observedAt = DateTimeOffset.UtcNow;
            ClaudeUsageResult reading;
            Dictionary<string, object> status;
            try {
                // Parsed separately only for the model name; if the root is not an object, Record
                // on the next line throws.
                status = Json().DeserializeObject(json) as Dictionary<string, object>;
                // The reading shown goes through the same Record and ParseCache steps as a stored
                // one, so it matches what is kept.
                reading = ParseCache(Json().Serialize(Record(json, observedAt, null)), observedAt);
            } catch (Exception error) when (error is ArgumentException || error is InvalidOperationException) { output.WriteLine("Claude 수신 데이터를 확인해 주세요"); return 1; }
            try {
                // Check mode writes nothing and only tests that the data folder exists; otherwise
                // a busy mutex (false) or an I/O failure returns 3.
                if (check ? !Directory.Exists(SettingsStore.DataDirectory) : !CaptureJson(json, observedAt, source, null)) { output.WriteLine("Claude 기록에 접근하지 못했습니다"); return 3; }
            } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is InvalidOperationException) { output.WriteLine("Claude 기록에 접근하지 못했습니다"); return 3; }
            var parts = new List<string>();
            string model = UsageJson.String(UsageJson.Object(status, "model"), "display_name");
            if (!String.IsNullOrWhiteSpace(model)) parts.Add(model.Trim());
            // Waiting rows without a percentage are left out; the label loses its " 한도" suffix and
            // 62.4 remaining is rounded to 62.
            foreach (var row in reading.Snapshot.Rows.Where(row => row.RemainingPercent.HasValue))
                parts.Add(row.Label.Replace(" 한도", "") + " " + row.RemainingPercent.Value.ToString("0", CultureInfo.InvariantCulture) + "% 남음");
            // With no model and no live rows a fixed text is printed, so a successful run always
            // writes a non-empty line.
            output.WriteLine(parts.Count == 0 ? "Claude Code" : String.Join(" · ", parts));
            return 0;
        }

        /// <summary>
        /// The receiver on the process's own standard streams, in UTF-8 as Claude Code writes and
        /// reads them.
        /// </summary>
        internal static int RunStatusLine(string[] args) {
            // AutoFlush sends each line out as soon as it is written.
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            using (var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false))) return RunStatusLine(args, input, output);
        }

        /// <summary>
        /// The command Claude Code runs: the quoted executable, the flag and the source id. In WSL the
        /// executable is its /mnt path, single-quoted for the shell.
        /// </summary>
        public static async Task<string> GetStatusLineCommandAsync(string exe, string distribution, string directory) {
            // Windows commands are built directly; only WSL needs path translation.
            if (String.IsNullOrEmpty(distribution)) return WindowsCommand(exe, directory);
            // The NUL separator keeps pairs apart, e.g. ("a", "bc") and ("ab", "c") give different
            // keys.
            string key = distribution + "\0" + exe, linux;
            lock (LinuxPaths) LinuxPaths.TryGetValue(key, out linux);
            // The translation runs outside the lock, so concurrent first calls may each translate
            // before one result is stored.
            if (linux == null) {
                linux = await WslRuntime.WindowsToLinuxPathAsync(distribution, exe).ConfigureAwait(false);
                lock (LinuxPaths) LinuxPaths[key] = linux;
            }
            // Once cached, a later Locate for this pair can build the expected command.
            return LinuxCommand(linux, distribution);
        }

        private static string WindowsCommand(string exe, string directory) {
            string source = GetWindowsSourceId(directory);
            // With a non-default folder the id follows the flag, e.g. "C:\W\w.exe"
            // --claude-statusline win:<64 hex>.
            return "\"" + exe + "\" " + Flag + (source.Length == 0 ? "" : " " + source);
        }

        /// <summary>
        /// Single quotes become '\'' so the shell rejoins them: /mnt/c/it's/w.exe becomes
        /// '/mnt/c/it'\''s/w.exe'; the WSL id is always appended.
        /// </summary>
        private static string LinuxCommand(string linux, string distribution) { return "'" + linux.Replace("'", "'\\''") + "' " + Flag + " " + GetSourceId(distribution); }

        /// <summary>
        /// Where the settings are read: the Windows file, or the WSL user's file through \\wsl$ once
        /// the distribution has been probed. The expected command is null for WSL until its /mnt
        /// path is known; then any widget command for the distribution counts as current.
        /// </summary>
        private sealed class Target {
            /// <summary>
            /// Distribution is null for Windows targets, which ReadSettings and Change use to
            /// choose between Windows and WSL handling.
            /// </summary>
            internal string Distribution, Path, Command;
            /// <summary>
            /// The id that State compares against the command's end while Command is null.
            /// </summary>
            internal string Source;
        }

        private static Target Locate(string exe, string distribution, string directory) {
            if (String.IsNullOrEmpty(distribution)) {
                return new Target { Path = System.IO.Path.Combine(ResolveWindowsConfigDirectory(directory), "settings.json"), Command = WindowsCommand(exe, directory), Source = GetWindowsSourceId(directory) };
            }
            WslDistribution probed; string linux;
            // Only a cached probe is used, so the distribution must have been probed first;
            // without a home path the settings file cannot be located.
            if (!WslRuntime.TryGetCachedDistribution(distribution, out probed) || String.IsNullOrEmpty(probed.HomePath)) throw WslProblem("선택한 WSL 배포판을 확인하지 못했습니다. WSL을 실행한 뒤 다시 확인해 주세요.");
            lock (LinuxPaths) LinuxPaths.TryGetValue(distribution + "\0" + exe, out linux);
            // Trailing slashes are trimmed so /home/u/ and /home/u give the same file.
            return new Target { Distribution = distribution, Path = WslRuntime.ToUncPath(distribution, probed.HomePath.TrimEnd('/') + "/.claude/settings.json"), Command = linux == null ? null : LinuxCommand(linux, distribution), Source = GetSourceId(distribution) };
        }

        /// <summary>
        /// Both problem builders attach the same guide action; only the title and message differ.
        /// </summary>
        private static ConnectionException WslProblem(string message) {
            return new ConnectionException(new ConnectionIssue { Title = "WSL Claude Code 연결을 확인해 주세요", Message = message, ActionLabel = "상태 표시줄 안내 열기", ActionUrl = StatusLineGuide });
        }

        private static ConnectionException SettingsFileProblem(string message) {
            return new ConnectionException(new ConnectionIssue { Title = "Claude 설정 파일을 확인해 주세요", Message = message, ActionLabel = "상태 표시줄 안내 열기", ActionUrl = StatusLineGuide });
        }

        /// <summary>
        /// Null when the file does not exist; refuses links, files over 1 MiB and JSON that is not
        /// an object. An empty file counts as no settings.
        /// </summary>
        private static byte[] ReadSettings(Target target, out Dictionary<string, object> settings) {
            // Callers get an empty dictionary for a missing or blank file, so Change can add a
            // statusLine to it.
            settings = new Dictionary<string, object>();
            var file = new FileInfo(target.Path);
            if (!file.Exists) return null;
            // The link check applies only on Windows; for WSL the script refuses symlinks itself.
            // A linked config folder is refused as well as a linked file.
            if (target.Distribution == null && ((file.Attributes & FileAttributes.ReparsePoint) != 0 || (file.Directory.Attributes & FileAttributes.ReparsePoint) != 0)) throw SettingsFileProblem("설정 파일이 링크여서 자동으로 변경하지 않았습니다.");
            // The size comes from metadata, before any bytes are read.
            if (file.Length > MaxSettingsBytes) throw SettingsFileProblem("설정 파일이 너무 커서 변경하지 않았습니다.");
            byte[] bytes = File.ReadAllBytes(target.Path);
            string text;
            // A leading BOM is stripped after strict decoding; invalid UTF-8 is treated like
            // invalid JSON.
            try { text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); } catch (ArgumentException) { throw new InvalidOperationException(InvalidSettings); }
            // A blank file returns its bytes, not null, so later hashing and comparison treat it
            // as existing.
            if (text.Trim().Length == 0) return bytes;
            // Both parse exceptions and a non-object root end as null, leading to the single
            // message below.
            try { settings = Json().DeserializeObject(text) as Dictionary<string, object>; } catch (ArgumentException) { settings = null; } catch (InvalidOperationException) { settings = null; }
            if (settings == null) throw new InvalidOperationException(InvalidSettings);
            return bytes;
        }

        private static string CurrentCommand(Dictionary<string, object> settings) {
            // The value is read as an object with a command field; State treats a null result as a
            // custom status line.
            object line; return settings.TryGetValue("statusLine", out line) ? UsageJson.String(line as Dictionary<string, object>, "command") : null;
        }

        /// <summary>
        /// None means no statusLine key, Current the widget's command for this target, Earlier a
        /// widget command for another executable path or source, and Custom anything else.
        /// </summary>
        private enum LineState { None, Current, Earlier, Custom }

        private static LineState State(Target target, Dictionary<string, object> settings) {
            if (!settings.ContainsKey("statusLine")) return LineState.None;
            string command = CurrentCommand(settings);
            // The pattern accepts both quoting styles, so a Windows-style command in a WSL file,
            // or the reverse, still counts as the widget's and is repaired rather than refused.
            if (command == null || !WidgetCommand.IsMatch(command)) return LineState.Custom;
            if (target.Command != null) return command == target.Command ? LineState.Current : LineState.Earlier;
            // In WSL, before the /mnt path is known, only the trailing source id is compared, so a
            // command from a moved executable still counts as current.
            return command.EndsWith(" " + target.Source, StringComparison.Ordinal) ? LineState.Current : LineState.Earlier;
        }

        private static LineState ReadState(string exe, string distribution, string directory) {
            Dictionary<string, object> settings;
            var target = Locate(exe, distribution, directory);
            // The returned bytes are not needed for a state check.
            ReadSettings(target, out settings);
            return State(target, settings);
        }

        public static bool IsStatusLineInstalled(string exe, string distribution, string directory) {
            // Any failure, such as a missing WSL probe or bad JSON, reads as not installed.
            try { return ReadState(exe, distribution, directory) == LineState.Current; } catch (Exception error) when (!(error is OutOfMemoryException)) { return false; }
        }

        public static bool HasCustomStatusLine(string exe, string distribution, string directory) {
            try { return ReadState(exe, distribution, directory) == LineState.Custom; } catch (Exception error) when (!(error is OutOfMemoryException)) { return false; }
        }

        /// <summary>
        /// Short Korean status: contains "복구" when an earlier widget command is registered and
        /// "기존" when another status line is there; a read problem gives its message.
        /// </summary>
        public static string StatusLineStatus(string exe, string distribution, string directory) {
            // InvalidOperationException messages, such as the relative-folder or invalid-JSON
            // ones, become the status text; I/O, access and argument failures read as not
            // connected.
            try {
                switch (ReadState(exe, distribution, directory)) {
                    case LineState.Current: return "Claude Code 연결됨 · 다음 응답 대기";
                    case LineState.Earlier: return "Claude Code 연결 복구";
                    case LineState.Custom: return "기존 Claude 상태 표시줄 사용 중";
                    default: return "Claude Code 연결 전";
                }
            } catch (InvalidOperationException error) { return error.Message; }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is ArgumentException) { return "Claude Code 연결 전"; }
        }

        /// <summary>
        /// All three share EditAsync; Change decides from the current state what each operation
        /// writes.
        /// </summary>
        public static Task InstallStatusLineAsync(string exe, string distribution, string directory) { return EditAsync(exe, distribution, directory, "install"); }
        public static Task RefreshStatusLineAsync(string exe, string distribution, string directory) { return EditAsync(exe, distribution, directory, "refresh"); }
        public static Task RemoveStatusLineAsync(string exe, string distribution, string directory) { return EditAsync(exe, distribution, directory, "remove"); }

        /// <summary>
        /// install: adds the widget command, repairs an earlier one (after a backup) and refuses
        /// another status line; refresh: only repairs an earlier widget command; remove: deletes the
        /// widget's statusLine and refuses another one. Every other key is kept.
        /// </summary>
        private static async Task EditAsync(string exe, string distribution, string directory, string operation) {
            // For WSL, the new text is computed on Windows from the \\wsl$ copy but written by
            // SettingsScript inside the distribution under its own flock.
            if (!String.IsNullOrEmpty(distribution)) {
                WslDistribution probed;
                // Probing fills the cache Locate needs; with a cached probe no WSL call is made
                // here.
                if (!WslRuntime.TryGetCachedDistribution(distribution, out probed)) probed = await WslRuntime.ProbeAsync(distribution).ConfigureAwait(false);
                // Only install requires Claude Code in the distribution; refresh and remove work
                // without it.
                if (operation == "install" && String.IsNullOrEmpty(probed.ClaudePath)) throw WslProblem("선택한 WSL 배포판에 Claude Code를 설치한 뒤 다시 연결해 주세요.");
                // Called for its side effect: it caches the /mnt path so that the Locate below
                // yields a non-null command for Change to write.
                await GetStatusLineCommandAsync(exe, distribution, directory).ConfigureAwait(false);
                var target = Locate(exe, distribution, directory);
                string read = null, change = null; bool backup = false;
                // Reads on a worker thread because \\wsl$ access can block; the hash, or "absent",
                // is what the script compares before writing.
                try { await Task.Run(() => { Dictionary<string, object> settings; byte[] bytes = ReadSettings(target, out settings); read = bytes == null ? "absent" : Hash(bytes); change = Change(target, settings, operation, out backup); }).ConfigureAwait(false); }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { throw WslProblem("WSL Claude 설정에 접근하지 못했습니다. 배포판과 파일 권한을 확인해 주세요."); }
                // Nothing to change, so the script is not run at all.
                if (change == null) return;
                // Refresh is sent as install because the command it writes also runs a Windows
                // program and needs interop; the new text goes on stdin.
                var result = await WslRuntime.ExecuteAsync(distribution, SettingsScript, new[] { read, backup ? "backup" : "keep", operation == "remove" ? "remove" : "install" }, change).ConfigureAwait(false);
                // Exit codes come from SettingsScript: 72 interop off, 73 symlinked folder or
                // file, 74 no flock, 75 lock not taken within 5 seconds, 76 file changed since it
                // was read; 71 and other non-zero codes get the generic message.
                if (result.ExitCode == 72) throw WslProblem("WSL에서 Windows 앱을 실행할 수 없습니다. WSL 상호 운용성을 켠 뒤 다시 연결해 주세요.");
                if (result.ExitCode == 73) throw WslProblem("WSL Claude 설정이 심볼릭 링크여서 자동으로 변경하지 않았습니다.");
                if (result.ExitCode == 74) throw WslProblem("WSL 설정 잠금 기능을 사용할 수 없습니다. 배포판의 util-linux(flock) 설치 상태를 확인해 주세요.");
                if (result.ExitCode == 75) throw Busy(operation);
                if (result.ExitCode == 76) throw Changed(operation);
                if (result.ExitCode != 0) throw WslProblem("WSL Claude 설정에 접근하지 못했습니다. 배포판과 파일 권한을 확인해 주세요.");
                return;
            }
            // Windows edits run on a worker thread because they block on a named mutex and file
            // I/O.
            await Task.Run(() => EditWindows(Locate(exe, distribution, directory), operation)).ConfigureAwait(false);
        }

        private static InvalidOperationException Busy(string operation) { return new InvalidOperationException(operation == "install" ? "Claude 설정을 다른 작업에서 변경 중입니다. 잠시 후 다시 연결해 주세요." : "Claude 설정을 다른 작업에서 변경 중입니다. 잠시 후 다시 시도해 주세요."); }
        private static InvalidOperationException Changed(string operation) { return new InvalidOperationException(operation == "remove" ? "Claude 설정이 변경되어 연결 해제를 중단했습니다. 다시 시도해 주세요." : "Claude 설정이 변경되어 연결을 중단했습니다. 다시 시도해 주세요."); }

        /// <summary>
        /// The new settings text, or null when nothing changes. backup is set when an earlier
        /// widget command is replaced.
        /// </summary>
        private static string Change(Target target, Dictionary<string, object> settings, string operation, out bool backup) {
            backup = false;
            var state = State(target, settings);
            if (operation == "remove") {
                // A custom status line is refused rather than deleted; with no statusLine there is
                // nothing to remove.
                if (state == LineState.Custom) throw new InvalidOperationException("기존 Claude 상태 표시줄이 위젯 연결과 달라 변경하지 않았습니다.");
                if (state == LineState.None) return null;
                // Removes both current and earlier widget entries.
                settings.Remove("statusLine");
                return Indent(Json().Serialize(settings));
            }
            if (state == LineState.Custom && operation == "install") {
                if (target.Distribution != null) throw WslProblem("선택한 WSL 배포판의 기존 상태 표시줄은 변경하지 않았습니다. Claude Code의 상태 표시줄 설정을 확인한 뒤 다시 연결해 주세요.");
                throw new InvalidOperationException("기존 Claude 상태 표시줄을 유지했습니다. 기존 스크립트에서 위젯의 --claude-statusline 명령에 같은 JSON 입력을 전달하도록 연결해 주세요.");
            }
            // Nothing is written when the line is already current, when refresh meets a custom
            // line, or when refresh finds none, so refresh only rewrites an earlier widget
            // command.
            if (state == LineState.Current || state == LineState.Custom || (state == LineState.None && operation == "refresh")) return null;
            backup = state == LineState.Earlier;
            // A repair keeps the existing statusLine object and its other fields, e.g. a padding
            // value, replacing only command; a new entry gets type "command".
            var line = backup ? (Dictionary<string, object>)settings["statusLine"] : new Dictionary<string, object> { { "type", "command" } };
            line["command"] = target.Command;
            settings["statusLine"] = line;
            // The whole dictionary is serialized again, so every other key stays, laid out by
            // Indent.
            return Indent(Json().Serialize(settings));
        }

        private static void EditWindows(Target target, string operation) {
            // The settings mutex is separate from the record mutex and keyed by the upper-cased
            // settings path, so edits to one file from several widget processes take turns.
            using (var mutex = new Mutex(false, "Local\\UsageWidget.ClaudeSettings." + Hash(target.Path.ToUpperInvariant()))) {
                bool locked;
                // Waits up to 3 seconds; an abandoned mutex is taken over.
                try { locked = mutex.WaitOne(TimeSpan.FromSeconds(3)); } catch (AbandonedMutexException) { locked = true; }
                if (!locked) throw Busy(operation);
                try {
                    Dictionary<string, object> settings; bool backup;
                    // The raw bytes are kept to detect any change between this read and the swap.
                    byte[] read = ReadSettings(target, out settings);
                    string change = Change(target, settings, operation, out backup);
                    if (change == null) return;
                    // Creates the config folder when missing, so install works before Claude Code
                    // has created it.
                    Directory.CreateDirectory(Path.GetDirectoryName(target.Path));
                    string temporary = target.Path + ".tmp-" + Guid.NewGuid().ToString("N");
                    try {
                        File.WriteAllText(temporary, change, new UTF8Encoding(false));
                        // Claude Code itself may have rewritten the file meanwhile; its change wins.
                        bool exists = File.Exists(target.Path);
                        // Fails when the file appeared, disappeared or changed since the read; the
                        // finally then deletes the temporary file.
                        if (exists != (read != null) || (exists && !File.ReadAllBytes(target.Path).SequenceEqual(read))) throw Changed(operation);
                        // Made only when an earlier widget command is replaced; a local-time
                        // timestamp with milliseconds keeps repeated repairs apart.
                        if (backup) File.Copy(target.Path, target.Path + ".backup-" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture));
                        // Replaces an existing file, or moves into place when none existed.
                        if (exists) File.Replace(temporary, target.Path, null); else File.Move(temporary, target.Path);
                    } finally { if (File.Exists(temporary)) File.Delete(temporary); }
                } finally { mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Lays the serializer's one-line JSON out two spaces a level, as settings.json is usually
        /// written by hand and by Claude Code.
        /// </summary>
        private static string Indent(string json) {
            // Walks the compact JSON character by character, tracking depth and whether it is
            // inside a string, so braces, commas and colons within values are copied unchanged.
            var text = new StringBuilder(); int depth = 0; bool quoted = false;
            // Example: {"a":[1,2]} becomes six lines: {, then   "a": [, then     1,, then     2,
            // then   ], then }.
            for (int i = 0; i < json.Length; i++) {
                char c = json[i];
                // A backslash copies the next character too, so an escaped quote does not end the
                // string.
                if (quoted) { text.Append(c); if (c == '\\') text.Append(json[++i]); else if (c == '"') quoted = false; continue; }
                if (c == '"') { quoted = true; text.Append(c); }
                else if ((c == '{' || c == '[') && i + 1 < json.Length && (json[i + 1] == '}' || json[i + 1] == ']')) { text.Append(c).Append(json[++i]); }
                else if (c == '{' || c == '[') { text.Append(c).Append('\n').Append(' ', ++depth * 2); }
                else if (c == '}' || c == ']') { text.Append('\n').Append(' ', --depth * 2).Append(c); }
                else if (c == ',') { text.Append(",\n").Append(' ', depth * 2); }
                else if (c == ':') { text.Append(": "); }
                else text.Append(c);
            }
            // The text ends with a newline.
            return text.Append('\n').ToString();
        }

        /// <summary>
        /// Runs the Windows command the way Claude Code would, in check mode with a status input, so
        /// a blocked or broken executable shows before the settings are changed.
        /// </summary>
        public static async Task VerifyWindowsBridgeAsync(string exe, string directory, CancellationToken cancellation) {
            // Uses the same source id as the registered command, so the check exercises the same
            // argument parsing.
            string source = GetWindowsSourceId(directory);
            // The executable is passed separately, so it needs no quoting; the temp folder as
            // working directory keeps the run independent of the widget's current folder.
            var info = new ProcessStartInfo(exe, Flag + (source.Length == 0 ? "" : " " + source) + " --check") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Path.GetTempPath() };
            Func<string, ConnectionException> problem = message => new ConnectionException(new ConnectionIssue { Title = "Claude 연결 명령 실행을 확인하지 못했습니다", Message = message, ActionLabel = "상태 표시줄 안내 열기", ActionUrl = StatusLineGuide });
            const string failed = "연결 명령을 시작하지 못했거나 정상 응답을 받지 못했습니다. 설치 파일 누락, 실행 권한 또는 보안 프로그램 차단 여부를 확인해 주세요. 백신 차단으로 확정된 것은 아닙니다.";
            Process child;
            try { child = Process.Start(info); } catch (Exception error) when (error is System.ComponentModel.Win32Exception || error is IOException || error is InvalidOperationException) { throw problem(failed); }
            using (child)
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                timeout.CancelAfter(15000);
                try {
                    // Both output streams are drained before input is written, so a child that
                    // fills a pipe cannot stall the exchange.
                    var stdout = child.StandardOutput.ReadToEndAsync();
                    var stderr = child.StandardError.ReadToEndAsync();
                    // A minimal status input with a model name and empty limits; a working
                    // receiver prints "Claude" and, in check mode, stores nothing.
                    byte[] input = new UTF8Encoding(false).GetBytes("{\"model\":{\"display_name\":\"Claude\"},\"rate_limits\":{}}");
                    await child.StandardInput.BaseStream.WriteAsync(input, 0, input.Length).ConfigureAwait(false);
                    // Closing stdin ends the receiver's read loop.
                    child.StandardInput.Close();
                    var exited = Task.Run(() => child.WaitForExit(), timeout.Token);
                    var finished = Task.WhenAll(stdout, stderr, exited);
                    // Waits for exit and both streams, or for the 15-second limit; the infinite
                    // delay completes only through cancellation.
                    if (await Task.WhenAny(finished, Task.Delay(Timeout.Infinite, timeout.Token)).ConfigureAwait(false) != finished) throw new OperationCanceledException();
                    await finished.ConfigureAwait(false);
                    // A non-zero exit or empty output fails the check, which covers every error
                    // code RunStatusLine returns.
                    if (child.ExitCode != 0 || (await stdout).Trim().Length == 0) throw problem(failed);
                } catch (OperationCanceledException) {
                    // Kills the child on timeout or caller cancellation; a process that already
                    // exited is ignored.
                    try { if (!child.HasExited) child.Kill(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
                    // Caller cancellation propagates as cancellation; only the internal timeout
                    // becomes the timeout problem.
                    cancellation.ThrowIfCancellationRequested();
                    throw problem("연결 명령이 제한 시간 안에 응답하지 않았습니다. 보안 프로그램의 차단 기록과 PowerShell 실행 정책을 확인해 주세요.");
                } catch (IOException) { throw problem(failed); }
            }
        }
    }
}
