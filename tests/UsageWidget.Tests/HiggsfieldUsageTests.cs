using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace UsageWidget.Tests {
    // Runs HiggsfieldUsageService against the stand-in CLI (stubs/higgsfield) the way the window's
    // Higgsfield editor and background refresh call it.
    public class HiggsfieldUsageTests : IDisposable {
        const string Team = "1b4e28ba-2fa1-11d2-883f-0016d3cca427";
        const string Solo = "2c5f39cb-3ab2-42e3-994a-1127e4ddb538";
        readonly string folder = Path.Combine(Path.GetTempPath(), "higgsfield-tests-" + Guid.NewGuid().ToString("N"));
        readonly string cli = StandIns.Find("higgsfield");
        readonly HiggsfieldUsageService service = new HiggsfieldUsageService();

        public HiggsfieldUsageTests() {
            Directory.CreateDirectory(folder);
            SettingsStore.DataDirectoryOverride = Path.Combine(folder, "data");
            Environment.SetEnvironmentVariable("HIGGSFIELD_STANDIN_STATE", Path.Combine(folder, "cli-state.json"));
        }

        public void Dispose() {
            Environment.SetEnvironmentVariable("HIGGSFIELD_STANDIN_STATE", null);
            SettingsStore.DataDirectoryOverride = null;
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The credits are formatted with the invariant culture so the JSON always has '.' as its
        /// decimal point.
        /// </summary>
        void WriteCli(bool signedIn, string selected, double teamCredits = 1234.5) {
            File.WriteAllText(Path.Combine(folder, "cli-state.json"),
                "{\"signed_in\":" + (signedIn ? "true" : "false") + ",\"selected_workspace\":\"" + selected + "\",\"workspaces\":[" +
                "{\"id\":\"" + Team + "\",\"name\":\"Team\",\"plan_type\":\"pro\",\"credits\":" + teamCredits.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}," +
                "{\"id\":\"" + Solo + "\",\"name\":\"Solo\",\"plan_type\":\"basic\",\"credits\":20}]}");
        }

        [Fact]
        public async Task LoginReadsTheSelectedWorkspaceAndTheSavedConnectionRefreshes() {
            // The CLI starts signed out; LoginConnectionAsync must still end with the selected
            // Team workspace read.
            WriteCli(false, Team);
            var connection = await service.LoginConnectionAsync(cli, "", CancellationToken.None);
            Assert.Equal("pro", connection.Snapshot.Plan);
            Assert.Equal(1234.5, connection.Snapshot.Rows[0].Remaining);
            // 1234.5 credits are shown with a thousands separator as "1,234.5".
            Assert.Equal("1,234.5", connection.Snapshot.Rows[0].DisplayValue);

            // The editor saves the CLI path and workspace; the refresh reads them back.
            HiggsfieldSettingsStore.Save(new HiggsfieldSettings { WebConnected = true, CliPath = cli, WorkspaceId = connection.WorkspaceId });
            var saved = HiggsfieldSettingsStore.Load();
            Assert.Equal(cli, saved.CliPath);
            // Team credits change to 900 with the CLI signed in, so the refresh proves the saved
            // path and workspace give a fresh read.
            WriteCli(true, Team, 900);
            var refreshed = await service.ReadWebConnectionAsync(saved.CliPath, saved.WorkspaceId, CancellationToken.None);
            Assert.Equal(900, refreshed.Snapshot.Rows[0].Remaining);
        }

        [Fact]
        public async Task TwoWorkspacesWithoutSelectionAskForAChoiceThenTheChosenOneIsRead() {
            // Signed in with no workspace selected and two listed, reading must ask for a choice
            // listing both.
            WriteCli(true, "");
            var selection = await Assert.ThrowsAsync<HiggsfieldWorkspaceSelectionRequiredException>(
                () => service.ReadWebConnectionAsync(cli, "", CancellationToken.None));
            Assert.Equal(2, selection.Workspaces.Count);

            var choices = await service.ListWorkspacesAsync(cli, CancellationToken.None);
            Assert.Equal(new[] { "Team", "Solo" }, new[] { choices[0].Name, choices[1].Name });
            // The id is upper-cased yet still matches, and the result carries the id in the listed
            // lower-case form.
            var connection = await service.ReadWebConnectionAsync(cli, choices[1].Id.ToUpperInvariant(), CancellationToken.None);
            Assert.Equal(Solo, connection.WorkspaceId);
            Assert.Equal(20, connection.Snapshot.Rows[0].Remaining);
            Assert.Equal("basic", connection.Snapshot.Plan);
        }

        [Fact]
        public async Task SignedOutCliAsksToSignIn() {
            WriteCli(false, Team);
            var error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => service.ReadWebConnectionAsync(cli, "", CancellationToken.None));
            // The message must contain the Korean text for "login required or expired".
            Assert.Contains("로그인이 필요하거나 만료", error.Message);
        }

        [Fact]
        public void ManualApiBalanceIsSavedAndShownAsItsOwnRow() {
            // A balance of 12.5 entered by hand is shown as "$12.50", with two decimals.
            HiggsfieldSettingsStore.Save(new HiggsfieldSettings { ApiBalanceUsd = 12.5, ApiObservedAt = DateTimeOffset.Now });
            var row = HiggsfieldUsageService.ReadApiManual(HiggsfieldSettingsStore.Load()).Rows[0];
            Assert.Equal("API 달러 잔액 · 수동", row.Label);
            Assert.Equal("$12.50", row.DisplayValue);
        }
    }
}
