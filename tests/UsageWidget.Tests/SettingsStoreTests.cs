/*
 * Checks that SettingsStore writes and reads widget settings and the API key in a per-instance
 * temporary folder. The folder is set through the static data-directory override, and Dispose
 * clears the override before deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace UsageWidget.Tests {
    public class SettingsStoreTests : IDisposable {
        readonly string folder = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));

        public SettingsStoreTests() { SettingsStore.DataDirectoryOverride = folder; }

        public void Dispose() {
            SettingsStore.DataDirectoryOverride = null;
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        [Fact]
        public void SavedSettingsLoadBackAndTheServiceOrderIsCompleted() {
            // A default save comes first, so the second save must replace an existing file.
            SettingsStore.Save(new WidgetSettings());
            var saved = new WidgetSettings {
                Language = "en", Theme = "light", CodexWslDistribution = "Ubuntu", CompactView = true, AlwaysOnTop = false,
                RefreshSeconds = 300, Left = 120.5, ServiceOrder = new[] { "claude", "codex" }, CollapsedServices = new[] { "eleven" },
                DashboardFavorites = new[] { "openai" }, DashboardPreferredMetrics = new Dictionary<string, string> { { "codex", "5시간 한도" } }
            };
            SettingsStore.Save(saved);

            var loaded = SettingsStore.Load();

            Assert.Equal("en", loaded.Language);
            Assert.Equal("light", loaded.Theme);
            Assert.Equal("Ubuntu", loaded.CodexWslDistribution);
            Assert.True(loaded.CompactView);
            Assert.False(loaded.AlwaysOnTop);
            Assert.Equal(300, loaded.RefreshSeconds);
            Assert.Equal(120.5, loaded.Left);
            // Top was never set and loads back as its NaN default.
            Assert.True(double.IsNaN(loaded.Top));
            // The saved order claude, codex keeps its lead, and the remaining known ids are
            // appended after it, eight in all.
            Assert.Equal(new[] { "claude", "codex", "eleven", "openai", "gemini", "cursor", "higgsfield", "higgsfield-api" }, loaded.ServiceOrder);
            Assert.Equal(new[] { "eleven" }, loaded.CollapsedServices);
            Assert.Equal(new[] { "openai" }, loaded.DashboardFavorites);
            Assert.Equal("5시간 한도", loaded.DashboardPreferredMetrics["codex"]);
        }

        [Fact]
        public void UnreadableSettingsFileGivesDefaults() {
            Directory.CreateDirectory(folder);
            // Broken JSON with a missing comma and an unfinished value; Load must fall back to
            // defaults instead of throwing.
            File.WriteAllText(Path.Combine(folder, "settings.json"), "{\"Language\":\"en\" \"Theme\"");

            var loaded = SettingsStore.Load();

            // Defaults: Korean, 120-second refresh, NaN position and all eight services in the
            // order.
            Assert.Equal("ko", loaded.Language);
            Assert.Equal(120, loaded.RefreshSeconds);
            Assert.True(double.IsNaN(loaded.Left));
            Assert.Equal(8, loaded.ServiceOrder.Length);
        }

        [Fact]
        public void SavedApiKeyLoadsBackAndAnEmptyKeyRemovesIt() {
            // Surrounding spaces are trimmed on save.
            SettingsStore.SaveApiKey(" sk_test ");
            Assert.Equal("sk_test", SettingsStore.LoadApiKey());

            // Saving an empty key removes the stored one, so loading gives an empty string.
            SettingsStore.SaveApiKey("");
            Assert.Equal("", SettingsStore.LoadApiKey());
        }
    }
}
