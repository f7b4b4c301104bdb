/*
 * Runs fixed shell scripts inside WSL distributions through wsl.exe, with bounds on run time,
 * output size and input size, and turns failures into ConnectionException values that carry
 * user-facing text. Discovery lists distributions with `--list --quiet`, then probes up to three
 * at a time with a script that reports HOME and the absolute paths of the codex and claude tools.
 * Parsed results are cached by name in a dictionary guarded by CacheLock; an entry is dropped when
 * its distribution leaves the list, times out, or fails to probe. Every launch builds its
 * arguments and environment in StartInfo and passes through RunAsync, which checks limits and lets
 * a test override replace the real process runner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UsageWidget
{
    public static class WslRuntime
    {
        /// <summary>
        /// 2 MiB (2,097,152 bytes) per stream. ReadBoundedAsync faults when stdout or stderr passes
        /// it, and RunProcessAsync then kills the process and reports a "response" problem.
        /// </summary>
        internal const int OutputLimit = 2 * 1024 * 1024;
        /// <summary>
        /// Default for listing, probing and ExecuteAsync; RunAsync accepts only values from 1 to
        /// 30000.
        /// </summary>
        private const int TimeoutMs = 12000;
        internal const string LinuxPathScript =
            "PATH=\"$HOME/.local/bin:$HOME/.npm-global/bin:$HOME/.npm/bin:$HOME/.volta/bin:$HOME/.bun/bin:$HOME/.local/share/mise/shims:$HOME/.asdf/shims:$HOME/bin:/usr/local/bin:/usr/bin:/bin:/usr/local/sbin:/usr/sbin:/sbin\"\r\n" +
            "evvatra_nvm_versions=$(\r\n" +
            "  for evvatra_dir in \"$HOME\"/.nvm/versions/node/v*/bin; do\r\n" +
            "    [ -d \"$evvatra_dir\" ] || continue\r\n" +
            "    evvatra_version=${evvatra_dir%/bin}; evvatra_version=${evvatra_version##*/}\r\n" +
            "    evvatra_numbers=${evvatra_version#v}\r\n" +
            "    case \"$evvatra_numbers\" in ''|*[!0-9.]*|.*|*.|*..*) continue ;; esac\r\n" +
            "    case \"$evvatra_numbers\" in *.*.*.*) continue ;; *.*.*) printf '%s\\n' \"$evvatra_version\" ;; esac\r\n" +
            "  done | LC_ALL=C sort -Vr\r\n" +
            ")\r\n" +
            "for evvatra_version in $evvatra_nvm_versions; do\r\n" +
            "  PATH=\"$PATH:$HOME/.nvm/versions/node/$evvatra_version/bin\"\r\n" +
            "done\r\n" +
            "export PATH\r\n" +
            "find_tool() {\r\n" +
            "  evvatra_tool=$(command -v \"$1\" 2>/dev/null) || return 0\r\n" +
            "  case \"$evvatra_tool\" in /*) [ ! -f \"$evvatra_tool\" ] || [ ! -x \"$evvatra_tool\" ] || printf '%s' \"$evvatra_tool\" ;; esac\r\n" +
            "}\r\n";

        /// <summary>
        /// Exits 126 when HOME cannot be entered and 127 when codex is not found. exec replaces the
        /// shell, so the launched process is the app-server itself.
        /// </summary>
        internal const string LinuxCodexScript = LinuxPathScript +
            "unset OPENAI_API_KEY CODEX_API_KEY\r\n" +
            "export RUST_LOG=error\r\n" +
            "cd \"$HOME\" || exit 126\r\n" +
            "evvatra_codex=$(find_tool codex)\r\n" +
            "[ -n \"$evvatra_codex\" ] || exit 127\r\n" +
            "# An npm executable under nvm must use the node runtime from that same install.\r\n" +
            "case \"$evvatra_codex\" in \"$HOME\"/.nvm/versions/node/*/bin/codex) PATH=\"${evvatra_codex%/*}:$PATH\"; export PATH ;; esac\r\n" +
            "exec \"$evvatra_codex\" app-server\r\n";

        /// <summary>
        /// Writes a marker and three NUL-terminated fields (HOME, codex path, claude path), which
        /// is the exact layout that ParseProbe checks.
        /// </summary>
        private const string ProbeScript = LinuxPathScript +
            "printf 'EVVATRA_WSL_V1\\000%s\\000%s\\000%s\\000' \"$HOME\" \"$(find_tool codex)\" \"$(find_tool claude)\"";

        /// <summary>
        /// Every read or write of Cache takes this lock, because discovery probes update the cache
        /// concurrently.
        /// </summary>
        private static readonly object CacheLock = new object();
        private static readonly Dictionary<string, WslDistribution> Cache = new Dictionary<string, WslDistribution>(StringComparer.Ordinal);

        // Test seam only.
        internal static Func<ProcessStartInfo, string, int, CancellationToken, Task<WslCommandResult>> RunnerOverride = null;
        /// <summary>
        /// CreateCodexStartInfo consults this only after it has validated the distribution name.
        /// </summary>
        internal static Func<string, ProcessStartInfo> CodexStartInfoOverride = null;

        /// <summary>
        /// Null, empty and all-whitespace values fail, as do names longer than 256 characters and
        /// names with surrounding whitespace. For example, " dev" fails because Trim changes it.
        /// </summary>
        public static bool IsValidDistributionName(string value)
        {
            // WSL distribution names are portable single-path components. Slash,
            // NUL, control characters, ".." and Windows invalid filename
            // characters are therefore rejected before interpolation into UNC.
            return !string.IsNullOrWhiteSpace(value)
                && value.Length <= 256
                && value == value.Trim()
                && !value.Any(c => char.IsControl(c) || "\\/:*?\"<>|".IndexOf(c) >= 0);
        }

        private static void ValidateDistributionName(string value)
        {
            if (!IsValidDistributionName(value)) throw Problem("distribution");
        }

        /// <summary>
        /// Only "codex" changes the title, and kinds without a branch, such as "launch", keep the
        /// generic launch message. Every result carries the same action label and help link.
        /// </summary>
        internal static ConnectionException Problem(string kind)
        {
            var title = "WSL 연결을 확인해 주세요";
            var message = "WSL 배포판을 실행할 수 없습니다. Windows 터미널에서 해당 배포판이 정상적으로 열리는지 확인한 뒤 다시 탐색해 주세요.";
            if (kind == "missing") message = "WSL을 찾지 못했습니다. WSL과 Linux 배포판을 설치한 뒤 다시 탐색해 주세요.";
            else if (kind == "distribution") message = "선택한 WSL 배포판을 찾지 못했습니다. WSL 다시 탐색을 누르고 설치된 배포판을 선택해 주세요.";
            else if (kind == "timeout") message = "WSL 응답 시간이 초과되었습니다. 해당 배포판을 Windows 터미널에서 한 번 연 뒤 다시 시도해 주세요.";
            else if (kind == "response") message = "WSL 연결 정보를 읽지 못했습니다. 해당 배포판과 설치된 프로그램을 확인한 뒤 다시 탐색해 주세요.";
            else if (kind == "codex") { title = "WSL에 Codex를 설치해 주세요"; message = "선택한 WSL 배포판에서 Codex CLI를 찾지 못했습니다. 해당 배포판에 Codex를 설치한 뒤 WSL 다시 탐색을 눌러 주세요."; }
            return new ConnectionException(new ConnectionIssue { Title = title, Message = message, ActionLabel = "WSL 안내 열기", ActionUrl = "https://learn.microsoft.com/windows/wsl/basic-commands" });
        }

        /// <summary>
        /// A 32-bit process on 64-bit Windows reaches the real System32 through Sysnative. The
        /// existence check is skipped while RunnerOverride is set, so the test runner works without
        /// wsl.exe.
        /// </summary>
        private static string ExecutablePath()
        {
            // Always use the native System32. On 64-bit Windows this avoids the
            // WOW64 redirector and never falls back to PATH discovery.
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string candidate = System.IO.Path.Combine(windows, Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32", "wsl.exe");
            if (RunnerOverride == null && !File.Exists(candidate)) throw Problem("missing");
            return candidate;
        }

        /// <summary>
        /// Follows the Windows command-line parsing rules, in which backslashes matter only before
        /// a quote. For example, a"b becomes "a\"b", and x y\ becomes "x y\\". An empty value
        /// becomes "". Null and embedded NUL are rejected.
        /// </summary>
        internal static string QuoteArgument(string value)
        {
            if (value == null || value.IndexOf('\0') >= 0) throw new ArgumentException("Invalid process argument.");
            // Preserve fixed scripts byte-for-byte. ProcessStartInfo.Arguments is
            // the Windows command line string, so only that boundary is escaped.
            if (value.Length > 0 && !value.Any(c => char.IsWhiteSpace(c) || c == '"')) return value;
            var builder = new StringBuilder("\"");
            // Counts backslashes that have not been written yet, because how they are escaped
            // depends on whether a quote follows.
            int pending = 0;
            foreach (var c in value)
            {
                if (c == '\\') pending++;
                else if (c == '"') { builder.Append('\\', pending * 2 + 1); builder.Append(c); pending = 0; }
                else { builder.Append('\\', pending); builder.Append(c); pending = 0; }
            }
            // Doubles the trailing run so that the closing quote is not read as escaped.
            builder.Append('\\', pending * 2);
            builder.Append('"');
            return builder.ToString();
        }

        private static ProcessStartInfo StartInfo(IEnumerable<string> args)
        {
            // All three streams are redirected so RunProcessAsync can feed and close stdin and
            // drain both outputs. It reads the raw BaseStream, so the encodings set here do not
            // decide how output is decoded.
            var info = new ProcessStartInfo(ExecutablePath(), string.Join(" ", args.Select(QuoteArgument)))
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false), WorkingDirectory = System.IO.Path.GetTempPath() };
            // Drop ambient API-key overrides from the inherited environment.
            info.EnvironmentVariables.Remove("OPENAI_API_KEY");
            info.EnvironmentVariables.Remove("CODEX_API_KEY");
            return info;
        }

        /// <summary>
        /// Produces `--distribution D --exec /bin/sh -c SCRIPT evvatra ARGS...`. The shell takes
        /// evvatra as $0, so the first caller argument is $1, as WindowsToLinuxPathAsync relies on.
        /// </summary>
        public static ProcessStartInfo CreateScriptStartInfo(string distribution, string fixedScript, params string[] arguments)
        {
            ValidateDistributionName(distribution);
            if (fixedScript == null) throw new ArgumentNullException("fixedScript");
            // Windows process arguments accept LF. Normalize the script's
            // CRLF so /bin/sh never sees a trailing CR in any shell line.
            var args = new List<string> { "--distribution", distribution, "--exec", "/bin/sh", "-c", fixedScript.Replace("\r\n", "\n").Replace('\r', '\n'), "evvatra" };
            // Null arguments mean none.
            if (arguments != null) args.AddRange(arguments);
            return StartInfo(args);
        }

        public static ProcessStartInfo CreateCodexStartInfo(string distribution)
        {
            ValidateDistributionName(distribution);
            // Reads the field once, so a concurrent reset cannot change it between the check and
            // the call.
            var factory = CodexStartInfoOverride;
            if (factory != null) return factory(distribution);
            return CreateScriptStartInfo(distribution, LinuxCodexScript);
        }

        /// <summary>
        /// Not async, so an invalid distribution name throws directly to the caller instead of
        /// producing a faulted task.
        /// </summary>
        public static Task<WslCommandResult> ExecuteAsync(string distribution, string fixedScript, string[] arguments, string standardInput = null, int timeoutMs = TimeoutMs, CancellationToken cancellationToken = default(CancellationToken))
        { return RunAsync(CreateScriptStartInfo(distribution, fixedScript, arguments), standardInput, timeoutMs, cancellationToken); }

        /// <summary>
        /// Returns one entry per listed name, in list order, and reports per-distribution failures
        /// in Error instead of throwing. A failed listing, or one cancelled by the 15-second
        /// deadline, throws.
        /// </summary>
        public static async Task<List<WslDistribution>> DiscoverAsync()
        {
            // Bound the complete handoff, including several per-distro probes.
            using (var discoveryDeadline = new CancellationTokenSource(15000))
            {
                List<string> names;
                try { names = await ListAsync(discoveryDeadline.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw Problem("timeout"); }
                // Remove results first. A removed distro can otherwise retain
                // its HOME/tool details after WSL disappears.
                lock (CacheLock)
                foreach (var stale in Cache.Keys.Where(n => !names.Contains(n, StringComparer.Ordinal)).ToArray()) Cache.Remove(stale);
                // A three-permit queue bounds subprocess fan-out. The absolute
                // deadline below remains the only completion authority.
                using (var gate = new SemaphoreSlim(3))
                {
                    // Waiting for a permit and probing both observe the shared deadline, so a name
                    // still queued when time runs out gets a timeout entry instead of blocking.
                    var tasks = names.Select(async name => {
                        // Release runs only after a successful wait. Releasing an unacquired
                        // permit would raise the count and let more than three probes run.
                        bool acquired = false;
                        try
                        {
                            await gate.WaitAsync(discoveryDeadline.Token).ConfigureAwait(false);
                            acquired = true;
                            // ProbeKnownAsync already converts ConnectionException into an Error
                            // value. Only cancellation reaches the catch below.
                            return await ProbeKnownAsync(name, discoveryDeadline.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            // Never keep a result from an old inventory.
                            lock (CacheLock) Cache.Remove(name);
                            return new WslDistribution { Name = name, Error = Problem("timeout").Message };
                        }
                        finally { if (acquired) gate.Release(); }
                    }).ToArray();
                    // Task.WhenAll keeps the order of the tasks, which is the order of the names.
                    return (await Task.WhenAll(tasks).ConfigureAwait(false)).ToList();
                }
            }
        }

        /// <summary>
        /// Checks that the name is currently listed before probing, and turns a probe's Error back
        /// into an exception. It has no deadline of its own beyond each command's timeout and the
        /// caller's token.
        /// </summary>
        public static async Task<WslDistribution> ProbeAsync(string distribution, CancellationToken cancellationToken = default(CancellationToken))
        {
            ValidateDistributionName(distribution);
            var names = await ListAsync(cancellationToken).ConfigureAwait(false);
            if (!names.Contains(distribution, StringComparer.Ordinal))
            {
                lock (CacheLock) Cache.Remove(distribution);
                throw Problem("distribution");
            }
            var result = await ProbeKnownAsync(distribution, cancellationToken).ConfigureAwait(false);
            // This issue carries only the title and message, without the action that Problem adds.
            if (!string.IsNullOrEmpty(result.Error)) throw new ConnectionException(new ConnectionIssue { Title = "WSL 연결을 확인해 주세요", Message = result.Error });
            return result;
        }

        /// <summary>
        /// Null maps to "", which never passes name validation and so is never a key.
        /// </summary>
        public static bool TryGetCachedDistribution(string distribution, out WslDistribution result)
        { lock (CacheLock) return Cache.TryGetValue(distribution ?? "", out result); }

        private static async Task<List<string>> ListAsync(CancellationToken cancellationToken)
        {
            // RunProcessAsync recognises this exact argument string and decodes its output as
            // UTF-16, so changing these arguments changes the decoding.
            var result = await RunAsync(StartInfo(new[] { "--list", "--quiet" }), null, TimeoutMs, cancellationToken).ConfigureAwait(false);
            // A nonzero list result is informative but cannot be connected.
            if (result.ExitCode != 0) throw Problem("missing");
            return ParseDistributionList(result.Output);
        }

        /// <summary>
        /// Strips a leading BOM, splits on CR and LF while dropping empty lines, trims each line,
        /// and keeps the first occurrence of each name. For example, "a\r\n\r\nb\r\na" gives [a,
        /// b]. One invalid line, including a whitespace-only line that trims to empty, rejects the
        /// whole list.
        /// </summary>
        internal static List<string> ParseDistributionList(string text)
        {
            var names = new List<string>();
            foreach (var raw in (text ?? "").TrimStart('\uFEFF').Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var name = raw.Trim();
                if (!IsValidDistributionName(name)) throw Problem("response");
                if (!names.Contains(name, StringComparer.Ordinal)) names.Add(name);
                // Checked after adding, so 64 distinct names pass and the 65th throws.
                if (names.Count > 64) throw Problem("response");
            }
            return names;
        }

        /// <summary>
        /// A nonzero exit maps to the generic "launch" message, and any ConnectionException becomes
        /// an Error value and a cache removal. Cancellation is not caught and propagates to the
        /// caller.
        /// </summary>
        private static async Task<WslDistribution> ProbeKnownAsync(string distribution, CancellationToken cancellationToken)
        {
            try
            {
                var result = await ExecuteAsync(distribution, ProbeScript, new string[0], null, TimeoutMs, cancellationToken).ConfigureAwait(false);
                if (result.ExitCode != 0) throw Problem("launch");
                var parsed = ParseProbe(distribution, result.Output);
                // The cache changes only after a fully parsed probe.
                lock (CacheLock) Cache[distribution] = parsed;
                return parsed;
            }
            catch (ConnectionException ex)
            {
                lock (CacheLock) Cache.Remove(distribution);
                return new WslDistribution { Name = distribution, Error = ex.Message };
            }
        }

        /// <summary>
        /// For example, "EVVATRA_WSL_V1\0/home/u\0/usr/bin/codex\0\0" splits into five parts: the
        /// marker, the home path, the codex path, an empty claude path and an empty final part.
        /// HOME must be absolute, while a tool path may be empty, meaning not found.
        /// </summary>
        internal static WslDistribution ParseProbe(string distribution, string output)
        {
            var parts = (output ?? "").Split('\0');
            if (parts.Length != 5 || parts[0] != "EVVATRA_WSL_V1" || parts[4] != "" || !IsLinuxPath(parts[1], false) || !IsLinuxPath(parts[2], true) || !IsLinuxPath(parts[3], true)) throw Problem("response");
            return new WslDistribution { Name = distribution, HomePath = parts[1], CodexPath = parts[2], ClaudePath = parts[3] };
        }

        /// <summary>
        /// Null fails. A non-empty value must begin with '/', be at most 4096 characters long and
        /// contain no control characters.
        /// </summary>
        private static bool IsLinuxPath(string path, bool allowEmpty)
        { return (allowEmpty && path == "") || (path != null && path.Length > 0 && path.Length <= 4096 && path[0] == '/' && !path.Any(char.IsControl)); }

        /// <summary>
        /// The Windows path reaches wslpath as $1 and is never spliced into the script text. It
        /// uses the default timeout with no cancellation, and the distribution is validated by
        /// CreateScriptStartInfo.
        /// </summary>
        public static async Task<string> WindowsToLinuxPathAsync(string distribution, string windowsPath)
        {
            if (string.IsNullOrEmpty(windowsPath) || !System.IO.Path.IsPathRooted(windowsPath) || windowsPath.Any(char.IsControl)) throw new ArgumentException("An absolute Windows path is required.");
            var result = await ExecuteAsync(distribution, "exec /usr/bin/wslpath -a -u \"$1\"", new[] { windowsPath }).ConfigureAwait(false);
            // Removes only trailing line breaks. Any other whitespace stays and is checked as part
            // of the path.
            var path = result.Output.TrimEnd('\r', '\n');
            // The native bridge never infers where WSL mounted the drive.
            if (result.ExitCode != 0 || !IsLinuxPath(path, false)) throw Problem("response");
            return path;
        }

        public static string ToUncPath(string distribution, string linuxPath)
        {
            ValidateDistributionName(distribution);
            if (!IsLinuxPath(linuxPath, false) || linuxPath.Split('/').Any(p => p == ".." || p == "." || p.IndexOfAny(new[]{'\\', ':', '*', '?', '"', '<', '>', '|'}) >= 0))
                throw new ArgumentException("Invalid Linux path.");
            return @"\\wsl$\" + distribution + linuxPath.Replace('/', '\\');
        }

        /// <summary>
        /// The input limit counts characters, not UTF-8 bytes. Limits are checked before the
        /// override, so tests see the same argument errors.
        /// </summary>
        private static Task<WslCommandResult> RunAsync(ProcessStartInfo info, string input, int timeoutMs, CancellationToken cancellationToken)
        {
            if (timeoutMs < 1 || timeoutMs > 30000) throw new ArgumentOutOfRangeException("timeoutMs");
            if (input != null && input.Length > 4 * 1024 * 1024) throw Problem("response");
            var custom = RunnerOverride; if (custom != null) return custom(info, input, timeoutMs, cancellationToken);
            return RunProcessAsync(info, input, timeoutMs, cancellationToken);
        }

        /// <summary>
        /// Distinguishes caller cancellation (OperationCanceledException) from timeout (the
        /// "timeout" problem). A nonzero exit code is returned, not thrown, and callers decide what
        /// it means.
        /// </summary>
        internal static async Task<WslCommandResult> RunProcessAsync(ProcessStartInfo info, string input, int timeoutMs, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (var process = new Process())
            {
                process.StartInfo = info;
                // The inner throw would otherwise be caught by the general handler below;
                // rethrowing keeps it unchanged.
                try { if (!process.Start()) throw Problem("launch"); }
                // ConnectionException already answers to the manager UI.
                catch (ConnectionException) { throw; }
                catch (Exception ex)
                { if (ex is OutOfMemoryException) throw; throw Problem("launch"); }
                // Fires on either caller cancellation or the timeout.
                using (var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    timer.CancelAfter(timeoutMs);

                    // stderr is read and counted but discarded, so the child never blocks on a
                    // full pipe.
                    var stdout = ReadBoundedAsync(process.StandardOutput.BaseStream, true);
                    var stderr = ReadBoundedAsync(process.StandardError.BaseStream, false);
                    // Closing stdin after the optional write gives the script end-of-file even
                    // when there is no input.
                    var wait = Task.Run(async () => { if (input != null) { var data = new UTF8Encoding(false).GetBytes(input); await process.StandardInput.BaseStream.WriteAsync(data, 0, data.Length).ConfigureAwait(false); } process.StandardInput.Close(); });
                    // WaitForExit blocks, so it runs on the thread pool to join the race below.
                    var exited = Task.Run(() => process.WaitForExit());
                    var all = Task.WhenAll(stdout, stderr, wait, exited);
                    var canceled = new TaskCompletionSource<bool>();
                    using (timer.Token.Register(() => canceled.TrySetResult(true)))
                    {
                        // On cancellation the process is killed and the faults of the unfinished
                        // tasks are observed. The error then depends on whether the caller's token
                        // fired.
                        var first = await Task.WhenAny(all, canceled.Task).ConfigureAwait(false);
                        if (!object.ReferenceEquals(first, all)) { TryKill(process); Observe(all); cancellationToken.ThrowIfCancellationRequested(); throw Problem("timeout"); }
                        // Output over the limit, or a failed stdin write, faults the combined task
                        // here and becomes a "response" problem.
                        try { await all.ConfigureAwait(false); } catch { TryKill(process); throw Problem("response"); }
                    }
                    byte[] bytes;
                    string text;
                    // Invalid UTF-8 raises DecoderFallbackException, because DecodeOutput decodes
                    // strictly.
                    try { bytes = await stdout.ConfigureAwait(false); text = info.Arguments == "--list --quiet" ? Encoding.Unicode.GetString(bytes).TrimStart('\uFEFF') : DecodeOutput(bytes); }
                    catch (DecoderFallbackException) { throw Problem("response"); }
                    return new WslCommandResult { ExitCode = process.ExitCode, Output = text };
                }
            }
        }

        /// <summary>
        /// Errors are ignored, for example when the process exits between the HasExited check and
        /// Kill.
        /// </summary>
        private static void TryKill(Process process)
        { try { if (!process.HasExited) process.Kill(); } catch { } }

        /// <summary>
        /// Reading Exception marks the fault as observed, so it is not reported as unobserved.
        /// </summary>
        private static void Observe(Task task)
        { task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted); }

        /// <summary>
        /// The total is checked before writing, so retained data never exceeds OutputLimit, and a
        /// discarded stream is still bounded.
        /// </summary>
        private static async Task<byte[]> ReadBoundedAsync(Stream stream, bool retain)
        {
            using (var output = new MemoryStream())
            {
                var chunk = new byte[4096]; int total = 0, read;
                while ((read = await stream.ReadAsync(chunk, 0, chunk.Length).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    if (total > OutputLimit) throw new InvalidDataException("WSL output exceeded its limit.");
                    if (retain) output.Write(chunk, 0, read);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Treats output as UTF-16LE when it starts with FF FE, or when bytes 1 and 3 are zero
        /// after a nonzero byte 0. For example, 'h',0,'i',0 gives "hi". Anything else, including an
        /// empty array, which gives "", is decoded as strict UTF-8.
        /// </summary>
        internal static string DecodeOutput(byte[] bytes)
        {
            // Remove only the byte-order mark; preserve every meaningful
            // leading whitespace byte from the bounded pipe payload.
            if (bytes.Length >= 2 && ((bytes[0] == 0xFF && bytes[1] == 0xFE) || (bytes[0] != 0 && bytes[1] == 0 && bytes.Length >= 4 && bytes[3] == 0)))
                return Encoding.Unicode.GetString(bytes).TrimStart('\uFEFF');
            return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        }
    }
}
