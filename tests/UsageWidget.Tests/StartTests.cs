/*
 * Runs the built widget executable as a status-line command, with HOME and USERPROFILE pointed at
 * a temporary folder. It feeds the command a rate-limit reading on standard input and checks the
 * printed line. It then checks that ClaudeUsageService reads the stored reading back from the same
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace UsageWidget.Tests {
    public class StartTests : IDisposable {
        readonly string home = Path.Combine(Path.GetTempPath(), "start-" + Guid.NewGuid().ToString("N"));

        public void Dispose() {
            SettingsStore.DataDirectoryOverride = null;
            if (Directory.Exists(home)) Directory.Delete(home, true);
        }

        [Fact]
        public void TheStatusLineCommandStoresTheReadingThatTheWidgetReads() {
            // A profile that the widget has already prepared, in a home folder of the test's own.
            string data = Path.Combine(home, Path.GetFileName(WidgetDataProfile.DataDirectory));
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, WidgetDataProfile.MarkerName), WidgetDataProfile.MarkerContents);
            long reset = DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds();
            // Uses 25% of the five-hour limit and 60% of the seven-day limit; the weekly reset
            // falls one day after the five-hour one.
            string json = "{\"model\":{\"display_name\":\"Opus\"},\"rate_limits\":{\"five_hour\":{\"used_percentage\":25,\"resets_at\":" + reset + "},\"seven_day\":{\"used_percentage\":60,\"resets_at\":" + (reset + 86400) + "}}}";
            var start = new ProcessStartInfo(typeof(ClaudeUsageService).Assembly.Location, "--claude-statusline") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                StandardOutputEncoding = new UTF8Encoding(false)
            };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["USERPROFILE"] = home;

            string printed;
            using (var process = Process.Start(start)) {
                // Writing raw bytes to the base stream sends the JSON as UTF-8 without a BOM,
                // whatever encoding the input writer uses. Closing the input ends it so the
                // command can finish reading.
                byte[] input = new UTF8Encoding(false).GetBytes(json);
                process.StandardInput.BaseStream.Write(input, 0, input.Length);
                process.StandardInput.Close();
                // Output is read to the end before waiting, so a full pipe cannot block the exit;
                // the wait allows 60 s.
                printed = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
            }

            Assert.Contains("5시간 75% 남음", printed);
            SettingsStore.DataDirectoryOverride = data;
            // Pointing the data directory at the same folder lets ReadLatest find what the command
            // stored: 100 − 25 = 75 and 100 − 60 = 40 percent remaining.
            var rows = ClaudeUsageService.ReadLatest("", "").Snapshot.Rows;
            Assert.Equal(75, rows.Single(row => row.Label == "5시간 한도").RemainingPercent);
            Assert.Equal(40, rows.Single(row => row.Label == "주간 한도").RemainingPercent);
        }
    }
}
