/*
 * Builds and refreshes the usage-history view from the points in usageJournal. It rebuilds the
 * service and metric combo boxes only when their contents change, then filters points by service,
 * metric and the selected day range. The result feeds the chart, the caption, the info text and a
 * list of at most 150 rows. The filtered list, historyFiltered, is shared with ExportUsageHistory,
 * so the CSV holds exactly what the current filters select, with every cell passed through
 * EscapeHistoryCsv. Recent notices are re-rendered into their own panel on each history refresh.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace UsageWidget {
    public partial class WidgetWindow : LocalizedWindow {
        /// <summary>
        /// Passing resetMetric true forces the metric list to be rebuilt. When a single service is
        /// chosen and no earlier metric matches, it also selects that service's first metric
        /// instead of the all-items entry.
        /// </summary>
        private void UpdateHistoryView(bool resetMetric) {
            // A nested call made while a refresh is running returns here at once. The flag is
            // cleared in finally, so an exception never leaves it set.
            if (historyWindow == null || historyUpdating) {
                return;
            }
            historyUpdating = true;
            try {
                historyChart.AnimationsEnabled = settings.AnimationsEnabled;
                RefreshRecentUsageNotices();
                // Points are sorted oldest first. Later steps rely on this: the last element is
                // the newest point, used for the default service and the latest value, and rows
                // are shown newest first by reversing.
                List<UsageHistoryPoint> points = usageJournal.GetHistory().OrderBy(p => p.ObservedAt).ToList();
                var selectedService = historyService.SelectedItem as ComboBoxItem;
                string service = selectedService == null ? null : selectedService.Tag as string;
                var services = points.Select(p => p.ServiceId).Distinct().OrderBy(HistoryServiceName).ToList();
                // Item 0 is always the all-services entry with an empty tag, so Skip(1) compares
                // only the service items. The list is rebuilt only when the set or order of
                // services differs, so an unchanged list keeps its current selection.
                if (historyService.Items.Count == 0 || !services.SequenceEqual(historyService.Items.Cast<ComboBoxItem>().Skip(1).Select(item => (string)item.Tag))) {
                    historyService.Items.Clear();
                    historyService.Items.Add(new LocalizedComboBoxItem { Content = "모든 서비스", Tag = "" });
                    foreach (string item in services) historyService.Items.Add(new LocalizedComboBoxItem { Content = HistoryServiceName(item), Tag = item });
                    // With no earlier selection, the newest point's service becomes the default.
                    // When there are no points this is the empty tag, which selects the
                    // all-services entry.
                    if (service == null) service = points.Count > 0 ? points[points.Count - 1].ServiceId : "";
                    // If the earlier service no longer appears in the list, the all-services entry
                    // at index 0 is selected instead.
                    historyService.SelectedItem = historyService.Items.Cast<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag == service) ?? historyService.Items[0];
                    service = (string)((ComboBoxItem)historyService.SelectedItem).Tag;
                }
                // An empty or null service tag means all services, so no filtering is applied.
                var scoped = string.IsNullOrEmpty(service) ? points : points.Where(p => p.ServiceId == service).ToList();
                var selectedMetric = historyMetric.SelectedItem as HistoryMetricChoice;
                // Yields one choice per service-and-label pair, keyed by id and label joined with
                // a newline. First keeps the oldest point's Manual flag, since points are in time
                // order. IncludeService is set only when all services are shown.
                var metrics = scoped.Select(p => new HistoryMetricChoice {
                    ServiceId = p.ServiceId, Label = p.Label,
                    Manual = !demo && p.Source == "manual",
                    IncludeService = string.IsNullOrEmpty(service)
                }).GroupBy(p => p.ServiceId + "\n" + p.Label).Select(g => g.First()).OrderBy(p => p.Label).ToList();
                // metricKey stays null when nothing is selected or when the placeholder entry,
                // whose Label is null, is selected.
                string metricKey = selectedMetric == null || selectedMetric.Label == null ? null : selectedMetric.ServiceId + "\n" + selectedMetric.Label;
                bool metricsChanged = !metrics.Select(m => m.ServiceId + "\n" + m.Label).SequenceEqual(historyMetric.Items.Cast<HistoryMetricChoice>().Skip(1).Select(m => m.ServiceId + "\n" + m.Label));
                if (resetMetric || historyMetric.Items.Count == 0 || metricsChanged) {
                    historyMetric.Items.Clear(); historyMetric.Items.Add(new HistoryMetricChoice());
                    foreach (var m in metrics) historyMetric.Items.Add(m);
                    HistoryMetricChoice restored = metrics.FirstOrDefault(m => m.ServiceId + "\n" + m.Label == metricKey);
                    // Priority order: the earlier metric if it still exists; otherwise, when
                    // resetMetric is set, a specific service is chosen and it has metrics, that
                    // service's first metric; otherwise the placeholder. Example: metric X of
                    // service A was selected, service B is now chosen and resetMetric is true; X
                    // is not among B's metrics, so B's first metric is selected.
                    historyMetric.SelectedItem = restored != null ? restored : resetMetric && metrics.Count > 0 && !string.IsNullOrEmpty(service) ? metrics[0] : historyMetric.Items[0];
                }
                selectedMetric = historyMetric.SelectedItem as HistoryMetricChoice;
                DateTimeOffset now = DateTimeOffset.Now;
                // The analysis receives the full, unscoped point list along with the selected
                // metric and the same now value used for the range.
                RefreshHistoryAnalysis(selectedMetric, points, now);
                // Range items carry their day count as a boxed int tag. A failing cast is caught
                // by the catch block below like any other error.
                int days = (int)((ComboBoxItem)historyRange.SelectedItem).Tag;
                DateTimeOffset start = now.AddDays(-days);
                // The window runs from now minus days up to now, inclusive at both ends, so points
                // stamped after now are left out. The placeholder metric keeps every point of the
                // scoped services.
                historyFiltered = scoped.Where(p => p.ObservedAt >= start && p.ObservedAt <= now && (selectedMetric == null || selectedMetric.Label == null || (p.ServiceId == selectedMetric.ServiceId && p.Label == selectedMetric.Label))).ToList();
                var numeric = historyFiltered.Where(p => UsageHistoryChart.MetricValue(p).HasValue).ToList();
                int metricCount = historyFiltered.Select(p => p.ServiceId + "\n" + p.Label).Distinct().Count();
                // The first matching case wins: no points in the range, more than one metric
                // mixed, no numeric values, or more than one unit among numeric points. Null means
                // the chart draws the points. Example: two labels in range give the second message
                // even if both are numeric.
                string empty = historyFiltered.Count == 0 ? "이 기간에 확인한 기록이 없습니다."
                    : metricCount > 1 ? "항목을 하나 선택하면 잔량 추이를 표시합니다."
                    : numeric.Count == 0 ? "그래프로 표시할 수치가 없습니다. 아래 기록을 확인하세요."
                    : numeric.Select(UsageHistoryChart.MetricUnit).Distinct().Count() > 1 ? "기록의 단위가 변경되었습니다. 아래에서 개별 수치를 확인하세요."
                    : null;
                // The gap argument is a minimum of 30, otherwise three refresh intervals in
                // minutes; for example a 1200-second refresh gives 1200 / 60 * 3 = 60.
                historyChart.SetPoints(empty == null ? historyFiltered : new List<UsageHistoryPoint>(), start, now, Math.Max(30, settings.RefreshSeconds / 60d * 3), empty);
                // With the placeholder selected, a generic caption is used instead of a metric
                // label.
                historyChartCaption.Text = (selectedMetric != null && selectedMetric.Label != null ? selectedMetric.Label : "잔량") + " 추이";
                if (empty == null && numeric.Count > 0) {
                    UsageHistoryPoint latest = numeric[numeric.Count - 1];
                    // The caption is extended from the text just set, read back through
                    // UiL.Source. It adds the newest numeric point's unit and its value with at
                    // most two decimals in the current culture.
                    historyChartCaption.Text = UiL.Source(historyChartCaption, TextBlock.TextProperty) + " · " + UsageHistoryChart.MetricUnit(latest) + " · 최근 " + UsageHistoryChart.MetricValue(latest).Value.ToString("0.##", CultureInfo.CurrentCulture);
                }
                var info = new List<string>();
                if (!string.IsNullOrWhiteSpace(usageTrackingError)) info.Add(usageTrackingError);
                if (!usageJournal.Options.HistoryEnabled) info.Add("이력 기록이 꺼져 있습니다. 기존 기록만 표시합니다.");
                // A ResolutionMinutes above zero marks a bucketed point.
                if (historyFiltered.Any(p => p.ResolutionMinutes > 0)) info.Add("묶음 기록은 해당 시간대의 마지막 실제 확인값입니다. 평균이나 추정 사용량이 아닙니다.");
                // The final info line separates an empty journal from a journal whose points are
                // all excluded by the filters.
                if (points.Count == 0) info.Add("기록은 지금부터 쌓입니다. 서비스가 새로 확인되거나 수동 기록을 저장하면 표시되며, 과거 사용량은 복원하지 않습니다.");
                else if (historyFiltered.Count == 0) info.Add("서비스·항목·기간을 바꾸면 다른 기록을 확인할 수 있습니다.");
                else info.Add("확인 시각은 이 PC의 현지 시간입니다. CSV에는 현재 필터의 전체 기록을 담습니다.");
                historyInfo.Text = string.Join("\n", info.ToArray());
                historyExport.IsEnabled = historyFiltered.Count > 0;
                // The count shows every filtered point, and the suffix appears only above 150, the
                // number of rows actually rendered.
                historyCount.Text = "최근 기록 · " + historyFiltered.Count.ToString("N0") + "개" + (historyFiltered.Count > 150 ? " 중 최근 150개 표시" : "");
                historyRows.Children.Clear();
                // Reversing the ascending list puts the newest first, so Take(150) keeps the 150
                // newest points.
                foreach (UsageHistoryPoint point in historyFiltered.AsEnumerable().Reverse().Take(150)) historyRows.Children.Add(HistoryRow(point));
            } catch {
                // On any failure the view is reset. The analysis, the shared filtered list and the
                // rows are cleared, export is disabled, and an empty seven-day chart with gap 30
                // shows an error message. The journal itself is not written.
                if (historyAnalysis != null) historyAnalysis.Children.Clear();
                historyFiltered.Clear(); historyExport.IsEnabled = false; historyRows.Children.Clear();
                historyInfo.Text = "사용 이력을 읽지 못했습니다. 잠시 뒤 다시 열어 주세요. 저장된 기록은 변경하지 않았습니다.";
                historyChart.SetPoints(new List<UsageHistoryPoint>(), DateTimeOffset.Now.AddDays(-7), DateTimeOffset.Now, 30, "사용 이력을 불러오지 못했습니다.");
            } finally { historyUpdating = false; }
        }

        /// <summary>
        /// Rebuilds the notice panel from the journal's recent notices. It does nothing until both
        /// the panel and the journal exist, and it shows a placeholder line when there are none.
        /// </summary>
        private void RefreshRecentUsageNotices() {
            if (recentNoticeRows == null || usageJournal == null) return;
            List<UsageNotice> notices = usageJournal.GetRecentNotices();
            recentNoticeCount.Text = "최근 알림 · " + notices.Count + "개";
            recentNoticeRows.Children.Clear();
            if (notices.Count == 0) recentNoticeRows.Children.Add(HistoryText("아직 알림 기록이 없습니다.", 12, "#566369", FontWeights.Normal, new Thickness(0, 8, 0, 8)));
            foreach (UsageNotice notice in notices) {
                var row = new LocalizedStackPanel { Margin = new Thickness(0, 8, 4, 10) };
                string kind = UsageNoticeTitle(notice.Kind);
                row.Children.Add(HistoryText(HistoryServiceName(notice.ServiceId) + " · " + kind, 14, "#252827", FontWeights.SemiBold));
                row.Children.Add(HistoryText(notice.Message, 14, "#566369", FontWeights.Normal, new Thickness(0, 4, 0, 0)));
                // Times are converted to local time as month/day hour:minute. The scheduled time
                // is appended only when the notice has one.
                string time = notice.CreatedAt.ToLocalTime().ToString("MM/dd HH:mm") + " · " + L.Text("알림 확인 시각");
                if (notice.ScheduledAt.HasValue) time += " / " + notice.ScheduledAt.Value.ToLocalTime().ToString("MM/dd HH:mm") + " · " + L.Text("예정 시각");
                row.Children.Add(HistoryText(time, 11, "#647070", FontWeights.Normal, new Thickness(0, 5, 0, 0)));
                recentNoticeRows.Children.Add(row);
            }
        }

        /// <summary>
        /// The history window is opened first so the notices expander exists, then the expander is
        /// opened and scrolled into view.
        /// </summary>
        private void OpenRecentUsageNotices() {
            OpenUsageHistory();
            if (recentNoticesExpander != null) {
                recentNoticesExpander.IsExpanded = true;
                recentNoticesExpander.BringIntoView();
            }
        }

        /// <summary>
        /// Each row is a two-column grid with details on the left and the value on the right. Below
        /// 500 px of width, SizeChanged stacks them: details span both columns, and the value moves
        /// to row 1, left-aligned with an 8 px top margin.
        /// </summary>
        private FrameworkElement HistoryRow(UsageHistoryPoint point) {
            var grid = new LocalizedGrid { Margin = new Thickness(0, 14, 0, 14) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.8, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var details = new LocalizedStackPanel { Margin = new Thickness(0, 0, 16, 0) };
            var label = HistoryText(HistoryServiceName(point.ServiceId) + " · " + point.Label, 14, "#252827", FontWeights.SemiBold);
            // For manual points outside demo mode, only the service name goes through L.Text. The
            // label then goes to UiL.Raw, while other points keep the text built by HistoryText.
            if (!demo && point.Source == "manual") { label.Text = L.Text(HistoryServiceName(point.ServiceId)) + " · " + point.Label; UiL.Raw(label); }
            details.Children.Add(label);
            details.Children.Add(HistoryText(point.ObservedAt.ToLocalTime().ToString("MM/dd HH:mm:ss") + "  ·  " + HistorySourceName(point.Source) + (point.ResolutionMinutes > 0 ? " · " + point.ResolutionMinutes + "분 묶음" : ""), 10, "#647070", FontWeights.Normal, new Thickness(0, 5, 0, 0)));
            grid.Children.Add(details);
            var value = HistoryText(HistoryValue(point), 16, "#252827", FontWeights.SemiBold);
            value.HorizontalAlignment = HorizontalAlignment.Right; value.VerticalAlignment = VerticalAlignment.Center; value.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(value, 1); grid.Children.Add(value);
            grid.SizeChanged += (s, e) => {
                bool narrow = grid.ActualWidth < 500;
                Grid.SetColumnSpan(details, narrow ? 2 : 1); details.Margin = new Thickness(0, 0, narrow ? 0 : 16, 0);
                Grid.SetRow(value, narrow ? 1 : 0); Grid.SetColumn(value, narrow ? 0 : 1); Grid.SetColumnSpan(value, narrow ? 2 : 1);
                value.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                value.TextAlignment = narrow ? TextAlignment.Left : TextAlignment.Right;
                value.Margin = new Thickness(0, narrow ? 8 : 0, 0, 0);
            };
            return new LocalizedBorder { Child = grid, BorderBrush = BrushOf("#D6D9D7"), BorderThickness = new Thickness(0, 0, 0, 1) };
        }

        /// <summary>
        /// Priority: the display value (with a unit suffix for two specific service ids), then the
        /// remaining percent with at most one decimal, then the remaining amount in N2, then a
        /// dash. Example: a percent of 40 gives "40%", and 42.5 gives "42.5%".
        /// </summary>
        private static string HistoryValue(UsageHistoryPoint point) {
            if (!string.IsNullOrWhiteSpace(point.DisplayValue)) return point.DisplayValue + (point.ServiceId == "higgsfield" ? " 크레딧" : point.ServiceId == "higgsfield-api" ? " USD" : "");
            if (point.RemainingPercent.HasValue) return point.RemainingPercent.Value.ToString("0.#", CultureInfo.CurrentCulture) + "%";
            if (point.Remaining.HasValue) return point.Remaining.Value.ToString("N2", CultureInfo.CurrentCulture);
            return "—";
        }

        internal static string EscapeHistoryCsv(string value) {
            string text = value ?? "";
            string trimmed = text.TrimStart();
            // Since && binds tighter than ||, a leading apostrophe is added in two cases. One is a
            // first non-space character of =, +, - or @; the other is a very first character of
            // tab, CR or LF. This makes spreadsheet programs read the cell as text rather than a
            // formula.
            if (trimmed.Length > 0 && "=+-@".IndexOf(trimmed[0]) >= 0 || (text.Length > 0 && (text[0] == '\t' || text[0] == '\r' || text[0] == '\n'))) text = "'" + text;
            // The value is always quoted with inner quotes doubled. For example, a"b becomes
            // "a""b", =1 becomes "'=1", and null becomes "".
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        private void ExportUsageHistory() {
            // Export needs an open history window and at least one filtered point. The default
            // file name carries a timestamp, plus a sample marker in demo mode.
            if (historyWindow == null || historyFiltered.Count == 0) return;
            var save = new SaveFileDialog { Title = L.Text("현재 필터의 사용 이력 내보내기"), Filter = L.Text("CSV 파일 (*.csv)|*.csv"), DefaultExt = ".csv", AddExtension = true, FileName = "Evvatra-" + (demo ? "Sample-" : "") + "History-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".csv", OverwritePrompt = true };
            // ShowDialog returns a nullable bool, so a cancelled dialog returns null and stops
            // here, just like false.
            if (save.ShowDialog(historyWindow) != true) return;
            try {
                var lines = new StringBuilder();
                lines.AppendLine(L.Text("서비스,항목,출처,확인시각(시간대포함),남은비율(%),잔량,한도,초기화예정시각(시간대포함),표시값,단위,묶음간격(분)"));
                foreach (UsageHistoryPoint point in historyFiltered) {
                    string[] cells = {
                        L.Text(HistoryServiceName(point.ServiceId)), point.Source == "manual" ? point.Label : L.Text(point.Label), L.Text((demo ? "예시 · " : "") + HistorySourceName(point.Source)),
                        point.ObservedAt.ToLocalTime().ToString("o", CultureInfo.InvariantCulture), point.RemainingPercent.HasValue ? point.RemainingPercent.Value.ToString("R", CultureInfo.InvariantCulture) : "",
                        point.Remaining.HasValue ? point.Remaining.Value.ToString("R", CultureInfo.InvariantCulture) : "", point.Limit.HasValue ? point.Limit.Value.ToString("R", CultureInfo.InvariantCulture) : "",
                        point.ResetsAt.HasValue ? point.ResetsAt.Value.ToLocalTime().ToString("o", CultureInfo.InvariantCulture) : "", L.Text(HistoryValue(point)), L.Text(UsageHistoryChart.MetricUnit(point)),
                        point.ResolutionMinutes.ToString(CultureInfo.InvariantCulture)
                    };
                    lines.AppendLine(string.Join(",", cells.Select(EscapeHistoryCsv)));
                }
                // UTF8Encoding(true) writes a byte-order mark so readers can detect UTF-8. An
                // existing file at the chosen path is replaced, after the dialog's overwrite
                // prompt.
                File.WriteAllText(save.FileName, lines.ToString(), new UTF8Encoding(true));
                historyInfo.Text = (demo ? "예시 데이터 " : "") + historyFiltered.Count.ToString("N0") + "개를 CSV로 저장했습니다.";
            } catch {
                historyInfo.Text = "CSV를 저장하지 못했습니다. 파일이 열려 있으면 닫거나 다른 저장 위치를 선택해 주세요.";
            }
        }
        private void OpenNotificationSettings() {
            // An already open notification window is brought to the front instead of building a
            // second one.
            if (notificationWindow != null) { notificationWindow.Activate(); return; }
            BuildNotificationSettingsDialog().Show();
        }

    }
}
