/*
 * Builds the dashboard's reset-schedule views and saves dashboard preference changes with
 * rollback. Both timeline views call DashboardResetTimeline.Project on the current views, using
 * one captured "now" and the local time zone. The full page then groups the items by local date.
 * The preview shows only the first three items. Both views share the empty-state card, the action
 * buttons and the row-list card. Click handlers check ProFeaturesAvailable again and fall back to
 * refreshing the dashboard when it is off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace UsageWidget
{
    public partial class WidgetWindow : LocalizedWindow
    {
        /// <summary>
        /// Returns true once the change is applied and, outside demo mode, saved. If the change or
        /// the save throws, it puts back the earlier dashboard preferences, records a failure
        /// message and returns false.
        /// </summary>
        private bool SaveDashboardPreferenceChange(string id, Action change, TextBlock feedback)
        {
            // The snapshot goes into a separate WidgetSettings object so the catch block has an
            // untouched copy to restore from.
            var restore = new WidgetSettings();
            CopyDashboardPreferences(settings, restore);
            try
            {
                CopyDashboardPreferences(settings, settings);
                change();
                // Demo mode changes only the in-memory settings, which is why its message says the
                // change was applied to the preview rather than saved.
                if (!demo) SettingsStore.Save(settings);
                // Success feedback expires 8 seconds after it is set. The failure entry sets no
                // ExpiresAt.
                dashboardPreferenceFeedback[id] = new DashboardPreferenceFeedback
                {
                    Message = demo ? "미리보기에 적용됨" : "저장됨",
                    ExpiresAt = DateTimeOffset.Now.AddSeconds(8)
                };
                ShowDashboardPreferenceFeedback(id, feedback);
            }
            catch
            {
                CopyDashboardPreferences(restore, settings);
                dashboardPreferenceFeedback[id] = new DashboardPreferenceFeedback
                {
                    Message = "저장하지 못했습니다. 폴더 쓰기 권한을 확인한 뒤 다시 선택해 주세요."
                };
                ShowDashboardPreferenceFeedback(id, feedback);
                return false;
            }
            // The cached signature and navigation key are cleared only on success. The refresh is
            // skipped while the preference popup is open.
            dashboardSignature = dashboardNavigationKey = null;
            if (!DashboardPreferencePopupOpen()) RefreshDashboardIfOpen();
            return true;
        }

        /// <summary>
        /// Sets every visual and accessibility property from one favorite check, so the button's
        /// look, tooltip, automation name and item status stay consistent. The name joins the
        /// action and the service, as in "즐겨찾기 추가 · &lt;service&gt;".
        /// </summary>
        private void UpdateDashboardFavoriteButton(Button favorite, string id)
        {
            var favorited = DashboardFavorite(id);
            favorite.Content = L.Text(favorited ? "★ 즐겨찾기" : "☆ 즐겨찾기");
            favorite.FontWeight = favorited ? FontWeights.SemiBold : FontWeights.Normal;
            favorite.BorderBrush = favorited ? Fore : BrushOf("#C8CECF");
            favorite.Background = BrushOf(favorited ? "#E9EDFF" : "#FFFFFF");
            favorite.ToolTip = L.Text(favorited ? "개요와 사이드바에서 먼저 표시합니다. 클릭하면 해제합니다." : "개요와 사이드바에서 먼저 표시하도록 고정합니다.");
            AutomationProperties.SetName(favorite, L.Text(favorited ? "즐겨찾기 해제" : "즐겨찾기 추가") + " · " + L.Text(UsageServiceName(id)));
            AutomationProperties.SetItemStatus(favorite, L.Text(favorited ? "즐겨찾기에 추가됨" : "즐겨찾기에 없음"));
        }

        /// <summary>
        /// Gives the text "&lt;label&gt; · &lt;value&gt;" for the row this service shows in the
        /// overview. It says there is nothing to show when no such row exists.
        /// </summary>
        private string DashboardPreferencePreview(ProviderView view)
        {
            var row = DashboardOverviewRow(view);
            if (row == null) return L.Text("개요에 표시할 잔량이 없습니다.");
            // Outside demo mode, labels from the "manual" source are shown exactly as stored.
            // Every other label goes through L.Text, and a null label falls back to "사용 한도".
            var label = !demo && UsageFreshness.Source(view) == "manual" ? row.Label : L.Text(row.Label ?? "사용 한도");
            var value = CompactUsageSummary.ValueText(row);
            // Usability is checked at this moment, so a stale row is shown with the "previous
            // value" wording instead of the live one.
            var visible = DashboardAssessment.IsUsableRow(view, row, DateTimeOffset.Now);
            return string.Format(CultureInfo.CurrentCulture, L.Text(visible ? "개요 표시 · {0} · {1}" : "개요의 이전 값 · {0} · {1}"), label, value);
        }

        private FrameworkElement BuildDashboardTimelinePage()
        {
            // Without Pro features the page is replaced entirely by the gate.
            if (!ProFeaturesAvailable) return BuildDashboardProGate();
            var panel = new StackPanel();
            var header = DashboardPageHeader("초기화 일정", demo ? "미리보기 · 예시 데이터입니다. 실제 사용량이 아니며 PC에 저장하지 않습니다." : "서비스별 다음 초기화를 날짜순으로 확인하세요.");
            header.Margin = new Thickness(0d, 0d, 0d, 16d);
            panel.Children.Add(header);
            var now = DateTimeOffset.Now;
            // The same "now" is passed later to every row, so countdowns and the projection window
            // agree.
            var schedule = DashboardResetTimeline.Project(DashboardViews(), now, TimeZoneInfo.Local);
            var range = DashboardText(L.Text("현재부터 7일 · 현지 시간") + " · " + schedule.LocalStart.ToString("MM/dd HH:mm", CultureInfo.InvariantCulture) + " – " + schedule.LocalEnd.ToString("MM/dd HH:mm", CultureInfo.InvariantCulture), 13d, "#647070", FontWeights.Normal, new Thickness(0d, 0d, 0d, 16d));
            UiL.Raw(range);
            range.ToolTip = TimeZoneInfo.Local.DisplayName + "\n" + L.Text("실제 초기화는 새 사용량을 확인한 뒤 반영됩니다.");
            panel.Children.Add(range);
            if (schedule.Items.Count == 0) panel.Children.Add(DashboardTimelineEmpty(schedule));
            // GroupBy keeps the order in which each date first appears in schedule.Items, so the
            // headings follow the projection's order.
            foreach (var group in schedule.Items.GroupBy(item => item.LocalReset.Date))
            {
                // Today and tomorrow get relative words. Other dates use a culture-specific
                // pattern, "MMM d, ddd" in en-US or "M월 d일 ddd" in ko-KR.
                var label = group.Key == schedule.LocalToday
                    ? L.Text("오늘")
                    : group.Key == schedule.LocalToday.AddDays(1)
                        ? L.Text("내일")
                        : group.Key.ToString(L.Language == "en" ? "MMM d, ddd" : "M월 d일 ddd", CultureInfo.GetCultureInfo(L.Language == "en" ? "en-US" : "ko-KR"));
                // Relative headings also get the numeric date, so "오늘" becomes "오늘 · MM/dd".
                if (group.Key == schedule.LocalToday || group.Key == schedule.LocalToday.AddDays(1)) label += " · " + group.Key.ToString("MM/dd", CultureInfo.InvariantCulture);
                var heading = DashboardText(label, 16d, "#252827", FontWeights.SemiBold, new Thickness(0d, 12d, 0d, 12d));
                UiL.Raw(heading);
                panel.Children.Add(heading);
                panel.Children.Add(BuildDashboardTimelineList(group, now, false));
            }
            // These notes appear only when there are items, because the empty-state card already
            // explains unavailable and missing schedules. Rows that need a refresh take priority
            // over the note about excluded rows.
            if (schedule.Items.Count > 0 && schedule.UnavailableRows > 0) panel.Children.Add(DashboardTimelineAttention());
            else if (schedule.Items.Count > 0 && schedule.MissingScheduleRows > 0) panel.Children.Add(DashboardText("초기화 시각이 없는 항목은 제외됩니다.", 13d, "#647070", FontWeights.Normal, new Thickness(0d, 8d, 0d, 0d)));
            return panel;
        }

        /// <summary>
        /// Returns a collapsed border instead of null when Pro is off, so callers can always add
        /// the result.
        /// </summary>
        private FrameworkElement BuildDashboardUpcomingResetPreview()
        {
            if (!ProFeaturesAvailable) return new Border { Visibility = Visibility.Collapsed };
            var now = DateTimeOffset.Now;
            var schedule = DashboardResetTimeline.Project(DashboardViews(), now, TimeZoneInfo.Local);
            var panel = new StackPanel { Margin = new Thickness(0d, 8d, 0d, 0d) };
            var top = new DockPanel { Margin = new Thickness(0d, 0d, 0d, 10d) };
            // If Pro access was lost after the button was built, the click refreshes the dashboard
            // instead of navigating.
            var viewAll = ManagementAction("전체 보기", delegate { if (ProFeaturesAvailable) { NavigateDashboard("timeline"); return; } RefreshDashboardIfOpen(); }, false);
            viewAll.Margin = new Thickness(12d, 0d, 0d, 0d);
            viewAll.MinHeight = 36d;
            viewAll.FontSize = 13d;
            viewAll.Padding = new Thickness(12d, 7d, 12d, 7d);
            AutomationProperties.SetAutomationId(viewAll, "dashboard-timeline:all");
            DockPanel.SetDock(viewAll, Dock.Right);
            top.Children.Add(viewAll);
            var heading = DashboardText("다가오는 초기화", 16d, "#252827", FontWeights.SemiBold);
            heading.VerticalAlignment = VerticalAlignment.Center;
            top.Children.Add(heading);
            panel.Children.Add(top);
            // The compact list holds at most three items, taken in projection order.
            if (schedule.Items.Count == 0) panel.Children.Add(DashboardTimelineEmpty(schedule));
            else panel.Children.Add(BuildDashboardTimelineList(schedule.Items.Take(3), now, true));
            return panel;
        }

        /// <summary>
        /// Picks the explanation in priority order. No services comes first, then rows that need a
        /// usage refresh, then resets beyond the window. Otherwise the services provide no reset
        /// time or there is no manual schedule.
        /// </summary>
        private FrameworkElement DashboardTimelineEmpty(DashboardResetSchedule schedule)
        {
            var panel = new StackPanel();
            panel.Children.Add(DashboardText(schedule.ServiceCount == 0 ? "연결된 서비스가 없습니다." : "7일 안에 확인된 초기화 일정이 없습니다.", 16d, "#252827", FontWeights.SemiBold));
            panel.Children.Add(DashboardText(schedule.ServiceCount == 0
                ? "서비스를 연결하면 확인된 초기화 일정이 여기에 표시됩니다."
                : schedule.UnavailableRows > 0
                    ? "새 사용량을 확인하면 초기화 일정을 다시 표시합니다."
                    : schedule.LaterRows > 0 ? "다음 초기화는 표시 기간 이후에 예정되어 있습니다." : "서비스가 초기화 시각을 제공하지 않거나 직접 입력한 일정이 없습니다.", 14d, "#647070", FontWeights.Normal, new Thickness(0d, 10d, 0d, 0d)));
            var actions = new WrapPanel { Margin = new Thickness(0d, 12d, 0d, 0d) };
            // The refresh action is offered only when some rows need new usage data. The manage
            // button becomes "서비스 연결" when no service is connected.
            if (schedule.UnavailableRows > 0) actions.Children.Add(DashboardTimelineRefreshButton());
            actions.Children.Add(DashboardTimelineManageButton(schedule.ServiceCount == 0));
            panel.Children.Add(actions);
            var border = DashboardCard(panel);
            border.Padding = new Thickness(20d);
            return border;
        }

        /// <summary>
        /// Notice shown under a non-empty timeline when some rows could not be placed. It always
        /// offers both refresh and manage.
        /// </summary>
        private FrameworkElement DashboardTimelineAttention()
        {
            var panel = new StackPanel { Margin = new Thickness(0d, 6d, 0d, 0d) };
            panel.Children.Add(DashboardText("일부 일정은 새 사용량 확인이 필요합니다.", 14d, "#475256", FontWeights.Normal));
            var actions = new WrapPanel { Margin = new Thickness(0d, 8d, 0d, 0d) };
            actions.Children.Add(DashboardTimelineRefreshButton());
            actions.Children.Add(DashboardTimelineManageButton(false));
            panel.Children.Add(actions);
            return panel;
        }

        private Button DashboardTimelineRefreshButton()
        {
            var button = ManagementAction("새로고침", delegate
            {
                // The refresh runs detached, so the click handler returns immediately.
                RunDetached(RefreshDashboardDataAsync());
            }, false);
            // The enabled state is read once when the button is built. It changes only when the
            // view is rebuilt.
            button.IsEnabled = !refreshing;
            button.MinHeight = 36d;
            button.FontSize = 13d;
            button.Padding = new Thickness(12d, 7d, 12d, 7d);
            button.Margin = new Thickness(0d, 0d, 10d, 8d);
            AutomationProperties.SetAutomationId(button, "dashboard-timeline-refresh");
            return button;
        }

        private Button DashboardTimelineManageButton(bool connect)
        {
            var button = ManagementAction(connect ? "서비스 연결" : "서비스 관리", delegate
            {
                // Connecting opens the services window with the current selection. Managing
                // navigates inside the dashboard.
                if (!ProFeaturesAvailable) { RefreshDashboardIfOpen(); return; }
                if (connect) OpenServices(CurrentServiceSelection());
                else NavigateDashboard("services");
            }, false);
            button.MinHeight = 36d;
            button.FontSize = 13d;
            button.Padding = new Thickness(12d, 7d, 12d, 7d);
            button.Margin = new Thickness(0d, 0d, 0d, 8d);
            AutomationProperties.SetAutomationId(button, "dashboard-timeline-manage");
            return button;
        }

        /// <summary>
        /// Puts the rows into one card. A 1-pixel divider, inset 16 on each side, goes before every
        /// row except the first. The card has zero padding so rows reach its edges.
        /// </summary>
        private FrameworkElement BuildDashboardTimelineList(IEnumerable<DashboardResetItem> items, DateTimeOffset now, bool compact)
        {
            var panel = new StackPanel();
            foreach (var item in items)
            {
                if (panel.Children.Count > 0) panel.Children.Add(new Border { Height = 1d, Margin = new Thickness(16d, 0d, 16d, 0d), Background = BrushOf("#C8CECF") });
                panel.Children.Add(BuildDashboardTimelineRow(item, now, compact));
            }
            var card = DashboardCard(panel);
            card.Padding = new Thickness(0d);
            card.Margin = new Thickness(0d, 0d, 0d, 16d);
            return card;
        }
    }
}
