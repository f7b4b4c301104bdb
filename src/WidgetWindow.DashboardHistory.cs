/*
 * Rebuilds the dashboard's usage-history view from the usage journal and the connected provider
 * views. UpdateDashboardHistoryData drops future points, works out the service and metric lists,
 * keeps both combo boxes and the stored selection keys in step, and narrows the points to the
 * chosen period, service and metric in dashboardHistoryFiltered. It then fills either the analysis
 * cards or, through BuildDashboardHistoryRecords, a chart, insights and records cards that are
 * created once and afterwards only updated. UpdateDashboardHistoryStatus writes the explanatory
 * text, a busy flag blocks nested updates, and any exception leaves an empty view with an error
 * message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace UsageWidget {
public partial class WidgetWindow : LocalizedWindow {
  /// <summary>
  /// With resetMetric true the metric selection is derived again; otherwise the stored key is kept
  /// for as long as it still matches an available metric.
  /// </summary>
  private void UpdateDashboardHistoryData(bool resetMetric) {
    // Any call made while an update is running is ignored, as is any call before the content panel
    // exists.
    if (dashboardHistoryUpdating || dashboardHistoryContent == null) return;
    if (!ProFeaturesAvailable) { LockDashboardHistory(); return; }
    dashboardHistoryUpdating = true;
    try {
      DateTimeOffset now = DateTimeOffset.Now;
      // Points stamped after now are dropped and the rest are sorted oldest first; the records
      // list below reverses this order to show the newest points first.
      List<UsageHistoryPoint> points = usageJournal.GetHistory().Where(delegate(UsageHistoryPoint point) { return point.ObservedAt <= now; }).OrderBy(delegate(UsageHistoryPoint point) { return point.ObservedAt; }).ToList();
      // Only these ids can ever be listed, in whatever order the display-name sort gives them,
      // even if other services are connected or recorded.
      string[] known = { "codex", "eleven", "openai", "claude", "gemini", "cursor", "higgsfield", "higgsfield-api" };
      HashSet<string> connected = new HashSet<string>(DashboardViews().Select(delegate(ProviderView view) { return view.Id; }), StringComparer.Ordinal);
      // A service is listed when it is connected or has at least one recorded point.
      List<string> serviceIds = known.Where(delegate(string id) { return connected.Contains(id) || points.Any(delegate(UsageHistoryPoint point) { return point.ServiceId == id; }); }).OrderBy(HistoryServiceName).ToList();
      // Runs only while nothing has been chosen yet (null). The order of preference is a connected
      // service with history, then any connected service, then any listed service, then "", which
      // stands for all services.
      if (dashboardHistoryServiceId == null)
        dashboardHistoryServiceId = serviceIds.FirstOrDefault(delegate(string id) { return connected.Contains(id) && points.Any(delegate(UsageHistoryPoint point) { return point.ServiceId == id; }); })
          ?? serviceIds.FirstOrDefault(delegate(string id) { return connected.Contains(id); }) ?? serviceIds.FirstOrDefault() ?? "";
      // A remembered service that is no longer listed falls back to all services.
      if (!string.IsNullOrEmpty(dashboardHistoryServiceId) && !serviceIds.Contains(dashboardHistoryServiceId)) dashboardHistoryServiceId = "";
      // Compares the items after the leading all-services entry with serviceIds and rebuilds the
      // list only when they differ, so an unchanged list keeps its items.
      if (!serviceIds.SequenceEqual(dashboardHistoryService.Items.OfType<ComboBoxItem>().Skip(1).Select(delegate(ComboBoxItem item) { return (string)item.Tag; }))) {
        dashboardHistoryService.Items.Clear();
        dashboardHistoryService.Items.Add(new LocalizedComboBoxItem { Content = "모든 서비스", Tag = "" });
        foreach (string id in serviceIds) dashboardHistoryService.Items.Add(new LocalizedComboBoxItem { Content = HistoryServiceName(id), Tag = id });
      }
      // When there are no services and no items, the comparison above sees two empty sequences as
      // equal and skips the rebuild, so the all-services entry is added here.
      if (dashboardHistoryService.Items.Count == 0) dashboardHistoryService.Items.Add(new LocalizedComboBoxItem { Content = "모든 서비스", Tag = "" });
      // First throws when no item has a matching tag; the steps above keep the id either "" or in
      // serviceIds, so one should match.
      dashboardHistoryService.SelectedItem = dashboardHistoryService.Items.OfType<ComboBoxItem>().First(delegate(ComboBoxItem item) { return (string)item.Tag == dashboardHistoryServiceId; });

      List<UsageHistoryPoint> scoped = string.IsNullOrEmpty(dashboardHistoryServiceId)
        ? points : points.Where(delegate(UsageHistoryPoint point) { return point.ServiceId == dashboardHistoryServiceId; }).ToList();
      // There is one candidate per recorded point, and duplicates are removed below. In demo mode
      // no candidate is marked manual.
      List<HistoryMetricChoice> metrics = scoped.Select(delegate(UsageHistoryPoint point) { return new HistoryMetricChoice {
        ServiceId = point.ServiceId, Label = point.Label, Manual = !demo && point.Source == "manual", IncludeService = string.IsNullOrEmpty(dashboardHistoryServiceId) }; }).ToList();
      // Adds the rows of each in-scope connected service's current snapshot, so a metric can be
      // chosen before any point for it has been recorded.
      foreach (string id in serviceIds.Where(delegate(string id) { return connected.Contains(id) && (string.IsNullOrEmpty(dashboardHistoryServiceId) || id == dashboardHistoryServiceId); })) {
        ProviderView view = ViewFor(id);
        if (view.Snapshot == null || view.Snapshot.Rows == null) continue;
        foreach (UsageRow row in view.Snapshot.Rows.Where(delegate(UsageRow row) { return row != null && !string.IsNullOrEmpty(row.Label); }))
          metrics.Add(new HistoryMetricChoice { ServiceId = id, Label = row.Label, Manual = !demo && UsageFreshness.Source(view) == "manual", IncludeService = string.IsNullOrEmpty(dashboardHistoryServiceId) });
      }
      // GroupBy keeps the order in which items were added, so Last picks the snapshot entry over a
      // recorded one with the same key, and its Manual flag wins. Sorting is by service name, then
      // manual metrics first (priority 0), then AnalysisPeriodPriority, then label.
      metrics = metrics.Where(delegate(HistoryMetricChoice metric) { return !string.IsNullOrEmpty(metric.Label); })
        .GroupBy(DashboardMetricKey).Select(delegate(IGrouping<string, HistoryMetricChoice> group) { return group.Last(); })
        .OrderBy(delegate(HistoryMetricChoice metric) { return HistoryServiceName(metric.ServiceId); })
        .ThenBy(delegate(HistoryMetricChoice metric) { return metric.Manual ? 0 : AnalysisPeriodPriority(metric.Label); })
        .ThenBy(delegate(HistoryMetricChoice metric) { return metric.Label; }).ToList();
      // When showing all services the default key is "", meaning no single metric; for one service
      // it is the first metric after sorting.
      if (resetMetric || dashboardHistoryMetricKey == null)
        dashboardHistoryMetricKey = !string.IsNullOrEmpty(dashboardHistoryServiceId) && metrics.Count > 0 ? DashboardMetricKey(metrics[0]) : "";
      if (!string.IsNullOrEmpty(dashboardHistoryMetricKey) && !metrics.Any(delegate(HistoryMetricChoice metric) { return DashboardMetricKey(metric) == dashboardHistoryMetricKey; })) dashboardHistoryMetricKey = "";
      // Rebuilds when the list is empty, when the key and Manual sequence differs from the items
      // after the placeholder, or when the existing items were built for the other scope.
      // IncludeService has to be checked on its own because the sequence compares only key and
      // Manual.
      if (dashboardHistoryMetric.Items.Count == 0 || !metrics.Select(delegate(HistoryMetricChoice metric) { return DashboardMetricKey(metric) + "\n" + metric.Manual; })
          .SequenceEqual(dashboardHistoryMetric.Items.OfType<HistoryMetricChoice>().Skip(1).Select(delegate(HistoryMetricChoice metric) { return DashboardMetricKey(metric) + "\n" + metric.Manual; })) ||
          dashboardHistoryMetric.Items.OfType<HistoryMetricChoice>().Skip(1).Any(delegate(HistoryMetricChoice metric) { return metric.IncludeService != string.IsNullOrEmpty(dashboardHistoryServiceId); })) {
        dashboardHistoryMetric.Items.Clear();
        // The empty choice at index 0 has a null Label and stands for all metrics, which is why
        // the comparisons above skip one item.
        dashboardHistoryMetric.Items.Add(new HistoryMetricChoice());
        foreach (HistoryMetricChoice metric in metrics) dashboardHistoryMetric.Items.Add(metric);
      }
      // If no item carries the stored key, First throws and the catch block below clears the view.
      dashboardHistoryMetric.SelectedItem = dashboardHistoryMetric.Items.OfType<HistoryMetricChoice>().First(delegate(HistoryMetricChoice metric) { return DashboardMetricKey(metric) == dashboardHistoryMetricKey; });
      HistoryMetricChoice selectedMetric = dashboardHistoryMetric.SelectedItem as HistoryMetricChoice;

      // For example, with dashboardHistoryDays at 7 the window covers the last seven days up to
      // now.
      DateTimeOffset start = now.AddDays(-dashboardHistoryDays);
      // With no selection, or with the placeholder (null Label), every metric in scope is kept;
      // otherwise both service and label must match, since && binds tighter than ||.
      dashboardHistoryFiltered = scoped.Where(delegate(UsageHistoryPoint point) { return point.ObservedAt >= start && (selectedMetric == null || selectedMetric.Label == null || point.ServiceId == selectedMetric.ServiceId && point.Label == selectedMetric.Label); }).ToList();
      CaptureDashboardAnalysisDisclosures();
      // Passes the count of all past points, not just the filtered ones, so the empty-journal
      // message appears only when nothing at all has been recorded.
      UpdateDashboardHistoryStatus(points.Count);
      if (dashboardHistoryExport != null) dashboardHistoryExport.IsEnabled = dashboardHistoryFiltered.Count > 0;
      if (dashboardHistoryAnalysisOnly) {
        // The analysis cards cover every metric in scope, or only the selected one when a metric
        // key is set.
        List<HistoryMetricChoice> analysisMetrics = string.IsNullOrEmpty(dashboardHistoryMetricKey) ? metrics
          : metrics.Where(delegate(HistoryMetricChoice metric) { return DashboardMetricKey(metric) == dashboardHistoryMetricKey; }).ToList();
        UpdateDashboardAnalysisCards(analysisMetrics, points, connected, now);
      }
      else BuildDashboardHistoryRecords(selectedMetric, start, now);
    } catch {
      // On any failure the filtered list and the content are emptied and export is disabled before
      // the retry message is shown; finally then clears the busy flag so that later calls can run.
      dashboardHistoryFiltered.Clear();
      dashboardHistoryContent.Children.Clear();
      ResetDashboardHistoryVisuals();
      if (dashboardHistoryExport != null) dashboardHistoryExport.IsEnabled = false;
      dashboardHistoryStatus.Text = "이력을 불러오지 못했습니다. 잠시 뒤 다시 확인해 주세요.";
    } finally { dashboardHistoryUpdating = false; }
  }
  /// <summary>
  /// Lines are joined with newlines: first the tracking error, then a notice if recording is off,
  /// then exactly one of three messages, for an empty journal, for the analysis view or for the
  /// records view.
  /// </summary>
  private void UpdateDashboardHistoryStatus(int total) {
    List<string> lines = new List<string>();
    if (!string.IsNullOrWhiteSpace(usageTrackingError)) lines.Add(usageTrackingError);
    if (!usageJournal.Options.HistoryEnabled) lines.Add("이력 기록이 꺼져 있습니다. 기존 기록만 표시합니다.");
    if (total == 0) lines.Add("기록은 지금부터 쌓입니다. 서비스가 새로 확인되거나 수동 기록을 저장하면 표시되며, 과거 사용량은 복원하지 않습니다.");
    else if (dashboardHistoryAnalysisOnly) lines.Add("관측한 사용 추세에 따른 참고값입니다. 사용 패턴에 따라 달라질 수 있습니다.");
    else lines.Add("확인 시각은 이 PC의 현지 시간입니다. CSV에는 현재 필터의 전체 기록을 담습니다.");
    dashboardHistoryStatus.Text = string.Join("\n", lines);
  }

  private void BuildDashboardHistoryRecords(HistoryMetricChoice metric, DateTimeOffset start, DateTimeOffset now) {
    List<UsageHistoryPoint> plottable = dashboardHistoryFiltered.Where(delegate(UsageHistoryPoint point) { return UsageHistoryChart.MetricValue(point).HasValue; }).ToList();
    // Counts distinct service and label pairs; more than one means the filtered records mix
    // metrics.
    int metricCount = dashboardHistoryFiltered.Select(delegate(UsageHistoryPoint point) { return point.ServiceId + "\n" + point.Label; }).Distinct().Count();
    // Checks run in this order: no records, several metrics, no numeric values, mixed units. For
    // example, three points of one metric, two in percent and one in credits, give the unit
    // message. A null message means the chart can be drawn.
    string stateMessage = dashboardHistoryFiltered.Count == 0 ? "이 기간에 확인한 기록이 없습니다."
      : metricCount > 1 ? "항목을 하나 선택하면 잔량 추이를 표시합니다."
      : plottable.Count == 0 ? "그래프로 표시할 수치가 없습니다. 아래 기록을 확인하세요."
      : plottable.Select(UsageHistoryChart.MetricUnit).Distinct().Count() > 1 ? "기록의 단위가 변경되었습니다. 아래에서 개별 수치를 확인하세요." : null;
    // The chart field being null marks that the cards are not built yet; the content is cleared
    // first so earlier children do not stay above the new cards.
    if (dashboardHistoryChart == null) {
      dashboardHistoryContent.Children.Clear();
      LocalizedStackPanel chartPanel = new LocalizedStackPanel();
      dashboardHistoryChartCaption = DashboardText("잔량 추이", 16, "#252827", FontWeights.SemiBold, new Thickness(0, 0, 0, 6));
      chartPanel.Children.Add(dashboardHistoryChartCaption);
      dashboardHistoryChartRange = DashboardText("", 13, "#647070", FontWeights.Normal, new Thickness(0, 0, 0, 12)); UiL.Raw(dashboardHistoryChartRange);
      chartPanel.Children.Add(dashboardHistoryChartRange);
      dashboardHistoryChart = new UsageHistoryChart { Height = 238, ReadableDashboardText = true, HorizontalAlignment = HorizontalAlignment.Stretch };
      AutomationProperties.SetName(dashboardHistoryChart, L.Text("기록된 잔량 추이 · 항목별 백분율, 크레딧 또는 USD"));
      chartPanel.Children.Add(dashboardHistoryChart);
      chartPanel.Children.Add(DashboardText("점은 확인된 값입니다. 수동 기록, 초기화 시각, 수집 간 공백은 선으로 연결하지 않습니다.", 13, "#647070", FontWeights.Normal, new Thickness(0, 12, 0, 0)));
      Border chartCard = DashboardCard(chartPanel); chartCard.Padding = new Thickness(20); chartCard.Margin = new Thickness(0, 0, 0, 16);
      dashboardHistoryContent.Children.Add(chartCard);
      dashboardHistoryInsights = CreateDashboardHistoryInsights();
      dashboardHistoryContent.Children.Add(dashboardHistoryInsights.Card);
      dashboardHistoryRecordsCaption = DashboardText("최근 기록", 16, "#252827", FontWeights.SemiBold, null);
      dashboardHistoryRecords = new LocalizedStackPanel { Margin = new Thickness(0, 14, 0, 0) };
      LocalizedExpander records = new LocalizedExpander { Header = dashboardHistoryRecordsCaption, Content = dashboardHistoryRecords, IsExpanded = false, Foreground = Fore, FontSize = 14 };
      AutomationProperties.SetAutomationId(records, "dashboard-history-records");
      bool recordsExpanded;
      // Restores the expander's open state by the same key that is stored in the card's Tag.
      if (dashboardHistoryDisclosureStates.TryGetValue("history:records", out recordsExpanded)) records.IsExpanded = recordsExpanded;
      Border recordsCard = DashboardCard(records); recordsCard.Padding = new Thickness(20); recordsCard.Margin = new Thickness(0, 0, 0, 16); recordsCard.Tag = "history:records";
      dashboardHistoryContent.Children.Add(recordsCard);
    }
    dashboardHistoryChartCaption.Text = L.Text("잔량 추이");
    if (metric != null && metric.Label != null)
      dashboardHistoryChartCaption.Text = (metric.Manual ? metric.Label : L.Text(metric.Label)) + " · " + L.Text("잔량 추이");
    UiL.Raw(dashboardHistoryChartCaption);
    dashboardHistoryChartRange.Text = DashboardObservedDateRange(start, now) + " · " + L.Text("현지 시간");
    // Animates only when both the app setting and the system's client-area animation are on.
    dashboardHistoryChart.AnimationsEnabled = settings.AnimationsEnabled && SystemParameters.ClientAreaAnimation;
    // The fourth argument is three refresh intervals in minutes, at least 30: 300 seconds gives 15
    // and so 30, and 1200 seconds gives 60. When a state message applies, the chart gets no points
    // and shows the message instead.
    dashboardHistoryChart.SetPoints(stateMessage == null ? dashboardHistoryFiltered : new List<UsageHistoryPoint>(), start, now, Math.Max(30, settings.RefreshSeconds / 60.0 * 3), stateMessage);
    UpdateDashboardHistoryInsights(metric, now);

    // The count uses current-culture grouping, for example 1,234.
    string captionText = L.Text("최근 기록") + " · " + dashboardHistoryFiltered.Count.ToString("N0", CultureInfo.CurrentCulture);
    if (dashboardHistoryFiltered.Count > 100) captionText += " · " + L.Text("최근 100개 표시");
    dashboardHistoryRecordsCaption.Text = captionText;
    UiL.Raw(dashboardHistoryRecordsCaption);
    // Relies on the oldest-first sort to take the newest 100 points, newest first.
    List<UsageHistoryPoint> rows = dashboardHistoryFiltered.AsEnumerable().Reverse().Take(100).ToList();
    // The key covers the caption (which includes the total count), the language and every
    // displayed field of each row; an identical key means the rows on screen are still correct, so
    // they are not rebuilt.
    string key = captionText + "|" + L.Language + "|" + string.Join("\n", rows.Select(delegate(UsageHistoryPoint point) {
      return point.ServiceId + "|" + point.Label + "|" + point.Source + "|" + point.ObservedAt.ToString("o", CultureInfo.InvariantCulture) + "|" + point.RemainingPercent + "|" + point.Remaining + "|" + point.Limit + "|" + point.ResetsAt + "|" + point.DisplayValue + "|" + point.ResolutionMinutes; }));
    if (dashboardHistoryRecordsKey == key) return;
    dashboardHistoryRecordsKey = key;
    dashboardHistoryRecords.Children.Clear();
    if (dashboardHistoryFiltered.Count == 0) dashboardHistoryRecords.Children.Add(DashboardText("이 기간에 확인한 기록이 없습니다.", 14, "#647070", FontWeights.Normal, null));
    foreach (UsageHistoryPoint point in rows) dashboardHistoryRecords.Children.Add(DashboardHistoryRow(point));
    // The footnote is added when any filtered point is a grouped point (ResolutionMinutes above
    // 0), even if it falls outside the 100 rows shown.
    if (dashboardHistoryFiltered.Any(delegate(UsageHistoryPoint point) { return point.ResolutionMinutes > 0; }))
      dashboardHistoryRecords.Children.Add(DashboardText("묶음 기록은 해당 시간대의 마지막 실제 확인값입니다. 평균이나 추정 사용량이 아닙니다.", 13, "#647070", FontWeights.Normal, new Thickness(0, 16, 0, 0)));
  }
}
}
