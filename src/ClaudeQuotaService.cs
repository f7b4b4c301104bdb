/*
 * Reads the signed-in CLI account's five-hour and seven-day quota usage by running the claude CLI
 * as child processes, either locally or inside a given distribution. Each read checks the CLI
 * version and its help text, takes the account from a status probe, and then opens one streaming
 * session that sends an initialize request followed by a get_usage request. A second status probe
 * must report the same account before the reply is checked, converted into a ClaudeUsageResult and
 * cached. ReadAsync runs one read at a time, and every failure is raised as a ConnectionException
 * whose Data entry holds a short kind string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace UsageWidget {
    /// <summary>
    /// Holds the last result and the key it was read for. Only Read touches these, and Read runs
    /// only inside ReadAsync's gate, so two reads never race on them.
    /// </summary>
    internal sealed class ClaudeQuotaService {
        /// <summary>
        /// Caps, in characters, both the output of a single probe and the total reply text read
        /// from one streaming session. The JSON serializer uses the same cap.
        /// </summary>
        private const int MaxOutput = 1024 * 1024;
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private ClaudeUsageResult cached;
        private string cachedTarget;
        /// <summary>
        /// When set, these hooks replace process setup or the whole read. StartInfoOverride is not
        /// given the temporary home directory.
        /// </summary>
        internal static Func<string, string, string[], ProcessStartInfo> StartInfoOverride = null;
        internal static Func<string, string, CancellationToken, Task<ClaudeUsageResult>> ReadOverride = null;
        internal static int TimeoutMilliseconds = 30000;
        private static readonly string[] RequiredFlags = { "--safe-mode", "--restricted", "--tools", "--disallowedTools", "--permission-mode", "--permission-prompts", "--strict-mcp-config", "--mcp-config", "--setting-sources", "--settings", "--disable-slash-commands", "--no-chrome", "--input-format", "--output-format", "--session-id", "--no-session-persistence" };
        private static readonly string[] RemovedEnvironment = { "ANTHROPIC_API_KEY", "ANTHROPIC_AUTH_TOKEN", "ANTHROPIC_BASE_URL", "CLAUDE_CODE_SDK_URL", "CLAUDE_CODE_SESSION_ID", "CLAUDE_CODE_ENTRYPOINT", "CLAUDE_CODE_SYNC_PLUGIN_INSTALL", "CLAUDE_CODE_REMOTE", "CLAUDE_CODE_REMOTE_ENVIRONMENT_TYPE", "CLAUDE_CODE_USE_BEDROCK", "CLAUDE_CODE_USE_VERTEX", "CLAUDE_CODE_USE_FOUNDRY" };

        /// <summary>
        /// Calls are queued on the one-slot gate, and the blocking process work runs on the thread
        /// pool. A cancellation that arrives while the call waits on the gate ends the wait with an
        /// OperationCanceledException.
        /// </summary>
        internal async Task<ClaudeUsageResult> ReadAsync(string distribution, string directory, CancellationToken cancellation) {
            var readOverride = ReadOverride;
            if (readOverride != null) return await readOverride(distribution, directory, cancellation);
            // If a data directory override is set, a real CLI may only run when a start-info
            // override also supplies the process.
            if (SettingsStore.DataDirectoryOverride != null && StartInfoOverride == null) throw new InvalidOperationException("Isolated Claude quota tests require a fake CLI.");
            await gate.WaitAsync(cancellation).ConfigureAwait(false);
            try {
                return await Task.Run(delegate { return Read(distribution, directory, cancellation); }, cancellation).ConfigureAwait(false);
            } finally { gate.Release(); }
        }

        /// <summary>
        /// The result comes from the cache or from a fresh query. Failures map to kinds: caller
        /// cancellation is rethrown as is, the internal timeout becomes "timeout", a
        /// ConnectionException passes through unchanged, and any other exception becomes
        /// "response".
        /// </summary>
        private ClaudeUsageResult Read(string distribution, string directory, CancellationToken cancellation) {
            // The cache key separates local config directories from distributions, so a cached
            // result is never returned for a different target.
            string target = String.IsNullOrEmpty(distribution) ? "win:" + ClaudeUsageService.ResolveWindowsConfigDirectory(directory) : ClaudeUsageService.GetSourceId(distribution);
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                timeout.CancelAfter(TimeoutMilliseconds);
                var token = timeout.Token;
                // Each read gets its own empty working directory, which serves as the local
                // child's working directory. The finally block removes it only if it is still
                // empty, and any error from that delete is ignored.
                string home = Path.Combine(Path.GetTempPath(), "EvvatraClaudeQuota-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(home);
                try {
                    string version = Probe(distribution, directory, home, new[] { "--version" }, token);
                    // The match is anchored to the start of the output, so "2.1.310 (x)" yields
                    // 2.1.310 and passes, while "2.1.99" fails the minimum of 2.1.304.
                    var match = Regex.Match(version ?? "", @"^(\d+)\.(\d+)\.(\d+)");
                    Version parsed;
                    if (!match.Success || !Version.TryParse(match.Value, out parsed) || parsed < new Version(2, 1, 304)) throw Problem("version");
                    string help = Probe(distribution, directory, home, new[] { "--help" }, token);
                    // This is a plain substring test on the help output. Any listed flag missing
                    // from it is reported as a version problem.
                    foreach (string flag in RequiredFlags) if (!help.Contains(flag)) throw Problem("version");
                    var firstAccount = Account(Probe(distribution, directory, home, new[] { "--safe-mode", "--setting-sources", "", "auth", "status", "--json" }, token));
                    var observedAt = DateTimeOffset.UtcNow;
                    // A cached result is reused only when all of these hold: the target is the
                    // same, the account fingerprint is the same, it is less than 15 seconds old
                    // and not dated in the future, and none of its rows has a reset time that has
                    // already passed.
                    if (cached != null && cachedTarget == target && cached.AccountFingerprint == firstAccount.Fingerprint && observedAt >= cached.ObservedAt && observedAt - cached.ObservedAt < TimeSpan.FromSeconds(15) && cached.Snapshot.Rows.All(row => !row.ResetsAt.HasValue || row.ResetsAt.Value > observedAt)) return cached;
                    cached = null;
                    string initializeId = Guid.NewGuid().ToString("D");
                    Dictionary<string, object> response;
                    using (var child = Start(distribution, directory, home, Arguments(initializeId))) {
                        // Killing the child on cancellation or timeout unblocks the synchronous
                        // reads below. Those reads then fail, and the catch blocks turn that into
                        // a timeout because the token is set.
                        var kill = new Action(() => Kill(child));
                        using (token.Register(kill)) {
                            // Standard error is drained in the background so the child cannot
                            // stall on a full pipe while standard output is read.
                            var stderr = Task.Run(() => Drain(child.StandardError));
                            try {
                                string initRequest = Guid.NewGuid().ToString("N");
                                Write(child, initRequest, new { subtype = "initialize", promptSuggestions = new { }, sdkMcpServers = new string[0] });
                                var initialized = Reply(child.StandardOutput, initRequest, initializeId);
                                var account = Object(initialized, "account");
                                // The live session must confirm the dontAsk permission mode and a
                                // first-party provider. It must also report the same email hash
                                // that the status probe gave.
                                if (Text(initialized, "current_permission_mode") != "dontAsk" || Text(account, "apiProvider") != "firstParty" || HashEmail(Text(account, "email")) != firstAccount.EmailHash) throw Problem("account");
                                string usageRequest = Guid.NewGuid().ToString("N");
                                Write(child, usageRequest, new { subtype = "get_usage", refresh = true });
                                response = Reply(child.StandardOutput, usageRequest, initializeId);
                            } finally { kill(); Observe(stderr); }
                        }
                    }
                    // A second status probe catches an account switch that happened during the
                    // session. A different fingerprint fails the read with "account".
                    var secondAccount = Account(Probe(distribution, directory, home, new[] { "--safe-mode", "--setting-sources", "", "auth", "status", "--json" }, token));
                    if (firstAccount.Fingerprint != secondAccount.Fingerprint) throw Problem("account");
                    // A timeout that fired after the reply arrived still fails the read, so
                    // nothing late gets cached.
                    token.ThrowIfCancellationRequested();
                    var result = Parse(response, DateTimeOffset.UtcNow, firstAccount.Fingerprint);
                    cachedTarget = target; cached = result;
                    return result;
                } catch (OperationCanceledException) {
                    cancellation.ThrowIfCancellationRequested(); throw Problem("timeout");
                } catch (ConnectionException) { if (token.IsCancellationRequested) { cancellation.ThrowIfCancellationRequested(); throw Problem("timeout"); } throw; }
                catch { if (token.IsCancellationRequested) { cancellation.ThrowIfCancellationRequested(); throw Problem("timeout"); } throw Problem("response"); }
                finally { try { Directory.Delete(home, false); } catch { } }
            }
        }

        /// <summary>
        /// This is the fixed argument list for the streaming session. The session id is also the
        /// value Reply expects in each row's session_id. Empty strings stay separate arguments
        /// because Quote writes them as a pair of quotes.
        /// </summary>
        internal static string[] Arguments(string session) {
            return new[] { "--print", "--input-format", "stream-json", "--output-format", "stream-json", "--verbose", "--safe-mode", "--restricted", "--tools", "", "--disallowedTools", "*", "--permission-mode", "dontAsk", "--permission-prompts", "none", "--strict-mcp-config", "--mcp-config", "{\"mcpServers\":{}}", "--setting-sources", "", "--settings", "{\"disableAllHooks\":true,\"autoMemoryEnabled\":false}", "--disable-slash-commands", "--no-chrome", "--model", "haiku", "--session-id", session, "--no-session-persistence" };
        }

        internal static ProcessStartInfo Info(string distribution, string directory, string home, string[] arguments) {
            ProcessStartInfo info;
            if (!String.IsNullOrEmpty(distribution)) {
                // The script prefers an executable in ~/.local/bin and falls back to whatever
                // claude is on PATH, exiting with 127 if there is none. It clears the same
                // variables as RemovedEnvironment and then hands the script's own arguments to the
                // CLI unchanged.
                info = WslRuntime.CreateScriptStartInfo(distribution, "set -eu\ncli=\"$HOME/.local/bin/claude\"\nif [ ! -x \"$cli\" ]; then cli=$(command -v claude) || exit 127; fi\ncd /tmp\nunset ANTHROPIC_API_KEY ANTHROPIC_AUTH_TOKEN ANTHROPIC_BASE_URL CLAUDE_CODE_SDK_URL CLAUDE_CODE_SESSION_ID CLAUDE_CODE_ENTRYPOINT CLAUDE_CODE_SYNC_PLUGIN_INSTALL CLAUDE_CODE_REMOTE CLAUDE_CODE_REMOTE_ENVIRONMENT_TYPE CLAUDE_CODE_USE_BEDROCK CLAUDE_CODE_USE_VERTEX CLAUDE_CODE_USE_FOUNDRY\nexport CLAUDE_CODE_SAFE_MODE=1\nexec \"$cli\" \"$@\"", arguments);
            } else {
                string executable = FindExecutable();
                // For the local case the arguments are joined into a single command line, with
                // each one quoted by Quote.
                info = new ProcessStartInfo(executable, String.Join(" ", arguments.Select(Quote))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, WorkingDirectory = home };
            }
            ConfigureEnvironment(info, distribution, directory);
            return info;
        }

        internal static void ConfigureEnvironment(ProcessStartInfo info, string distribution, string directory) {
            if (String.IsNullOrEmpty(distribution)) {
                // For the local case only, CLAUDE_CONFIG_DIR is set when the resolved directory
                // differs from %USERPROFILE%\.claude. It is removed when the two match, ignoring
                // case.
                string config = ClaudeUsageService.ResolveWindowsConfigDirectory(directory), defaultConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude");
                if (String.Equals(config, defaultConfig, StringComparison.OrdinalIgnoreCase)) info.EnvironmentVariables.Remove("CLAUDE_CONFIG_DIR");
                else info.EnvironmentVariables["CLAUDE_CONFIG_DIR"] = config;
            }
            // These removals and the CLAUDE_CODE_SAFE_MODE value apply to the start info for both
            // the local and the distribution case.
            foreach (string key in RemovedEnvironment) info.EnvironmentVariables.Remove(key);
            info.EnvironmentVariables["CLAUDE_CODE_SAFE_MODE"] = "1";
        }

        private static string FindExecutable() {
            var candidates = new List<string> { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin", "claude.exe") };
            // Entries are trimmed of spaces and quotes. Relative entries are skipped, and entries
            // that make Path throw are ignored. Candidates are checked in order: the user-local
            // install first, then PATH order.
            foreach (string entry in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)) { try { string trimmed = entry.Trim().Trim('"'); if (Path.IsPathRooted(trimmed)) candidates.Add(Path.Combine(trimmed, "claude.exe")); } catch { } }
            foreach (string candidate in candidates) if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            throw Problem("installation");
        }

        /// <summary>
        /// Quotes one argument so that the usual Windows command-line parsing gives back the same
        /// string. Runs of backslashes are doubled only before a quote or at the end of the value.
        /// For example, a\"b becomes "a\\\"b", C:\d\ becomes "C:\d\\", and null or empty becomes
        /// "".
        /// </summary>
        internal static string Quote(string value) {
            var result = new StringBuilder("\""); int slashes = 0;
            foreach (char c in value ?? "") {
                if (c == '\\') slashes++;
                else {
                    if (c == '"') result.Append('\\', slashes * 2 + 1); else result.Append('\\', slashes);
                    result.Append(c); slashes = 0;
                }
            }
            result.Append('\\', slashes * 2); return result.Append('"').ToString();
        }

        private static Process Start(string distribution, string directory, string home, string[] arguments) {
            var startOverride = StartInfoOverride;
            var info = startOverride == null ? Info(distribution, directory, home, arguments) : startOverride(distribution, directory, arguments);
            // AutoFlush makes each request line reach the child as soon as Write writes it. Any
            // launch failure, including a missing executable, is reported as "installation".
            try { var child = Process.Start(info); child.StandardInput.AutoFlush = true; return child; } catch { throw Problem("installation"); }
        }

        /// <summary>
        /// Runs a one-shot command and returns all of its standard output, limited to MaxOutput
        /// characters.
        /// </summary>
        private static string Probe(string distribution, string directory, string home, string[] args, CancellationToken cancellation) {
            using (var child = Start(distribution, directory, home, args)) {
                var kill = new Action(() => Kill(child));
                using (cancellation.Register(kill)) {
                    var stderr = Task.Run(() => Drain(child.StandardError));
                    try {
                        // Closing stdin first means the command never waits for input. Output is
                        // read to the end before the exit wait starts.
                        child.StandardInput.Close(); var stdout = ReadBounded(child.StandardOutput);
                        while (!child.WaitForExit(100)) cancellation.ThrowIfCancellationRequested();
                        cancellation.ThrowIfCancellationRequested();
                        // Auth commands keep their output even when they exit with a non-zero
                        // code, so that Account can judge the login state. Any other command that
                        // exits non-zero is treated as an unsupported CLI.
                        if (child.ExitCode != 0 && !args.Contains("auth")) throw Problem("version");
                        return stdout;
                    } finally { kill(); Observe(stderr); }
                }
            }
        }
        private static void Write(Process child, string id, object request) { child.StandardInput.WriteLine(Json().Serialize(new { type = "control_request", request_id = id, request })); }
        /// <summary>
        /// Reads up to 32 newline-terminated JSON rows and returns the inner response of the
        /// success reply that matches id. The MaxOutput cap counts characters across all rows read
        /// in one call. The stream ending early, malformed JSON, a foreign session_id or an
        /// unexpected row type all fail.
        /// </summary>
        private static Dictionary<string, object> Reply(StreamReader stdout, string id, string session) {
            int read = 0;
            for (int i = 0; i < 32; i++) {
                var line = new StringBuilder(); int ch;
                while ((ch = stdout.Read()) >= 0 && ch != '\n') { if (++read > MaxOutput) throw Problem("response"); line.Append((char)ch); }
                if (ch < 0) throw Problem("response");
                var row = Json().DeserializeObject(line.ToString()) as Dictionary<string, object>; string rowSession = Text(row, "session_id"); if (rowSession != null && rowSession != session) throw Problem("response");
                // System rows whose subtype is not init are skipped. Every other row must be the
                // control_response.
                if (Text(row, "type") == "system" && Text(row, "subtype") != "init") continue;
                if (Text(row, "type") != "control_response") throw Problem("response");
                var outer = Object(row, "response");
                if (Text(outer, "request_id") != id || Text(outer, "subtype") != "success" || Object(outer, "response") == null) throw Problem("response");
                return Object(outer, "response");
            }
            throw Problem("response");
        }
        private static string ReadBounded(StreamReader reader) {
            var result = new StringBuilder(); var buffer = new char[4096]; int count;
            while ((count = reader.Read(buffer, 0, buffer.Length)) > 0) { if (result.Length + count > MaxOutput) throw Problem("response"); result.Append(buffer, 0, count); }
            return result.ToString();
        }
        private static void Drain(StreamReader reader) { try { var buffer = new char[4096]; while (reader.Read(buffer, 0, buffer.Length) > 0) { } } catch { } }
        /// <summary>
        /// The wait is bounded at 1.5 seconds, and errors are swallowed so that cleanup inside
        /// finally blocks never throws.
        /// </summary>
        private static void Kill(Process child) { try { if (!child.HasExited) { child.Kill(); child.WaitForExit(1500); } } catch { } }
        /// <summary>
        /// Reading the exception of a faulted drain task marks it as observed, so it is not
        /// reported as unobserved later.
        /// </summary>
        private static void Observe(Task task) { task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted); }
        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = MaxOutput, RecursionLimit = 32 }; }
        private static string Text(Dictionary<string, object> row, string key) { object value; return row != null && row.TryGetValue(key, out value) ? value as string : null; }
        private static Dictionary<string, object> Object(Dictionary<string, object> row, string key) { object value; return row != null && row.TryGetValue(key, out value) ? value as Dictionary<string, object> : null; }
        /// <summary>
        /// Only a boolean true counts. A string "true" or the number 1 gives false.
        /// </summary>
        private static bool True(Dictionary<string, object> row, string key) { object value; return row != null && row.TryGetValue(key, out value) && object.Equals(value, true); }
        /// <summary>
        /// The result is lowercase hexadecimal SHA-256 of the UTF-8 bytes, which is always 64
        /// characters long.
        /// </summary>
        private static string Hash(string value) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Trimming and lowercasing first make " A@x " and "a@x" hash the same. A blank or missing
        /// email gives null.
        /// </summary>
        private static string HashEmail(string email) { return String.IsNullOrWhiteSpace(email) ? null : Hash(email.Trim().ToLowerInvariant()); }
        private sealed class AccountState { internal string EmailHash; internal string Fingerprint; }
        /// <summary>
        /// The email is kept only as a hash. The fingerprint joins the method, the email hash and
        /// the org id, using an empty string when there is no org id, so switching organization
        /// alone also counts as an account change.
        /// </summary>
        private static AccountState Account(string json) {
            var value = Json().DeserializeObject(json) as Dictionary<string, object>; string method = Text(value, "authMethod"), email = HashEmail(Text(value, "email"));
            if (!True(value, "loggedIn") || email == null || (method != "claude.ai" && method != "oauth") || Text(value, "apiProvider") != "firstParty") throw Problem("authentication");
            return new AccountState { EmailHash = email, Fingerprint = Hash(method + "|" + email + "|" + (Text(value, "orgId") ?? "")) };
        }
        /// <summary>
        /// The reply must announce rate limits and one of the four subscription tiers. A window
        /// that is absent or has a null utilization is skipped, but a value that is present yet
        /// malformed fails the whole parse.
        /// </summary>
        internal static ClaudeUsageResult Parse(Dictionary<string, object> response, DateTimeOffset observed, string fingerprint) {
            if (!True(response, "rate_limits_available") || !new[] { "pro", "max", "team", "enterprise" }.Contains(Text(response, "subscription_type"))) throw Problem("unavailable");
            var limits = new Dictionary<string, object>(); string[] names = { "five_hour", "seven_day" };
            foreach (string name in names) {
                var window = Object(Object(response, "rate_limits"), name); object value;
                if (window == null || !window.TryGetValue("utilization", out value) || value == null) continue;
                // These are the numeric types the JavaScriptSerializer produces for JSON numbers.
                // A string such as "50" is rejected.
                if (!(value is int || value is long || value is double || value is decimal)) throw Problem("response");
                double pct = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture); string resetText = Text(window, "resets_at");
                if (Double.IsNaN(pct) || Double.IsInfinity(pct) || pct < 0 || pct > 100) throw Problem("response");
                var parsed = new Dictionary<string, object> { { "used_percentage", pct } };
                // resets_at must be an ISO-style timestamp strictly after observed. It may be no
                // more than 305 minutes ahead for five_hour or 10085 minutes ahead for seven_day,
                // which is the window length plus 5 minutes. It is stored as Unix seconds, so a
                // reset at 1970-01-01T00:01:00Z would become 60.
                if (window.TryGetValue("resets_at", out value) && value != null) { if (resetText == null || resetText.Length > 64 || !Regex.IsMatch(resetText, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,7})?(?:Z|[+-]\d{2}:\d{2})$") || !DateTimeOffset.TryParse(resetText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTimeOffset reset) || reset <= observed || reset > observed.AddMinutes(name == "five_hour" ? 305 : 10085)) throw Problem("response"); parsed["resets_at"] = (long)(reset - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero)).TotalSeconds; }
                limits[name] = parsed;
            }
            // If neither window had a utilization, there is nothing to show, and the account is
            // reported as unavailable.
            if (limits.Count == 0) throw Problem("unavailable");
            string json = Json().Serialize(new Dictionary<string, object> { { "rate_limits", limits } });
            // QuotaJson keeps only rate_limits. The envelope also carries the observation time and
            // the account fingerprint for ParseCache.
            var envelope = Json().Serialize(new Dictionary<string, object> { { "observedAt", observed.ToString("o", System.Globalization.CultureInfo.InvariantCulture) }, { "rate_limits", limits }, { "queryAccount", fingerprint } });
            var result = ClaudeUsageService.ParseCache(envelope, observed); result.QuotaJson = json; return result;
        }
        /// <summary>
        /// Each known kind maps to a user-facing message. Any other kind gets the generic response
        /// message. The kind itself is stored in Data["ClaudeQuotaKind"] so callers can tell cases
        /// apart without reading the text.
        /// </summary>
        internal static ConnectionException Problem(string kind) {
            string message = kind == "installation" ? "공식 Claude Code를 설치한 뒤 다시 조회해 주세요."
                : kind == "version" ? "대화 없는 잔여량 조회에는 Claude Code 2.1.304 이상이 필요합니다. CLI를 업데이트한 뒤 다시 조회해 주세요."
                : kind == "authentication" ? "Claude Code에서 구독 계정으로 로그인한 뒤 다시 조회해 주세요."
                : kind == "account" ? "조회 중 Claude 계정이 변경되었습니다. 새로고침하여 현재 계정을 다시 확인해 주세요."
                : kind == "unavailable" ? "현재 Claude 계정은 구독 한도를 제공하지 않습니다. Free·API 키 계정은 수동 기록을 이용해 주세요."
                : kind == "timeout" ? "Claude 잔여량 조회 시간이 초과되었습니다. 연결 상태를 확인한 뒤 다시 조회해 주세요."
                : "Claude 잔여량 응답을 확인하지 못했습니다. 잠시 후 새로고침해 주세요. 계속되면 Claude Code 업데이트와 로그인을 확인해 주세요.";
            var problem = new ConnectionException(new ConnectionIssue { Title = "Claude 잔여량을 확인해 주세요", Message = message, ActionLabel = "Claude 연결 안내", ActionUrl = "https://code.claude.com/docs/en/setup" }); problem.Data["ClaudeQuotaKind"] = kind; return problem;
        }
    }

    public sealed class ClaudeUsageResult {
        public UsageSnapshot Snapshot;
        public DateTimeOffset ObservedAt;
        public bool HasExpiredWindows;
        public bool HasQuotaData;
        public bool IsDirectQuery;
        /// <summary>
        /// ClaudeQuotaService compares this with the current account before it reuses a cached
        /// result.
        /// </summary>
        internal string AccountFingerprint;
        /// <summary>
        /// This is the serialized rate_limits object on its own, with used_percentage and optional
        /// Unix-second resets_at for each window.
        /// </summary>
        internal string QuotaJson;
    }
}
