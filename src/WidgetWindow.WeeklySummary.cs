/*
 * Builds and refreshes the dashboard's weekly summary page, and also holds a few helpers for usage
 * notices. BuildWeeklySummaryPage creates one of two layouts: a setup card when history is off, or
 * the report layout. The report layout stores its text blocks and cards in shared fields.
 * RefreshWeeklySummary later fills those fields from ReadWeeklySummary, which merges journal
 * observations and live dashboard rows into series for WeeklyUsageSummary.Build. When the history
 * setting flips, the refresh rebuilds the contents inside the same hosted panel, with
 * LockWeeklySummary and ResetWeeklySummaryState blanking and dropping the old fields first. The
 * other helpers summarise notices, name services, send a test notification, close analysis popups
 * and seed demo history.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Automation;
using System.Windows.Threading;
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using Image = System.Windows.Controls.Image;
using TextBox = System.Windows.Controls.TextBox;
using FontFamily = System.Windows.Media.FontFamily;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Cursors = System.Windows.Input.Cursors;
using MouseButtons = System.Windows.Forms.MouseButtons;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Window = System.Windows.Window;

namespace UsageWidget {
public partial class WidgetWindow : LocalizedWindow {
    /// <summary>
    /// Covers inline insights, every compact cell's tip and menu, and the overflow menu. Context
    /// menus that are null are skipped rather than created.
    /// </summary>
    private void CloseUsageAnalysisPopups() {
        ClearInlineUsageInsights();
        foreach (var cell in compactCells.Values) { CloseCompactTip(cell.Button); if (cell.Button.ContextMenu != null) cell.Button.ContextMenu.IsOpen = false; }
        if (compactOverflowButton != null && compactOverflowButton.ContextMenu != null) compactOverflowButton.ContextMenu.IsOpen = false;
    }
    /// <summary>
    /// Popups are closed before the journal is paused. A failure to persist the paused state is not
    /// rethrown. It is only recorded in usageTrackingError, as a message asking the user to check
    /// storage space and folder write permission.
    /// </summary>
    private void PauseUsageAnalysis() { CloseUsageAnalysisPopups(); try { if (persistentUsageJournal != null) persistentUsageJournal.PauseAnalysis(); } catch { usageTrackingError = "분석 상태를 저장하지 못했습니다. 저장 공간과 폴더 쓰기 권한을 확인해 주세요."; } }
    /// <summary>
    /// Builds a short multi-line notice text. When any notice has kind "reset-late", only those are
    /// counted and up to four distinct localized service names are listed. For example, 5 notices
    /// with 2 late give the count 2, the names, and "외 3개" for the other three. Otherwise the first
    /// three notices appear as "name · message", and a list of 5 adds "외 2개". An empty list yields
    /// an empty string.
    /// </summary>
    internal static string UsageNoticeSummary(IList<UsageNotice> notices) {
        var lateNotices = notices.Where(n => n.Kind == "reset-late").ToList();
        if (lateNotices.Count > 0) {
            string lateSummary = "늦게 확인한 초기화 일정 " + lateNotices.Count + "개입니다. 실제 잔량은 새로고침으로 확인하세요.";
            lateSummary += "\n" + string.Join(", ", lateNotices.Select(n => L.Text(UsageServiceName(n.ServiceId))).Distinct().Take(4));
            // rest counts the notices that are not late; when it is zero, the text points to the
            // usage history instead.
            int rest = notices.Count - lateNotices.Count;
            if (rest > 0) lateSummary += "\n외 " + rest + "개 · 클릭하여 이력 확인";
            else lateSummary += "\n전체 알림은 사용 이력에서 확인하세요.";
            return lateSummary;
        }
        string summary = string.Join("\n", notices.Take(3).Select(n => UsageServiceName(n.ServiceId) + " · " + n.Message).ToArray());
        if (notices.Count > 3) summary += "\n외 " + (notices.Count - 3) + "개 · 클릭하여 이력 확인";
        return summary;
    }
    /// <summary>
    /// Returns a status string for the caller to show instead of throwing. In demo mode nothing is
    /// sent. Otherwise a tray balloon is shown for 8000 ms, and any exception from it returns the
    /// failure message.
    /// </summary>
    private string TestUsageNotification() {
        if (demo) return "미리보기에서는 실제 Windows 알림을 보내지 않습니다.";
        try { tray.ShowBalloonTip(8000, L.Text("Evvatra · 알림 테스트"), L.Text("잔량 부족·초기화 예정 시각을 이 알림으로 알려드립니다. 실제 사용량 변경은 없습니다."), ToolTipIcon.Info); return "Windows에 테스트 알림을 보냈습니다. 보이지 않으면 Windows 알림·방해 금지 설정을 확인해 주세요."; }
        catch { return "알림을 표시하지 못했습니다. Windows 알림 설정을 확인해 주세요."; }
    }
    /// <summary>
    /// Maps known service ids to display names. An unknown or null id falls through to the default,
    /// the generic word for a service.
    /// </summary>
    private static string UsageServiceName(string id) {
        switch (id) { case "codex": return "Codex"; case "eleven": return "ElevenLabs"; case "openai": return "OpenAI API"; case "claude": return "Claude"; case "gemini": return "Gemini API"; case "cursor": return "Cursor"; case "higgsfield": return "Higgsfield 웹"; case "higgsfield-api": return "Higgsfield API"; default: return "서비스"; }
    }
    /// <summary>
    /// Fills an empty demo journal with 361 points (i from 360 down to 0) taken 20 minutes apart,
    /// so the series covers the last 120 hours. Nothing happens outside demo mode or once any
    /// history exists, so repeated calls do not duplicate points.
    /// </summary>
    private void SeedDemoUsageHistory() {
        if (!demo || usageJournal.GetHistory().Count != 0) return;
        var now = DateTimeOffset.Now;
        for (int i = 360; i >= 0; i--) {
            // hoursAgo is i / 3 because each step is 20 minutes; for example, i = 360 gives 120
            // hours and observedAt 7200 minutes back.
            var hoursAgo = i / 3.0;
            var observedAt = now.AddMinutes(-i * 20);
            // hoursAgo runs from 120 for the oldest point to 0 for now. Remaining is 86 + 120 ×
            // 0.11666… = 100 at the oldest point and falls to 86 now.
            usageJournal.Observe("codex", new UsageSnapshot { Plan = "PLUS", Rows = new List<UsageRow> { new UsageRow { Label = "주간 한도", RemainingPercent = 86 + hoursAgo * 0.11666666666666667, ResetsAt = codexView.Snapshot.Rows[1].ResetsAt } } },
                observedAt, "api", observedAt);
            // ElevenLabs follows the same line. At the oldest point it has 64.2 + 120 × 0.29833… =
            // 100 percent and 64200 + 120 × 298.33… = 100000 credits, equal to the limit, falling
            // to 64.2 percent and 64200 now. Reset times are copied from the live demo views, so
            // those snapshots must already hold rows at index 1 for Codex and index 0 for
            // ElevenLabs.
            usageJournal.Observe("eleven", new UsageSnapshot { Plan = "CREATOR", Rows = new List<UsageRow> { new UsageRow { Label = "기본 제공 크레딧", RemainingPercent = 64.2 + hoursAgo * 0.2983333333333333, Remaining = 64200 + hoursAgo * 298.3333333333333, Limit = 100000, ResetsAt = elevenView.Snapshot.Rows[0].ResetsAt } } },
                observedAt, "api", observedAt);
        }
    }

    /// <summary>
    /// Does nothing during shutdown. Otherwise it opens the dashboard, switches to the weekly page
    /// and returns keyboard focus to its navigation entry.
    /// </summary>
    private void OpenWeeklySummary() {
        if (exiting) return;
        OpenDashboard();
        NavigateDashboard("weekly");
        RestoreDashboardFocus("dashboard-nav:weekly");
    }

    /// <summary>
    /// Drops the references to the page's controls and forgets all cards without touching the
    /// visual tree. After this, RefreshWeeklySummary returns at once because weeklyPageRoot is
    /// null.
    /// </summary>
    private void ResetWeeklySummaryState() {
        weeklyPageRoot = weeklyCardsRoot = null;
        weeklyRange = weeklyComparisonRange = weeklyHighlights = weeklyCopyStatus = weeklyCollectingHint = null;
        weeklyCopy = null;
        weeklyPageMode = null;
        weeklyCards.Clear();
    }

    /// <summary>
    /// Disables copying, empties every card and page text, and removes the page's children before
    /// releasing the references. This leaves nothing old visible while the page is rebuilt.
    /// </summary>
    private void LockWeeklySummary() {
        if (weeklyCopy != null) weeklyCopy.IsEnabled = false;
        foreach (var card in weeklyCards.Values) foreach (var text in new[] {
            card.Identity, card.Consumption, card.Coverage, card.Comparison, card.Low, card.Peak, card.Detail })
            text.Text = "";
        foreach (var text in new[] {
            weeklyRange, weeklyComparisonRange, weeklyHighlights, weeklyCopyStatus, weeklyCollectingHint })
            if (text != null) text.Text = "";
        if (weeklyPageRoot != null) weeklyPageRoot.Children.Clear();
        ResetWeeklySummaryState();
    }

    /// <summary>
    /// The stored weeklyPageMode is compared with this value on every refresh to detect a change in
    /// the history setting.
    /// </summary>
    private string WeeklySummaryMode() {
        if (usageJournal != null && usageJournal.Options.HistoryEnabled) return "ready";
        return "off";
    }

    /// <summary>
    /// Resets shared state first, so the fields always refer to controls of this page. In "off"
    /// mode every field except the root and mode stays null, and only a setup card is returned. In
    /// "ready" mode, every field that RefreshWeeklySummary uses is created before the closing call
    /// to it, which fills the texts and cards.
    /// </summary>
    private FrameworkElement BuildWeeklySummaryPage() {
        ResetWeeklySummaryState();
        var page = new LocalizedStackPanel();
        weeklyPageRoot = page; weeklyPageMode = WeeklySummaryMode();
        page.Children.Add(DashboardPageHeader("주간 요약", demo ? "미리보기 · 예시 데이터입니다. 실제 사용량이 아니며 PC에 저장하지 않습니다." : "오늘을 제외한 최근 7일의 관측 기록을 정리합니다."));
        if (weeklyPageMode == "off") {
            var setup = new LocalizedStackPanel();
            setup.Children.Add(T("이력 기록이 꺼져 있습니다.", 17, "#252827", FontWeights.SemiBold));
            setup.Children.Add(WeeklyLabel("이력 기록을 다시 켜면 이후 관측값으로 요약을 만듭니다. 기존 기록은 사용 이력에서 확인할 수 있습니다.", 14, new Thickness(0, 10, 0, 16)));
            var setupActions = new WrapPanel();
            setupActions.Children.Add(WeeklyAction("알림 · 이력 설정", OpenWeeklyTrackingSettings, "weekly-enable-history"));
            setupActions.Children.Add(WeeklyAction("사용 이력", () => NavigateDashboard("history"), "weekly-existing-history"));
            setup.Children.Add(setupActions);
            page.Children.Add(DashboardCard(setup));
            return page;
        }
        weeklyRange = WeeklyText("", 14, FontWeights.SemiBold, new Thickness(0));
        page.Children.Add(weeklyRange);
        weeklyComparisonRange = WeeklyText("", 13, FontWeights.Normal, new Thickness(0, 6, 0, 18));
        page.Children.Add(weeklyComparisonRange);
        weeklyHighlights = WeeklyText("", 16, FontWeights.SemiBold, new Thickness(0));
        var highlights = new LocalizedStackPanel();
        highlights.Children.Add(weeklyHighlights);
        weeklyCollectingHint = WeeklyLabel("서비스를 연결하고 위젯을 실행해 두세요. 기록이 쌓이면 완료된 날짜부터 요약합니다.", 14, new Thickness(0, 10, 0, 0));
        highlights.Children.Add(weeklyCollectingHint);
        highlights.Children.Add(WeeklyLabel("관측 기록 기준 · 오늘 제외 · 전체 합계 없음", 13, new Thickness(0, 10, 0, 0)));
        page.Children.Add(DashboardCard(highlights));
        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        weeklyCopy = WeeklyAction("요약 복사", CopyWeeklySummary, "weekly-copy");
        actions.Children.Add(weeklyCopy);
        actions.Children.Add(WeeklyAction("잔량 분석", () => NavigateDashboard("analysis"), "weekly-analysis"));
        actions.Children.Add(WeeklyAction("알림 · 이력 설정", OpenWeeklyTrackingSettings, "weekly-settings"));
        page.Children.Add(actions);
        weeklyCopyStatus = WeeklyText("", 13, FontWeights.Normal, new Thickness(0, 0, 0, 10));
        // The polite live setting lets screen readers announce copy results when this text
        // changes, without moving focus.
        AutomationProperties.SetLiveSetting(weeklyCopyStatus, AutomationLiveSetting.Polite);
        page.Children.Add(weeklyCopyStatus);
        // RefreshWeeklySummary adds cards to this panel, tracking each one under its WeeklyKey in
        // weeklyCards.
        weeklyCardsRoot = new LocalizedStackPanel();
        page.Children.Add(weeklyCardsRoot);
        var notes = new LocalizedStackPanel();
        notes.Children.Add(WeeklyLabel("관측한 구간의 소모량입니다. 앱을 끈 시간과 누락 구간은 추정하지 않으며 실제 총사용량과 다를 수 있습니다.", 13, new Thickness(0, 12, 0, 0)));
        notes.Children.Add(WeeklyLabel("서비스·한도마다 단위가 달라 전체 합계는 표시하지 않습니다.", 13, new Thickness(0, 10, 0, 0)));
        notes.Children.Add(WeeklyLabel("날짜는 이 PC의 현지 시간을 기준으로 합니다. 오늘 진행 중인 사용량은 다음 날 요약에 포함됩니다.", 13, new Thickness(0, 10, 0, 0)));
        notes.Children.Add(WeeklyLabel("관측일은 기록이 있는 날이며 하루 전체를 관측했다는 뜻은 아닙니다. 저잔량 관측일은 한도 부족을 확인한 날의 수이며 소진 횟수가 아닙니다.", 13, new Thickness(0, 10, 0, 0)));
        page.Children.Add(new LocalizedExpander { Header = "관측·계산 안내", Content = notes, FontSize = 13, Foreground = BrushOf("#475256"), Margin = new Thickness(0, 8, 0, 0) });
        // This call runs with weeklyPageRoot set to this page and the mode unchanged, so it takes
        // the fill path rather than rebuilding.
        RefreshWeeklySummary();
        return page;
    }

    private void OpenWeeklyTrackingSettings() { OpenNotificationSettings(); }

    /// <summary>
    /// Gives the page's buttons shared sizing and spacing. The automation id gives each one a
    /// stable handle for UI automation.
    /// </summary>
    private Button WeeklyAction(string title, Action action, string id) {
        var button = ManagementAction(title, action, false);
        button.FontSize = 14; button.MinHeight = 36; button.Padding = new Thickness(12, 7, 12, 7); button.Margin = new Thickness(0, 0, 8, 8); button.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        AutomationProperties.SetAutomationId(button, id);
        return button;
    }

    /// <summary>
    /// Used for the blocks whose text is set at refresh time; semibold text gets the darker colour.
    /// Line height is 1.5 × size, e.g. 21 for size 14.
    /// </summary>
    private TextBlock WeeklyText(string text, double size, FontWeight weight, Thickness margin) {
        var block = T(text, size, weight == FontWeights.SemiBold ? "#252827" : "#475256", weight, margin);
        UiL.Raw(block); block.LineHeight = size * 1.5;
        return block;
    }

    /// <summary>
    /// Fixed descriptive text in the grey colour with the same 1.5 × size line height; unlike
    /// WeeklyText, it is not passed to UiL.Raw.
    /// </summary>
    private TextBlock WeeklyLabel(string text, double size, Thickness margin) {
        var block = T(text, size, "#475256", FontWeights.Normal, margin); block.LineHeight = size * 1.5;
        return block;
    }

    /// <summary>
    /// Returns null when history is off. The journal and reading owner are captured up front and
    /// checked again after the report is built. If the journal was swapped, disabled or taken over
    /// by another owner in the meantime, the report is discarded. Only observations at or before
    /// now are used.
    /// </summary>
    private WeeklyUsageReport ReadWeeklySummary(DateTimeOffset now) {
        if (usageJournal == null || !usageJournal.Options.HistoryEnabled) return null;
        var journal = usageJournal;
        var owner = ServiceReadingOwner;
        var observations = journal.GetHistory().Where(point => point != null && point.ObservedAt <= now).ToList();
        var views = DashboardViews();
        // Metric identities come from history first and then from the live dashboard rows. A
        // series therefore exists for a dashboard row even before anything has been recorded for
        // it.
        var metrics = observations.Select(point => new HistoryMetricChoice { ServiceId = point.ServiceId, Label = point.Label }).ToList();
        foreach (var view in views.Where(view => view.Snapshot != null && view.Snapshot.Rows != null)) {
            metrics.AddRange(view.Snapshot.Rows.Where(row => row != null && !string.IsNullOrEmpty(row.Label)).Select(row => new HistoryMetricChoice { ServiceId = view.Id, Label = row.Label }));
        }
        var series = new List<WeeklyUsageSeries>();
        // GroupBy on DashboardMetricKey with Last() keeps one identity per key, preferring a later
        // dashboard entry over a history entry with the same key. Series are then ordered by
        // service name, period priority and label.
        foreach (var identity in metrics.Where(item => !string.IsNullOrEmpty(item.ServiceId) && !string.IsNullOrEmpty(item.Label))
            .GroupBy(DashboardMetricKey).Select(group => group.Last())
            .OrderBy(item => HistoryServiceName(item.ServiceId)).ThenBy(item => AnalysisPeriodPriority(item.Label)).ThenBy(item => item.Label)) {
            var latest = observations.Where(point => point.ServiceId == identity.ServiceId && point.Label == identity.Label).OrderBy(point => point.ObservedAt).LastOrDefault();
            // A service still shown on the dashboard uses its current analysis source. Any other
            // service takes the source of its newest observation, or null when it has none.
            var source = views.Any(view => view.Id == identity.ServiceId) ? CurrentAnalysisSource(identity.ServiceId) : latest == null ? null : latest.Source;
            series.Add(new WeeklyUsageSeries {
                ServiceId = identity.ServiceId,
                Label = identity.Label,
                Source = source,
                Basis = journal.GetAnalysis(identity.ServiceId, identity.Label, source, now),
                Observed = journal.GetObservedHistory(identity.ServiceId, identity.Label, source, now),
                Points = observations.Where(point => point.ServiceId == identity.ServiceId && point.Label == identity.Label).ToList(),
            });
        }
        // Days are cut in the PC's local time zone, matching the page notes, and the journal's low
        // threshold is passed through.
        var report = WeeklyUsageSummary.Build(series, now, TimeZoneInfo.Local, journal.Options.LowThresholdPercent);
        if (!WeeklyAccessMatches(journal, owner)) return null;
        return report;
    }

    /// <summary>
    /// True only while not exiting, with the same journal instance and the same owner (ordinal
    /// compare) in place and history still enabled.
    /// </summary>
    private bool WeeklyAccessMatches(UsageJournal journal, string owner) {
        return !exiting && ReferenceEquals(journal, usageJournal) && string.Equals(owner, ServiceReadingOwner, StringComparison.Ordinal) && journal != null && journal.Options.HistoryEnabled;
    }

    /// <summary>
    /// Does nothing until the page is built. A mode change rebuilds the page. Otherwise, in "ready"
    /// mode, the texts are refreshed and cards are added, updated or removed in place, so existing
    /// controls are reused.
    /// </summary>
    private void RefreshWeeklySummary() {
        if (weeklyPageRoot == null) return;
        var mode = WeeklySummaryMode();
        if (mode != weeklyPageMode) {
            // The existing panel is the one the dashboard hosts, so the new content is moved into
            // it instead of replacing it. Lock clears its children, then Build points all fields
            // at the new controls, which stay valid after the move.
            var existingPanel = weeklyPageRoot;
            LockWeeklySummary();
            var replacement = BuildWeeklySummaryPage() as StackPanel;
            // Each child is removed from the replacement before it is added, because a WPF element
            // may have only one parent panel.
            while (replacement.Children.Count > 0) {
                var child = replacement.Children[0];
                replacement.Children.RemoveAt(0);
                existingPanel.Children.Add(child);
            }
            // Build pointed weeklyPageRoot at the temporary panel; restoring it keeps later
            // refreshes and mode checks on the hosted panel.
            weeklyPageRoot = existingPanel;
            return;
        }
        if (mode != "ready") return;
        try {
            var report = ReadWeeklySummary(DateTimeOffset.Now);
            // A null report means history was turned off or the journal changed during the read.
            // The page keeps its previous content until the next refresh.
            if (report == null) return;
            // The range is shown inclusively, with LocalEndExclusive minus one day as the last
            // day. The comparison period is the seven days before it, from LocalStart − 7 to
            // LocalStart − 1 days. Dates use a fixed yyyy.MM.dd format regardless of culture.
            weeklyRange.Text = report.LocalStart.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture) + " – " + report.LocalEndExclusive.AddDays(-1).ToString("yyyy.MM.dd", CultureInfo.InvariantCulture);
            weeklyComparisonRange.Text = string.Format(CultureInfo.CurrentCulture, L.Text("비교 기간 · {0} – {1}"), report.LocalStart.AddDays(-7).ToString("yyyy.MM.dd", CultureInfo.InvariantCulture), report.LocalStart.AddDays(-1).ToString("yyyy.MM.dd", CultureInfo.InvariantCulture));
            weeklyHighlights.Text = WeeklyHighlightsText(report, demo);
            // The collecting hint stays visible until some item has consumption. Copying is
            // allowed as soon as any item has at least one point.
            weeklyCollectingHint.Visibility = report.Items.Any(item => item.Current.HasConsumption) ? Visibility.Collapsed : Visibility.Visible;
            weeklyCopy.IsEnabled = report.Items.Any(item => item.Current.PointCount > 0 || item.Current.HasConsumption);
            var keys = new HashSet<string>(report.Items.Select(WeeklyKey), StringComparer.Ordinal);
            // Cards whose key has left the report are removed. ToList snapshots the keys because
            // the dictionary changes inside the loop.
            foreach (var stale in weeklyCards.Keys.Where(key => !keys.Contains(key)).ToList()) {
                weeklyCardsRoot.Children.Remove(weeklyCards[stale].Root); weeklyCards.Remove(stale);
            }
            // With no items, the placeholder card is added only when the panel is empty, so
            // repeated refreshes do not stack copies.
            if (report.Items.Count == 0) {
                if (weeklyCardsRoot.Children.Count == 0) {
                    var waiting = new LocalizedStackPanel();
                    waiting.Children.Add(T("아직 요약할 기록이 없습니다.", 16, "#252827", FontWeights.SemiBold));
                    waiting.Children.Add(WeeklyLabel("서비스를 연결하고 위젯을 실행해 두세요. 기록이 쌓이면 완료된 날짜부터 요약합니다.", 14, new Thickness(0, 10, 0, 18)));
                    waiting.Children.Add(WeeklyAction("서비스 추가", () => OpenServices(CurrentServiceSelection()), "weekly-connect"));
                    weeklyCardsRoot.Children.Add(DashboardCard(waiting));
                }
            } else {
                // When no cards exist yet, the panel may still hold the placeholder, so it is
                // cleared before the first card goes in.
                if (weeklyCards.Count == 0) weeklyCardsRoot.Children.Clear();
                for (int i = 0; i < report.Items.Count; i++) {
                    var item = report.Items[i]; var key = WeeklyKey(item);
                    WeeklySummaryCard summary;
                    if (!weeklyCards.TryGetValue(key, out summary)) {
                        summary = CreateWeeklySummaryCard(item); weeklyCards.Add(key, summary);
                        // A new card is inserted at its report index, clamped to the panel's count
                        // so Insert never gets an index past the end. Existing cards keep their
                        // position and are only updated.
                        weeklyCardsRoot.Children.Insert(Math.Min(i, weeklyCardsRoot.Children.Count), summary.Root);
                    }
                    UpdateWeeklySummaryCard(summary, item, report.LowThresholdPercent);
                }
            }
        } catch {
            // Any failure empties and drops all cards, disables copying and shows a load error in
            // the highlights. The next successful refresh then recreates the cards from scratch.
            foreach (var card in weeklyCards.Values) foreach (var text in new[] { card.Identity, card.Consumption, card.Coverage, card.Comparison, card.Low, card.Peak, card.Detail }) text.Text = "";
            weeklyCardsRoot.Children.Clear(); weeklyCards.Clear();
            weeklyCopy.IsEnabled = false;
            weeklyHighlights.Text = L.Text("이력을 불러오지 못했습니다. 잠시 뒤 다시 확인해 주세요.");
        }
    }
}
}
