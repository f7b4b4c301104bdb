/*
 * Switches the static L.Language to English to check a catalogue lookup, a counted template and a
 * " · "-joined phrase, then to Korean, which returns text unchanged; the finally restores Korean
 * for later tests.
 */
using Xunit;

namespace UsageWidget.Tests {
    public class LocalizationTests {
        [Fact]
        public void EnglishModeTranslatesCatalogueTemplatesAndJoinedTextAndKoreanModeKeepsText() {
            try {
                L.Language = "en";
                Assert.Equal("Refresh", L.Text("새로고침"));
                Assert.Equal("Recent notices · 3", L.Text("최근 알림 · 3개"));
                Assert.Equal("Save · Close", L.Text("저장 · 닫기"));
                L.Language = "ko";
                Assert.Equal("저장 · 닫기", L.Text("저장 · 닫기"));
            } finally {
                L.Language = "ko";
            }
        }
    }
}
