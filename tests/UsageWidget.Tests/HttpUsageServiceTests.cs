using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace UsageWidget.Tests {
    // Runs the OpenAI and ElevenLabs services against the stand-in server (stubs/usage-api), which
    // answers from a state file this class writes.
    public class HttpUsageServiceTests : IDisposable {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder, server and
        /// state.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "usage-api-" + Guid.NewGuid().ToString("N"));
        readonly string state;
        readonly Process server;
        readonly DateTime today = DateTime.UtcNow.Date;
        /// <summary>
        /// Reset time twelve days ahead in Unix seconds; the ElevenLabs test expects exactly this
        /// value back as ResetsAt.
        /// </summary>
        readonly long reset = DateTimeOffset.UtcNow.AddDays(12).ToUnixTimeSeconds();

        public HttpUsageServiceTests() {
            Directory.CreateDirectory(folder);
            state = Path.Combine(folder, "state.json");
            // The state file must exist before the server starts, since its path is the server's
            // only argument.
            WriteCosts("usd");
            server = Process.Start(new ProcessStartInfo(StandIns.Find("usage-api"), "\"" + state + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server prints its first line, which is taken as the base address; a
            // null line would make the Uri constructor throw.
            var address = new Uri(server.StandardOutput.ReadLine());
            OpenAiUsageService.BaseAddressOverride = address;
            ElevenLabsService.BaseAddressOverride = address;
            // Keeps the API key saved by the key test inside this test's temporary folder.
            SettingsStore.DataDirectoryOverride = Path.Combine(folder, "data");
        }

        public void Dispose() {
            OpenAiUsageService.BaseAddressOverride = null;
            ElevenLabsService.BaseAddressOverride = null;
            SettingsStore.DataDirectoryOverride = null;
            // Kill throws InvalidOperationException when the process has already exited; that case
            // is ignored so the process is still disposed and the folder deleted.
            try { server.Kill(); server.WaitForExit(); } catch (InvalidOperationException) { }
            server.Dispose();
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        // This month: 1.25 + 2.5 on its first day and 0.75 (in `lastCurrency`) today, a page holding
        // one result; 100 on the last day of the previous month.
        void WriteCosts(string lastCurrency) {
            var first = new DateTime(today.Year, today.Month, 1);
            Func<DateTime, string> day = d => d.ToString("yyyy-MM-dd");
            // page_size 1 makes the server return one cost per page, so reading the month takes
            // several requests.
            File.WriteAllText(state,
                "{\"openai\":{\"admin_keys\":[\"sk-admin-test\"],\"page_size\":1,\"costs\":[" +
                "{\"date\":\"" + day(first.AddDays(-1)) + "\",\"amount\":100,\"currency\":\"usd\"}," +
                "{\"date\":\"" + day(first) + "\",\"amount\":1.25,\"currency\":\"usd\"}," +
                "{\"date\":\"" + day(first) + "\",\"amount\":2.5,\"currency\":\"usd\"}," +
                "{\"date\":\"" + day(today) + "\",\"amount\":0.75,\"currency\":\"" + lastCurrency + "\"}]}," +
                "\"elevenlabs\":{\"subscriptions\":{\"xi-test\":{\"tier\":\"creator\",\"character_count\":35800," +
                "\"character_limit\":100000,\"next_character_count_reset_unix\":" + reset + ",\"status\":\"active\"}}}}");
        }

        [Fact]
        public async Task MonthOverSeveralPagesWithBudgetGivesRemainingBudget() {
            // This month's costs are 1.25 + 2.5 + 0.75 = 4.50, and the 100 dated before the 1st is
            // left out. A budget of 20 leaves 15.50, and 15.5 / 20 = 77.5%.
            var snapshot = await new OpenAiUsageService().ReadAsync("sk-admin-test", 20);
            var row = snapshot.Rows.Single();
            Assert.Equal("설정 예산 잔여", row.Label);
            Assert.Equal(15.5, row.Remaining.Value, 6);
            Assert.Equal(20, row.Limit);
            Assert.Equal(77.5, row.RemainingPercent.Value, 6);
            Assert.Equal("$15.50", row.DisplayValue);
            Assert.Equal("이번 달 비용 $4.50 · 설정 예산 $20.00", row.DisplaySubtitle);
        }

        [Fact]
        public async Task CostInAnotherCurrencyIsNotSummed() {
            // Only today's 0.75 becomes EUR; even with no budget the read must fail rather than
            // add it to the USD costs.
            WriteCosts("eur");
            var error = await Assert.ThrowsAsync<ConnectionException>(() => new OpenAiUsageService().ReadAsync("sk-admin-test", null));
            Assert.Contains("USD 이외 통화", error.Issue.Message);
        }

        [Fact]
        public async Task WrongAdminKeyGivesAdminKeyGuidance() {
            // This key is absent from the state's admin_keys, and the resulting error must map to
            // the same diagnostic title as an HTTP 401.
            var error = await Assert.ThrowsAsync<ConnectionException>(() => new OpenAiUsageService().ReadAsync("sk-proj-other", null));
            Assert.Equal(ConnectionDiagnostics.Http("openai", 401).Title, ConnectionDiagnostics.For("openai", error).Title);
        }

        [Fact]
        public async Task ElevenLabsCreditsAndResetComeFromSubscription() {
            // 35800 of 100000 characters used leaves 64200, that is 64.2%; the tier comes back
            // upper-cased as the plan.
            var snapshot = await new ElevenLabsService().ReadAsync("xi-test");
            var row = snapshot.Rows.Single();
            Assert.Equal("CREATOR", snapshot.Plan);
            Assert.Equal(64200, row.Remaining);
            Assert.Equal(100000, row.Limit);
            Assert.Equal(64.2, row.RemainingPercent.Value, 6);
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(reset), row.ResetsAt);
        }

        // As the key editor joins them: the key is stored only after its usage was read.
        [Fact]
        public async Task KeyIsSavedOnlyWhenTheCheckSucceeds() {
            var eleven = new ElevenLabsService();
            // The check fails before the save delegate runs, so the stored key stays empty.
            await Assert.ThrowsAsync<ConnectionException>(() => ApiConnectionFlow.CheckAndSaveAsync("xi-wrong", eleven.ReadAsync, SettingsStore.SaveApiKey));
            Assert.Equal("", SettingsStore.LoadApiKey());
            // A key with spaces around it passes the check and comes back trimmed.
            await ApiConnectionFlow.CheckAndSaveAsync(" xi-test ", eleven.ReadAsync, SettingsStore.SaveApiKey);
            Assert.Equal("xi-test", SettingsStore.LoadApiKey());
        }
    }
}
