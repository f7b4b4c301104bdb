using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace UsageWidget.Tests {
    // The Claude Code connection: the status line entry in a temporary config folder, the receiver
    // writing into a temporary data folder, and the direct query through the stand-in CLI
    // (stubs/claude), whose state file lives in the config folder.
    public class ClaudeUsageTests : IDisposable {
        /// <summary>
        /// The Guid gives every test instance its own root, and xUnit builds a new instance for
        /// each test, so no test sees another's files.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "claude-usage-" + Guid.NewGuid().ToString("N"));
        readonly string config, data, exe;
        /// <summary>
        /// Round-tripping through Unix seconds drops the sub-second part, so these values compare
        /// equal to reset times parsed back from Unix timestamps or from second-precision ISO
        /// strings.
        /// </summary>
        readonly DateTimeOffset fiveHourReset = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds());
        readonly DateTimeOffset weeklyReset = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.AddDays(3).ToUnixTimeSeconds());
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public ClaudeUsageTests() {
            // No file is created at exe; the tests only use its path as text inside the status
            // line command.
            config = Path.Combine(root, "config"); data = Path.Combine(root, "data"); exe = Path.Combine(root, "app", "UsageWidget.exe");
            Directory.CreateDirectory(config); Directory.CreateDirectory(data);
            SettingsStore.DataDirectoryOverride = data;
        }

        public void Dispose() {
            SettingsStore.DataDirectoryOverride = null;
            ClaudeQuotaService.StartInfoOverride = null;
            // A delete that fails with an IOException is swallowed so cleanup cannot fail an
            // otherwise passing test.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        string Settings { get { return Path.Combine(config, "settings.json"); } }

        /// <summary>
        /// Parsing and reserialising lets two JSON texts be compared without regard to whitespace
        /// or indentation.
        /// </summary>
        static string Canonical(string json) { return Json.Serialize(Json.DeserializeObject(json)); }

        [Fact]
        public async Task InstallingTheStatusLineKeepsOtherSettingsAndRemovingItRestoresThem() {
            string original = "{\n  \"model\": \"opus\",\n  \"permissions\": {\n    \"allow\": [\"Bash(git status)\"]\n  },\n  \"cleanupPeriodDays\": 20\n}\n";
            File.WriteAllText(Settings, original);
            await ClaudeUsageService.InstallStatusLineAsync(exe, "", config);
            var installed = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(Settings));
            Assert.Equal("\"" + exe + "\" --claude-statusline " + ClaudeUsageService.GetWindowsSourceId(config), ((Dictionary<string, object>)installed["statusLine"])["command"]);
            // The existing keys keep their order and statusLine is appended after them, so
            // installing adds a key without rewriting the others.
            Assert.Equal(new[] { "model", "permissions", "cleanupPeriodDays", "statusLine" }, installed.Keys.ToArray());
            Assert.True(ClaudeUsageService.IsStatusLineInstalled(exe, "", config));
            await ClaudeUsageService.RemoveStatusLineAsync(exe, "", config);
            Assert.Equal(Canonical(original), Canonical(File.ReadAllText(Settings)));
            // After removal the status is the text for a folder not yet connected ("before Claude
            // Code connection").
            Assert.Equal("Claude Code 연결 전", ClaudeUsageService.StatusLineStatus(exe, "", config));
        }

        [Fact]
        public async Task AnotherStatusLineIsKeptAndAnEarlierWidgetPathIsRepairedAfterABackup() {
            // A status line whose command is not the widget's; installing must refuse and leave
            // the file byte for byte as it was.
            string custom = "{\"statusLine\":{\"type\":\"command\",\"command\":\"~/bin/line.sh\"}}";
            File.WriteAllText(Settings, custom);
            Assert.Contains("기존", ClaudeUsageService.StatusLineStatus(exe, "", config));
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => ClaudeUsageService.InstallStatusLineAsync(exe, "", config));
            Assert.Equal("기존 상태 표시줄을 유지했어요", ConnectionDiagnostics.For("claude", refused).Title);
            Assert.Equal(custom, File.ReadAllText(Settings));

            // A widget command from another install folder with the same source id plus an extra
            // padding key; backslashes are doubled because the path sits inside a JSON string.
            string earlier = "{\"statusLine\":{\"type\":\"command\",\"command\":\"\\\"" + Path.Combine(root, "old", "UsageWidget.exe").Replace("\\", "\\\\") + "\\\" --claude-statusline " + ClaudeUsageService.GetWindowsSourceId(config) + "\",\"padding\":1}}";
            File.WriteAllText(Settings, earlier);
            Assert.Contains("복구", ClaudeUsageService.StatusLineStatus(exe, "", config));
            await ClaudeUsageService.RefreshStatusLineAsync(exe, "", config);
            Assert.True(ClaudeUsageService.IsStatusLineInstalled(exe, "", config));
            // Exactly one backup file is made, and it holds the settings text as it was before the
            // repair.
            Assert.Equal(earlier, File.ReadAllText(Directory.GetFiles(config, "settings.json.backup-*").Single()));
        }

        [Fact]
        public void PipedStatusIsStoredAndReadLatestGivesTheFiveHourAndWeeklyRows() {
            // Used 42 on the five-hour window gives 58 remaining; used 10.5 on the weekly window
            // gives 89.5 remaining, which the printed line rounds to 90 while the stored row keeps
            // 89.5.
            string status = "{\"session_id\":\"s\",\"model\":{\"display_name\":\"Opus\"},\"rate_limits\":{\"five_hour\":{\"used_percentage\":42,\"resets_at\":" + fiveHourReset.ToUnixTimeSeconds() +
                "},\"seven_day\":{\"used_percentage\":10.5,\"resets_at\":" + weeklyReset.ToUnixTimeSeconds() + "}}}";
            var output = new StringWriter();
            // The arguments match the installed command after the exe path; a zero return and one
            // printed line are expected.
            Assert.Equal(0, ClaudeUsageService.RunStatusLine(new[] { "--claude-statusline", ClaudeUsageService.GetWindowsSourceId(config) }, new StringReader(status), output));
            Assert.Equal("Opus · 5시간 58% 남음 · 주간 90% 남음", output.ToString().Trim());

            var latest = ClaudeUsageService.ReadLatest("", config);
            // Data that arrived through the status line counts as quota data but not as a direct
            // query.
            Assert.True(latest.HasQuotaData); Assert.False(latest.HasExpiredWindows); Assert.False(latest.IsDirectQuery);
            var fiveHours = latest.Snapshot.Rows.Single(row => row.Label == "5시간 한도");
            var weekly = latest.Snapshot.Rows.Single(row => row.Label == "주간 한도");
            Assert.Equal(58, fiveHours.RemainingPercent); Assert.Equal(fiveHourReset, fiveHours.ResetsAt);
            Assert.Equal(89.5, weekly.RemainingPercent); Assert.Equal(weeklyReset, weekly.ResetsAt);
        }

        [Fact]
        public void AWindowWhoseResetHasPassedWaitsForTheNextResponseWithoutAPercentage() {
            // observedAt six hours ago and a reset one hour ago: the window has expired, so the
            // row drops its percentage and its label gains the waiting-for-data suffix.
            string record = "{\"observedAt\":\"" + DateTimeOffset.UtcNow.AddHours(-6).ToString("o", CultureInfo.InvariantCulture) + "\",\"rate_limits\":{\"five_hour\":{\"used_percentage\":90,\"resets_at\":" + DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeSeconds() + "}}}";
            var result = ClaudeUsageService.ParseCache(record, DateTimeOffset.UtcNow);
            Assert.True(result.HasExpiredWindows); Assert.False(result.HasQuotaData);
            Assert.Equal("5시간 한도 · 수신 대기", result.Snapshot.Rows.Single().Label);
            Assert.Null(result.Snapshot.Rows.Single().RemainingPercent);
        }

        // Starts the stand-in with the arguments and environment the service itself builds.
        void UseStandIn(string account, string limits) {
            // The account and limits texts are inserted as raw JSON, so callers pass object
            // literals or null.
            File.WriteAllText(Path.Combine(config, "stand-in.json"), "{\"version\":\"2.1.304\",\"account\":" + account + ",\"limits\":" + limits + "}");
            string cli = StandIns.Find("claude");
            ClaudeQuotaService.StartInfoOverride = (distribution, directory, arguments) => {
                // All three streams are redirected and decoded as UTF-8, and the arguments are
                // joined with the service's own Quote, so only the executable differs from what
                // the service would start.
                var info = new ProcessStartInfo(cli, string.Join(" ", arguments.Select(ClaudeQuotaService.Quote))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
                ClaudeQuotaService.ConfigureEnvironment(info, distribution, directory);
                return info;
            };
        }

        [Fact]
        public async Task DirectQueryThroughTheCliGivesTheLimitsOfItsAccountAndIsStoredForTheWidget() {
            // Utilization 30 gives 70 remaining and 75.5 gives 24.5 remaining; reset times are
            // written as second-precision UTC strings.
            UseStandIn("{\"email\":\"me@example.com\",\"authMethod\":\"claude.ai\",\"apiProvider\":\"firstParty\",\"orgId\":\"org-1\",\"subscriptionType\":\"max\"}",
                "{\"five_hour\":{\"utilization\":30,\"resets_at\":\"" + fiveHourReset.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + "\"},\"seven_day\":{\"utilization\":75.5,\"resets_at\":\"" + weeklyReset.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + "\"}}");
            var result = await new ClaudeQuotaService().ReadAsync("", config, CancellationToken.None);
            Assert.True(result.IsDirectQuery);
            // Storing under the same source id the status line uses is what lets ReadLatest return
            // the direct result together with its account fingerprint.
            Assert.True(ClaudeUsageService.CaptureJson(result.QuotaJson, result.ObservedAt, ClaudeUsageService.GetWindowsSourceId(config), result.AccountFingerprint));
            var latest = ClaudeUsageService.ReadLatest("", config);
            Assert.True(latest.IsDirectQuery); Assert.Equal(result.AccountFingerprint, latest.AccountFingerprint);
            var fiveHours = latest.Snapshot.Rows.Single(row => row.Label == "5시간 한도");
            Assert.Equal(70, fiveHours.RemainingPercent); Assert.Equal(fiveHourReset, fiveHours.ResetsAt);
            Assert.Equal(24.5, latest.Snapshot.Rows.Single(row => row.Label == "주간 한도").RemainingPercent);
        }

        [Fact]
        public async Task AnAccountWithoutAClaudeSubscriptionIsRefusedWithTheServiceMessage() {
            // A free subscription with null limits must end in the "unavailable" problem, with
            // that kind also stored in the exception's Data.
            UseStandIn("{\"email\":\"me@example.com\",\"authMethod\":\"claude.ai\",\"apiProvider\":\"firstParty\",\"subscriptionType\":\"free\"}", "null");
            var error = await Assert.ThrowsAsync<ConnectionException>(() => new ClaudeQuotaService().ReadAsync("", config, CancellationToken.None));
            Assert.Equal(ClaudeQuotaService.Problem("unavailable").Message, error.Message);
            Assert.Equal("unavailable", error.Data["ClaudeQuotaKind"]);
        }
    }
}
