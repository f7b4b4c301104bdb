/*
 * Finds a Higgsfield command-line executable, runs it as a hidden child process to log in, read
 * account status or list workspaces, and turns the JSON it prints into UsageSnapshot rows. Each
 * public entry point resolves the executable through ResolveCli and then calls RunCliAsync.
 * RunCliAsync checks the workspace id, passes it through an environment variable, enforces the
 * timeout, cancellation and output-size limits, and maps failure text to user messages. When the
 * CLI reports that no workspace is selected and the caller gave none, ReadWebConnectionAsync picks
 * one from the workspace list and retries. ReadApiManual builds its snapshot from stored settings
 * instead of the CLI.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace UsageWidget
{
    public sealed class HiggsfieldUsageService
    {
        /// <summary>
        /// Status calls get 20000 ms. Because this is a non-const static, each call reads the
        /// current value, so a change applies to later runs.
        /// </summary>
        internal static int StatusTimeoutMilliseconds = 20000;
        /// <summary>
        /// Login gets 180000 ms, nine times the status limit, because RunCliAsync waits for the
        /// whole auth login process to exit before returning.
        /// </summary>
        internal static int LoginTimeoutMilliseconds = 180000;
        /// <summary>
        /// Caps each captured stream and the parser input at 65536 characters, and is also used as
        /// the serializer's MaxJsonLength.
        /// </summary>
        private const int OutputLimit = 65536;

        /// <summary>
        /// Builds an ordered list of candidates: data, install and base directories first, then the
        /// global npm vendor path, then every absolute PATH entry. Returns the full path of the
        /// first file that exists, or null when none does.
        /// </summary>
        public static string FindCliPath()
        {
            var candidates = new List<string>();
            candidates.Add(Path.Combine(SettingsStore.DataDirectory, "tools", "higgsfield.exe"));
            candidates.Add(Path.Combine(SettingsStore.InstallDirectory, "tools", "higgsfield.exe"));
            candidates.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "higgsfield.exe"));

            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            candidates.Add(Path.Combine(appData, "npm", "node_modules", "@higgsfield", "cli", "vendor", "hf.exe"));
            // A missing PATH becomes an empty string, which splits into one empty entry that the
            // loop skips.
            var path = Environment.GetEnvironmentVariable("PATH") ?? String.Empty;
            foreach (var rawEntry in path.Split(Path.PathSeparator)) {
                // PATH entries may be wrapped in quotes, so quotes and spaces are stripped before
                // the path is checked.
                var directory = rawEntry.Trim().Trim('"');
                try {
                    // Relative entries are skipped, so the result does not depend on the current
                    // directory. ArgumentException from invalid path characters drops only that
                    // entry.
                    if (String.IsNullOrEmpty(directory) || !HiggsfieldSettingsStore.FullyQualifiedPath(directory)) continue;
                    candidates.Add(Path.Combine(directory, "higgsfield.exe"));
                    // Elevated Windows PowerShell can expose the npm directory whose
                    // shell shim is a PowerShell script. The package retains the native
                    // entrypoint required by a hidden server process.
                    candidates.Add(Path.Combine(directory, "node_modules", "@higgsfield", "cli", "vendor", "hf.exe"));
                } catch (ArgumentException) {}
            }
            // The first existing file wins, so a copy under the data directory takes precedence
            // over anything on PATH.
            foreach (var candidate in candidates) {
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }
            return null;
        }

        /// <summary>
        /// Passing a null path makes ResolveCli search with FindCliPath. A null workspace lets the
        /// CLI or the workspace list decide.
        /// </summary>
        public Task<UsageSnapshot> ReadWebAsync(CancellationToken cancellationToken)
        {
            return ReadWebAsync(null, null, cancellationToken);
        }

        public Task<UsageSnapshot> ReadWebAsync(string cliPath, CancellationToken cancellationToken)
        {
            return ReadWebAsync(cliPath, null, cancellationToken);
        }

        /// <summary>
        /// Same as ReadWebConnectionAsync, but discards which workspace was used.
        /// </summary>
        public async Task<UsageSnapshot> ReadWebAsync(string cliPath, string workspaceId, CancellationToken cancellationToken)
        {
            return (await ReadWebConnectionAsync(cliPath, workspaceId, cancellationToken).ConfigureAwait(false)).Snapshot;
        }

        /// <summary>
        /// Runs account status once. If the CLI signals that no workspace is selected and the
        /// caller gave no id, it lists the workspaces, picks one, and runs status again with that
        /// id.
        /// </summary>
        public async Task<HiggsfieldWebConnection> ReadWebConnectionAsync(string cliPath, string workspaceId, CancellationToken cancellationToken)
        {
            var resolvedCli = ResolveCli(cliPath);
            string selectedWorkspace = null;
            string json;
            bool usedAmbientWorkspace = false;
            // A blank id becomes an empty string, which RunCliAsync treats as "set no workspace
            // variable". Any other id is trimmed and lower-cased.
            string explicitWorkspace = String.IsNullOrWhiteSpace(workspaceId) ? String.Empty : workspaceId.Trim().ToLowerInvariant();
            try {
                json = await RunCliAsync(resolvedCli, "account status --json --no-color", explicitWorkspace, StatusTimeoutMilliseconds, cancellationToken).ConfigureAwait(false);
            } catch (NoWorkspaceSelectedException) {
                // An id the caller chose is not replaced silently, so the no-workspace error
                // propagates with its own message.
                if (explicitWorkspace.Length != 0) throw;
                usedAmbientWorkspace = true;
                json = null;
            }
            if (usedAmbientWorkspace) {
                var workspaces = await ListWorkspacesAsync(resolvedCli, cancellationToken).ConfigureAwait(false);
                if (workspaces.Count == 0) {
                    throw new InvalidOperationException("Higgsfield 계정에서 조회할 작업 공간을 찾지 못했습니다. 로그인한 계정을 확인하거나 Higgsfield 지원팀에 문의해 주세요.");
                }
                // Uses the workspace only if exactly one is flagged as selected; otherwise falls
                // back to the sole workspace. For example, two workspaces with none selected
                // throw; one unselected workspace is used; three with two selected throw.
                HiggsfieldWorkspace singleSelection = null;
                int singleSelectionCount = 0;
                foreach (var workspace in workspaces) {
                    if (!workspace.IsSelected) continue;
                    singleSelection = workspace;
                    singleSelectionCount++;
                }
                if (singleSelectionCount != 1) {
                    if (workspaces.Count != 1) {
                        throw new HiggsfieldWorkspaceSelectionRequiredException(workspaces);
                    }
                    singleSelection = workspaces[0];
                }
                selectedWorkspace = singleSelection.Id;
                // Checks cancellation between the list call and the second status run so a
                // cancelled read starts no new process.
                cancellationToken.ThrowIfCancellationRequested();
                json = await RunCliAsync(resolvedCli, "account status --json --no-color", selectedWorkspace, StatusTimeoutMilliseconds, cancellationToken).ConfigureAwait(false);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Reports the id actually used: the picked one on the fallback path, otherwise the
            // normalized explicit id, which may be an empty string.
            return new HiggsfieldWebConnection(ParseWebStatus(json), usedAmbientWorkspace ? selectedWorkspace : explicitWorkspace);
        }

        public Task<UsageSnapshot> LoginAsync(CancellationToken cancellationToken)
        {
            return LoginAsync(null, null, cancellationToken);
        }

        public Task<UsageSnapshot> LoginAsync(string cliPath, CancellationToken cancellationToken)
        {
            return LoginAsync(cliPath, null, cancellationToken);
        }

        public async Task<UsageSnapshot> LoginAsync(string cliPath, string workspaceId, CancellationToken cancellationToken)
        {
            return (await LoginConnectionAsync(cliPath, workspaceId, cancellationToken).ConfigureAwait(false)).Snapshot;
        }

        /// <summary>
        /// The login output is ignored. Success only means the process exited with code 0 within
        /// the login timeout, after which a normal status read builds the snapshot with the same
        /// workspace id.
        /// </summary>
        public async Task<HiggsfieldWebConnection> LoginConnectionAsync(string cliPath, string workspaceId, CancellationToken cancellationToken)
        {
            var resolvedCli = ResolveCli(cliPath);
            await RunCliAsync(resolvedCli, "auth login --no-color", workspaceId, LoginTimeoutMilliseconds, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return await ReadWebConnectionAsync(resolvedCli, workspaceId, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Lists workspaces without setting the workspace variable.
        /// </summary>
        public async Task<ReadOnlyCollection<HiggsfieldWorkspace>> ListWorkspacesAsync(string cliPath, CancellationToken cancellationToken)
        {
            var resolvedCli = ResolveCli(cliPath);
            var json = await RunCliAsync(resolvedCli, "workspace list --json --no-color", null, StatusTimeoutMilliseconds, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return ParseWorkspaces(json);
        }

        /// <summary>
        /// Accepts only a JSON array of at most 100 objects. Each needs an id in hyphenated GUID
        /// form that is not all zeros, an optional name string of at most 160 characters with no
        /// control characters, a plan_type that is not blank and is at most 48 letters, digits,
        /// underscores, hyphens or spaces, and a boolean is_selected. A single bad or duplicate
        /// record rejects the whole list.
        /// </summary>
        internal static ReadOnlyCollection<HiggsfieldWorkspace> ParseWorkspaces(string json)
        {
            if (String.IsNullOrWhiteSpace(json) || json.Length > OutputLimit) throw WorkspaceSchemaError();
            object[] root;
            try {
                root = new JavaScriptSerializer { MaxJsonLength = OutputLimit, RecursionLimit = 16 }.DeserializeObject(json) as object[];
            } catch (ArgumentException) {
                throw WorkspaceSchemaError();
            } catch (InvalidOperationException) {
                throw WorkspaceSchemaError();
            }
            // JavaScriptSerializer yields object[] for a JSON array, so any other root, such as an
            // object, fails here.
            if (root == null || root.Length > 100) throw WorkspaceSchemaError();

            var identifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var workspaces = new List<HiggsfieldWorkspace>();
            foreach (var item in root) {
                var record = item as Dictionary<string, object>;
                object value;
                // A missing or non-string id becomes null and is rejected below.
                var rawId = record != null && record.TryGetValue("id", out value) ? value as string : null;
                // A name that is absent or JSON null is allowed, but a present non-string name
                // such as a number is a schema error.
                if (record == null || !record.TryGetValue("name", out value)) value = null;
                if (value != null && !(value is string)) throw WorkspaceSchemaError();
                var rawName = value as string;
                var rawPlan = record != null && record.TryGetValue("plan_type", out value) ? value as string : null;
                Guid parsedId;
                // The clauses run in order and the last one stores is_selected in value, so the
                // bool cast when the workspace is added reads that flag, not the name or plan.
                if (rawId == null || !Guid.TryParseExact(rawId, "D", out parsedId) || parsedId == Guid.Empty
                    || (rawName != null && rawName.Length > 160)
                    || rawPlan == null || String.IsNullOrWhiteSpace(rawPlan) || rawPlan.Length > 48
                    || record == null || !record.TryGetValue("is_selected", out value) || !(value is bool)) {
                    throw WorkspaceSchemaError();
                }
                if (rawName != null) {
                    foreach (var character in rawName) if (Char.IsControl(character)) throw WorkspaceSchemaError();
                }
                foreach (var character in rawPlan) {
                    if (!Char.IsLetterOrDigit(character) && character != '_' && character != '-' && character != ' ') throw WorkspaceSchemaError();
                }
                // Re-formatting the parsed GUID gives lower-case canonical text, so ids differing
                // only in case count as duplicates.
                var id = parsedId.ToString("D");
                if (!identifiers.Add(id)) throw WorkspaceSchemaError();
                // A blank name becomes "Workspace " plus the first eight hex digits, for example
                // "Workspace 1b4e28ba" for an id that starts with 1b4e28ba.
                var name = String.IsNullOrWhiteSpace(rawName) ? "Workspace " + id.Substring(0, 8) : rawName.Trim();
                workspaces.Add(new HiggsfieldWorkspace(id, name, rawPlan.Trim(), (bool)value));
            }
            return workspaces.AsReadOnly();
        }

        /// <summary>
        /// Requires a JSON object whose credits value HiggsfieldSettingsStore.Numeric accepts under
        /// a bound of 1000000000000. A null result from Numeric becomes a schema error. An unusable
        /// plan name falls back to a fixed label instead of failing.
        /// </summary>
        internal static UsageSnapshot ParseWebStatus(string json)
        {
            if (String.IsNullOrWhiteSpace(json) || json.Length > OutputLimit) throw SchemaError();
            Dictionary<string, object> root;
            try {
                root = new JavaScriptSerializer { MaxJsonLength = OutputLimit, RecursionLimit = 16 }.DeserializeObject(json) as Dictionary<string, object>;
            } catch (ArgumentException) {
                throw SchemaError();
            } catch (InvalidOperationException) {
                throw SchemaError();
            }
            object value;
            var credits = root != null && root.TryGetValue("credits", out value)
                ? HiggsfieldSettingsStore.Numeric(value, 1000000000000)
                : null;
            if (credits == null) throw SchemaError();
            var rawPlan = root.TryGetValue("subscription_plan_type", out value) ? value as string : null;
            // The plan is not required. Empty, overlong or oddly-charactered values are replaced
            // by the default label rather than rejected.
            if (String.IsNullOrEmpty(rawPlan) || rawPlan.Length > 48) rawPlan = "웹 구독";
            else foreach (var character in rawPlan) {
                if (!Char.IsLetterOrDigit(character) && character != '_' && character != '-' && character != ' ') { rawPlan = "웹 구독"; break; }
            }
            var snapshot = new UsageSnapshot { Plan = rawPlan, Rows = new List<UsageRow>() };
            var row = new UsageRow {
                Label = "웹 잔여 크레딧",
                Remaining = credits
            };
            // Formats with two decimals and group separators, then trims trailing zeros and the
            // dot. For example, 1234.5 becomes "1,234.50" and then "1,234.5", while 12 becomes
            // "12.00", then "12.", then "12".
            row.DisplayValue = credits.Value.ToString("N2", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
            row.DisplaySubtitle = "크레딧 · 공식 CLI 조회";
            snapshot.Rows.Add(row);
            snapshot.Note = "웹사이트 구독 크레딧 · 개발자 API 잔액과 별도";
            return snapshot;
        }

        /// <summary>
        /// Builds a snapshot from a user-entered balance. It needs both a balance and an
        /// observation time, and the balance must pass Numeric under a bound of 1000000000. It is
        /// shown as "$" plus two decimals.
        /// </summary>
        public static UsageSnapshot ReadApiManual(HiggsfieldSettings settings)
        {
            if (settings == null || !settings.ApiBalanceUsd.HasValue || !settings.ApiObservedAt.HasValue || !HiggsfieldSettingsStore.Numeric(settings.ApiBalanceUsd.Value, 1000000000).HasValue) {
                throw new InvalidOperationException("API 콘솔 Billing에서 달러 잔액을 확인한 뒤 직접 입력해 주세요.");
            }
            return new UsageSnapshot {
                Plan = "수동 입력",
                Rows = new List<UsageRow> { new UsageRow { Label = "API 달러 잔액 · 수동", Remaining = settings.ApiBalanceUsd, DisplayValue = "$" + settings.ApiBalanceUsd.Value.ToString("N2", CultureInfo.InvariantCulture), DisplaySubtitle = "API 선불 잔액 · USD" } },
                Note = "웹 크레딧과 별도 · API 콘솔에서 확인한 금액"
            };
        }

        /// <summary>
        /// Every parse failure of the status output maps to this one message, so callers cannot
        /// tell which check failed.
        /// </summary>
        private static InvalidOperationException SchemaError()
        {
            return new InvalidOperationException("Higgsfield 응답에서 잔여 크레딧을 확인하지 못했습니다. 공식 CLI를 업데이트하고 다시 연결해 주세요.");
        }

        private static InvalidOperationException WorkspaceSchemaError()
        {
            return new InvalidOperationException("Higgsfield 작업 공간 목록을 확인하지 못했습니다. 공식 CLI를 업데이트하고 다시 연결해 주세요.");
        }

        /// <summary>
        /// Thrown only by RunCliAsync when the output reports that no workspace is selected.
        /// ReadWebConnectionAsync catches it to trigger the fallback; other callers see it as an
        /// ordinary InvalidOperationException.
        /// </summary>
        private sealed class NoWorkspaceSelectedException : InvalidOperationException
        {
            internal NoWorkspaceSelectedException() : base("Higgsfield 작업 공간 선택이 필요합니다. 로그인 후 터미널에서 higgsfield workspace list로 확인한 ID를 위젯의 ‘작업 공간 ID’에 입력하고 다시 연결해 주세요.") {}
        }

        /// <summary>
        /// Called at every public entry, including the nested status read after login, so each path
        /// is re-validated and made absolute.
        /// </summary>
        private static string ResolveCli(string cliPath)
        {
            if (String.IsNullOrEmpty(cliPath)) cliPath = FindCliPath();
            if (String.IsNullOrEmpty(cliPath)) {
                throw new InvalidOperationException("Higgsfield 공식 CLI가 필요합니다. 공식 설치 안내에 따라 설치하거나 실행 파일을 선택해 주세요.");
            }
            if (!HiggsfieldSettingsStore.ValidCliPreference(cliPath) || !File.Exists(cliPath)) {
                throw new InvalidOperationException("Higgsfield 실행 파일을 찾지 못했습니다. 설치 경로에서 .exe 파일을 다시 선택해 주세요.");
            }
            return Path.GetFullPath(cliPath);
        }

        /// <summary>
        /// Lets the two stream readers and the wait loop share one overflow flag. It is an int so
        /// Interlocked and Volatile can be used on it.
        /// </summary>
        private sealed class CapturedOutput
        {
            internal int TooLarge;
        }

        /// <summary>
        /// The workspace id is checked before Task.Run, so an invalid id throws at the call, before
        /// any process starts.
        /// </summary>
        private static Task<string> RunCliAsync(string path, string arguments, string workspaceId, int timeout, CancellationToken cancellationToken)
        {
            if (!HiggsfieldSettingsStore.ValidWorkspaceId(workspaceId)) throw new ArgumentException("Higgsfield 작업 공간 ID를 UUID 형식으로 입력해 주세요.");
            return Task.Run(() => {
                cancellationToken.ThrowIfCancellationRequested();
                // Starts the executable directly without a shell, hidden, with both streams
                // redirected as UTF-8, and with its own directory as the working directory.
                var info = new ProcessStartInfo {
                    FileName = path,
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                    WorkingDirectory = Path.GetDirectoryName(path)
                };
                // The child inherits this process's environment. A blank id leaves any inherited
                // workspace variable unchanged, and otherwise the trimmed lower-case id overrides
                // it.
                if (!String.IsNullOrWhiteSpace(workspaceId)) {
                    info.EnvironmentVariables["HIGGSFIELD_WORKSPACE_ID"] = workspaceId.Trim().ToLowerInvariant();
                }
                using (var process = new Process { StartInfo = info }) {
                    // A false return from Start is treated like a launch failure. Only
                    // Win32Exception, InvalidOperationException and IOException are turned into
                    // the launch message; other exceptions pass through.
                    try { if (!process.Start()) throw new InvalidOperationException(); }
                    catch (Exception ex) {
                        if (!(ex is Win32Exception) && !(ex is InvalidOperationException) && !(ex is IOException)) throw;
                        throw new InvalidOperationException("Higgsfield CLI를 실행하지 못했습니다. Windows용 공식 실행 파일인지 확인해 주세요.");
                    }
                    var output = new CapturedOutput();
                    // Both streams are drained at the same time so the child cannot block on a
                    // full pipe while the other stream is unread.
                    var stdoutTask = ReadBoundedAsync(process.StandardOutput, output);
                    var stderrTask = ReadBoundedAsync(process.StandardError, output);
                    var timer = Stopwatch.StartNew();
                    try {
                        // Polls every 100 ms so cancellation, output overflow and the deadline are
                        // noticed while the child is still running. The deadline is measured from
                        // process start.
                        while (!process.WaitForExit(100)) {
                            cancellationToken.ThrowIfCancellationRequested();
                            if (Volatile.Read(ref output.TooLarge) != 0) throw SchemaError();
                            if (timer.ElapsedMilliseconds >= timeout) {
                                // The message depends on whether the command begins with "auth ",
                                // which separates a stalled login from a slow status or list call.
                                throw new InvalidOperationException(arguments.StartsWith("auth ", StringComparison.Ordinal)
                                    ? "Higgsfield 로그인이 시간 내 완료되지 않았습니다. 다시 로그인해 주세요."
                                    : "Higgsfield 조회 시간이 초과되었습니다. 인터넷 연결을 확인한 뒤 다시 시도해 주세요.");
                            }
                        }
                        cancellationToken.ThrowIfCancellationRequested();
                        // After exit, the readers get up to 2000 ms to finish. A timeout or a
                        // faulted reader is reported as a schema error.
                        try { if (!Task.WaitAll(new Task[] { stdoutTask, stderrTask }, 2000)) throw SchemaError(); }
                        catch (AggregateException) { throw SchemaError(); }
                        if (Volatile.Read(ref output.TooLarge) != 0) throw SchemaError();
                        if (process.ExitCode != 0) {
                            // Failure text is matched as lower-case substrings of stdout and
                            // stderr combined. Workspace membership is checked first, then
                            // authentication, then the missing-workspace case.
                            var combined = (stdoutTask.Result + " " + stderrTask.Result).ToLowerInvariant();
                            if (combined.Contains("workspace_membership_required")) {
                                throw new InvalidOperationException("이 Higgsfield 계정에 작업 공간 조회 권한이 없습니다. workspace list에서 본인 작업 공간 ID를 확인하고, 같은 문제가 계속되면 Higgsfield 지원팀에 문의해 주세요.");
                            }
                            var noWorkspaceSelected = combined.Contains("no workspace selected");
                            if (combined.Contains("not authenticated") || combined.Contains("session expired")
                                || combined.Contains("unauthorized") || (!noWorkspaceSelected && combined.Contains("auth login"))) {
                                throw new InvalidOperationException("Higgsfield 로그인이 필요하거나 만료되었습니다. ‘힉스필드 로그인’을 눌러 다시 연결해 주세요.");
                            }
                            if (noWorkspaceSelected) throw new NoWorkspaceSelectedException();
                            throw new InvalidOperationException("Higgsfield 사용량을 확인하지 못했습니다. CLI 로그인과 인터넷 연결을 확인하고 다시 시도해 주세요.");
                        }
                        return stdoutTask.Result;
                    } finally {
                        // An incomplete status or login process must not survive
                        // cancellation, a stale deadline, or output capture limits.
                        try { if (!process.HasExited) process.Kill(); } catch {}
                        try { process.WaitForExit(2000); } catch {}
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Reads 1024-character chunks until end of stream. If the total would exceed OutputLimit,
        /// it sets the shared flag and returns an empty string without reading further; the wait
        /// loop then stops the process. For example, exactly 65536 characters are accepted, but one
        /// more character trips the flag.
        /// </summary>
        private static async Task<string> ReadBoundedAsync(StreamReader reader, CapturedOutput output)
        {
            var captured = new StringBuilder();
            var buffer = new char[1024];
            int count;
            while ((count = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) != 0) {
                if (captured.Length + count > OutputLimit) {
                    Interlocked.Exchange(ref output.TooLarge, 1);
                    return String.Empty;
                }
                captured.Append(buffer, 0, count);
            }
            return captured.ToString();
        }
    }
}
