/*
 * Runs the codex executable with the "app-server" argument, either directly on Windows or inside a
 * WSL distribution, and exchanges one JSON message per line over its standard input and output. It
 * then turns the account's rate-limit reply into a UsageSnapshot of labelled rows. ReadAsync and
 * LoginAsync take operationGate in turn, reuse the running child when its identity matches, and
 * otherwise start a new child and perform the initialize handshake. RequestAsync registers a
 * numbered waiter in pending before writing, and the background ReadOutput loop completes that
 * waiter when a reply with the same id arrives. Login completion arrives as an id-less
 * notification that is routed to activeLogin, and StopProcess or the end of the output stream
 * fails every outstanding waiter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace UsageWidget
{
    /// <summary>
    /// Communicates with Codex CLI's supported JSON-RPC app-server over its standard I/O.
    /// </summary>
    public sealed class CodexService : IDisposable
    {
        /// <summary>
        /// Total budget for a login in milliseconds (180000 = 3 minutes), covering process start,
        /// browser sign-in and the final usage read; being a mutable static, a change affects every
        /// instance.
        /// </summary>
        internal static int LoginTimeoutMs = 180000;
        /// <summary>
        /// Per-request wait of 30 seconds; when it expires the whole child process is stopped, not
        /// just the one request.
        /// </summary>
        private const int RequestTimeoutMs = 30000;
        /// <summary>
        /// Allows only one public operation at a time, so a read and a login never start, stop or
        /// share the child process concurrently.
        /// </summary>
        private readonly SemaphoreSlim operationGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards process, processIdentity, pending, nextId, activeLogin and disposed; the reader
        /// threads and the callers both take it.
        /// </summary>
        private readonly object stateLock = new object();
        /// <summary>
        /// Keeps whole JSON lines from interleaving on standard input; Write takes it before
        /// stateLock, and no shown code takes the two in the opposite order.
        /// </summary>
        private readonly object writeLock = new object();
        /// <summary>
        /// Request id to waiter; entries are added by RequestAsync and removed by the reader on
        /// reply, by RequestAsync's finally, or all at once by StopProcess or the reader's exit.
        /// </summary>
        private readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        private Process process;
        /// <summary>
        /// Either "wsl:" plus the distribution name or "windows:" plus the resolved executable
        /// path; EnsureStartedAsync compares it to decide whether the running child can be reused.
        /// </summary>
        private string processIdentity;
        /// <summary>
        /// Pre-incremented under stateLock, so the first request id is 1.
        /// </summary>
        private int nextId;
        private bool disposed;
        /// <summary>
        /// The login attempt that completion notifications and disconnects are routed to; it is set
        /// only for the duration of LoginAsync.
        /// </summary>
        private CodexLoginAttempt activeLogin;

        /// <summary>
        /// An empty distribution means the executable is resolved and run on Windows.
        /// </summary>
        public Task<UsageSnapshot> ReadAsync(string executableOverride) { return ReadAsync(executableOverride, ""); }

        public async Task<UsageSnapshot> ReadAsync(string executableOverride, string wslDistribution)
        {
            // Waits without a cancellation token, so a read queues behind a running login until
            // that login finishes or times out.
            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await EnsureStartedAsync(executableOverride, wslDistribution, CancellationToken.None).ConfigureAwait(false);
                return await ReadCurrentAsync().ConfigureAwait(false);
            }
            finally { operationGate.Release(); }
        }

        /// <summary>
        /// Fails with the login diagnostic unless account/read returns an account object whose type
        /// is "chatgpt"; only then are the rate limits requested with refresh set to true.
        /// </summary>
        private async Task<UsageSnapshot> ReadCurrentAsync()
        {
            var account = await RequestAsync("account/read", new { refreshToken = false }).ConfigureAwait(false);
            var accountInfo = UsageJson.Object(account, "account");
            if (accountInfo == null) throw new ConnectionException(ConnectionDiagnostics.CodexLogin());
            if (UsageJson.String(accountInfo, "type") != "chatgpt") throw new ConnectionException(ConnectionDiagnostics.CodexLogin());

            var limits = await RequestAsync("account/rateLimits/read", new { refresh = true }).ConfigureAwait(false);
            // The reply dictionary is serialized back to text so that the same static Parse used
            // for raw JSON builds the snapshot.
            var snapshot = Parse(new JavaScriptSerializer().Serialize(limits));
            // The account's planType is used only when no bucket supplied one, with the literal as
            // the last fallback.
            if (string.IsNullOrEmpty(snapshot.Plan)) snapshot.Plan = UsageJson.String(accountInfo, "planType") ?? "ChatGPT";
            return snapshot;
        }

        public Task<UsageSnapshot> LoginAsync(string executableOverride, Action<string> openBrowser, CancellationToken cancellationToken)
        {
            return LoginAsync(executableOverride, "", openBrowser, cancellationToken);
        }

        public async Task<UsageSnapshot> LoginAsync(string executableOverride, string wslDistribution, Action<string> openBrowser, CancellationToken cancellationToken)
        {
            // Set to 1 only by the timeout callback when the caller's own token is not cancelled,
            // so the catch block can tell a timeout from a user cancellation.
            int timedOut = 0;
            Action abortForTimeout = null;
            if (openBrowser == null) throw new ArgumentNullException("openBrowser");
            await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            CodexLoginAttempt attempt = null;
            try
            {
                // Fires when the linked token cancels for either reason; killing the child makes
                // any awaited request or login completion end promptly instead of waiting for a
                // reply that will not come.
                abortForTimeout = () =>
                {
                    if (!cancellationToken.IsCancellationRequested) Interlocked.Exchange(ref timedOut, 1);
                    StopProcess();
                };
                using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    try
                    {
                        timeoutSource.CancelAfter(LoginTimeoutMs);
                        // Disposing the registration at the end of the block keeps a timer that
                        // fires after success from killing the reused process.
                        using (timeoutSource.Token.Register(abortForTimeout))
                        {
                            // If the caller's token was already cancelled, Register has run the
                            // callback synchronously, and this throws before any work starts.
                            timeoutSource.Token.ThrowIfCancellationRequested();
                            await EnsureStartedAsync(executableOverride, wslDistribution, timeoutSource.Token).ConfigureAwait(false);
                            timeoutSource.Token.ThrowIfCancellationRequested();
                            // The attempt is published before account/login/start is sent, so a
                            // completion notification that arrives soon after the reply already
                            // has a target.
                            attempt = new CodexLoginAttempt();
                            lock (stateLock) activeLogin = attempt;
                            var login = await RequestAsync("account/login/start", new { type = "chatgpt" }).ConfigureAwait(false);
                            timeoutSource.Token.ThrowIfCancellationRequested();
                            // Records the loginId from the reply on the attempt before the browser
                            // is opened.
                            attempt.Bind(UsageJson.String(login, "loginId"));
                            string authUrl = UsageJson.String(login, "authUrl");
                            // The authUrl is passed to openBrowser only if
                            // CodexBrowserRecovery.IsAllowed accepts it; otherwise the unsupported
                            // diagnostic is thrown.
                            if (!CodexBrowserRecovery.IsAllowed(authUrl))
                                throw new ConnectionException(ConnectionDiagnostics.CodexUnsupported());
                            openBrowser(authUrl);
                            // Resolved through the attempt by ReadOutput's Notify or by a
                            // disconnect; false becomes the login-failed diagnostic.
                            bool ok = await attempt.Completion.ConfigureAwait(false);
                            if (!ok) throw new ConnectionException(ConnectionDiagnostics.CodexLoginFailed());
                            timeoutSource.Token.ThrowIfCancellationRequested();
                            // Usage is read on the same child that just completed the login.
                            return await ReadCurrentAsync().ConfigureAwait(false);
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure discards the child so the next call starts fresh. Caller
                        // cancellation is then reported as OperationCanceledException, a timeout
                        // as TimeoutException, and anything else is rethrown unchanged.
                        StopProcess();
                        cancellationToken.ThrowIfCancellationRequested();
                        if (Volatile.Read(ref timedOut) != 0)
                            throw new TimeoutException("Codex 로그인이 시간 내 완료되지 않았습니다. 다시 로그인해 주세요.");
                        throw;
                    }
                }
            }
            finally
            {
                // The field is cleared only if it still holds this attempt; the gate is released
                // last so no other operation sees a stale attempt.
                lock (stateLock)
                {
                    if (ReferenceEquals(activeLogin, attempt)) activeLogin = null;
                }
                operationGate.Release();
            }
        }

        /// <summary>
        /// Reuses the current child only if it has not exited and its identity matches. WSL names
        /// compare ordinally and Windows paths ignore case, so "windows:C:\\X\\codex.exe" matches
        /// "windows:c:\\x\\CODEX.EXE"; otherwise a new child is started and handshaked.
        /// </summary>
        private async Task EnsureStartedAsync(string executableOverride, string wslDistribution, CancellationToken cancellationToken)
        {
            if (disposed) throw new ObjectDisposedException("CodexService");
            bool useWsl = !string.IsNullOrEmpty(wslDistribution);
            if (useWsl && !WslRuntime.IsValidDistributionName(wslDistribution))
                throw WslRuntime.Problem("distribution");
            // FindExecutable runs on every call, even when the child ends up being reused, so a
            // Windows executable that has disappeared fails here.
            string identity = useWsl
                ? "wsl:" + wslDistribution
                : "windows:" + FindExecutable(executableOverride);
            lock (stateLock)
            {
                if (process != null && !process.HasExited &&
                    string.Equals(identity, processIdentity, useWsl ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            WslDistribution runtime = null;
            // The probe result is only used to confirm that the distribution has a codex path.
            if (useWsl) runtime = await WslRuntime.ProbeAsync(wslDistribution, cancellationToken).ConfigureAwait(false);
            if (useWsl && string.IsNullOrEmpty(runtime.CodexPath)) throw WslRuntime.Problem("codex");

            cancellationToken.ThrowIfCancellationRequested();
            // Any previous child is stopped before the new one starts, which also fails its
            // pending requests with the disconnected error.
            StopProcess();
            ProcessStartInfo startInfo = useWsl
                ? WslRuntime.CreateCodexStartInfo(wslDistribution)
                : new ProcessStartInfo(
                    identity.Substring("windows:".Length),
                    "app-server")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8,
                    StandardErrorEncoding = System.Text.Encoding.UTF8,
                    WorkingDirectory = Path.GetTempPath()
                };
            // Applies to both the WSL and the Windows start info: the two key variables are
            // removed from the child's environment and its log level is set to error.
            startInfo.EnvironmentVariables.Remove("OPENAI_API_KEY");
            startInfo.EnvironmentVariables.Remove("CODEX_API_KEY");
            startInfo.EnvironmentVariables["RUST_LOG"] = "error";

            Process started;
            // Every start failure except OutOfMemoryException becomes a launch problem under WSL
            // or the missing-executable diagnostic on Windows.
            try { started = Process.Start(startInfo); }
            catch (Exception exception)
            {
                if (exception is OutOfMemoryException) throw;
                throw useWsl ? WslRuntime.Problem("launch") : new ConnectionException(ConnectionDiagnostics.CodexMissing(true));
            }
            lock (stateLock)
            {
                // Dispose may have run while the probe or start was in progress; the new child is
                // killed here rather than stored on a disposed service.
                if (disposed)
                {
                    try { started.Kill(); } catch { }
                    started.Dispose();
                    throw new ObjectDisposedException("CodexService");
                }
                process = started;
                processIdentity = identity;
            }
            // The readers start only after process refers to this child, because ReadOutput
            // ignores replies from, and stops on behalf of, any child that is not current.
            StartReaderTasks(started);

            try
            {
                // Handshake order: the initialize request must get its reply before the id-less
                // initialized notification is written; if either step fails, the child is stopped.
                await RequestAsync("initialize", new
                {
                    clientInfo = new { name = "codex_elevenlabs_usage_widget", title = "Evvatra", version = "1.0.0" }
                }).ConfigureAwait(false);
                Write(new { method = "initialized" });
            }
            catch { StopProcess(); throw; }
        }

        /// <summary>
        /// Neither task is awaited; each ends when its stream reaches end of file, which
        /// StopProcess causes by killing the child.
        /// </summary>
        private void StartReaderTasks(Process child)
        {
            Task.Run(() => ReadOutput(child));
            Task.Run(() => DrainErrors(child));
        }

        /// <summary>
        /// Reads and discards standard error to its end, so that a full error pipe cannot block the
        /// child; read failures end the loop silently.
        /// </summary>
        private static void DrainErrors(Process child)
        {
            try { while (child.StandardError.ReadLine() != null) { } }
            catch { }
        }

        /// <summary>
        /// Each output line is one JSON message; lines that fail to parse, including those over the
        /// 2 MiB limit (2*1024*1024 = 2097152 characters), and non-object values are skipped.
        /// </summary>
        private void ReadOutput(Process child)
        {
            string line;
            try
            {
                while ((line = child.StandardOutput.ReadLine()) != null)
                {
                    Dictionary<string, object> message;
                    try { message = new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024 }.DeserializeObject(line) as Dictionary<string, object>; }
                    catch { continue; }
                    if (message == null) continue;

                    // An id-less login-completed notification is passed to the active attempt with
                    // its params object; a reader whose child has been replaced stops at that
                    // point.
                    if (!message.ContainsKey("id") && UsageJson.String(message, "method") == "account/login/completed")
                    {
                        lock (stateLock)
                        {
                            if (!ReferenceEquals(process, child)) return;
                            if (activeLogin != null) activeLogin.Notify(UsageJson.Object(message, "params"));
                        }
                        continue;
                    }

                    double? rawId = UsageJson.Number(message, "id");
                    // Ids that are missing, non-numeric or outside the int range are ignored, and
                    // the cast drops any fractional part.
                    if (!rawId.HasValue || rawId.Value < int.MinValue || rawId.Value > int.MaxValue) continue;
                    int id = (int)rawId.Value;
                    TaskCompletionSource<Dictionary<string, object>> tcs = null;
                    lock (stateLock)
                    {
                        if (!ReferenceEquals(process, child)) return;
                        // A message carrying both id and method is a request from the server, not
                        // a reply; it is skipped without an answer.
                        if (message.ContainsKey("method")) continue;
                        // The entry is removed here, so a duplicate reply with the same id finds
                        // nothing and is ignored.
                        if (pending.TryGetValue(id, out tcs)) pending.Remove(id);
                    }
                    if (tcs == null) continue;

                    // An error object fails the waiter with the RPC diagnostic; a reply with
                    // neither error nor result fails it as malformed.
                    Dictionary<string, object> error = UsageJson.Object(message, "error");
                    if (error != null) tcs.TrySetException(new ConnectionException(ConnectionDiagnostics.CodexRpc(error)));
                    else
                    {
                        Dictionary<string, object> result = UsageJson.Object(message, "result");
                        if (result == null) tcs.TrySetException(new ConnectionException(ConnectionDiagnostics.Malformed("codex")));
                        else tcs.TrySetResult(result);
                    }
                }
            }
            catch { }
            finally
            {
                // When the stream ends or reading throws, the pending waiters are failed and the
                // login is told of the disconnect, but only if this child is still current; a
                // reader for a replaced child leaves the newer state alone.
                List<TaskCompletionSource<Dictionary<string, object>>> stranded = null;
                lock (stateLock)
                {
                    if (ReferenceEquals(process, child))
                    {
                        stranded = pending.Values.ToList();
                        pending.Clear();
                        if (activeLogin != null) activeLogin.Disconnected();
                    }
                }
                if (stranded != null) foreach (TaskCompletionSource<Dictionary<string, object>> tcs in stranded) tcs.TrySetException(new ConnectionException(ConnectionDiagnostics.CodexDisconnected()));
            }
        }

        /// <summary>
        /// The id is allocated and registered under the lock before the write, so a fast reply can
        /// never arrive before its entry exists.
        /// </summary>
        private async Task<Dictionary<string, object>> RequestAsync(string method, object parameters)
        {
            var tcs = new TaskCompletionSource<Dictionary<string, object>>();
            int id;
            lock (stateLock)
            {
                if (disposed) throw new ObjectDisposedException("CodexService");
                id = ++nextId;
                pending.Add(id, tcs);
            }
            try
            {
                // Sent as {"id":n,"method":...,"params":...}; the @ prefix is needed because
                // params is a C# keyword.
                Write(new { id, method, @params = parameters });
                Task completed = await Task.WhenAny(tcs.Task, Task.Delay(RequestTimeoutMs)).ConfigureAwait(false);
                // Stopping the process on timeout also fails every other outstanding request with
                // the disconnected error.
                if (!ReferenceEquals(completed, tcs.Task)) { StopProcess(); throw new ConnectionException(ConnectionDiagnostics.Timeout("codex")); }
                return await tcs.Task.ConfigureAwait(false);
            }
            finally
            {
                lock (stateLock) pending.Remove(id);
            }
        }

        /// <summary>
        /// Serialization happens outside the locks; a missing or exited child, or any write
        /// failure, surfaces as the disconnected ConnectionException.
        /// </summary>
        private void Write(object message)
        {
            string json = new JavaScriptSerializer().Serialize(message);
            try
            {
                lock (writeLock)
                {
                    Process current;
                    lock (stateLock) current = process;
                    if (current == null || current.HasExited) throw new InvalidOperationException();
                    current.StandardInput.WriteLine(json);
                    current.StandardInput.Flush();
                }
            }
            catch { throw new ConnectionException(ConnectionDiagnostics.CodexDisconnected()); }
        }

        /// <summary>
        /// Detaches the child and collects the waiters under stateLock, then fails those waiters
        /// outside it so that continuations do not run while the lock is held. With no child
        /// present, it only fails whatever requests are still pending.
        /// </summary>
        private void StopProcess()
        {
            Process current;
            var stranded = new List<TaskCompletionSource<Dictionary<string, object>>>();
            lock (stateLock)
            {
                current = process;
                process = null;
                processIdentity = null;
                stranded.AddRange(pending.Values);
                pending.Clear();
                if (activeLogin != null) activeLogin.Disconnected();
            }
            foreach (TaskCompletionSource<Dictionary<string, object>> tcs in stranded) tcs.TrySetException(new ConnectionException(ConnectionDiagnostics.CodexDisconnected()));
            if (current == null) return;
            // Closing stdin first and then killing covers a child that is still running; each step
            // ignores its own failure so that Dispose always runs.
            try { current.StandardInput.Close(); } catch { }
            try { if (!current.HasExited) current.Kill(); } catch { }
            current.Dispose();
        }

        public void Dispose()
        {
            // Set under stateLock because EnsureStartedAsync's post-start check and RequestAsync
            // read it there.
            lock (stateLock) disposed = true;
            StopProcess();
        }

        /// <summary>
        /// File-system and path exceptions from the search become the missing-executable
        /// diagnostic, flagged true when an override was given.
        /// </summary>
        public static string FindExecutable(string executableOverride)
        {
            try { return FindExecutableCore(executableOverride); }
            catch (ArgumentException) { throw new ConnectionException(ConnectionDiagnostics.CodexMissing(!string.IsNullOrWhiteSpace(executableOverride))); }
            catch (NotSupportedException) { throw new ConnectionException(ConnectionDiagnostics.CodexMissing(!string.IsNullOrWhiteSpace(executableOverride))); }
            catch (IOException) { throw new ConnectionException(ConnectionDiagnostics.CodexMissing(!string.IsNullOrWhiteSpace(executableOverride))); }
            catch (UnauthorizedAccessException) { throw new ConnectionException(ConnectionDiagnostics.CodexMissing(!string.IsNullOrWhiteSpace(executableOverride))); }
            catch (SecurityException) { throw new ConnectionException(ConnectionDiagnostics.CodexMissing(!string.IsNullOrWhiteSpace(executableOverride))); }
        }

        /// <summary>
        /// With no override, the first existing candidate wins, searched in this order: per-user
        /// npm folder, Program Files nodejs, the user's .local\bin, each PATH entry, then registry
        /// discovery, then packaged installs under WindowsApps.
        /// </summary>
        private static string FindExecutableCore(string executableOverride)
        {
            if (!string.IsNullOrWhiteSpace(executableOverride))
            {
                // Surrounding spaces and quotes are trimmed and %VARIABLES% expanded; the result
                // must be rooted, must exist and must end in .exe, otherwise the override
                // diagnostic is thrown.
                string explicitPath = Environment.ExpandEnvironmentVariables(executableOverride.Trim().Trim('"'));
                if (!Path.IsPathRooted(explicitPath) || !File.Exists(explicitPath) || !Path.GetExtension(explicitPath).Equals(".exe", StringComparison.OrdinalIgnoreCase)) throw new ConnectionException(ConnectionDiagnostics.CodexMissing(true));
                return Path.GetFullPath(explicitPath);
            }
            var candidates = new List<string>();
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            AddNpmCandidates(candidates, Path.Combine(appData, "npm", "node_modules", "@openai", "codex"));
            AddNpmCandidates(candidates, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node_modules", "@openai", "codex"));
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin", "codex.exe"));
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Blank PATH entries are skipped, and an entry with invalid path characters throws
            // ArgumentException and is dropped without stopping the search.
            foreach (string entry in path.Split(Path.PathSeparator))
            {
                string trimmed = entry.Trim().Trim('"');
                if (string.IsNullOrWhiteSpace(trimmed)) continue;
                try
                {
                    candidates.Add(Path.Combine(trimmed, "codex.exe"));
                    AddNpmCandidates(candidates, Path.Combine(trimmed, "node_modules", "@openai", "codex"));
                }
                catch (ArgumentException) { }
            }
            foreach (string candidate in candidates) if (File.Exists(candidate)) return candidate;

            string registered = CodexInstallationDiscovery.FindRegisteredExecutable();
            if (!string.IsNullOrEmpty(registered)) return registered;

            try
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");
                // Package folders are tried in descending case-insensitive name order, a lexical
                // rather than numeric order; access or missing-folder errors end this step
                // quietly.
                foreach (string package in Directory.GetDirectories(root, "OpenAI.Codex_*", SearchOption.TopDirectoryOnly).OrderByDescending(p => p, StringComparer.OrdinalIgnoreCase))
                    foreach (string relative in new[] { @"app\resources\codex.exe", @"resources\codex.exe", "codex.exe" })
                    { string candidate = Path.Combine(package, relative); if (File.Exists(candidate)) return candidate; }
            }
            catch (UnauthorizedAccessException) { }
            catch (DirectoryNotFoundException) { }
            catch (IOException) { }
            throw new ConnectionException(ConnectionDiagnostics.CodexMissing(false));
        }

        /// <summary>
        /// Adds six paths per root, three layouts each for x64 and then arm64, for example
        /// root\vendor\x86_64-pc-windows-msvc\bin\codex.exe.
        /// </summary>
        private static void AddNpmCandidates(List<string> candidates, string root)
        {
            foreach (string arch in new[] { "x64", "arm64" })
            {
                string target = arch == "x64" ? "x86_64-pc-windows-msvc" : "aarch64-pc-windows-msvc";
                candidates.Add(Path.Combine(root, "node_modules", "@openai", "codex-" + "win32-" + arch, "vendor", target, "bin", "codex.exe"));
                candidates.Add(Path.Combine(root, "vendor", target, "codex", "codex.exe"));
                candidates.Add(Path.Combine(root, "vendor", target, "bin", "codex.exe"));
            }
        }

        /// <summary>
        /// Prefers the rateLimitsByLimitId map and falls back to a single rateLimits object treated
        /// as the "codex" bucket. If no rows result, one placeholder row is added, and an explicit
        /// false for ordinaryUsageAllowed appends a restriction to the note.
        /// </summary>
        public static UsageSnapshot Parse(string json)
        {
            Dictionary<string, object> data;
            try { data = UsageJson.Read(json); }
            catch (Exception exception)
            {
                // OutOfMemoryException passes through unchanged; any other parse failure becomes
                // the malformed diagnostic.
                if (exception is OutOfMemoryException) throw;
                throw new ConnectionException(ConnectionDiagnostics.Malformed("codex"));
            }

            var snapshot = new UsageSnapshot { Note = "Codex 계정 전체 사용량 · 잔여 메시지 수와 다를 수 있음" };
            Dictionary<string, object> buckets = UsageJson.Object(data, "rateLimitsByLimitId");
            if (buckets != null && buckets.Count > 0)
            {
                // The "codex" key comes first and the rest follow case-insensitively, so keys "b",
                // "codex", "A" produce codex, A, b.
                foreach (var pair in buckets.OrderBy(p => p.Key == "codex" ? 0 : 1).ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                {
                    var bucket = pair.Value as Dictionary<string, object>;
                    if (bucket == null) snapshot.Rows.Add(new UsageRow { Label = pair.Key, Detail = "이 한도의 정보가 제공되지 않았습니다." });
                    else AddBucket(snapshot, bucket, pair.Key);
                }
            }
            else
            {
                Dictionary<string, object> bucket = UsageJson.Object(data, "rateLimits");
                if (bucket != null) AddBucket(snapshot, bucket, "codex");
            }
            if (snapshot.Rows.Count == 0) snapshot.Rows.Add(new UsageRow { Label = "사용 한도", Detail = "계정에서 사용량 정보가 제공되지 않았습니다." });
            bool? ordinaryAllowed = UsageJson.Boolean(data, "ordinaryUsageAllowed");
            if (ordinaryAllowed.HasValue && !ordinaryAllowed.Value) snapshot.Note += " · 포함 사용량 이용 제한 상태";
            return snapshot;
        }

        /// <summary>
        /// Across buckets, the first non-empty planType becomes the snapshot plan. Each bucket adds
        /// primary and secondary window rows, or a placeholder if it has neither, then optional
        /// spending-limit and credit rows, and a note if the spend control was reached.
        /// </summary>
        private static void AddBucket(UsageSnapshot snapshot, Dictionary<string, object> bucket, string key)
        {
            // The display name is limitName if present, "Codex" for the "codex" key, and otherwise
            // the raw key.
            string name = UsageJson.String(bucket, "limitName") ?? (key == "codex" ? "Codex" : key);
            string plan = UsageJson.String(bucket, "planType");
            if (string.IsNullOrEmpty(snapshot.Plan) && !string.IsNullOrEmpty(plan)) snapshot.Plan = plan;
            Dictionary<string, object> primary = UsageJson.Object(bucket, "primary");
            Dictionary<string, object> secondary = UsageJson.Object(bucket, "secondary");
            if (primary != null) AddWindow(snapshot, primary, name, "기본 한도");
            if (secondary != null) AddWindow(snapshot, secondary, name, "추가 한도");
            if (primary == null && secondary == null) snapshot.Rows.Add(new UsageRow { Label = name, Detail = "시간별 한도 정보가 제공되지 않았습니다." });
            Dictionary<string, object> individual = UsageJson.Object(bucket, "individualLimit");
            if (individual != null)
            {
                double? remaining = UsageJson.Number(individual, "remainingPercent");
                snapshot.Rows.Add(new UsageRow { Label = name + " · 개인 지출 한도", RemainingPercent = remaining.HasValue ? UsageJson.Clamp(remaining.Value) : (double?)null, ResetsAt = UsageJson.Epoch(individual, "resetsAt"), Detail = "계정의 개인 지출 한도 기준" });
            }
            Dictionary<string, object> credits = UsageJson.Object(bucket, "credits");
            // A credits row appears only when hasCredits or unlimited is explicitly true; with
            // unlimited, Remaining stays null instead of showing a balance.
            if (credits != null && ((UsageJson.Boolean(credits, "hasCredits") == true) || (UsageJson.Boolean(credits, "unlimited") == true)))
            {
                bool unlimited = UsageJson.Boolean(credits, "unlimited") == true;
                snapshot.Rows.Add(new UsageRow { Label = name + " · 추가 크레딧", Remaining = unlimited ? null : UsageJson.Number(credits, "balance"), Detail = unlimited ? "무제한 크레딧" : "별도 크레딧 잔액 · 구독 한도와 별개" });
            }
            if (UsageJson.Boolean(bucket, "spendControlReached") == true) snapshot.Note += " · " + name + " 지출 한도 도달";
        }

        /// <summary>
        /// Labels the window by its length in minutes: 10080 is checked first because it is also a
        /// multiple of 1440 and gets its own weekly label. Otherwise whole days (2880 gives "2")
        /// come next, then whole hours (300 gives "5"), then minutes; a missing or non-positive
        /// length keeps the fallback.
        /// </summary>
        private static void AddWindow(UsageSnapshot snapshot, Dictionary<string, object> window, string name, string fallback)
        {
            double? used = UsageJson.Number(window, "usedPercent");
            double? duration = UsageJson.Number(window, "windowDurationMins");
            string label = fallback;
            if (duration.HasValue && duration.Value > 0)
            {
                if (duration.Value == 10080) label = "주간";
                else if (duration.Value % 1440 == 0) label = (duration.Value / 1440).ToString("0", CultureInfo.InvariantCulture) + "일";
                else if (duration.Value % 60 == 0) label = (duration.Value / 60).ToString("0", CultureInfo.InvariantCulture) + "시간";
                else label = duration.Value.ToString("0", CultureInfo.InvariantCulture) + "분";
            }
            snapshot.Rows.Add(new UsageRow
            {
                Label = name + " · " + label,
                RemainingPercent = used.HasValue ? UsageJson.Clamp(100 - used.Value) : (double?)null,
                ResetsAt = UsageJson.Epoch(window, "resetsAt"),
                Detail = used.HasValue ? "현재 한도에서 " + UsageJson.Clamp(used.Value).ToString("0.#", CultureInfo.InvariantCulture) + "% 사용" : "사용 비율이 제공되지 않았습니다."
            });
        }
    }
}
