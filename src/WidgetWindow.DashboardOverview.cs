/*
 * Builds the overview and services pages of the dashboard as WPF element trees, rebuilt from
 * scratch on each visit. The overview assesses every provider view once and uses those results for
 * four summary buttons, for filtering and ordering the service cards, and for the empty-state
 * text. Clicking a summary button, the favorites checkbox or the clear button changes the shared
 * dashboardFilter and dashboardFavoritesOnly fields, asks NavigateDashboard("overview") to rebuild
 * the page, then restores focus by automation id because the old controls are gone. The two
 * UniformGrid fields are kept so UpdateDashboardCardColumns can fit their column counts to the
 * window width.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;
using System.Security.Cryptography;

namespace UsageWidget
{
    public partial class WidgetWindow : LocalizedWindow
    {
        private FrameworkElement BuildDashboardOverview()
        {
            var page = new StackPanel();
            // The subtitle depends on the demo flag, so preview pages state plainly that their
            // numbers are sample data.
            var header = DashboardPageHeader("개요", demo ? "미리보기 · 예시 데이터입니다. 실제 사용량이 아니며 PC에 저장하지 않습니다." : "서비스별 잔량과 다음 초기화를 한눈에 확인하세요.");
            header.Margin = new Thickness(0, 0, 0, 18);
            page.Children.Add(header);

            var views = DashboardViews();
            var now = DateTimeOffset.Now;
            // With no usage journal, default tracking options are used, so assessment still has
            // thresholds to compare against.
            var options = usageJournal == null ? new UsageTrackingOptions() : usageJournal.Options;
            // Each view is assessed once here and looked up by Id for the summaries, the filter
            // and the sort. Ids must be unique, since ToDictionary throws on a duplicate key.
            var states = views.ToDictionary(v => v.Id, v => DashboardAssessment.Assess(v, options, now));
            // The -12 right margin cancels the 12px right margin of each summary button, so the
            // last column lines up with the page edge. The shared size scope lets the label rows
            // share one height.
            dashboardSummaryGrid = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, -12, 20) };
            Grid.SetIsSharedSizeScope(dashboardSummaryGrid, true);
            // When no row can be judged, the low summary shows "—" instead of a misleading 0.
            int usableCount = states.Values.Sum(s => s.UsableCount);
            dashboardSummaryGrid.Children.Add(DashboardSummary("등록 서비스", views.Count.ToString(CultureInfo.InvariantCulture), "all", "연결된 지원 서비스"));
            dashboardSummaryGrid.Children.Add(DashboardSummary("잔량 부족", usableCount == 0 ? "—" : states.Values.Sum(s => s.LowCount).ToString(CultureInfo.InvariantCulture), "low", "항목별 잔량 알림 기준 · 클릭하여 필터"));
            // This counts services that have any unknown state, while the low and reset summaries
            // add up per-limit counts; the unit text in DashboardSummary follows the same split.
            dashboardSummaryGrid.Children.Add(DashboardSummary("확인 필요", states.Values.Count(s => s.HasUnknown).ToString(CultureInfo.InvariantCulture), "attention", "연결 오류 · 이전 값 · 수신 대기"));
            dashboardSummaryGrid.Children.Add(DashboardSummary("24시간 내 초기화", states.Values.Sum(s => s.ResetCount).ToString(CultureInfo.InvariantCulture), "reset", "확인 가능한 초기화 일정 · 클릭하여 필터"));
            page.Children.Add(dashboardSummaryGrid);

            // Cards pass only the active filter; a filter value other than the four known ones
            // lets no card through. Order: favorites first, then unknown (0), low (1), resetting
            // (2), other (3), then earliest NextReset, with a missing one sorted last via
            // MaxValue. Example: a low service and an unknown one, neither a favorite, put the
            // unknown one first.
            var cards = views
                .Where(v => dashboardFilter == "all" ||
                            (dashboardFilter == "low" && states[v.Id].HasLow) ||
                            (dashboardFilter == "attention" && states[v.Id].HasUnknown) ||
                            (dashboardFilter == "reset" && states[v.Id].ResetCount > 0))
                .Where(v => !dashboardFavoritesOnly || DashboardFavorite(v.Id))
                .OrderByDescending(v => DashboardFavorite(v.Id))
                .ThenBy(v => states[v.Id].HasUnknown ? 0 : (states[v.Id].HasLow ? 1 : (states[v.Id].ResetCount > 0 ? 2 : 3)))
                .ThenBy(v => states[v.Id].NextReset ?? DateTimeOffset.MaxValue)
                .ToList();
            var controls = new DockPanel { Margin = new Thickness(0, 0, 0, 12), LastChildFill = true };
            var favoriteFilter = new CheckBox { Content = L.Text("즐겨찾기만"), IsChecked = dashboardFavoritesOnly, FontSize = 14, MinHeight = 36, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0), ToolTip = L.Text("서비스 상세에서 즐겨찾기를 설정할 수 있습니다.") };
            AutomationProperties.SetAutomationId(favoriteFilter, "dashboard-favorites-only");
            // The page is rebuilt, so focus is sent back to the new checkbox by its automation id.
            favoriteFilter.Click += (s, e) => { dashboardFavoritesOnly = favoriteFilter.IsChecked == true; NavigateDashboard("overview"); RestoreDashboardFocus("dashboard-favorites-only"); };
            // The checkbox is docked right and added before the title row, because LastChildFill
            // gives only the last child the remaining width.
            DockPanel.SetDock(favoriteFilter, Dock.Right); controls.Children.Add(favoriteFilter);
            var titleRow = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            titleRow.Children.Add(DashboardText("서비스별 잔량", 18, "#252827", FontWeights.SemiBold, new Thickness(0, 0, 10, 0)));
            var countLabel = DashboardText(string.Format(L.Text("{0}/{1}개 서비스 표시"), cards.Count, views.Count), 11, "#647070", FontWeights.Normal, new Thickness(0, 3, 0, 0));
            UiL.Raw(countLabel);
            titleRow.Children.Add(countLabel);
            controls.Children.Add(titleRow);
            page.Children.Add(controls);
            // The filter row appears only while a summary filter or favorites-only is active.
            if (dashboardFilter != "all" || dashboardFavoritesOnly)
            {
                var filterRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
                // With favorites-only on and no summary filter, the row falls back to the
                // all-services label.
                string filterLabel = dashboardFilter == "low" ? L.Text("잔량 부족") : (dashboardFilter == "attention" ? L.Text("확인 필요") : (dashboardFilter == "reset" ? L.Text("24시간 내 초기화") : L.Text("등록 서비스")));
                var filterText = DashboardText(filterLabel + (dashboardFavoritesOnly ? " · " + L.Text("즐겨찾기만") : ""), 11, "#475256", FontWeights.Normal, new Thickness(0, 6, 12, 0));
                UiL.Raw(filterText);
                filterRow.Children.Add(filterText);
                // Clearing resets both filters and moves focus to the "all" summary button, since
                // the clear button itself disappears on rebuild.
                var clear = DashboardAction("필터 해제", () => { dashboardFilter = "all"; dashboardFavoritesOnly = false; NavigateDashboard("overview"); RestoreDashboardFocus("dashboard-filter:all"); }, false);
                clear.Margin = new Thickness(0); clear.Padding = new Thickness(12, 8, 12, 8); clear.MinHeight = 36; AutomationProperties.SetAutomationId(clear, "dashboard-clear-filters");
                filterRow.Children.Add(clear); page.Children.Add(filterRow);
            }
            // Same -12 margin trick as the summary grid. Columns is set right after the grid
            // exists, so the first layout already fits the window instead of a fixed 2.
            dashboardOverviewGrid = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, -12, 6) };
            page.Children.Add(dashboardOverviewGrid); UpdateDashboardCardColumns();
            // No views at all shows the general empty page. Views filtered down to nothing show a
            // card whose hint names the likely cause: favorites-only, a low filter where no row is
            // usable, or else a different summary.
            if (views.Count == 0) page.Children.Add(BuildDashboardEmpty());
            else if (cards.Count == 0) { var empty = new StackPanel(); empty.Children.Add(DashboardText("해당하는 항목이 없습니다.", 14, "#252827", FontWeights.SemiBold)); empty.Children.Add(DashboardText(dashboardFavoritesOnly ? "즐겨찾기만 보기를 해제하거나 서비스 상세에서 즐겨찾기를 추가하세요." : (dashboardFilter == "low" && usableCount == 0 ? "현재 잔량을 판단할 수 없습니다. 확인 필요 항목을 살펴보세요." : "다른 요약을 선택하면 해당 서비스가 표시됩니다."), 12, "#647070", FontWeights.Normal, new Thickness(0, 8, 0, 0))); page.Children.Add(DashboardCard(empty)); }
            foreach (var view in cards) dashboardOverviewGrid.Children.Add(BuildDashboardOverviewCard(view));
            if (views.Count > 0)
            {
                // The footnote and the upcoming-reset preview appear whenever any service exists,
                // even when the filter hides every card.
                page.Children.Add(DashboardText("최근 확인값 기준 · 카드를 선택하면 모든 한도와 연결 상태를 확인합니다.", 11, "#647070"));
                page.Children.Add(BuildDashboardUpcomingResetPreview());
            }
            return page;
        }
        /// <summary>
        /// Builds one clickable summary tile. Clicking it toggles between its own filter and "all",
        /// and the active tile gets the Fore border and a "selected" item status for screen
        /// readers.
        /// </summary>
        private Button DashboardSummary(string label, string value, string filter, string description)
        {
            var content = new Grid();
            // SharedSizeGroup, together with the scope set on the summary grid, keeps the value
            // rows level across tiles even when one label wraps to two lines.
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto, SharedSizeGroup = "DashboardSummaryLabel" });
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var labelText = DashboardText(label, 11, "#647070"); labelText.TextWrapping = TextWrapping.Wrap; labelText.ToolTip = L.Text(label); content.Children.Add(labelText);
            var valueText = DashboardText(value, 30, "#252827", FontWeights.SemiBold, new Thickness(0, 8, 0, 0));
            var valueLine = new WrapPanel();
            valueLine.Children.Add(valueText);
            // Low and reset count limits while the other summaries count services, so the unit
            // word differs.
            var countsLimits = filter == "low" || filter == "reset";
            var unitText = DashboardText("", 10, "#647070", FontWeights.Normal, new Thickness(6, 0, 0, 3)); UiL.Raw(unitText);
            // English units are plural unless the value is exactly "1", so "—" gets "limits".
            // Korean has no plural form.
            unitText.Text = L.Language == "en" ? (countsLimits ? "limit" : "service") + (value == "1" ? "" : "s") : (countsLimits ? "한도" : "서비스"); valueLine.Children.Add(unitText);
            unitText.VerticalAlignment = VerticalAlignment.Bottom;
            Grid.SetRow(valueLine, 1);
            content.Children.Add(valueLine);

            var card = DashboardCard(content);
            card.Padding = new Thickness(14);
            card.Margin = new Thickness(0);
            if (dashboardFilter == filter) card.BorderBrush = Fore;
            // Example: with "low" already active, clicking the low tile sets the filter back to
            // "all".
            var button = DashboardSurfaceButton(card, () => { dashboardFilter = dashboardFilter == filter ? "all" : filter; NavigateDashboard("overview"); RestoreDashboardFocus("dashboard-filter:" + filter); });
            button.Margin = new Thickness(0, 0, 12, 12);
            button.ToolTip = L.Text(description);
            AutomationProperties.SetName(button, L.Text(label));
            AutomationProperties.SetAutomationId(button, "dashboard-filter:" + filter);
            AutomationProperties.SetItemStatus(button, dashboardFilter == filter ? L.Text("선택됨") : "");
            return button;
        }
        /// <summary>
        /// Sets the column counts of the card and summary grids from the available content width.
        /// Both fields can be null, and each is updated only if present.
        /// </summary>
        private void UpdateDashboardCardColumns()
        {
            if (dashboardOverviewGrid == null && dashboardSummaryGrid == null) return;
            // ActualWidth is 0 before the first layout pass, so the requested Width is used then,
            // and 1100 when there is no dashboard window.
            var width = dashboardWindow == null ? 1100 : (dashboardWindow.ActualWidth > 0 ? dashboardWindow.ActualWidth : dashboardWindow.Width);
            // Example: a 760px window with the sidebar collapsed leaves 760 - 72 = 688, which
            // gives one card column (below 700) but four summary columns (at least 680).
            var content = width - (dashboardCollapsed ? 0 : DashboardSidebarWidth) - 72;
            if (dashboardOverviewGrid != null) dashboardOverviewGrid.Columns = content >= 700 ? 2 : 1;
            if (dashboardSummaryGrid != null) dashboardSummaryGrid.Columns = content >= 680 ? 4 : 2;
        }
        /// <summary>
        /// Wraps a card in a button with zero padding and border, so the card supplies all the
        /// visuals. Stretch alignment makes the card fill its grid cell.
        /// </summary>
        private Button DashboardSurfaceButton(FrameworkElement content, Action click)
        {
            var button = new Button
            {
                Content = content,
                Style = (Style)Resources["WidgetServiceToggle"],
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };
            button.Click += (s, e) => click();
            AttachDashboardHover(button, content);
            return button;
        }
        private FrameworkElement BuildDashboardOverviewCard(ProviderView view)
        {
            var now = DateTimeOffset.Now;
            // Null snapshots, null row lists and null entries all yield an empty list. It is used
            // only to count the extra limits.
            var rows = view.Snapshot == null || view.Snapshot.Rows == null ? new List<UsageRow>() : view.Snapshot.Rows.Where(r => r != null).ToList();
            var row = DashboardOverviewRow(view);
            var assessment = DashboardAssessment.Assess(view, usageJournal == null ? new UsageTrackingOptions() : usageJournal.Options, now);
            var presentation = UsagePresentation.Describe(view, now);
            // Without a row, usable is false, which dims the value and hides any reset time.
            var usable = row != null && DashboardAssessment.IsUsableRow(view, row, now);
            var content = new StackPanel();
            var top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition());
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var header = new DockPanel { VerticalAlignment = VerticalAlignment.Center, LastChildFill = true };
            var icon = new Image { Source = ServiceIcons.Get(view.Id), Width = 20, Height = 20, Margin = new Thickness(0, 0, 8, 0) };
            DockPanel.SetDock(icon, Dock.Left);
            header.Children.Add(icon);
            if (DashboardFavorite(view.Id))
            {
                var star = DashboardText("★", 10, "#647070", FontWeights.Normal, new Thickness(5, 0, 0, 0));
                DockPanel.SetDock(star, Dock.Right); header.Children.Add(star);
            }
            var name = DashboardText(UsageServiceName(view.Id), 16, "#252827", FontWeights.SemiBold);
            name.TextWrapping = TextWrapping.NoWrap; name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.ToolTip = L.Text(UsageServiceName(view.Id)); header.Children.Add(name);
            top.Children.Add(header);
            var value = row == null ? "—" : CompactUsageSummary.ValueText(row);
            // A plain remaining amount with no percent and no display text is shown as dollars
            // with up to two decimals for two service ids (12.5 gives "$12.5"); every other id
            // gets " cr" appended.
            if (row != null && !row.RemainingPercent.HasValue && row.Remaining.HasValue && string.IsNullOrEmpty(row.DisplayValue))
            {
                value = view.Id == "higgsfield-api" || view.Id == "openai" ? "$" + row.Remaining.Value.ToString("0.##", CultureInfo.InvariantCulture) : value + " cr";
            }
            var remainingLabel = DashboardText(value, 32, "#252827", FontWeights.SemiBold, new Thickness(0, 12, 0, 0));
            // Values that cannot be trusted as current are dimmed to 70% opacity.
            remainingLabel.Opacity = usable ? 1 : 0.70; remainingLabel.HorizontalAlignment = HorizontalAlignment.Left;
            remainingLabel.TextWrapping = TextWrapping.Wrap;
            // A service with no snapshot yet that is busy or awaiting its first read, and has no
            // warning, shows the presentation message instead of the stale-value caution.
            bool neverConnected = view.Snapshot == null && !presentation.Warning && (view.Busy || view.AwaitingInitialRead);
            remainingLabel.ToolTip = neverConnected ? L.Text(presentation.Message) : (usable ? value : L.Text("이전 값 또는 확인 불가 · 현재 잔량으로 판단하지 마세요.") + " " + value);
            // Outside demo mode, labels of manual-source rows are shown as written and not
            // localized. Other labels are localized, with a default when the label is null.
            var limit = row == null ? L.Text(neverConnected ? presentation.Message : "현재 잔량 확인 불가") : ((!demo && UsageFreshness.Source(view) == "manual") ? row.Label : L.Text(row.Label ?? "사용 한도"));
            // Example: three rows gives "외 2개 한도"; exactly two rows uses its own singular text
            // key.
            if (rows.Count > 1) limit += " · " + string.Format(L.Text(rows.Count == 2 ? "외 1개 한도" : "외 {0}개 한도"), rows.Count - 1);
            var limitText = DashboardText(limit, 11, "#647070", FontWeights.Normal, new Thickness(0, 5, 0, 0)); UiL.Raw(limitText); limitText.TextWrapping = TextWrapping.Wrap;
            limitText.ToolTip = limit;
            // For an unusable row the reset time is replaced with a "check schedule" note,
            // although the tooltip below still shows the stored exact time.
            string resetText = row != null && row.ResetsAt.HasValue ? (!usable ? L.Text("일정 확인 필요") : L.Text(ResetText(row.ResetsAt.Value))) : L.Text("초기화 일정 없음");
            var reset = DashboardText(resetText, 13, "#647070");
            reset.TextWrapping = TextWrapping.Wrap;
            reset.ToolTip = row != null && row.ResetsAt.HasValue ? L.Text("초기화 예정") + " · " + row.ResetsAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm zzz") : resetText;
            content.Children.Add(top); content.Children.Add(remainingLabel); content.Children.Add(limitText);
            // Status priority: refreshing, then unknown (a partial note if the main row is usable,
            // otherwise the assessment's label), then manual, then low. An empty status is
            // replaced by the last-checked time in the text below.
            var status = UsagePresentation.ShowBusy(view) ? "갱신 중" : (assessment.HasUnknown ? (usable ? "일부 항목 확인 필요" : assessment.StatusLabel) : (UsageFreshness.Source(view) == "manual" ? "수동 기록" : (assessment.HasLow ? "잔량 부족" : "")));
            var meta = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
            // Unknown or low states get a darker, semibold status line.
            var statusText = DashboardText(string.IsNullOrEmpty(status) ? L.Text("최근 확인") + " " + (presentation.ObservedAt == null ? "—" : presentation.ObservedAt.Value.ToLocalTime().ToString("MM/dd HH:mm")) : L.Text(status), 11, assessment.HasUnknown || assessment.HasLow ? "#475256" : "#647070", assessment.HasUnknown || assessment.HasLow ? FontWeights.SemiBold : FontWeights.Normal, new Thickness(0, 0, 10, 0)); UiL.Raw(statusText);
            statusText.TextWrapping = TextWrapping.Wrap;
            statusText.ToolTip = L.Text("최근 확인") + " · " + (presentation.ObservedAt == null ? "—" : presentation.ObservedAt.Value.ToLocalTime().ToString("MM/dd HH:mm")) + (string.IsNullOrEmpty(presentation.Message) ? "" : "\n" + L.Text(presentation.Message));
            meta.Children.Add(statusText);
            meta.Children.Add(reset); content.Children.Add(meta);
            var card = DashboardCard(content);
            card.Padding = new Thickness(18);
            card.Margin = new Thickness(0);
            if (assessment.HasUnknown) card.BorderBrush = BrushOf("#647070");
            // The id is copied into a local so the click closure opens this card's service.
            string id = view.Id;
            var button = DashboardSurfaceButton(card, () => OpenDashboardService(id));
            button.Margin = new Thickness(0, 0, 12, 12);
            // The accessible name repeats the visible name, value and status, because the card's
            // content is not a single text element.
            AutomationProperties.SetName(button, L.Text(UsageServiceName(id)) + " · " + value + (string.IsNullOrEmpty(status) ? "" : " · " + L.Text(status)));
            AutomationProperties.SetAutomationId(button, "dashboard-service:" + id);
            AutomationProperties.SetHelpText(button, limit + " · " + resetText + " · " + L.Text("최근 확인") + " " + (presentation.ObservedAt == null ? "—" : presentation.ObservedAt.Value.ToLocalTime().ToString("MM/dd HH:mm")) + " · " + L.Text("자세히 보기"));
            return button;
        }
        /// <summary>
        /// Checks whether a row is low against a given percent threshold. Every option except
        /// LowThresholdPercent keeps its default value.
        /// </summary>
        internal static bool IsDashboardLowRow(ProviderView view, UsageRow row, DateTimeOffset now, int threshold)
        {
            return DashboardAssessment.IsLowRow(view, row, new UsageTrackingOptions { LowThresholdPercent = threshold }, now);
        }
        private FrameworkElement BuildDashboardServices()
        {
            var page = new StackPanel();
            page.Children.Add(DashboardPageHeader("서비스", "서비스별 연결 상태와 모든 한도를 관리하세요."));
            var views = DashboardViews();
            if (views.Count == 0) page.Children.Add(BuildDashboardEmpty());
            // OrderByDescending is a stable sort, so favorites come first and each group keeps the
            // order DashboardViews returned.
            foreach (var view in views.OrderByDescending(v => DashboardFavorite(v.Id)))
                page.Children.Add(BuildDashboardServiceCard(view));
            return page;
        }
    }
}
