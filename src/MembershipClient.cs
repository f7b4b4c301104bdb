/*
 * Keeps one user's membership session against a remote auth and REST server: email one-time-code
 * sign-in, Google PKCE sign-in, refresh-token renewal, and a membership RPC that decides Pro and
 * admin rights. All mutable state sits behind `sync`, while network calls run outside it and are
 * serialized by the `operation` semaphore. Each async path captures an epoch number and a
 * cancellation token, then re-checks the epoch under the lock before writing, so a newer sign-in,
 * sign-out, cancel or Dispose makes older results drop silently. Rights are held as deadlines on a
 * monotonic millisecond clock, and the refresh token is persisted in a DPAPI-protected file, with
 * a separate small JSON marker saying re-login is needed. `Changed` fires after state changes so a
 * UI can re-read the properties.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace UsageWidget
{
    /// <summary>
    /// The public async operations share one pattern: join or start an epoch, wait on `operation`,
    /// make HTTP calls without the lock, and commit results only while the epoch still matches.
    /// </summary>
    public sealed class MembershipClient : IDisposable
    {
        /// <summary>
        /// 256 KiB cap applied to success bodies, error bodies and the serializer's MaxJsonLength
        /// in ParseJson.
        /// </summary>
        private const int ResponseLimit = 256 * 1024;
        /// <summary>
        /// 64 KiB is the largest protected session file that ReadSession will accept; anything
        /// larger counts as a restore failure.
        /// </summary>
        private const int SessionLimit = 64 * 1024;
        /// <summary>
        /// 900,000 ms (15 minutes) caps how long one successful membership fetch is trusted,
        /// counted from when that request started.
        /// </summary>
        private const long GraceMilliseconds = 15 * 60 * 1000;
        /// <summary>
        /// Becomes LastError when RestoreAsync finds a session file it cannot decrypt or validate.
        /// </summary>
        internal const string SessionRestoreFailureMessage =
            "저장된 로그인 정보를 불러오지 못했습니다. 연결 설정은 유지됩니다. 계정에서 다시 로그인하면 이용 권한을 확인합니다.";
        /// <summary>
        /// Becomes LastError after a terminal 400/401/403 failure of a real session, or when
        /// RestoreAsync finds the re-authentication marker file.
        /// </summary>
        internal const string ReauthenticationRequiredMessage =
            "로그인이 만료되었거나 서버에서 종료되었습니다. 연결 설정과 이력은 유지됩니다. 계정에서 다시 로그인해 주세요.";

        /// <summary>
        /// Raised by Notify on the calling thread and outside the lock, so handlers can read the
        /// locking properties without deadlock.
        /// </summary>
        public event EventHandler Changed;

        // HTTP waiting stays outside this lock. Every state transition captures an
        // epoch and re-checks it while holding the lock before changing the UI state.
        private readonly object sync = new object();
        /// <summary>
        /// Single-permit gate that serializes send, verify, Google, restore and refresh network
        /// work; SignOutAsync does not take it.
        /// </summary>
        private readonly SemaphoreSlim operation = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Shared for every request; built with the handler passed to the constructor and disposed
        /// in Dispose.
        /// </summary>
        private readonly HttpClient http;
        private readonly MembershipConfiguration configuration;
        /// <summary>
        /// Monotonic milliseconds; every deadline field below is a value of this clock, never a
        /// wall-clock time.
        /// </summary>
        private readonly Func<long> now;
        private readonly bool demo;
        private readonly string sessionPath;
        private readonly string reauthenticationPath;
        /// <summary>
        /// Non-null only while a Google sign-in is waiting; CancelGoogleSignIn cancels it and
        /// IsGoogleSignInPending reads it.
        /// </summary>
        private CancellationTokenSource googleCancellation;
        /// <summary>
        /// Replaced on every epoch change; cancelling the old source aborts every request that
        /// captured its token.
        /// </summary>
        private CancellationTokenSource epochCancellation = new CancellationTokenSource();
        /// <summary>
        /// Generation counter raised by BeginNewEpoch, CancelGoogleSignIn and Dispose; stale work
        /// compares against it.
        /// </summary>
        private int epoch;
        private bool disposed;
        /// <summary>
        /// Only the refresh token, user id and email are written to disk; the access token stays in
        /// memory.
        /// </summary>
        private string accessToken;
        private string refreshToken;
        private string userId;
        private string email;
        /// <summary>
        /// Holds the server's status string or the local "guest"/"unverified"; the Status property
        /// can override it based on deadlines.
        /// </summary>
        private string status = "guest";
        /// <summary>
        /// accessDeadline is when the access token expires; entitlementDeadline ends trust in the
        /// last fetch; subscriptionDeadline is when the paid period ends.
        /// </summary>
        private long accessDeadline;
        private long entitlementDeadline;
        private long subscriptionDeadline;
        /// <summary>
        /// Copied from the last accepted membership response and cleared by ClearEntitlement.
        /// </summary>
        private bool verifiedPro;
        private bool verifiedAdmin;
        /// <summary>
        /// Set when PersistSession could not write; FetchMembershipAsync then keeps the storage
        /// warning in lastError instead of clearing it.
        /// </summary>
        private bool sessionStorageFailed;
        private bool sessionRestoreFailed;
        /// <summary>
        /// Mirrors the marker file through SetReauthenticationNotice, so the notice survives a
        /// restart.
        /// </summary>
        private bool reauthenticationRequired;
        private string lastError;
        private DateTimeOffset? expiresAt;
        private DateTimeOffset? lastVerifiedAt;
        /// <summary>
        /// Set by HandleFailure and reset by a successful FetchMembershipAsync or
        /// ClearSessionMemory.
        /// </summary>
        private bool verificationDelayed;
        private bool verificationRetrySoon;
        private long verificationRetryDeadline;
        /// <summary>
        /// True while a SendCodeAsync or VerifyCodeAsync is in flight; set atomically in
        /// EnterEmailOperation and cleared in their finally blocks.
        /// </summary>
        private bool emailOperationPending;
        /// <summary>
        /// Local cooldown deadlines; ClearSessionMemory does not reset them, so a cooldown outlives
        /// sign-out and new sign-ins.
        /// </summary>
        private long emailSendDeadline;
        private long codeVerificationDeadline;

        public bool IsConfigured
        {
            // Demo mode reports unconfigured whatever the embedded configuration says, which turns
            // off restore, refresh and file writes.
            get { return !demo && configuration.IsConfigured; }
        }

        public bool IsGoogleConfigured
        {
            get { return IsConfigured && configuration.GoogleEnabled; }
        }

        public bool IsEmailConfigured
        {
            get { return IsConfigured && configuration.EmailEnabled; }
        }

        public bool IsGoogleSignInPending
        {
            get
            {
                lock (sync)
                {
                    // A pending state exists from when the Google attempt is published until its
                    // finally block clears it.
                    return !disposed && googleCancellation != null;
                }
            }
        }

        public int EmailSendRetrySeconds
        {
            get
            {
                lock (sync)
                {
                    // Whole seconds left, rounded up; 0 when the cooldown has passed or was never
                    // set.
                    return RemainingEmailWait(emailSendDeadline);
                }
            }
        }

        public int CodeVerificationRetrySeconds
        {
            get
            {
                lock (sync)
                {
                    return RemainingEmailWait(codeVerificationDeadline);
                }
            }
        }

        public bool IsSignedIn
        {
            get
            {
                lock (sync)
                {
                    // A restored identity counts as signed in before renewal, because RestoreAsync
                    // sets userId and refreshToken before any network call.
                    return !disposed && userId != null && refreshToken != null;
                }
            }
        }

        public string Email
        {
            get
            {
                lock (sync)
                {
                    return email ?? "";
                }
            }
        }

        internal string AnalysisOwner
        {
            get
            {
                lock (sync)
                {
                    // Empty string when disposed or no user, so callers can use it as a key
                    // without a null check.
                    if (disposed || String.IsNullOrEmpty(userId))
                        return "";
                    // Yields 64 lowercase hex characters from SHA-256 of a fixed prefix plus the
                    // user id, the same on each run for the same account.
                    using (SHA256 hash = SHA256.Create())
                        return BitConverter.ToString(
                            hash.ComputeHash(Encoding.UTF8.GetBytes("evvatra-analysis-owner:" + userId)))
                            .Replace("-", "").ToLowerInvariant();
                }
            }
        }

        public bool HasPro
        {
            get
            {
                lock (sync)
                {
                    // See IsProCurrent for the full rule.
                    return IsProCurrent();
                }
            }
        }

        public bool IsAdmin
        {
            get
            {
                lock (sync)
                {
                    // Admin needs only the entitlement deadline, not the subscription deadline and
                    // not IsConfigured, unlike HasPro.
                    return !disposed && userId != null && verifiedAdmin
                        && now() < entitlementDeadline;
                }
            }
        }

        public DateTimeOffset? ExpiresAt
        {
            get
            {
                lock (sync)
                {
                    return expiresAt;
                }
            }
        }

        public string LastError
        {
            get
            {
                lock (sync)
                {
                    return lastError ?? "";
                }
            }
        }

        public bool SessionRestoreFailed
        {
            get
            {
                lock (sync)
                {
                    return !disposed && sessionRestoreFailed;
                }
            }
        }

        public bool ReauthenticationRequired
        {
            get
            {
                lock (sync)
                {
                    return !disposed && reauthenticationRequired;
                }
            }
        }

        public DateTimeOffset? LastVerifiedAt
        {
            get
            {
                lock (sync)
                {
                    return lastVerifiedAt;
                }
            }
        }

        public bool VerificationDelayed
        {
            get
            {
                lock (sync)
                {
                    // Also true with no failure at all once the 15-minute trust window from the
                    // last fetch has passed.
                    return !disposed && userId != null && (verificationDelayed || now() >= entitlementDeadline);
                }
            }
        }

        internal bool VerificationRetrySoon
        {
            get
            {
                lock (sync)
                {
                    return !disposed && userId != null && verificationRetrySoon;
                }
            }
        }

        internal int VerificationRetrySeconds
        {
            get
            {
                lock (sync)
                {
                    // Reuses the rounding and one-day clamp of RemainingEmailWait for the 429
                    // backoff set by HandleFailure.
                    return !disposed && userId != null ? RemainingEmailWait(verificationRetryDeadline) : 0;
                }
            }
        }

        public string Status
        {
            get
            {
                lock (sync)
                {
                    // Checks run in order: guest, then expired, then unverified, then the server
                    // status. With Pro, 10 minutes paid left and 15 minutes of trust, Status reads
                    // "expired" after 10 minutes, before trust lapses.
                    if (disposed || userId == null) return "guest";
                    if (verifiedPro && now() >= subscriptionDeadline) return "expired";
                    if (verifiedPro && now() >= entitlementDeadline) return "unverified";
                    return status;
                }
            }
        }

        // Provide a monotonic clock for tests only. The production clock never
        // accepts a system clock change from another process as a time source.
        internal MembershipClient(string directory, bool preview,
            MembershipConfiguration settings, HttpMessageHandler handler,
            Func<long> monotonicMilliseconds)
        {
            demo = preview;
            // A null configuration becomes a default MembershipConfiguration instance instead of
            // failing.
            configuration = settings ?? new MembershipConfiguration();
            // The session file and the re-authentication marker sit side by side in the given
            // directory.
            sessionPath = Path.Combine(directory, "membership-session.dat");
            reauthenticationPath = Path.Combine(directory, "membership-reauth-required.json");
            // A null clock falls back to a Stopwatch clock started here.
            now = monotonicMilliseconds ?? CreateMonotonicClock();
            // The client owns the handler (disposeHandler true); the 25 s overall timeout sits
            // above the 20 s per-request cancel in RequestAsync.
            http = new HttpClient(handler, true) { Timeout = TimeSpan.FromSeconds(25) };
        }

        /// <summary>
        /// Production wiring: embedded configuration, and a handler that does not follow redirects,
        /// so 3xx replies reach SafeMessage as errors.
        /// </summary>
        public MembershipClient(string directory, bool demo)
            : this(directory, demo, MembershipConfiguration.LoadEmbedded(),
                new HttpClientHandler { AllowAutoRedirect = false }, CreateMonotonicClock())
        {
        }

        private static Func<long> CreateMonotonicClock()
        {
            // The Stopwatch starts at 0, so a deadline of 0 always counts as passed: `now() < 0`
            // is false from the first call.
            Stopwatch clock = Stopwatch.StartNew();
            return delegate { return clock.ElapsedMilliseconds; };
        }

        private bool IsProCurrent()
        {
            // Both deadlines must be ahead; whichever passes first drops Pro without any network
            // call.
            return !disposed && IsConfigured && userId != null && verifiedPro
                && now() < entitlementDeadline && now() < subscriptionDeadline;
        }

        public async Task SendCodeAsync(string address)
        {
            // Throws before any state changes when disposed, unconfigured or email sign-in is
            // disabled.
            RequireEmailConfigured();
            address = NormalizeEmail(address);
            int generation;
            CancellationToken cancellation;
            // Joins the current epoch instead of starting one, so asking for a code keeps any
            // existing session in place.
            Capture(out generation, out cancellation);
            // Called before the try block, so when it rejects a second call, the finally below
            // cannot clear the flag owned by the call already in flight.
            EnterEmailOperation(true);
            bool entered = false;
            try
            {
                // The wait can be cancelled by an epoch change; `entered` records whether the
                // finally must release the permit.
                await operation.WaitAsync(cancellation);
                entered = true;
                EnsureCurrent(generation);
                // create_user true lets the server accept an address that has no account yet; only
                // success matters, so the body is unused.
                Dictionary<string, object> response = await RequestEmailAsync("auth/v1/otp", new Dictionary<string, object>
                {
                    { "email", address }, { "create_user", true }
                }, generation, true, cancellation);
                lock (sync)
                {
                    EnsureCurrent(generation);
                    // 60 s local cooldown after a successful send: at now() = 5,000 the deadline
                    // is 65,000 and EmailSendRetrySeconds reports 60.
                    emailSendDeadline = now() + 60000;
                    lastError = null;
                }
            }
            catch (OperationCanceledException)
            {
                // A stale epoch means a newer operation owns the state, so the call ends quietly
                // without an error.
                if (!IsCurrent(generation)) return;
                SetError(generation, "인증 서버에 연결할 수 없습니다. 잠시 후 다시 시도해 주세요.");
                // With the epoch still current, cancellation can only come from a request timeout,
                // so it is reported as a connection failure.
                throw new InvalidOperationException(LastError);
            }
            catch (MembershipRateLimitException rate)
            {
                if (!IsCurrent(generation)) return;
                SetError(generation, rate.Message);
                // Rethrown unchanged so the caller keeps the wait seconds and the send/verify
                // kind.
                throw;
            }
            catch (Exception error)
            {
                if (!IsCurrent(generation)) return;
                SetError(generation, SafeMessage(error, true));
                // Replaces the original exception with the user-facing text just stored, so server
                // details are not passed up.
                throw new InvalidOperationException(LastError);
            }
            finally
            {
                if (entered) operation.Release();
                lock (sync) emailOperationPending = false;
                Notify();
            }
        }

        public async Task VerifyCodeAsync(string address, string code)
        {
            RequireEmailConfigured();
            address = NormalizeEmail(address);
            code = (code ?? "").Trim();
            // Exactly six ASCII digits; anything else is rejected before any state changes or
            // cooldown applies.
            if (code.Length != 6 || !AllDigits(code))
                throw new InvalidOperationException("이메일로 받은 6자리 숫자 인증 코드를 입력해 주세요.");
            // Checked before the new epoch starts, so a call rejected as pending or cooling down
            // leaves the current session and epoch alone.
            EnterEmailOperation(false);
            int generation;
            CancellationToken cancellation;
            bool entered = false;
            // Starting an epoch cancels all in-flight work, including polling, and clears the
            // in-memory session.
            BeginNewEpoch(out generation, out cancellation);
            // Retries intentionally recreate the same OTP, email, and type. Clear the
            // old session first so a failed retry cannot inherit a previous success.
            EraseSession(generation);
            // Lets the UI show the signed-out state while the verification request runs.
            Notify();
            try
            {
                await operation.WaitAsync(cancellation);
                entered = true;
                EnsureCurrent(generation);
                var response = await RequestEmailAsync("auth/v1/verify", new Dictionary<string, object>
                {
                    { "email", address }, { "token", code }, { "type", "email" }
                }, generation, false, cancellation);
                // The user email in the response must equal the typed address, ignoring case; the
                // user id is not compared with anything earlier.
                ApplySession(response, generation, null, address);
                // Written before the membership fetch, so a transient fetch failure still leaves a
                // stored session RestoreAsync can renew later.
                PersistSession(generation);
                await FetchMembershipAsync(generation, cancellation);
            }
            catch (MembershipRateLimitException rate)
            {
                // Rate limits skip HandleFailure; the session stays cleared from BeginNewEpoch and
                // only the message is set.
                if (!IsCurrent(generation)) return;
                SetError(generation, rate.Message);
                throw;
            }
            catch (Exception error)
            {
                if (!IsCurrent(generation)) return;
                // A wrong code comes back as a 400 with no rate-limit code; HandleFailure treats
                // it as terminal, but with no session yet it sets no re-login notice.
                HandleFailure(generation, error);
                throw new InvalidOperationException(LastError);
            }
            finally
            {
                if (entered) operation.Release();
                lock (sync) emailOperationPending = false;
                Notify();
            }
        }

        private int RemainingEmailWait(long deadline)
        {
            // Rounds up and clamps to 0..86,400: deadline 65,000 at now 5,001 leaves 59,999 ms, so
            // 60; a past deadline gives 0.
            return (int)Math.Max(0, Math.Min(86400, Math.Ceiling((deadline - now()) / 1000.0)));
        }

        private void EnterEmailOperation(bool sending)
        {
            int wait;
            // Disposal, pending state and cooldown are checked and the flag set under one lock, so
            // two concurrent calls cannot both pass.
            lock (sync)
            {
                EnsureNotDisposed();
                if (emailOperationPending)
                    throw new InvalidOperationException("인증 요청을 처리하고 있습니다. 완료될 때까지 기다려 주세요.");
                wait = RemainingEmailWait(sending ? emailSendDeadline : codeVerificationDeadline);
                // Refuses locally before any request, with the same exception type the server path
                // throws.
                if (wait > 0) throw new MembershipRateLimitException("rate_limited", wait, sending);
                emailOperationPending = true;
            }
        }

        private async Task<Dictionary<string, object>> RequestEmailAsync(
            string relative, object body, int generation, bool sending,
            CancellationToken cancellation)
        {
            try
            {
                // No explicit Auth-server cooldown means the gateway refused
                // before delegating to Auth. Stock Supabase often identifies
                // that case only by HTTP 429 and an empty reason, so it still
                // keeps the protective local cooldown. A JSON verification is
                // invalid, not rate-limitable, and must not lock out mistakes.
                return await RequestAsync(relative, body, null, cancellation);
            }
            catch (MembershipHttpException gatewayLimit)
            {
                // Only a 429, or a body carrying one of the two rate-limit codes that
                // ReadHttpErrorAsync keeps, becomes a cooldown; a plain 400 is rethrown unchanged.
                if (gatewayLimit.Code != 429 && gatewayLimit.ErrorCode == null)
                    throw;
                // Comes from Retry-After clamped to 1..86,400, or 60 when the header is missing or
                // unusable.
                int wait = gatewayLimit.RetryAfterSeconds;
                lock (sync)
                {
                    EnsureCurrent(generation);
                    // Only the limited operation cools down: a 30 s wait at now 10,000 sets that
                    // deadline to 40,000.
                    if (sending) emailSendDeadline = now() + (long)wait * 1000;
                    else codeVerificationDeadline = now() + (long)wait * 1000;
                }
                // Unreachable for a stale epoch, since EnsureCurrent throws first and no cooldown
                // is stored.
                throw new MembershipRateLimitException(gatewayLimit.ErrorCode
                    ?? "rate_limited", wait, sending);
            }
        }

        public Task SignInWithGoogleAsync()
        {
            // Opens the URL through the shell, which hands it to the default browser, and allows
            // up to three minutes.
            return SignInWithGoogleAsync(delegate(Uri uri)
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }, TimeSpan.FromMinutes(3));
        }

        internal async Task SignInWithGoogleAsync(Action<Uri> openBrowser, TimeSpan timeout)
        {
            EnsureNotDisposed();
            if (!IsGoogleConfigured)
                throw new InvalidOperationException("Google 로그인은 인증 서버와 Google 연결 설정 후 사용할 수 있습니다.");
            // The timeout must be above zero and at most three minutes; a null opener is also
            // rejected.
            if (openBrowser == null || timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(3))
                throw new ArgumentException();
            int generation;
            CancellationToken cancellation;
            // A Google attempt replaces any current session before the browser opens.
            BeginNewEpoch(out generation, out cancellation);
            EraseSession(generation);
            // Linked to the epoch token, so an epoch change, the timeout below, or
            // CancelGoogleSignIn can each end the attempt.
            var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            try
            {
                bool entered = false;
                lock (sync)
                {
                    EnsureCurrent(generation);
                    // Published under the lock with an epoch check, so CancelGoogleSignIn only
                    // ever sees an attempt of the current epoch.
                    googleCancellation = attempt;
                }
                // The timer starts before the semaphore wait, so time spent queued behind another
                // operation counts against the limit.
                attempt.CancelAfter(timeout);
                Notify();
                try
                {
                    await operation.WaitAsync(attempt.Token);
                    entered = true;
                    EnsureCurrent(generation);
                    using (var flow = new MembershipGoogleFlow(configuration.Origin))
                    {
                        // The authorization code received here and flow.Verifier are exchanged at
                        // the PKCE token endpoint just below.
                        string authorizationCode = await flow.ReceiveCodeAsync(openBrowser, attempt.Token);
                        EnsureCurrent(generation);
                        var grant = await RequestAsync(
                            "auth/v1/token?grant_type=pkce", new Dictionary<string, object>
                            {
                                { "auth_code", authorizationCode },
                                { "code_verifier", flow.Verifier }
                            }, null, attempt.Token);
                        string token = StringValue(grant, "access_token");
                        // The access token is checked before being sent as a bearer in the next
                        // request.
                        if (!ValidToken(token)) throw new InvalidDataException();
                        // Reads the user with the new token as a second source to compare against
                        // the user object inside the grant.
                        var user = await RequestAsync("auth/v1/user", null, token, attempt.Token,
                            HttpMethod.Get);
                        var account = ObjectValue(grant, "user");
                        string confirmedEmail = StringValue(user, "email");
                        // Accepted only when both sources name the same GUID, email_confirmed_at
                        // parses as a zoned timestamp, and both emails match ignoring case;
                        // otherwise the error counts as neither terminal nor transient.
                        if (!SameId(StringValue(user, "id"), StringValue(account, "id"))
                            || !TryTimestamp(StringValue(user, "email_confirmed_at"),
                                out _) || String.IsNullOrEmpty(confirmedEmail)
                            || !String.Equals(confirmedEmail,
                                StringValue(account, "email"), StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException();
                        // Last cancellation point before the session is committed.
                        attempt.Token.ThrowIfCancellationRequested();
                        // The id from the user endpoint becomes expectedId, so ApplySession
                        // re-checks it against the grant.
                        ApplySession(grant, generation, StringValue(user, "id"), confirmedEmail);
                        PersistSession(generation);
                        await FetchMembershipAsync(generation, attempt.Token);
                    }
                }
                catch (Exception error)
                {
                    // A stale epoch, such as after CancelGoogleSignIn, ends quietly without a
                    // message.
                    if (!IsCurrent(generation)) return;
                    HandleFailure(generation, error);
                    // Overwrites the message HandleFailure just set with a Google-specific one;
                    // both writes apply only while the epoch is current.
                    SetError(generation,
                        error is OperationCanceledException ? "Google 로그인 시간이 만료되었습니다. 다시 시도해 주세요." :
                        error is MembershipGoogleException ? ((MembershipGoogleException)error).SafeMessage :
                        IsEmailConfigured ? "Google 로그인을 완료하지 못했습니다. 다시 시도하거나 이메일 인증을 이용해 주세요." :
                        "Google 로그인을 완료하지 못했습니다. 다시 시도해 주세요.");
                    throw new InvalidOperationException(LastError);
                }
                finally
                {
                    // Cleared only if still this attempt, because CancelGoogleSignIn may already
                    // have nulled it or a newer attempt may own the field.
                    lock (sync) if (object.ReferenceEquals(googleCancellation, attempt)) googleCancellation = null;
                    if (entered) operation.Release();
                    Notify();
                }
            }
            finally
            {
                // Runs after the inner finally removed the reference under the lock, so
                // CancelGoogleSignIn cannot reach the source once it is disposed.
                attempt.Dispose();
            }
        }

        public void CancelGoogleSignIn()
        {
            int generation;
            lock (sync)
            {
                // No-op unless a Google wait is visible, so email work and polling are left
                // running.
                if (disposed || googleCancellation == null) return;
                // Only the visible Google wait may be cancelled without also
                // invalidating email verification or polling that is in flight.
                epoch++;
                generation = epoch;
                epochCancellation.Cancel();
                epochCancellation = new CancellationTokenSource();
                googleCancellation.Cancel();
                googleCancellation = null;
                ClearSessionMemory();
                lastError = null;
            }
            // Runs outside the lock with the new generation, which is still current, so the stored
            // session file is removed.
            EraseSession(generation);
            Notify();
        }

        public async Task RestoreAsync()
        {
            // Silently does nothing when unconfigured or disposed.
            if (!IsConfigured || disposed) return;
            int generation;
            CancellationToken cancellation;
            // Joins the current epoch, so a sign-in started meanwhile makes this restore stale and
            // it stops at the next check.
            Capture(out generation, out cancellation);
            // Waits without a token, so the permit is always held and the finally can release it
            // unconditionally.
            await operation.WaitAsync();
            try
            {
                EnsureCurrent(generation);
                // An identity already in memory, for example from a sign-in that finished first,
                // is never overwritten by the file.
                lock (sync) { if (userId != null) return; }
                bool restoreFailed;
                // No file gives null with restoreFailed false; an unreadable or invalid file gives
                // null with restoreFailed true.
                Dictionary<string, object> stored = ReadSession(out restoreFailed);
                if (stored == null)
                {
                    lock (sync)
                    {
                        EnsureCurrent(generation);
                        sessionRestoreFailed = restoreFailed;
                        // The marker is read only when there was no session file at all; a restore
                        // failure takes precedence over it.
                        reauthenticationRequired = !restoreFailed && ReadReauthenticationNotice();
                        lastError = restoreFailed ? SessionRestoreFailureMessage :
                            reauthenticationRequired ? ReauthenticationRequiredMessage : null;
                    }
                    return;
                }
                lock (sync)
                {
                    EnsureCurrent(generation);
                    sessionRestoreFailed = false;
                    // Loads identity and refresh token but no access token; status stays
                    // "unverified" until the fetch succeeds.
                    userId = StringValue(stored, "user_id");
                    email = StringValue(stored, "email");
                    refreshToken = StringValue(stored, "refresh_token");
                    status = "unverified";
                }
                // Lets the UI show the remembered account before any network round trip.
                Notify();
                await RenewSessionAsync(generation, cancellation);
                await FetchMembershipAsync(generation, cancellation);
            }
            catch (Exception error)
            {
                // Errors are not rethrown; callers see them through LastError and the flags, and a
                // terminal renewal failure erases the file and writes the marker.
                if (IsCurrent(generation)) HandleFailure(generation, error);
            }
            finally
            {
                operation.Release();
                Notify();
            }
        }

        public async Task RefreshAsync()
        {
            // Returns at once for guests; demo mode never refreshes.
            if (!IsConfigured || !IsSignedIn) return;
            int generation;
            CancellationToken cancellation;
            Capture(out generation, out cancellation);
            await operation.WaitAsync();
            try
            {
                EnsureCurrent(generation);
                // Honors a 429 backoff: with verificationRetryDeadline = now + 30,000, every call
                // in the next 30 s returns without a request.
                lock (sync) if (userId == null || now() < verificationRetryDeadline) return;
                bool renew;
                // Renews when no access token exists or it expires within 60 s: accessDeadline
                // 3,600,000 at now 3,545,000 gives 3,605,000 >= 3,600,000, so it renews.
                lock (sync) renew = accessToken == null || now() + 60000 >= accessDeadline;
                if (renew)
                    await RenewSessionAsync(generation, cancellation);
                bool retried = false;
                try
                {
                    await FetchMembershipAsync(generation, cancellation);
                }
                catch (MembershipHttpException membershipError)
                {
                    // Only 401 gets one retry, since the server may reject an access token before
                    // its local deadline; other codes go to HandleFailure.
                    if (membershipError.Code != 401) throw;
                    lock (sync)
                    {
                        EnsureCurrent(generation);
                        // Pro and admin are dropped and Notify runs before the retry, so the UI
                        // never shows rights the server just refused.
                        ClearEntitlement();
                    }
                    Notify();
                    retried = true;
                }
                if (retried)
                {
                    await RenewSessionAsync(generation, cancellation);
                    // A second 401 here is not caught again and reaches HandleFailure as terminal,
                    // which erases the session.
                    await FetchMembershipAsync(generation, cancellation);
                }
            }
            catch (Exception error)
            {
                if (IsCurrent(generation)) HandleFailure(generation, error);
            }
            finally
            {
                operation.Release();
                Notify();
            }
        }

        public async Task SignOutAsync()
        {
            int generation;
            CancellationToken cancellation;
            string bearer;
            lock (sync)
            {
                // Read before BeginNewEpoch clears accessToken, so the server logout below still
                // has a bearer.
                bearer = accessToken;
            }
            BeginNewEpoch(out generation, out cancellation);
            lock (sync)
            {
                // Skips the flag reset if another epoch started between the two lock sections.
                if (IsCurrent(generation))
                {
                    sessionRestoreFailed = false;
                    // Signing out on purpose removes the re-login marker, so the next start does
                    // not ask for re-authentication.
                    SetReauthenticationNotice(false);
                }
            }
            // Erasure uses the new epoch, so it runs unless yet another epoch has begun.
            bool erased = EraseSession(generation);
            if (!erased) SetError(generation, "이 PC의 로그인 정보를 지우지 못했습니다. 파일 권한을 확인해 주세요.");
            Notify();
            // The server call comes after all local clearing and uses the new epoch's token, so a
            // later epoch change cancels it.
            if (IsConfigured && !String.IsNullOrEmpty(bearer))
            {
                try { await RequestAsync("auth/v1/logout?scope=local", null, bearer, cancellation); }
                catch { /* Local deletion must never depend on network state. */ }
            }
        }

        private async Task RenewSessionAsync(int generation, CancellationToken cancellation)
        {
            string currentRefresh;
            string expectedId;
            lock (sync)
            {
                EnsureCurrent(generation);
                currentRefresh = refreshToken;
                expectedId = userId;
            }
            // A missing refresh token is reported as a synthetic 401, which HandleFailure treats
            // as terminal.
            if (String.IsNullOrEmpty(currentRefresh))
                throw new MembershipHttpException(401);
            var response = await RequestAsync("auth/v1/token?grant_type=refresh_token", new Dictionary<string, object>
            {
                { "refresh_token", currentRefresh }
            }, null, cancellation);
            // The renewed session must belong to the same user id; no email is expected, so a
            // changed address on the server is taken as is.
            ApplySession(response, generation, expectedId, null);
            // The refresh token from the response replaces the stored one on disk.
            PersistSession(generation);
        }

        private void ApplySession(Dictionary<string, object> response, int generation, string expectedId, string expectedEmail)
        {
            var user = ObjectValue(response, "user");
            string id = StringValue(user, "id");
            string address = StringValue(user, "email");
            string token = StringValue(response, "access_token");
            string refresh = StringValue(response, "refresh_token");
            Guid ignored;
            double expiresIn = NumberValue(response, "expires_in");
            // Validates every field before touching state: GUID id, non-empty email of at most 254
            // chars, both tokens per ValidToken, expires_in from 1 to 86,400 seconds, and the
            // optional id and email matches.
            if (!Guid.TryParse(id, out ignored) || String.IsNullOrEmpty(address) || address.Length > 254
                || !ValidToken(token) || !ValidToken(refresh) || Double.IsNaN(expiresIn) || expiresIn < 1
                || expiresIn > 86400
                || (expectedId != null && !SameId(expectedId, id))
                || (expectedEmail != null && !String.Equals(expectedEmail, address, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException();
            lock (sync)
            {
                EnsureCurrent(generation);
                accessToken = token;
                refreshToken = refresh;
                userId = id;
                email = address;
                sessionRestoreFailed = false;
                SetReauthenticationNotice(false);
                // expires_in of 3600 at now 10,000 sets accessDeadline to 3,610,000.
                accessDeadline = now() + (long)(expiresIn * 1000);
                // A verified Pro keeps its status so renewal does not flicker the UI; anyone else
                // shows "unverified" until the next fetch.
                status = verifiedPro ? status : "unverified";
            }
        }

        private async Task FetchMembershipAsync(int generation, CancellationToken cancellation)
        {
            string token;
            string expectedId;
            long started;
            lock (sync)
            {
                EnsureCurrent(generation);
                token = accessToken;
                expectedId = userId;
            }
            // Taken before the request so its duration can be subtracted from the server-reported
            // time left.
            started = now();
            // The RPC is called as a POST with an empty JSON object and the current access token.
            var response = await RequestAsync("rest/v1/rpc/get_my_membership", new Dictionary<string, object>(),
                token, cancellation);
            string plan = StringValue(response, "plan");
            string value = StringValue(response, "status");
            bool validStatus = value == "free" || value == "active" || value == "canceled"
                || value == "expired" || value == "revoked";
            bool pro;
            DateTimeOffset serverTime;
            DateTimeOffset? entitlementExpiration = null;
            // The response must echo the same user id, use a known status and a free/pro plan,
            // carry a zoned server_time, and give is_admin as a real boolean.
            if (!SameId(expectedId, StringValue(response, "user_id")) || !validStatus
                || (plan != "free" && plan != "pro") || !TryTimestamp(StringValue(response, "server_time"), out serverTime)
                || !response.TryGetValue("is_admin", out object adminDecision)
                || !(adminDecision is bool))
                throw new InvalidDataException();
            // expires_at may be absent, but when present it must parse as a zoned timestamp.
            string rawExpiration = StringValue(response, "expires_at");
            if (rawExpiration != null)
            {
                if (!TryTimestamp(rawExpiration, out DateTimeOffset parsedExpiration))
                    throw new InvalidDataException();
                entitlementExpiration = parsedExpiration;
            }
            // Pro needs plan "pro", status active or canceled, and an expiration after the
            // server's own clock, so client clock skew does not matter.
            pro = plan == "pro" && (value == "active" || value == "canceled")
                && entitlementExpiration.HasValue && entitlementExpiration.Value > serverTime;
            // A "pro" plan that fails those rules is rejected as invalid data instead of being
            // downgraded; HandleFailure then clears entitlement.
            if (plan == "pro" && !pro) throw new InvalidDataException();
            // Time left is server-side expiry minus server time, less local elapsed time:
            // 3,600,000 ms with a 400 ms request gives 3,599,600. The long.MaxValue/2 cap keeps
            // later additions to now() from overflowing.
            long remaining = !pro ? 0 : Math.Max(0,
                (long)Math.Min((entitlementExpiration.Value - serverTime).TotalMilliseconds,
                    (double)(long.MaxValue / 2)) - Math.Max(0, now() - started));
            lock (sync)
            {
                EnsureCurrent(generation);
                verifiedPro = pro;
                verifiedAdmin = (bool)adminDecision;
                status = value;
                expiresAt = entitlementExpiration;
                long current = now();
                // Trust ends at the earlier of started + 900,000 and the paid end. Started 1,000,
                // current 1,400: Pro with 3,599,600 left gives 901,000; Pro with 300,000 left
                // gives 301,400; free gives 901,000.
                entitlementDeadline = Math.Min(
                    started + GraceMilliseconds,
                    current + (pro ? remaining : GraceMilliseconds));
                // Non-Pro gives remaining 0, so the subscription deadline is already reached,
                // which Status reports only when verifiedPro is set.
                subscriptionDeadline = current + remaining;
                lastVerifiedAt = serverTime;
                verificationDelayed = false;
                verificationRetrySoon = false;
                verificationRetryDeadline = 0;
                // A successful fetch clears errors except the storage warning, which stays visible
                // until a write succeeds.
                lastError = sessionStorageFailed
                    ? "로그인 정보를 이 PC에 저장하지 못했습니다. 다음 실행 시 다시 로그인해 주세요." : null;
            }
        }

        private async Task<Dictionary<string, object>> RequestAsync(string relative, object body,
            string bearer, CancellationToken cancellation, HttpMethod method = null)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // Each request also cancels after 20 s, separately from the caller's token and the
                // 25 s HttpClient timeout.
                linked.CancelAfter(TimeSpan.FromSeconds(20));
                using (var request = new HttpRequestMessage(method ?? HttpMethod.Post, new Uri(configuration.Origin, relative)))
                {
                    // The publishable key goes on every request; the bearer only when one is
                    // given.
                    request.Headers.TryAddWithoutValidation("apikey", configuration.PublishableKey);
                    if (!String.IsNullOrEmpty(bearer))
                        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
                    request.Headers.TryAddWithoutValidation("Accept", "application/json");
                    // Only GET omits a body; other methods always send JSON, with null serialized
                    // as an empty object.
                    if (method != HttpMethod.Get)
                        request.Content = new StringContent(new JavaScriptSerializer().Serialize(body ?? new Dictionary<string, object>()),
                            Encoding.UTF8, "application/json");
                    // Reads headers first so the body size can be enforced while streaming instead
                    // of after buffering.
                    using (HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token))
                    {
                        if (!response.IsSuccessStatusCode)
                            throw await ReadHttpErrorAsync(response, linked.Token);
                        if (response.Content == null)
                            return new Dictionary<string, object>();
                        long? declaredLength = response.Content.Headers.ContentLength;
                        // A declared length over the cap fails early; an unknown length is left to
                        // the streaming check.
                        if (declaredLength > ResponseLimit) throw new InvalidDataException();
                        using (Stream input = await response.Content.ReadAsStreamAsync())
                        using (var output = new MemoryStream())
                        {
                            byte[] buffer = new byte[8192];
                            int count;
                            while ((count = await input.ReadAsync(buffer, 0, buffer.Length, linked.Token)) > 0)
                            {
                                // Fails as soon as the running total would pass 262,144 bytes,
                                // whatever the declared length said.
                                if (output.Length + count > ResponseLimit) throw new InvalidDataException();
                                output.Write(buffer, 0, count);
                            }
                            // A Dispose during the read surfaces here as ObjectDisposedException.
                            EnsureNotDisposed();
                            // An empty body yields an empty dictionary; the strict UTF-8 decoder
                            // throws on invalid bytes.
                            return output.Length == 0 ? new Dictionary<string, object>()
                                : ParseJson(new UTF8Encoding(false, true).GetString(output.ToArray()));
                        }
                    }
                }
            }
        }

        private static async Task<MembershipHttpException> ReadHttpErrorAsync(HttpResponseMessage response,
            CancellationToken cancellation)
        {
            string errorCode = null;
            try
            {
                if (response.Content != null)
                {
                    long? declaredLength = response.Content.Headers.ContentLength;
                    // Bodies with unknown length are still read, but the loop below stops them at
                    // the same cap.
                    if (declaredLength <= ResponseLimit || !declaredLength.HasValue)
                    {
                        using (Stream input = await response.Content.ReadAsStreamAsync())
                        using (var output = new MemoryStream())
                        {
                            byte[] chunk = new byte[4096];
                            int read;
                            while ((read = await input.ReadAsync(chunk, 0, chunk.Length, cancellation)) > 0)
                            {
                                if (output.Length + read > ResponseLimit) throw new InvalidDataException();
                                output.Write(chunk, 0, read);
                            }
                            var payload = ParseJson(new UTF8Encoding(false, true).GetString(output.ToArray()));
                            string code = StringValue(payload, "error_code") ?? StringValue(payload, "code");
                            // Only these two codes are kept, so a non-null ErrorCode always means
                            // a rate limit to RequestEmailAsync.
                            if (code == "over_email_send_rate_limit" || code == "over_request_rate_limit")
                                errorCode = code;
                        }
                    }
                }
            }
            catch
            {
                // The HTTP status remains authoritative when an error body cannot be parsed.
            }

            // 60 s is used when Retry-After is absent, negative or fails to parse.
            int retryAfter = 60;
            try
            {
                RetryConditionHeaderValue retry = response.Headers.RetryAfter;
                if (retry != null)
                {
                    // A delta is used directly; a date is measured against the response Date
                    // header, else the current UTC time. 30 gives 30, a date 90.5 s ahead gives
                    // 91, 0 gives 1, and a past date keeps 60.
                    double seconds = retry.Delta.HasValue ? retry.Delta.Value.TotalSeconds :
                        retry.Date.HasValue ? (retry.Date.Value - (response.Headers.Date ?? DateTimeOffset.UtcNow)).TotalSeconds : 0;
                    if (seconds >= 0)
                        retryAfter = (int)Math.Max(1, Math.Min(86400, Math.Ceiling(seconds)));
                }
            }
            catch
            {
                // A hostile or unusual Retry-After value must not hide the HTTP status.
            }
            return new MembershipHttpException((int)response.StatusCode, errorCode, retryAfter);
        }

        private void HandleFailure(int generation, Exception error)
        {
            var http = error as MembershipHttpException;
            // Terminal means the server refused the credentials themselves, so the session cannot
            // be reused.
            bool terminal = http != null && (http.Code == 401 || http.Code == 403 || http.Code == 400);
            // Transient covers network errors, timeouts and cancellations, I/O errors, 429 and
            // 5xx; these keep current rights until their deadlines pass.
            bool transient = error is HttpRequestException || error is OperationCanceledException
                || error is IOException && !(error is InvalidDataException)
                || http != null && (http.Code == 429 || http.Code >= 500);
            lock (sync)
            {
                if (!IsCurrent(generation)) return;
                if (terminal)
                {
                    // The re-login notice is written only when a real session existed, so a wrong
                    // code during a fresh sign-in does not trigger it.
                    if (userId != null && refreshToken != null) SetReauthenticationNotice(true);
                    ClearSessionMemory();
                }
                else if (!transient)
                {
                    // Other errors, such as invalid data or a 404, drop rights but keep the
                    // session so a later refresh can retry.
                    ClearEntitlement();
                }
                if (userId != null) verificationDelayed = true;
                // A quick retry is suggested only for network-type and 5xx failures, not for 429,
                // which uses the deadline below.
                verificationRetrySoon = userId != null && transient
                    && (http == null || http.Code >= 500);
                // Retry-After of 30 at now 100,000 gives 130,000; Math.Max keeps a later deadline
                // already set.
                if (userId != null && http != null && http.Code == 429)
                    verificationRetryDeadline = Math.Max(verificationRetryDeadline,
                        now() + Math.Max(1, Math.Min(86400, http.RetryAfterSeconds)) * 1000L);
                lastError = terminal && reauthenticationRequired
                    ? ReauthenticationRequiredMessage : SafeMessage(error, false);
            }
            // EraseSession takes the lock itself and re-checks the epoch, so calling it after
            // releasing the lock is consistent.
            if (terminal) EraseSession(generation);
        }

        private void PersistSession(int generation)
        {
            Dictionary<string, object> payload;
            byte[] bytes;
            byte[] protectedBytes;
            lock (sync)
            {
                EnsureCurrent(generation);
                // Format version 1 holds the issuer origin, user id, email and refresh token;
                // ReadSession checks each field.
                payload = new Dictionary<string, object>
                {
                    { "version", 1 },
                    { "issuer", configuration.Origin.AbsoluteUri },
                    { "user_id", userId },
                    { "email", email },
                    { "refresh_token", refreshToken }
                };
                try
                {
                    bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload));
                    try
                    {
                        // DPAPI current-user scope with origin-based entropy: only the same
                        // Windows user with the same configured origin can decrypt the file.
                        protectedBytes = ProtectedData.Protect(bytes, Entropy(), DataProtectionScope.CurrentUser);
                    }
                    finally
                    {
                        // The plaintext buffer is zeroed whether or not protection succeeded.
                        Array.Clear(bytes, 0, bytes.Length);
                    }
                    AtomicWrite(protectedBytes);
                    sessionStorageFailed = false;
                    sessionRestoreFailed = false;
                }
                catch
                {
                    sessionStorageFailed = true;
                    lastError = "로그인 정보를 이 PC에 저장하지 못했습니다. 다음 실행 시 다시 로그인해 주세요.";
                }
            }
        }

        private Dictionary<string, object> ReadSession(out bool restoreFailed)
        {
            restoreFailed = false;
            try
            {
                using (FileStream input = new FileStream(sessionPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // A zero-length file is what EraseSession leaves when delete fails, so it
                    // counts as no session rather than a failure.
                    if (input.Length == 0) return null;
                    if (input.Length > SessionLimit) throw new InvalidDataException();
                    byte[] fileBytes = new byte[(int)input.Length];
                    int read = 0;
                    // Loops because FileStream.Read may return fewer bytes than asked; an early
                    // end of file is treated as corruption.
                    while (read < fileBytes.Length)
                    {
                        int count = input.Read(fileBytes, read, fileBytes.Length - read);
                        if (count <= 0) throw new InvalidDataException();
                        read += count;
                    }
                    byte[] bytes = ProtectedData.Unprotect(fileBytes, Entropy(), DataProtectionScope.CurrentUser);
                    try
                    {
                        var data = ParseJson(Encoding.UTF8.GetString(bytes));
                        // Rejects a file for another origin or with a bad version, id, token or
                        // email, which leads to the restore failure message.
                        if (NumberValue(data, "version") != 1 || StringValue(data, "issuer") != configuration.Origin.AbsoluteUri
                            || !Guid.TryParse(StringValue(data, "user_id"), out _)
                            || !ValidToken(StringValue(data, "refresh_token"))
                            || String.IsNullOrEmpty(StringValue(data, "email"))) throw new InvalidDataException();
                        return data;
                    }
                    finally
                    {
                        Array.Clear(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // A missing file or directory is the normal first-run case and is not a failure.
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            catch
            {
                // Any other error, including a DPAPI decrypt failure or bad JSON, sets
                // restoreFailed.
                restoreFailed = true;
                return null;
            }
        }

        private byte[] Entropy()
        {
            // Changing the configured origin changes the entropy, so older session files fail to
            // decrypt and count as restore failures.
            return Encoding.UTF8.GetBytes("UsageWidget.Membership.v1|" + configuration.Origin.AbsoluteUri);
        }

        private void AtomicWrite(byte[] bytes)
        {
            AtomicWrite(sessionPath, bytes);
        }

        private static void AtomicWrite(string path, byte[] bytes)
        {
            // Creates the target directory first, then writes to a uniquely named temp file beside
            // the target.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to disk before the temp file replaces the
                    // target.
                    output.Flush(true);
                }
                // Replace swaps in place over an existing file with no backup; Move is used for
                // the first write.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally
            {
                // Removes the temp file when Replace or Move failed; after success it no longer
                // exists.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        private bool ReadReauthenticationNotice()
        {
            try
            {
                using (FileStream input = new FileStream(reauthenticationPath,
                    FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Empty or oversized markers count as absent; an empty one is what
                    // SetReauthenticationNotice leaves when delete fails.
                    if (input.Length == 0 || input.Length > 4096) return false;
                    using (var reader = new StreamReader(input, Encoding.UTF8))
                    {
                        var payload = ParseJson(reader.ReadToEnd());
                        // The marker applies only to the origin that wrote it; any read or parse
                        // error gives false.
                        return NumberValue(payload, "version") == 1
                            && StringValue(payload, "issuer") == configuration.Origin.AbsoluteUri;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        private void SetReauthenticationNotice(bool required)
        {
            // The in-memory flag changes even in demo or unconfigured mode; only the file write is
            // skipped.
            reauthenticationRequired = required;
            if (demo || !configuration.IsConfigured) return;
            try
            {
                if (required)
                {
                    AtomicWrite(reauthenticationPath, Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(
                        new Dictionary<string, object>
                        {
                            { "version", 1 },
                            { "issuer", configuration.Origin.AbsoluteUri }
                        })));
                }
                else if (File.Exists(reauthenticationPath))
                {
                    try { File.Delete(reauthenticationPath); }
                    catch { AtomicWrite(reauthenticationPath, new byte[0]); }
                }
            }
            catch
            {
            }
        }

        private bool EraseSession(int generation)
        {
            // Reports success without touching disk in demo or unconfigured mode.
            if (demo || !configuration.IsConfigured) return true;
            lock (sync)
            {
                // A stale caller must not delete a file that a newer session may have just
                // written.
                if (!IsCurrent(generation)) return true;
                try
                {
                    if (File.Exists(sessionPath)) File.Delete(sessionPath);
                    return true;
                }
                catch
                {
                    // Returns false only when both delete and the zero-byte overwrite fail, which
                    // SignOutAsync reports as a file-permission problem.
                    try { AtomicWrite(new byte[0]); return true; }
                    catch { return false; }
                }
            }
        }

        /// <summary>
        /// Joins the current epoch without clearing anything, for work that should go stale only if
        /// something newer starts.
        /// </summary>
        private void Capture(out int generation, out CancellationToken cancellation)
        {
            lock (sync)
            {
                EnsureNotDisposed();
                generation = epoch;
                cancellation = epochCancellation.Token;
            }
        }

        /// <summary>
        /// Cancels the old token before clearing memory; the re-login flag, restore-failure flag
        /// and cooldowns are left for callers to handle.
        /// </summary>
        private void BeginNewEpoch(out int generation, out CancellationToken cancellation)
        {
            lock (sync)
            {
                EnsureNotDisposed();
                epoch++;
                epochCancellation.Cancel();
                epochCancellation = new CancellationTokenSource();
                ClearSessionMemory();
                lastError = null;
                generation = epoch;
                cancellation = epochCancellation.Token;
            }
        }

        private bool IsCurrent(int generation)
        {
            // Monitor locks are re-entrant, so this is safe to call while already holding `sync`.
            lock (sync) return !disposed && epoch == generation;
        }

        private void EnsureCurrent(int generation)
        {
            // Throws OperationCanceledException, which every public catch treats as a quiet return
            // once it sees the epoch is stale.
            if (!IsCurrent(generation)) throw new OperationCanceledException();
        }

        private void EnsureNotDisposed()
        {
            if (disposed) throw new ObjectDisposedException("MembershipClient");
        }

        private void RequireEmailConfigured()
        {
            EnsureNotDisposed();
            if (!IsConfigured)
                throw new InvalidOperationException("이메일 로그인은 인증 서버 연결 후 사용할 수 있습니다. 무료 기능은 로그인 없이 이용할 수 있습니다.");
            // Server connection is configured but email sign-in is switched off.
            if (!IsEmailConfigured) throw new InvalidOperationException("이메일 로그인 준비 중");
        }

        private void SetError(int generation, string value)
        {
            lock (sync)
            {
                // A stale caller cannot overwrite the message of a newer operation.
                if (IsCurrent(generation)) lastError = value;
            }
        }

        private void ClearEntitlement()
        {
            verifiedPro = false;
            verifiedAdmin = false;
            // Zero deadlines always count as passed, so rights end at once.
            entitlementDeadline = 0;
            subscriptionDeadline = 0;
            expiresAt = null;
            // Keeps the account shown as "unverified" when only rights were dropped.
            status = userId == null ? "guest" : "unverified";
        }

        /// <summary>
        /// Wipes identity, tokens and verification state, leaving cooldowns, lastError and the
        /// restore and re-login flags to the caller.
        /// </summary>
        private void ClearSessionMemory()
        {
            accessToken = null;
            refreshToken = null;
            userId = null;
            email = null;
            accessDeadline = 0;
            sessionStorageFailed = false;
            lastVerifiedAt = null;
            verificationDelayed = false;
            verificationRetrySoon = false;
            verificationRetryDeadline = 0;
            ClearEntitlement();
        }

        private void Notify()
        {
            // The handler is copied first so a concurrent unsubscribe cannot null it between the
            // check and the call.
            EventHandler handler = Changed;
            if (handler != null && !disposed) handler(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                // Raising the epoch and cancelling the token makes every in-flight call stale; the
                // HttpClient is disposed after the lock is released.
                epoch++;
                epochCancellation.Cancel();
                ClearSessionMemory();
            }
            http.Dispose();
        }

        /// <summary>
        /// Code is the HTTP status; ErrorCode is null or one of two rate-limit codes;
        /// RetryAfterSeconds lies in 1..86,400 and defaults to 60.
        /// </summary>
        private sealed class MembershipHttpException : Exception
        {
            internal readonly int Code;
            internal readonly string ErrorCode;
            internal readonly int RetryAfterSeconds;
            internal MembershipHttpException(int code, string errorCode = null, int retryAfterSeconds = 60)
            { Code = code; ErrorCode = errorCode; RetryAfterSeconds = retryAfterSeconds; }
        }

        internal static Dictionary<string, object> ParseJson(string value)
        {
            // Recursion is limited to 12 levels and size to the response cap.
            var serializer = new JavaScriptSerializer { MaxJsonLength = ResponseLimit, RecursionLimit = 12 };
            object result = serializer.DeserializeObject(value);
            var dictionary = result as Dictionary<string, object>;
            if (dictionary != null) return dictionary;
            object[] array = result as object[];
            // Accepts either an object or an array holding exactly one object; anything else is
            // invalid data.
            if (array != null && array.Length == 1 && array[0] is Dictionary<string, object>)
                return (Dictionary<string, object>)array[0];
            throw new InvalidDataException();
        }

        internal static string StringValue(Dictionary<string, object> data, string key)
        {
            object value;
            // A missing key, a non-string value or a null dictionary all give null.
            return data != null && data.TryGetValue(key, out value) ? value as string : null;
        }

        private static Dictionary<string, object> ObjectValue(Dictionary<string, object> data, string key)
        {
            object value;
            return data != null && data.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        private static double NumberValue(Dictionary<string, object> data, string key)
        {
            object value;
            double number;
            // Any value is read through its invariant string form: integer 1 gives 1.0, but a
            // boolean or missing key gives NaN, as do infinities.
            if (data == null || !data.TryGetValue(key, out value) || !Double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                || Double.IsNaN(number) || Double.IsInfinity(number)) return Double.NaN;
            return number;
        }

        private static bool ValidToken(string value)
        {
            // Tokens must be 8 to 12,000 characters with no space, tab, CR or LF, so they cannot
            // break a header.
            return value != null && value.Length >= 8 && value.Length <= 12000
                && value.IndexOfAny(new[] { '\r', '\n', ' ', '\t' }) < 0;
        }

        private static bool SameId(string first, string second)
        {
            Guid left, right;
            // Compares parsed GUIDs, so case and formatting differences do not matter; a null or
            // malformed id never matches.
            return Guid.TryParse(first, out left) && Guid.TryParse(second, out right) && left == right;
        }

        private static bool AllDigits(string value)
        {
            // ASCII '0'-'9' only, so other Unicode digits fail.
            foreach (char character in value) if (character < '0' || character > '9') return false;
            return true;
        }

        private static string NormalizeEmail(string value)
        {
            value = (value ?? "").Trim();
            try
            {
                var parsed = new System.Net.Mail.MailAddress(value);
                // The trimmed input must equal the parsed address exactly, which rejects
                // display-name forms, and must be at most 254 characters with no whitespace.
                if (value.Length > 254 || parsed.Address != value
                    || value.IndexOfAny(new[] { '\r', '\n', ' ', '\t' }) >= 0)
                    throw new FormatException();
                return parsed.Address;
            }
            catch
            {
                throw new InvalidOperationException("올바른 이메일 주소를 입력해 주세요.");
            }
        }

        private static bool TryTimestamp(string value, out DateTimeOffset parsed)
        {
            parsed = default(DateTimeOffset);
            // Requires an explicit zone: a Z suffix, or '+' or '-' past index 9. The hyphens of a
            // yyyy-MM-dd date sit at indexes 4 and 7, so only an offset sign passes.
            return !String.IsNullOrEmpty(value)
                && (value.EndsWith("Z", StringComparison.OrdinalIgnoreCase)
                    || value.LastIndexOf('+') > 9 || value.LastIndexOf('-') > 9)
                && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out parsed);
        }

        private static string SafeMessage(Exception error, bool sending)
        {
            var http = error as MembershipHttpException;
            // Checked in order: 429 first, then credential errors split by send or verify, then
            // bad data, then other 3xx/4xx, then a connection message.
            if (http != null && http.Code == 429)
                return "요청이 많습니다. 잠시 기다린 뒤 다시 시도해 주세요.";
            if (http != null && (http.Code == 400 || http.Code == 401 || http.Code == 403 || http.Code == 422))
                return sending
                    ? "인증 메일을 보내지 못했습니다. 이메일 주소와 서버 인증 설정을 확인해 주세요."
                    : "인증 코드가 올바르지 않거나 로그인이 만료되었습니다. 다시 로그인해 주세요.";
            if (error is InvalidDataException || error is ArgumentException || error is FormatException)
                return "인증 서버의 응답을 확인할 수 없습니다. 관리자에게 문의해 주세요.";
            if (http != null && http.Code >= 300 && http.Code < 500)
                return "회원 서버가 아직 준비되지 않았습니다. 관리자에게 문의해 주세요.";
            return "회원 서버에 연결할 수 없습니다. 인터넷 연결을 확인한 뒤 다시 시도해 주세요.";
        }
    }
}
