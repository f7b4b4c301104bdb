/*
 * Builds and refreshes parts of the usage dashboard's history page: row layouts for history
 * points, CSV export of the filtered history, and a card that compares observed consumption in the
 * selected period with the equal-length period just before it. CreateDashboardHistoryInsights
 * creates the card's text blocks once and keeps them on a DashboardHistoryInsightCard, and
 * UpdateDashboardHistoryInsights later fills them from the journal's history, analysis and
 * comparison summary. The remaining methods handle page and hover motion gated by
 * DashboardMotionAllowed, restore keyboard focus by automation id after a rebuild, pick the usage
 * row that represents a provider, and manage the metric-preference dropdown and its feedback.
 * Window state such as settings, exiting, dashboardWindow and usageJournal is shared throughout,
 * and several methods check it again after a dialog or dispatcher wait.
 */
using System;
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Text;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Xml.Linq;
using System.Linq;
using Microsoft.Win32;
using WinApp = System.Windows.Application;

namespace UsageWidget {
    public partial class WidgetWindow : LocalizedWindow {
        /// <summary>
        /// Lays out one history point as a two-column grid split 1 : 0.65, with details on the left
        /// and the right-aligned value on the right. The whole row is wrapped in a border that
        /// draws only a bottom divider.
        /// </summary>
        FrameworkElement DashboardHistoryRow(UsageHistoryPoint point) {
            Grid row = new LocalizedGrid { Margin = new Thickness(0, 14, 0, 14) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.65, GridUnitType.Star) });
            LocalizedStackPanel details = new LocalizedStackPanel { Margin = new Thickness(0, 0, 20, 0) };
            TextBlock service = DashboardText(HistoryServiceName(point.ServiceId) + " · " + point.Label, 14, "#252827", FontWeights.SemiBold);
            // For manual entries outside demo mode, only the service name goes through L.Text; the
            // user's own label is appended as typed, and the block is handed to UiL.Raw.
            if (!demo && point.Source == "manual") { service.Text = L.Text(HistoryServiceName(point.ServiceId)) + " · " + point.Label; UiL.Raw(service); }
            details.Children.Add(service);
            // The second line shows the local time, the source name and, when ResolutionMinutes is
            // positive, a bucket-size suffix. A value of 15 appends " · 15분 묶음", while 0 appends
            // nothing.
            details.Children.Add(DashboardText(point.ObservedAt.ToLocalTime().ToString("MM/dd HH:mm:ss") + "  ·  " + HistorySourceName(point.Source) + (point.ResolutionMinutes > 0 ? " · " + point.ResolutionMinutes + "분 묶음" : ""), 13, "#647070", FontWeights.Normal, new Thickness(0, 6, 0, 0)));
            row.Children.Add(details);
            TextBlock value = DashboardText(HistoryValue(point), 16, "#252827", FontWeights.SemiBold);
            value.HorizontalAlignment = HorizontalAlignment.Right;
            value.VerticalAlignment = VerticalAlignment.Center;
            value.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(value, 1);
            row.Children.Add(value);
            LocalizedBorder border = new LocalizedBorder { Child = row, BorderBrush = BrushOf("#D6D9D7"), BorderThickness = new Thickness(0, 0, 0, 1) };
            return border;
        }

        void ExportDashboardHistory() {
            // Without pro features the history view is locked and nothing is exported.
            if (!ProFeaturesAvailable) { LockDashboardHistory(); return; }
            // Exporting needs an open dashboard, at least one filtered row, and an application
            // that is not shutting down.
            if (dashboardWindow == null || dashboardHistoryFiltered.Count == 0 || exiting) return;
            // The journal, reading owner, a copy of the filtered rows and the window are captured
            // before the modal dialog opens. The dialog keeps pumping messages, so any of these
            // can change while it is shown.
            UsageJournal journalOwner = usageJournal;
            string serviceOwner = ServiceReadingOwner;
            var rows = dashboardHistoryFiltered.ToList();
            var owner = dashboardWindow;
            var dialog = new SaveFileDialog { Title = L.Text("현재 필터의 사용 이력 내보내기"), Filter = L.Text("CSV 파일 (*.csv)|*.csv"), DefaultExt = ".csv", AddExtension = true, FileName = "Evvatra-" + (demo ? "Sample-" : "") + "History-" + System.DateTime.Now.ToString("yyyyMMdd-HHmm") + ".csv", OverwritePrompt = true };
            if (dialog.ShowDialog(owner) != true) return;
            // After the dialog closes, the export is dropped if pro access was lost, the app is
            // exiting, the dashboard window was replaced, or the journal or reading owner changed.
            // This keeps rows captured in one context from being written under another.
            if (!ProFeaturesAvailable || exiting || owner != dashboardWindow || !object.ReferenceEquals(journalOwner, usageJournal) || !string.Equals(serviceOwner, ServiceReadingOwner, StringComparison.Ordinal)) return;
            // Any exception while building or writing the file is caught and reported in the
            // status text instead of propagating.
            try {
                var csv = new StringBuilder();
                csv.AppendLine(L.Text("서비스,항목,출처,확인시각(시간대포함),남은비율(%),잔량,한도,초기화예정시각(시간대포함),표시값,단위,묶음간격(분)"));
                foreach (var row in rows) {
                    // Numbers use invariant culture with the round-trip "R" format, and times use
                    // ISO 8601 "o" with their offset, so the values read the same under any
                    // locale. Missing optional values become empty fields, and manual labels are
                    // kept verbatim while other labels are localized.
                    string[] fields = new[] { L.Text(HistoryServiceName(row.ServiceId)), row.Source == "manual" ? row.Label : L.Text(row.Label), L.Text((demo ? "예시 · " : "") + HistorySourceName(row.Source)), row.ObservedAt.ToLocalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture), row.RemainingPercent.HasValue ? row.RemainingPercent.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "", row.Remaining.HasValue ? row.Remaining.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "", row.Limit.HasValue ? row.Limit.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "", row.ResetsAt.HasValue ? row.ResetsAt.Value.ToLocalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture) : "", L.Text(HistoryValue(row)), L.Text(UsageHistoryChart.MetricUnit(row)), row.ResolutionMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture) };
                    // Every field passes through EscapeHistoryCsv before being joined with commas.
                    csv.AppendLine(string.Join(",", fields.Select(EscapeHistoryCsv)));
                }
                // UTF8Encoding(true) writes a byte order mark at the start, so readers can tell
                // the Korean text is UTF-8.
                File.WriteAllText(dialog.FileName, csv.ToString(), new UTF8Encoding(true));
                if (dashboardHistoryStatus != null) dashboardHistoryStatus.Text = (demo ? "예시 데이터 " : "") + rows.Count.ToString("N0") + "개를 CSV로 저장했습니다.";
            } catch { if (dashboardHistoryStatus != null) dashboardHistoryStatus.Text = "CSV를 저장하지 못했습니다. 파일이 열려 있으면 닫거나 다른 저장 위치를 선택해 주세요."; }
        }

        /// <summary>
        /// Builds two metric columns, one for the selected period and one for the previous period,
        /// each with a coverage line and a date range. Below them come comparison, quality and
        /// reason blocks and a collapsed methodology expander. The expander's open state is
        /// restored from dashboardHistoryDisclosureStates under "history:insights", the same key
        /// stored in the card's Tag.
        /// </summary>
        DashboardHistoryInsightCard CreateDashboardHistoryInsights() {
            var card = new DashboardHistoryInsightCard();
            var stack = new LocalizedStackPanel();
            stack.Children.Add(DashboardText("관측 소모량 비교", 16, "#252827", FontWeights.SemiBold));
            card.Metrics = new Grid { Margin = new Thickness(0, 18, 0, 16) };
            card.Metrics.ColumnDefinitions.Add(new ColumnDefinition());
            card.Metrics.ColumnDefinitions.Add(new ColumnDefinition());
            // AddDashboardAnalysisMetric returns the value block and hands back the coverage block
            // through out, so each column keeps both on the card.
            card.Current = AddDashboardAnalysisMetric(card.Metrics, 0, "선택 기간", out card.CurrentCoverage);
            card.Previous = AddDashboardAnalysisMetric(card.Metrics, 1, "직전 같은 기간", out card.PreviousCoverage);
            card.CurrentRange = AddDashboardObservedDateRange(card.Current);
            card.PreviousRange = AddDashboardObservedDateRange(card.Previous);
            // These blocks are filled later by UpdateDashboardHistoryInsights with text it has
            // already localized or formatted, and they are handed to UiL.Raw.
            UiL.Raw(card.CurrentCoverage); UiL.Raw(card.PreviousCoverage);
            stack.Children.Add(card.Metrics);
            card.Comparison = DashboardText("", 14, "#252827", FontWeights.SemiBold);
            UiL.Raw(card.Comparison);
            stack.Children.Add(card.Comparison);
            card.Quality = DashboardText("", 13, "#647070", FontWeights.Normal, new Thickness(0, 8, 0, 0));
            UiL.Raw(card.Quality);
            stack.Children.Add(card.Quality);
            card.Reason = DashboardText("", 14, "#647070", FontWeights.Normal, new Thickness(0, 8, 0, 0));
            UiL.Raw(card.Reason);
            stack.Children.Add(card.Reason);
            card.Methodology = DashboardText("", 13, "#647070", FontWeights.Normal, new Thickness(0, 12, 0, 0));
            UiL.Raw(card.Methodology);
            card.Disclosure = new LocalizedExpander { Header = "기록·비교 기준", Content = card.Methodology, FontSize = 13, Foreground = Muted, Margin = new Thickness(0, 16, 0, 0), IsExpanded = false };
            AutomationProperties.SetAutomationId(card.Disclosure, "dashboard-history-methodology");
            // Only a remembered state overrides the collapsed default; without an entry the
            // expander stays closed.
            if (dashboardHistoryDisclosureStates.TryGetValue("history:insights", out bool expanded))
                card.Disclosure.IsExpanded = expanded;
            stack.Children.Add(card.Disclosure);
            card.Card = DashboardCard(stack); card.Card.Padding = new Thickness(20); card.Card.Margin = new Thickness(0, 0, 0, 16);
            card.Card.Tag = "history:insights";
            return card;
        }
        /// <summary>
        /// Casts the value's parent to StackPanel, which throws if the parent is anything else. The
        /// empty range block is inserted at position 1 of that panel and returned so it can be
        /// filled later.
        /// </summary>
        TextBlock AddDashboardObservedDateRange(TextBlock value) {
            var block = (StackPanel)value.Parent;
            var range = DashboardText("", 13, "#647070", FontWeights.Normal, new Thickness(0, 6, 0, 0));
            UiL.Raw(range); block.Children.Insert(1, range); return range;
        }
        void UpdateDashboardHistoryInsights(HistoryMetricChoice metric, System.DateTimeOffset now) {
            if (dashboardHistoryInsights == null) return;
            // A null metric leaves service and label null, which later makes both the analysis and
            // the observed history null.
            string service = metric == null ? null : metric.ServiceId, label = metric == null ? null : metric.Label;
            var all = usageJournal.GetHistory(); var latestPoint = all.LastOrDefault(point => point.ServiceId == service && point.Label == label);
            // The basis source is the view's current analysis source when the service is on the
            // dashboard. Otherwise it is the source of the newest journal point for that service
            // and label, and null if there is none.
            string basisSource = service != null && DashboardViews().Any(view => view.Id == service) ? CurrentAnalysisSource(service) : latestPoint == null ? null : latestPoint.Source;
            var analysis = service == null || label == null ? null : usageJournal.GetAnalysis(service, label, basisSource, now);
            // The seventh argument is three refresh intervals in minutes, with a floor of 30. With
            // RefreshSeconds at 1200 that gives 1200 / 60 * 3 = 60, and at 300 it gives 15, which
            // is raised to 30.
            var summary = DashboardHistoryInsights.CompareKnownBasis(all, service, label, basisSource, analysis, now, dashboardHistoryDays, Math.Max(30, settings.RefreshSeconds / 60.0 * 3), service == null || label == null ? null : usageJournal.GetObservedHistory(service, label, basisSource, now));
            var card = dashboardHistoryInsights;
            // The current window runs from now minus DurationHours up to now, and the previous
            // window is the same length ending at start. With 168 hours this is the last seven
            // days and the seven days before them.
            var start = now.AddHours(-summary.DurationHours);
            card.CurrentRange.Text = DashboardObservedDateRange(start, now);
            card.PreviousRange.Text = DashboardObservedDateRange(start.AddHours(-summary.DurationHours), start);
            card.Current.Text = ObservedConsumption(summary.Current, summary.Unit);
            card.Previous.Text = ObservedConsumption(summary.Previous, summary.Unit);
            card.CurrentCoverage.Text = ObservedCoverage(summary.Current, summary.DurationHours);
            card.PreviousCoverage.Text = ObservedCoverage(summary.Previous, summary.DurationHours);
            card.Metrics.Visibility = summary.Unit == null ? Visibility.Collapsed : Visibility.Visible;
            string difference = "";
            if (summary.Comparable) {
                if (summary.DifferencePercent.HasValue) {
                    // A change under 0.05% in absolute terms reads as no change. Otherwise the
                    // sign picks the increase or decrease text, and the magnitude is shown with at
                    // most one decimal: -12.34 shows "12.3" with the decrease wording.
                    double percent = summary.DifferencePercent.Value; difference = Math.Abs(percent) < 0.05 ? L.Text("관측 소모량 변화 없음") : string.Format(System.Globalization.CultureInfo.CurrentCulture, L.Text(percent > 0 ? "직전 기간보다 {0}% 증가" : "직전 기간보다 {0}% 감소"), Math.Abs(percent).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture));
                } else {
                    // Comparable without a percentage means the previous period consumed nothing.
                    // The message then depends on whether the current period consumed anything.
                    difference = L.Text(summary.Current.Consumption > 0 ? "직전 기간은 관측 소모량 0 · 이번 기간 소모 확인" : "두 기간 모두 관측 소모량 0");
                }
            }
            card.Comparison.Text = difference; card.Comparison.Visibility = difference.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            // The quality line appears only when the current period has a latest observation time.
            // It shows the point count and that time in local month/day form.
            card.Quality.Text = summary.Current.Latest.HasValue ? string.Format(System.Globalization.CultureInfo.CurrentCulture, L.Text("선택 기간 {0}개 기록 · 마지막 확인 {1}"), summary.Current.PointCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture), summary.Current.Latest.Value.ToLocalTime().ToString("MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)) : "";
            card.Quality.Visibility = card.Quality.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            card.Reason.Text = L.Text(DashboardComparisonShortReason(summary));
            // The summary's reason comes first, followed by fixed methodology notes. The
            // record-basis note is skipped when it equals the reason, and Distinct drops any other
            // repeats before the notes are joined with newlines.
            var notes = new List<string> { L.Text(summary.Reason) };
            if (summary.Reason != "전체 사용량이 아닌 기록된 구간 기준입니다." ) notes.Add(L.Text("전체 사용량이 아닌 기록된 구간 기준입니다."));
            notes.Add(L.Text("두 기간 모두 25% 이상 관측하고 유효 구간이 3개 이상 쌓이면 비교합니다."));
            notes.Add(L.Text("관측 시간 차이가 20% 이내일 때만 증감률을 표시하며, 기록되지 않은 시간은 추정하지 않습니다."));
            notes.Add(L.Text("기록 공백과 초기화·충전 구간은 소모량 계산에서 제외합니다."));
            notes.Add(L.Text("관측 구간의 소모량과 시간을 별도로 보관합니다. 기간 경계에 걸친 집계는 나누어 추정하지 않고 제외합니다."));
            card.Methodology.Text = string.Join("\n", notes.Distinct());
            card.Disclosure.Visibility = summary.Unit == null ? Visibility.Collapsed : Visibility.Visible;
        }
        internal static string DashboardObservedDateRange(System.DateTimeOffset start, System.DateTimeOffset end) {
            // The year is added only when start and end fall in different local years, for example
            // a range that crosses New Year.
            var startLocal = start.ToLocalTime(); var endLocal = end.ToLocalTime(); string format = startLocal.Year == endLocal.Year ? "MM/dd HH:mm" : "yyyy/MM/dd HH:mm";
            return startLocal.ToString(format, System.Globalization.CultureInfo.InvariantCulture) + " – " + endLocal.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Checks run in a fixed order, so a missing unit and a comparable result take precedence
        /// over the other reasons.
        /// </summary>
        static string DashboardComparisonShortReason(DashboardHistoryComparison summary) {
            if (summary.Unit == null) return summary.Reason;
            if (summary.Comparable) return "전체 사용량이 아닌 기록된 구간 기준입니다.";
            // 30 * 24 = 720 hours; periods of thirty days or more get the fixed
            // insufficient-30-day-history message.
            if (summary.DurationHours >= 30 * 24) return "이전 30일 기록이 부족하여 비교를 표시하지 않습니다.";
            if (summary.Reason == "관측 시간의 차이가 커서 증감률을 비교하지 않습니다.") return summary.Reason;
            if (summary.Reason == "수치 범위를 확인할 수 없어 비교하지 않습니다.") return summary.Reason;
            // The no-records message appears only when the current period has neither consumption
            // nor any points.
            if (!summary.Current.HasConsumption && summary.Current.PointCount == 0) return "선택 기간의 기록이 없습니다. 새 잔량을 확인하면 기록이 쌓입니다.";
            if (!summary.Previous.HasConsumption) return "이전 기간의 비교 기록이 부족합니다. 현재 관측 소모량만 표시합니다.";
            return "비교 자료 수집 중 · 기록이 충분해지면 증감률을 표시합니다.";
        }
        static string ObservedConsumption(DashboardObservedPeriod period, string unit) {
            // An em dash stands in when no consumption could be computed.
            if (!period.HasConsumption) return "—";
            // Formats with group separators and up to two decimals in the user's culture, so
            // 1234.5 becomes "1,234.5" followed by the localized unit.
            return period.Consumption.ToString("#,0.##", System.Globalization.CultureInfo.CurrentCulture) + " " + L.Text(unit);
        }
        static string ObservedCoverage(DashboardObservedPeriod period, double durationHours) {
            // Without consumption, the text distinguishes an empty period from one whose points
            // are still waiting for a consumption value.
            if (!period.HasConsumption) return period.PointCount == 0 ? L.Text("이 기간의 기록 없음") : string.Format(System.Globalization.CultureInfo.CurrentCulture, L.Text("기록 {0}개 · 소모량 계산 대기"), period.PointCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture));
            // The coverage percentage is CoveredHours / durationHours * 100, so 42 observed hours
            // in a 168-hour period shows "42" hours and "25" percent.
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, L.Text("관측 {0}시간 · 기간의 {1}%"), period.CoveredHours.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture), (period.CoveredHours / durationHours * 100).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture));
        }
        /// <summary>
        /// Motion requires the user setting, the system's client-area animation flag, a visible
        /// dashboard and an application that is not exiting.
        /// </summary>
        bool DashboardMotionAllowed { get { return settings.AnimationsEnabled && SystemParameters.ClientAreaAnimation && dashboardWindow != null && dashboardWindow.IsVisible && !exiting; } }
        void AnimateDashboardPage() {
            var page = dashboardContent == null ? null : dashboardContent.Content as FrameworkElement; if (page == null) return;
            // Clears any running fade and resets opacity and the transform before the motion
            // check. This way the page ends fully visible even when motion is off.
            page.BeginAnimation(FrameworkElement.OpacityProperty, null); page.Opacity = 1;
            var move = new TranslateTransform(); page.RenderTransform = move; if (!DashboardMotionAllowed) return;
            var duration = TimeSpan.FromMilliseconds(180);
            // The page fades from 0.6 to 1 and slides up 5 units over 180 ms. FillBehavior.Stop
            // lets both properties fall back to their base values of 1 and 0 when the animation
            // ends.
            page.BeginAnimation(FrameworkElement.OpacityProperty, new DoubleAnimation(.6, 1, duration) { FillBehavior = FillBehavior.Stop }, HandoffBehavior.SnapshotAndReplace);
            move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(5, 0, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop }, HandoffBehavior.SnapshotAndReplace);
        }
        void AttachDashboardHover(Button button, FrameworkElement surface) {
            var move = new TranslateTransform(); surface.RenderTransform = move; Action<bool> animate = active => {
                // Reads the current animated Y before clearing it, so a new hover animation starts
                // where the previous one visibly was.
                double from = move.Y;
                move.BeginAnimation(TranslateTransform.YProperty, null); move.Y = 0;
                if (!DashboardMotionAllowed || !button.IsVisible) return;
                move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(from, active ? -1 : 0, TimeSpan.FromMilliseconds(110)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop }, HandoffBehavior.SnapshotAndReplace);
                // After the animation starts, the base value is set to the target, so the element
                // stays lifted or settled once FillBehavior.Stop releases the animation.
                move.Y = active ? -1 : 0;
            };
            button.MouseEnter += (s, e) => animate(true); button.MouseLeave += (s, e) => animate(false);
            // On unload the lift animation is cleared and Y reset, so a reused surface does not
            // stay offset.
            button.Unloaded += (s, e) => { move.BeginAnimation(TranslateTransform.YProperty, null); move.Y = 0; };
        }
        void RestoreDashboardFocus(string id) {
            if (string.IsNullOrEmpty(id) || dashboardWindow == null || !dashboardWindow.IsVisible) return;
            var page = dashboardContent.Content as DependencyObject;
            // Focus is queued at Loaded priority so the rebuilt page exists first. If the captured
            // page has since been replaced, the window is gone or the app is exiting, the request
            // is dropped.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => {
                if (dashboardWindow == null || !dashboardWindow.IsVisible || dashboardContent.Content != page || exiting) return;
                var target = FindDashboardFocus(dashboardRoot, id); if (target != null && target.IsEnabled && target.IsVisible) target.Focus();
            }));
        }
        /// <summary>
        /// Searches the logical tree depth-first by automation id and returns the first UIElement
        /// match in pre-order. A match that is not a UIElement yields null, and the search
        /// continues with its siblings.
        /// </summary>
        static UIElement FindDashboardFocus(DependencyObject root, string id) {
            if (root == null) return null; if (AutomationProperties.GetAutomationId(root) == id) return root as UIElement;
            foreach (object child in LogicalTreeHelper.GetChildren(root)) { var found = FindDashboardFocus(child as DependencyObject, id); if (found != null) return found; }
            return null;
        }
        internal static void CopyDashboardPreferences(WidgetSettings source, WidgetSettings destination) {
            if (source == null || destination == null) return;
            // The destination receives normalized copies of the favorites and preferred metrics
            // produced by SettingsStore.
            destination.DashboardFavorites = SettingsStore.NormalizeDashboardFavorites(source.DashboardFavorites);
            destination.DashboardPreferredMetrics = SettingsStore.NormalizeDashboardPreferredMetrics(source.DashboardPreferredMetrics);
        }
        /// <summary>
        /// Membership is checked with ordinal comparison, and a null favorites list means nothing
        /// is a favorite.
        /// </summary>
        bool DashboardFavorite(string id) { return settings.DashboardFavorites != null && settings.DashboardFavorites.Contains(id, StringComparer.Ordinal); }
        /// <summary>
        /// Returns the stored label only if SettingsStore still accepts it as a metric label;
        /// otherwise it returns null.
        /// </summary>
        string DashboardPreferredMetric(string id) { if (id == null || settings.DashboardPreferredMetrics == null || !settings.DashboardPreferredMetrics.TryGetValue(id, out var label)) return null; return SettingsStore.ValidDashboardMetricLabel(label) ? label : null; }
        UsageRow DashboardOverviewRow(ProviderView view) {
            if (view == null || view.Snapshot == null || view.Snapshot.Rows == null) return null;
            // The preferred metric wins only when exactly one row has that label and it is usable;
            // duplicates or an unusable row fall through.
            List<UsageRow> rows = view.Snapshot.Rows.Where(row => row != null).ToList(); string preferred = DashboardPreferredMetric(view.Id); List<UsageRow> preferredRows = preferred == null ? new List<UsageRow>() : rows.Where(row => string.Equals(row.Label, preferred, StringComparison.Ordinal)).ToList(); var now = DateTimeOffset.Now; if (preferredRows.Count == 1 && DashboardAssessment.IsUsableRow(view, preferredRows[0], now)) return preferredRows[0];
            // Otherwise the order is: the usable row with the lowest RemainingPercent, with null
            // treated as highest; then the lowest valid percent; then the first row; then null for
            // an empty list.
            UsageRow selected = rows.Where(row => DashboardAssessment.IsUsableRow(view, row, now)).OrderBy(row => row.RemainingPercent ?? double.MaxValue).FirstOrDefault() ?? rows.Where(row => CompactUsageSummary.ValidPercent(row.RemainingPercent)).OrderBy(row => row.RemainingPercent.Value).FirstOrDefault() ?? rows.FirstOrDefault(); return selected;
        }
        /// <summary>
        /// An open metric dropdown marks a refresh as pending and returns true, so the caller can
        /// postpone rebuilding until the popup closes.
        /// </summary>
        bool DashboardPreferencePopupOpen() { if (dashboardPreferenceMetric == null || !dashboardPreferenceMetric.IsDropDownOpen) return false; dashboardPreferenceRefreshPending = true; return true; }
        void ResetDashboardPreferenceState() { dashboardPreferenceMetric = null; dashboardPreferenceRefreshPending = false; }
        /// <summary>
        /// Closes raised by an earlier combo box, or raised when no refresh is pending, are
        /// ignored. Otherwise the pending flag is cleared and the postponed refresh runs.
        /// </summary>
        void DashboardPreferenceDropDownClosed(object sender, EventArgs args) { if (!object.ReferenceEquals(sender, dashboardPreferenceMetric) || !dashboardPreferenceRefreshPending) return; dashboardPreferenceRefreshPending = false; RefreshDashboardIfOpen(); }
        void ShowDashboardPreferenceFeedback(string id, TextBlock text) {
            // Missing or expired feedback is removed and the text cleared; anything else shows its
            // localized message.
            DashboardPreferenceFeedback feedback; if (!dashboardPreferenceFeedback.TryGetValue(id, out feedback) || (feedback.ExpiresAt.HasValue && feedback.ExpiresAt.Value <= DateTimeOffset.Now)) { dashboardPreferenceFeedback.Remove(id); text.Text = string.Empty; } else text.Text = L.Text(feedback.Message);
            // Feedback without an expiry gets its own row spanning both columns. Timed feedback
            // sits beside the control in column 1, and empty text is collapsed.
            bool reserveRow = feedback != null && !feedback.ExpiresAt.HasValue; Grid.SetRow(text, reserveRow ? 1 : 0); Grid.SetColumn(text, reserveRow ? 0 : 1); Grid.SetColumnSpan(text, reserveRow ? 2 : 1); text.Margin = reserveRow ? new Thickness(0, 8, 0, 0) : new Thickness(16, 0, 0, 0); text.Visibility = text.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
