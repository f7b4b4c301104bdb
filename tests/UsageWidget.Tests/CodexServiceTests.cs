using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace UsageWidget.Tests {
    // Runs CodexService against the stand-in CLI (stubs/codex) the way the window's Codex editor
    // does, with CODEX_HOME pointing the child at a temporary folder.
    public class CodexServiceTests : IDisposable {
        readonly string cli = StandIns.Find("codex");
        readonly string home = Path.Combine(Path.GetTempPath(), "codex-home-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initialisers run before the constructor body, so this captures CODEX_HOME before
        /// the constructor replaces it.
        /// </summary>
        readonly string previousHome = Environment.GetEnvironmentVariable("CODEX_HOME");
        readonly long fiveHourReset = DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds();
        readonly long weeklyReset = DateTimeOffset.UtcNow.AddDays(3).ToUnixTimeSeconds();

        public CodexServiceTests() {
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("CODEX_HOME", home);
            // Primary: used 30 over a 300-minute window, so 70 remaining on the five-hour row.
            // Secondary: used 85.5 over 10080 minutes (seven days), so 14.5 remaining on the
            // weekly row.
            File.WriteAllText(Path.Combine(home, "rate-limits.json"),
                "{\"codex\":{\"primary\":{\"usedPercent\":30,\"windowDurationMins\":300,\"resetsAt\":" + fiveHourReset + "}," +
                "\"secondary\":{\"usedPercent\":85.5,\"windowDurationMins\":10080,\"resetsAt\":" + weeklyReset + "}}}");
        }

        public void Dispose() {
            Environment.SetEnvironmentVariable("CODEX_HOME", previousHome);
            try { Directory.Delete(home, true); } catch (IOException) { }
        }

        // Plays the browser and the sign-in page: sends the redirect the address asks for.
        static void SignIn(string authUrl, string outcome) {
            // Every query pair is assumed to contain '='; redirect_uri is unescaped so it can be
            // requested as a plain address.
            var query = new Uri(authUrl).Query.TrimStart('?').Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
            // Proxy = null sends the request straight to the redirect address rather than through
            // a system proxy.
            using (var client = new WebClient { Proxy = null })
                client.DownloadString(query["redirect_uri"] + "?state=" + query["state"] + "&" + outcome);
        }

        void AssertRowsFromWrittenLimits(UsageSnapshot snapshot) {
            var fiveHours = snapshot.Rows.Single(r => r.Label == "Codex · 5시간");
            var weekly = snapshot.Rows.Single(r => r.Label == "Codex · 주간");
            Assert.Equal(70, fiveHours.RemainingPercent);
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(fiveHourReset), fiveHours.ResetsAt);
            Assert.Equal(14.5, weekly.RemainingPercent.Value, 3);
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(weeklyReset), weekly.ResetsAt);
        }

        [Fact]
        public async Task ReadingGivesTheWindowsOfTheSignedInAccount() {
            // With auth.json present the account counts as signed in, and its plan_type shows up
            // as the snapshot's plan.
            File.WriteAllText(Path.Combine(home, "auth.json"), "{\"auth_mode\":\"chatgpt\",\"plan_type\":\"pro\"}");
            using (var codex = new CodexService()) {
                var snapshot = await codex.ReadAsync(cli, null);
                AssertRowsFromWrittenLimits(snapshot);
                Assert.Equal("pro", snapshot.Plan);
            }
        }

        [Fact]
        public async Task ReadingWithoutSignedInAccountAsksForTheChatGptSignIn() {
            using (var codex = new CodexService()) {
                var error = await Assert.ThrowsAsync<ConnectionException>(() => codex.ReadAsync(cli, null));
                Assert.Equal(ConnectionDiagnostics.CodexLogin().Title, ConnectionDiagnostics.For("codex", error).Title);
            }
        }

        [Fact]
        public async Task SignInOpensTheAddressThenReadsUsage() {
            string opened = null;
            using (var codex = new CodexService()) {
                // The callback records the address and answers the sign-in page with a granted
                // code and plan "plus", which must reach the snapshot and leave an auth.json
                // behind.
                var snapshot = await codex.LoginAsync(cli, null, url => { opened = url; SignIn(url, "code=granted&plan=plus"); }, CancellationToken.None);
                Assert.StartsWith("https://", opened);
                AssertRowsFromWrittenLimits(snapshot);
                Assert.Equal("plus", snapshot.Plan);
                Assert.True(File.Exists(Path.Combine(home, "auth.json")));
            }
        }

        [Fact]
        public async Task RefusedSignInEndsTheLoginAsFailed() {
            using (var codex = new CodexService()) {
                // An access_denied redirect must fail the login with the CodexLoginFailed issue
                // and write no auth.json.
                var error = await Assert.ThrowsAsync<ConnectionException>(() => codex.LoginAsync(cli, null, url => SignIn(url, "error=access_denied"), CancellationToken.None));
                Assert.Equal(ConnectionDiagnostics.CodexLoginFailed().Title, error.Issue.Title);
                Assert.False(File.Exists(Path.Combine(home, "auth.json")));
            }
        }

        [Fact]
        public void CompletionBeforeBindCountsOnlyForItsOwnLogin() {
            // Completions arrive before Bind: the failed "old" one must be ignored and the
            // successful "new" one kept, so binding to "new" completes with true within five
            // seconds.
            var attempt = new CodexLoginAttempt();
            attempt.Notify(new Dictionary<string, object> { { "loginId", "old" }, { "success", false } });
            attempt.Notify(new Dictionary<string, object> { { "loginId", "new" }, { "success", true } });
            attempt.Bind("new");
            Assert.True(attempt.Completion.Wait(5000) && attempt.Completion.Result);
        }

        [Fact]
        public void OnlyAbsoluteHttpsAddressesGoToTheBrowser() {
            // Only the absolute https address passes; plain http, file and relative addresses are
            // refused.
            Assert.True(CodexBrowserRecovery.IsAllowed("https://example.com/oauth/authorize?state=1"));
            Assert.False(CodexBrowserRecovery.IsAllowed("http://example.com/oauth/authorize"));
            Assert.False(CodexBrowserRecovery.IsAllowed("file:///C:/Windows/System32/calc.exe"));
            Assert.False(CodexBrowserRecovery.IsAllowed("/oauth/authorize"));
        }
    }
}
