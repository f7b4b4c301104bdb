/*
 * Builds the Pro-only usage analysis panel for one service metric and keeps its text rows current
 * by rewriting them in place. It also supplies the formatting helpers the panel and history views
 * share: units, numbers, dates, status explanations, service names and source names. The rest
 * builds the usage-history dialog, with notices, filters, analysis section, chart and record list,
 * and stores its controls in window fields that the dialog's Closed handler resets to null. Saving
 * options and clearing history prune pending notices, close analysis popups, and then refresh
 * whichever views are open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace UsageWidget
{
    public partial class WidgetWindow : LocalizedWindow
    {
        // Builds the analysis panel; when heading, it is registered as a tracked panel.
        private FrameworkElement BuildUsageAnalysisPanelCore(string serviceId, string label,
            string source, DateTimeOffset now, bool compact, bool heading, bool identity)
        {
            // Returns null rather than an empty panel, so callers such as RefreshHistoryAnalysis
            // must check before adding it.
            if (!ProFeaturesAvailable || usageJournal == null) return null;
            var panel = new StackPanel();
            if (heading) AddAnalysisText(panel, "최근 7일 분석", true, compact);
            // With no service or label, the panel holds only the optional heading and a prompt; no
            // refresh closure is stored in Tag in this case.
            if (String.IsNullOrEmpty(serviceId) || String.IsNullOrEmpty(label))
            {
                AddAnalysisText(panel, "서비스와 항목을 하나 선택하면 분석을 표시합니다.", false, compact);
                return panel;
            }
            if (identity)
                AddAnalysisText(panel, UsageMetricTitle(serviceId, label, source == "manual"), false, compact, source == "manual");
            // The display stack holds the reading lines, and the support stack sits inside the
            // collapsible expander; both are rewritten by every refresh.
            var display = new StackPanel();
            panel.Children.Add(display);
            var support = new StackPanel();
            var disclosure = new LocalizedExpander { Header = "관측·계산 안내",
                Content = support, FontSize = 13, Foreground = Muted, Margin = new Thickness(0, 14, 0, 0) };
            panel.Children.Add(disclosure);
            // The closure captures this flag, so the expander's open state is chosen only on the
            // first successful refresh and later refreshes keep whatever the user set.
            bool initialized = false;
            // The closure takes the reference time as an argument, so the same panel can be
            // recomputed for a later moment without being rebuilt.
            Action<DateTimeOffset> refresh = at =>
            {
                // Pro availability is checked again on each run, so a panel built while Pro was on
                // collapses if it is later turned off.
                if (!ProFeaturesAvailable) { panel.Visibility = Visibility.Collapsed; return; }
                panel.Visibility = Visibility.Visible;
                UsageAnalysis analysis;
                // Any exception from the journal turns the display into one error line and hides
                // the disclosure; the support stack keeps its previous lines.
                try { analysis = usageJournal.GetAnalysis(serviceId, label, source, at); }
                catch
                {
                    UpdateAnalysisTexts(display, new[] { "분석을 불러오지 못했습니다. 잠시 뒤 다시 확인해 주세요." }, compact, true);
                    disclosure.Visibility = Visibility.Collapsed;
                    return;
                }
                // A reading counts as current only when this source is the service's current
                // analysis source and the dashboard view agrees for this label at the given time.
                bool isCurrent = source == CurrentAnalysisSource(serviceId)
                    && DashboardAnalysisCurrent(ViewFor(serviceId), label, analysis, at);
                UpdateAnalysisTexts(display, AnalysisDisplayLines(analysis, isCurrent), compact, true);
                // The support list always starts with the localized source name, followed by the
                // analysis support lines.
                UpdateAnalysisTexts(support, new[] { L.Text(HistorySourceName(source)) }
                    .Concat(AnalysisSupportLines(analysis, isCurrent)), compact, false);
                disclosure.Visibility = Visibility.Visible;
                // The expander opens on first show only while the status is still collecting data
                // or short of records.
                if (!initialized) { disclosure.IsExpanded = AnalysisCollecting(analysis); initialized = true; }
            };
            // The refresh closure is kept on the panel so it can be rerun for a later time.
            panel.Tag = refresh;
            refresh(now);
            // Only panels with a heading go through TrackUsageAnalysisPanel; other panels are
            // returned untracked.
            return heading ? TrackUsageAnalysisPanel(panel) : panel;
        }

        /// <summary>
        /// Reuses child blocks by position: it rewrites existing blocks, appends when there are
        /// more lines than children, and trims extra children from the end. Each child is cast to
        /// TextBlock.
        /// </summary>
        private static void UpdateAnalysisTexts(StackPanel panel, IEnumerable<string> lines, bool compact, bool emphasize = false)
        {
            int index = 0;
            foreach (string line in lines)
            {
                if (index == panel.Children.Count) AddAnalysisText(panel, line, false, compact);
                else ((TextBlock)panel.Children[index]).Text = L.Text(line);
                var block = (TextBlock)panel.Children[index];
                // Emphasis applies only when the caller asks for it; the support stack passes
                // false, so all its rows get the plain 13 pt muted style.
                bool reading = emphasize && AnalysisReadingLine(line);
                // Reading lines are 15 pt in compact mode and 16 pt otherwise, other emphasized
                // lines are 14 pt, and the rest are 13 pt. A 16 pt line gets LineHeight ceil(16 ×
                // 1.45) = ceil(23.2) = 24.
                block.FontSize = reading ? (compact ? 15 : 16) : emphasize ? 14 : 13;
                block.FontWeight = reading ? FontWeights.SemiBold : FontWeights.Normal;
                block.Foreground = reading ? Fore : Muted;
                block.Margin = new Thickness(0, reading ? 12 : 7, 0, 0);
                block.LineHeight = Math.Ceiling(block.FontSize * 1.45);
                block.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                index++;
            }
            while (panel.Children.Count > index) panel.Children.RemoveAt(panel.Children.Count - 1);
        }

        /// <summary>
        /// Marks a line as a headline reading when it starts with the fixed text of a known
        /// template.
        /// </summary>
        private static bool AnalysisReadingLine(string line)
        {
            string[] templates =
            {
                "하루 평균 소모량 · {0} {1}",
                "하루 권장 소모량 · {0} {1} 이하 (24시간 환산)",
                "현재 소모 추세 · {0} {1}/일",
                "소진 참고 범위 · {0} 이후 (상한 미정)",
                "소진 참고 범위 · {0} 무렵",
                "소진 참고 범위 · {0} ~ {1}"
            };
            foreach (string template in templates)
            {
                // The prefix is the localized template cut at its first '{', so "하루 평균 소모량 · {0}
                // {1}" yields "하루 평균 소모량 · " and the numbers after it are ignored.
                string prefix = L.Text(template).Split('{')[0];
                if (line.StartsWith(prefix, StringComparison.Ordinal)) return true;
            }
            // Reset-schedule lines count as readings too, matched by their localized label
            // followed by " · ".
            return line.StartsWith(L.Text("초기화 예정") + " · ", StringComparison.Ordinal);
        }

        private static void AddAnalysisText(StackPanel panel, string text, bool heading, bool compact, bool raw = false)
        {
            // Compact panels delegate to CompactDetailText; the raw flag still skips translation
            // there, but UiL.Raw is applied only on the non-compact path.
            if (compact) { panel.Children.Add(CompactDetailText(raw ? text : L.Text(text), heading)); return; }
            // A heading is 16 pt semibold in the dark colour with no top gap; body text is 14 pt
            // muted with an 8 px top gap.
            var block = HistoryText(raw ? text : L.Text(text), heading ? 16 : 14,
                heading ? "#252827" : "#647070", heading ? FontWeights.SemiBold : FontWeights.Normal,
                new Thickness(0, heading ? 0 : 8, 0, 0));
            if (raw) UiL.Raw(block);
            panel.Children.Add(block);
        }

        private static bool AnalysisCollecting(UsageAnalysis analysis)
        {
            // A null analysis counts as not collecting.
            return analysis != null
                && (analysis.Status == "데이터 수집 중" || analysis.Status == "기록 부족");
        }

        /// <summary>
        /// Compares against the wall clock rather than the refresh time. It is true only when reset
        /// is strictly in the future and less than a day away: 23 hours ahead gives true, exactly
        /// 24 hours ahead gives false.
        /// </summary>
        private static bool AnalysisResetWithinDay(UsageAnalysis analysis)
        {
            DateTimeOffset now = DateTimeOffset.Now;
            return analysis.ResetAt.HasValue
                && analysis.ResetAt.Value > now
                && analysis.ResetAt.Value - now < TimeSpan.FromDays(1);
        }

        private static string AnalysisUnit(string unit)
        {
            // Only these two codes are translated; any other unit passes through unchanged, and
            // null becomes an empty string.
            if (unit == "%p") return L.Text("퍼센트포인트");
            if (unit == "credits") return L.Text("크레딧");
            return unit ?? "";
        }

        private static string AnalysisNumber(double value)
        {
            // The format gives group separators and at most two decimals in the current culture:
            // 1234.5 becomes "1,234.5" in an English culture, and 0.004 becomes "0".
            return value.ToString("#,0.##", CultureInfo.CurrentCulture);
        }

        private static string AnalysisRangeDate(DateTimeOffset value)
        {
            DateTime local = value.ToLocalTime().DateTime;
            // The year is dropped when it matches the current local year; the invariant culture
            // keeps '/' as the separator whatever the user's locale.
            return local.ToString(local.Year == DateTime.Now.Year ? "MM/dd" : "yyyy/MM/dd", CultureInfo.InvariantCulture);
        }

        private static string AnalysisDate(DateTimeOffset value)
        {
            return value.ToLocalTime().ToString("MM/dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The ready status maps to an empty explanation, both collecting statuses share one
        /// message, unknown statuses are returned as they are, and null becomes an empty string.
        /// </summary>
        private static string AnalysisStatusExplanation(string status)
        {
            switch (status)
            {
                case "분석 가능": return "";
                case "이력 기록 꺼짐":
                    return "이력 기록을 켜면 새 기록을 바탕으로 분석합니다.";
                case "기록 부족":
                case "데이터 수집 중":
                    return "분석에 필요한 기록을 모으고 있습니다. 관측 시간이 충분해지면 표시합니다.";
                case "수동 기록":
                    return "수동 기록의 변화만 요약합니다. 소진 시점은 예측하지 않습니다.";
                case "짧은 한도":
                    return "짧게 초기화되는 한도는 소진 시점을 예측하지 않습니다. 주간 한도를 확인하세요.";
                case "오래된 기록": return "최근 확인값이 오래되어 예측을 표시하지 않습니다. 새로고침하거나 새 사용량을 수신하세요.";
                case "지원하지 않는 항목": return "이 항목은 잔량 분석을 지원하지 않습니다.";
                case "초기화 시각 없음": return "초기화 일정이 없어 소진 시점을 예측하지 않습니다.";
                case "초기화 확인 대기": return "초기화 예정 시각이 지났습니다. 새 잔량을 확인한 뒤 예측을 다시 표시합니다.";
                case "소비 변화 없음": return "관측한 구간에 소비 변화가 없어 소진 시점을 계산하지 않습니다.";
                default: return status ?? "";
            }
        }

        private void RefreshHistoryAnalysis(HistoryMetricChoice metric, List<UsageHistoryPoint> points, DateTimeOffset now)
        {
            // The section is cleared before the Pro check, so a panel from a previous selection
            // never remains once Pro is off.
            if (historyAnalysis == null) return;
            historyAnalysis.Children.Clear();
            if (!ProFeaturesAvailable) return;
            // The source comes from the newest point for this service and label observed at or
            // before now; when there is no such point, a null source is passed on.
            UsageHistoryPoint latest = metric == null || metric.Label == null ? null : points
                .Where(point => point.ServiceId == metric.ServiceId
                    && point.Label == metric.Label && point.ObservedAt <= now)
                .OrderByDescending(point => point.ObservedAt).FirstOrDefault();
            FrameworkElement panel = BuildUsageAnalysisPanel(metric == null ? null : metric.ServiceId,
                metric == null ? null : metric.Label, latest == null ? null : latest.Source, now, false);
            if (panel != null) historyAnalysis.Children.Add(panel);
        }

        internal static void ValidateUsageAlertThresholds(int low, int critical)
        {
            // The low threshold must lie between 1 and 99, and critical must lie between 0 and low
            // − 1. For example, low 20 with critical 5 passes, while critical 20 throws.
            if (low < 1 || low > 99
                || critical < 0 || critical >= low)
                throw new ArgumentException("긴급 기준은 0 이상이며 잔량 부족 기준보다 작아야 합니다.");
        }

        private static TextBlock HistoryText(string text, double size, string color, FontWeight weight, Thickness? margin = null)
        {
            // The size is floored at 13, so callers asking for 10, 11 or 12 pt still get 13 pt
            // text, with line height ceil(size × 1.45).
            var block = T(text, Math.Max(13, size), color, weight, margin);
            block.LineHeight = Math.Ceiling(block.FontSize * 1.45);
            block.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            return block;
        }

        private static string HistoryServiceName(string id)
        {
            // Both "elevenlabs" and "eleven" map to one name. An unknown non-blank id is shown as
            // it is, and null or blank falls back to the generic service word.
            switch (id)
            {
                case "codex": return "Codex";
                case "elevenlabs":
                case "eleven": return "ElevenLabs";
                case "openai": return "OpenAI API";
                case "claude": return "Claude";
                case "gemini": return "Gemini API";
                case "cursor": return "Cursor";
                case "higgsfield": return "Higgsfield 웹";
                case "higgsfield-api": return "Higgsfield API";
                default:
                    if (!String.IsNullOrWhiteSpace(id)) return id;
                    break;
            }
            return "서비스";
        }

        // The title of one metric: the service name, then the label, without naming the service twice.
        internal static string UsageMetricTitle(string serviceId, string label, bool manual)
        {
            string service = L.Text(HistoryServiceName(serviceId));
            // Manual labels are user text, so they skip translation and are always prefixed with
            // the service name.
            string display = manual ? (label ?? "") : L.Text(label ?? "");
            // Non-manual labels that equal the service name, or already start with "service · ",
            // are returned alone; for example, service "Claude" with label "Claude · weekly" stays
            // "Claude · weekly".
            if (!manual && (String.Equals(display, service, StringComparison.OrdinalIgnoreCase)
                || display.StartsWith(service + " · ", StringComparison.OrdinalIgnoreCase)))
                return display;
            return service + " · " + display;
        }

        private static string HistorySourceName(string source)
        {
            // Windows-config and WSL sources show the eight characters that begin 64 from the end
            // of the source string; Substring throws if the source is shorter than 64 characters.
            if (UsageSourceIdentity.IsWindowsConfig(source))
                return L.Text("CODE · 수신") + " · Windows " + source.Substring(source.Length - 64, 8);
            if (UsageSourceIdentity.IsWsl(source))
            {
                // The WSL base is chosen by an "api:" prefix, and the recursive call then resolves
                // that plain base through the switch below.
                string baseSource = source.StartsWith("api:", StringComparison.Ordinal) ? "api" : "code";
                return L.Text(HistorySourceName(baseSource)) + " · WSL " + source.Substring(source.Length - 64, 8);
            }
            switch (source)
            {
                case "api": return "API · 자동 조회";
                case "code": return "CODE · 수신";
                case "cli": return "CLI · 자동 조회";
                case "manual": return "수동 기록";
                // Any other source, including null, falls back to the generic collected-records
                // name.
                default: return "수집 기록";
            }
        }

        private void SaveUsageOptions(UsageTrackingOptions options)
        {
            // Both mutating actions refuse to run while the window is exiting and throw with a
            // message meant for the user.
            if (exiting) throw new InvalidOperationException("종료를 준비하고 있습니다. 잠시 기다려 주세요.");
            usageJournal.SaveOptions(options);
            // Notices are filtered against the options the journal reports after saving, not
            // against the argument. Every forecast notice is dropped, along with any notice the
            // saved options now disable.
            var savedOptions = usageJournal.Options;
            pendingUsageNotices.RemoveAll(notice => notice.Kind == "forecast"
                || !UsageNoticeEnabled(notice, savedOptions));
            CloseUsageAnalysisPopups();
            RefreshUsageHistoryIfOpen();
        }

        private void ClearUsageHistory()
        {
            if (exiting) throw new InvalidOperationException("종료를 준비하고 있습니다. 잠시 기다려 주세요.");
            usageJournal.ClearHistory();
            // Clearing history drops only forecast notices; other pending notices stay queued.
            pendingUsageNotices.RemoveAll(notice => notice.Kind == "forecast");
            CloseUsageAnalysisPopups();
            RefreshUsageHistoryIfOpen();
        }

        private void OpenUsageHistory()
        {
            // Only one history dialog exists at a time; a second request just activates it.
            if (historyWindow != null) { historyWindow.Activate(); return; }
            var dialog = CreateManagementDialog(demo ? "사용 이력 · 예시 데이터" : "사용 이력", 800, 780, 620);
            historyWindow = dialog;
            var body = ManagementBody(dialog, "사용 이력", demo
                ? "미리보기 · 예시 데이터입니다. 실제 사용량이 아니며 PC에 저장하지 않습니다."
                : "이 PC에서 확인한 값을 기록합니다. 과거 사용량을 소급해서 가져오지는 않습니다.", out var footer);
            var clear = ManagementAction("기록 지우기", null, false);
            clear.Margin = new Thickness(0, 0, 16, 0);
            clear.Click += (s, e) => ClearUsageHistory();
            footer.Children.Add(clear);
            var close = ManagementAction("닫기", () => dialog.Close(), false);
            close.IsCancel = true;
            historyExport = ManagementAction("CSV 내보내기", null, true);
            // Export starts disabled when the dialog is built.
            historyExport.IsEnabled = false;
            historyExport.Click += (s, e) => ExportUsageHistory();
            footer.Children.Add(historyExport);
            footer.Children.Add(close);

            var noticeSection = ManagementSection(body);
            recentNoticeCount = HistoryText("최근 알림", 16, "#252827", FontWeights.SemiBold);
            recentNoticeRows = new LocalizedStackPanel();
            var noticeBody = new LocalizedStackPanel();
            noticeBody.Children.Add(HistoryText("모든 서비스의 최근 30일 알림을 최대 100개 보관합니다. Windows에서 실제로 표시되었는지는 확인할 수 없습니다.", 12, "#566369", FontWeights.Normal,
                new Thickness(0, 10, 0, 8)));
            noticeBody.Children.Add(new ScrollViewer { Content = recentNoticeRows, MaxHeight = 240,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
            var clearNotices = ManagementAction("알림 기록 지우기", null, false);
            clearNotices.HorizontalAlignment = HorizontalAlignment.Left;
            clearNotices.Margin = new Thickness(0, 8, 0, 0);
            clearNotices.Click += (s, e) => { usageJournal.ClearNotices(); RefreshUsageHistoryIfOpen(); };
            noticeBody.Children.Add(clearNotices);
            // The count TextBlock serves as the expander header, so changing its text updates the
            // header.
            recentNoticesExpander = new LocalizedExpander { Header = recentNoticeCount, Content = noticeBody };
            noticeSection.Children.Add(recentNoticesExpander);
            // Three star columns at 1 : 1.35 : 0.75 for service, metric and range, plus a second
            // row that ArrangeHistoryFilters uses when the range filter wraps.
            var filters = new LocalizedGrid();
            filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) });
            filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.75, GridUnitType.Star) });
            filters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            filters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var filterSection = ManagementSection(body, "기록 필터");
            historyService = HistoryFilter(filters, "서비스", 0);
            historyMetric = HistoryFilter(filters, "항목", 1);
            historyRange = HistoryFilter(filters, "기간", 2);
            // Each item's Tag is the range in days; index 1 selects 7 days. This happens before
            // the SelectionChanged handlers are attached, so it triggers no update.
            historyRange.Items.Add(new LocalizedComboBoxItem { Content = "24시간", Tag = 1 });
            historyRange.Items.Add(new LocalizedComboBoxItem { Content = "7일", Tag = 7 });
            historyRange.Items.Add(new LocalizedComboBoxItem { Content = "30일", Tag = 30 });
            historyRange.SelectedIndex = 1;
            filterSection.Children.Add(filters);
            filters.SizeChanged += (s, e) => ArrangeHistoryFilters(filters);

            // RefreshHistoryAnalysis refills this section.
            historyAnalysis = ManagementSection(body);

            var chartSection = ManagementSection(body);
            historyChartCaption = HistoryText("잔량 추이", 16, "#252827", FontWeights.SemiBold,
                new Thickness(0, 0, 0, 8));
            chartSection.Children.Add(historyChartCaption);
            historyChart = new UsageHistoryChart { Height = 220, HorizontalAlignment = HorizontalAlignment.Stretch, AnimationsEnabled = settings.AnimationsEnabled, ReadableDashboardText = true };
            AutomationProperties.SetName(historyChart, "기록된 잔량 추이 · 항목별 백분율, 크레딧 또는 USD");
            chartSection.Children.Add(new LocalizedBorder { Child = historyChart,
                Background = BrushOf("#F2F3EF"), CornerRadius = new CornerRadius(3), Padding = new Thickness(8) });
            chartSection.Children.Add(HistoryText("점은 확인된 값입니다. 수동 기록, 초기화 시각, 수집 간 공백은 선으로 연결하지 않습니다.",
                10, "#647070", FontWeights.Normal, new Thickness(0, 8, 0, 0)));

            var listSection = ManagementSection(body);
            historyCount = HistoryText("최근 기록", 16, "#252827", FontWeights.SemiBold,
                new Thickness(0, 0, 0, 9));
            listSection.Children.Add(historyCount);
            historyInfo = HistoryText("", 11, "#647070", FontWeights.Normal, new Thickness(0, 0, 0, 12));
            listSection.Children.Add(historyInfo);
            historyRows = new LocalizedStackPanel();
            listSection.Children.Add(historyRows);

            body.Children.Add(HistoryText(
                "최근 24시간은 상세 기록, 이전 29일은 시간대별 마지막 확인값을 보관합니다. 기록이 많으면 간격을 넓혀 30일 범위를 유지합니다.",
                11, "#647070", FontWeights.Normal, new Thickness(0, 0, 0, 8)));

            // The historyUpdating flag suppresses these handlers while code repopulates the boxes.
            // A service change passes true, while metric and range changes pass false.
            historyService.SelectionChanged += (s, e) => { if (!historyUpdating) UpdateHistoryView(true); };
            historyMetric.SelectionChanged += (s, e) => { if (!historyUpdating) UpdateHistoryView(false); };
            historyRange.SelectionChanged += (s, e) => { if (!historyUpdating) UpdateHistoryView(false); };
            // Every dialog field is reset and the filtered list is cleared, so later historyWindow
            // checks and refreshes treat the dialog as closed.
            dialog.Closed += (s, e) => { historyWindow = null; historyService = null; historyMetric = null; historyRange = null; historyRows = null; historyChart = null; historyExport = null; historyInfo = null; historyCount = null; historyChartCaption = null; historyFiltered.Clear(); historyAnalysis = null; recentNoticeRows = null; recentNoticeCount = null; recentNoticesExpander = null; };
            // The view is filled once before the dialog is shown, so it opens with data already in
            // place.
            UpdateHistoryView(true);
            dialog.Show();
        }

        private ComboBox HistoryFilter(Grid grid, string label, int column)
        {
            // Only the first column has no left gap, and the automation name is the label with the
            // history prefix.
            var wrap = new LocalizedStackPanel { Margin = new Thickness(column == 0 ? 0 : 10, 0, 0, 0) };
            wrap.Children.Add(HistoryText(label, 11, "#647070", FontWeights.Normal, new Thickness(0, 0, 0, 6)));
            var box = new LocalizedComboBox { FontSize = 14, MinHeight = 38, HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetName(box, "이력 " + label);
            wrap.Children.Add(box);
            Grid.SetColumn(wrap, column);
            grid.Children.Add(wrap);
            return box;
        }

        /// <summary>
        /// Below 600 px, the third child moves to row 1, spans two columns and gets a 12 px top
        /// gap, and column 2 shrinks to zero width. This relies on the children being in the order
        /// service, metric, range.
        /// </summary>
        private static void ArrangeHistoryFilters(Grid filters)
        {
            bool stacked = filters.ActualWidth < 600;
            filters.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            filters.ColumnDefinitions[1].Width = new GridLength(1.35, GridUnitType.Star);
            filters.ColumnDefinitions[2].Width = stacked ? new GridLength(0) : new GridLength(0.75, GridUnitType.Star);
            for (int i = 0; i < filters.Children.Count; i++)
            {
                var child = (FrameworkElement)filters.Children[i];
                Grid.SetRow(child, stacked && i == 2 ? 1 : 0);
                Grid.SetColumn(child, stacked && i == 2 ? 0 : i);
                Grid.SetColumnSpan(child, stacked && i == 2 ? 2 : 1);
                child.Margin = new Thickness(i == 1 || (i == 2 && !stacked) ? 10 : 0, stacked && i == 2 ? 12 : 0, 0, 0);
            }
        }

        private void RefreshUsageHistoryIfOpen()
        {
            // The dashboard is refreshed every time; the history view is refreshed only while its
            // dialog is open.
            RefreshDashboardIfOpen();
            if (historyWindow != null) UpdateHistoryView(false);
        }
    }
}
