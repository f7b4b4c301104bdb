/*
 * Builds the weekly usage summary cards and their clipboard text, and keeps the widget window
 * inside the work area of a monitor. CreateWeeklySummaryCard lays out empty text blocks, and
 * UpdateWeeklySummaryCard fills them using the same formatting helpers that WeeklySummaryText uses
 * for plain text. The geometry code restores saved bounds at startup and hooks window messages
 * once the handle exists. It folds moves, display changes and finished resizes into one background
 * clamp. The moving, applying and disposed flags decide whether a refresh runs, so a user drag,
 * the window's own bound changes or teardown do not start another clamp.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Linq;
using Microsoft.Win32;

namespace UsageWidget {
  public partial class WidgetWindow : LocalizedWindow {
    /// <summary>
    /// Builds only the layout: every text block starts empty and is filled by
    /// UpdateWeeklySummaryCard, so callers must run the update before the card shows data. The two
    /// Border elements are one-pixel top rules that split identity and consumption from the
    /// comparison, and the comparison from the low and peak lines.
    /// </summary>
    private WeeklySummaryCard CreateWeeklySummaryCard(WeeklyUsageItem item) {
      WeeklySummaryCard card = new WeeklySummaryCard(); LocalizedStackPanel content = new LocalizedStackPanel();
      DockPanel header = new DockPanel();
      Image icon = new Image { Source = ServiceIcons.Get(item.ServiceId), Width = 20, Height = 20, Margin = new Thickness(0, 2, 10, 0), VerticalAlignment = VerticalAlignment.Top };
      DockPanel.SetDock(icon, Dock.Left); header.Children.Add(icon);
      card.Identity = WeeklyText("", 16, FontWeights.SemiBold, new Thickness(0)); header.Children.Add(card.Identity);
      content.Children.Add(header);
      content.Children.Add(WeeklyLabel("관측 소모량", 13, new Thickness(0, 18, 0, 2)));
      // The fixed line height and tabular numerals keep the large consumption figure from shifting
      // width or height as its digits change between updates.
      card.Consumption = WeeklyText("", 32, FontWeights.SemiBold, new Thickness(0)); card.Consumption.LineHeight = 42;
      Typography.SetNumeralAlignment(card.Consumption, FontNumeralAlignment.Tabular); content.Children.Add(card.Consumption);
      card.Coverage = WeeklyText("", 13, FontWeights.Normal, new Thickness(0, 4, 0, 0)); content.Children.Add(card.Coverage);
      content.Children.Add(new Border { BorderBrush = BrushOf("#D6D9D7"), BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 16, 0, 16) });
      card.Comparison = WeeklyText("", 14, FontWeights.SemiBold, new Thickness(0)); content.Children.Add(card.Comparison);
      card.Detail = WeeklyText("", 13, FontWeights.Normal, new Thickness(0, 6, 0, 0)); content.Children.Add(card.Detail);
      content.Children.Add(new Border { BorderBrush = BrushOf("#D6D9D7"), BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 16, 0, 16) });
      card.Low = WeeklyText("", 14, FontWeights.Normal, new Thickness(0)); content.Children.Add(card.Low);
      card.Peak = WeeklyText("", 14, FontWeights.Normal, new Thickness(0, 10, 0, 0)); content.Children.Add(card.Peak);
      // The service and label are copied into locals so the click handler captures plain strings
      // rather than the item. The click presets the history view to this metric over 7 days before
      // navigating. The button key uses WeeklyKey, which joins service id and label with a
      // newline.
      string service = item.ServiceId, label = item.Label; Button history = WeeklyAction("해당 이력 보기", () => { SetDashboardHistoryService(service); dashboardHistoryMetricKey = service + "\n" + label; dashboardHistoryDays = 7; NavigateDashboard("history"); }, "weekly-history:" + WeeklyKey(item));
      history.Margin = new Thickness(0, 18, 0, 0); content.Children.Add(history);
      card.Root = DashboardCard(content); return card;
    }
    /// <summary>
    /// The low threshold comes from the caller instead of the report, so the same card can be
    /// refreshed with whatever threshold the dashboard holds. Detail always shows the previous
    /// period's coverage. It gains an extra note only when the current period has buckets that
    /// could not be assigned to a single day.
    /// </summary>
    private void UpdateWeeklySummaryCard(WeeklySummaryCard card, WeeklyUsageItem item, int lowThreshold) {
      card.Identity.Text = WeeklyIdentity(item, demo);
      card.Consumption.Text = WeeklyConsumption(item.Current, item.Unit);
      card.Coverage.Text = String.Format(CultureInfo.CurrentCulture, L.Text("관측 {0}/7일 · 확정 구간 {1}시간"), item.Current.ObservedDays, WeeklyNumber(item.Current.CoveredHours));
      card.Comparison.Text = WeeklyComparison(item);
      card.Low.Text = WeeklyLow(item, lowThreshold);
      card.Peak.Text = WeeklyPeak(item);
      card.Detail.Text = String.Format(CultureInfo.CurrentCulture, L.Text("이전 7일 · 관측 {0}/7일 · 확정 구간 {1}시간"), item.Previous.ObservedDays, WeeklyNumber(item.Previous.CoveredHours));
      if (item.Current.UnassignedDayBuckets > 0) card.Detail.Text += "\n" + L.Text("날짜 경계를 넘은 구간은 주간 합계에만 포함하며 일별 최다 계산에서는 제외합니다.");
    }
    private static string WeeklyKey(WeeklyUsageItem item) { return item.ServiceId + "\n" + item.Label; }
    /// <summary>
    /// The format keeps at most two decimals and groups thousands in the current culture, so in
    /// en-US 1234.5 gives "1,234.5" and 0.004 gives "0".
    /// </summary>
    private static string WeeklyNumber(double value) { return value.ToString("#,0.##", CultureInfo.CurrentCulture); }
    /// <summary>
    /// The manual-source flag is suppressed for examples, so demo data never gets the manual
    /// marking even when its Source is "manual".
    /// </summary>
    private static string WeeklyIdentity(WeeklyUsageItem item, bool example = false) { return UsageMetricTitle(item.ServiceId, item.Label, item.Source == "manual" && !example); }
    /// <summary>
    /// The end date shown is LocalEndExclusive minus one day, because the report end is exclusive.
    /// The comparison line covers the 7 days before LocalStart. For a start of 2.8, it runs from 7
    /// days earlier up to the day before the start. Dates use the invariant culture so the digits
    /// stay fixed, while the labels are localized.
    /// </summary>
    private static string WeeklyRangeText(WeeklyUsageReport report) {
      return report.LocalStart.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture) + " – " + report.LocalEndExclusive.AddDays(-1).ToString("yyyy.MM.dd", CultureInfo.InvariantCulture) + " · " + L.Text("현지 시간 · 오늘 제외") + "\n"
        + String.Format(CultureInfo.CurrentCulture, L.Text("비교 기간 · {0} – {1}"), report.LocalStart.AddDays(-7).ToString("yyyy.MM.dd", CultureInfo.InvariantCulture), report.LocalStart.AddDays(-1).ToString("yyyy.MM.dd", CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// An em dash stands for "no consumption measured", which is kept apart from a measured 0. The
    /// unit is localized and omitted when it is null or empty.
    /// </summary>
    private static string WeeklyConsumption(WeeklyUsagePeriod period, string unit) {
      if (!period.HasConsumption) return "—";
      return WeeklyNumber(period.Consumption) + (String.IsNullOrEmpty(unit) ? "" : " " + L.Text(unit));
    }
    /// <summary>
    /// Three outcomes are possible. A comparable item without a percentage means the previous
    /// consumption made a rate impossible, so both totals are shown without a rate. A
    /// non-comparable item shows its Reason, or a default message when Reason is empty. Otherwise
    /// the signed rate is shown. With the format "+0.#;-0.#;0", the value 12.34 gives "+12.3", -5
    /// gives "-5" and 0 gives "0".
    /// </summary>
    private static string WeeklyComparison(WeeklyUsageItem item) {
      if (item.Comparable && !item.DifferencePercent.HasValue) return String.Format(CultureInfo.CurrentCulture, L.Text("이전 7일 · {0} → {1} · 이전 소모량이 0이라 증감률은 표시하지 않습니다."), WeeklyConsumption(item.Previous, item.Unit), WeeklyConsumption(item.Current, item.Unit));
      if (!item.Comparable || !item.DifferencePercent.HasValue) return L.Text(String.IsNullOrEmpty(item.Reason) ? "이전 7일과 비교할 기록이 부족합니다." : item.Reason);
      return String.Format(CultureInfo.CurrentCulture, L.Text("이전 7일 대비 {0}% · {1} → {2}"), item.DifferencePercent.Value.ToString("+0.#;-0.#;0", CultureInfo.CurrentCulture), WeeklyConsumption(item.Previous, item.Unit), WeeklyConsumption(item.Current, item.Unit));
    }
    /// <summary>
    /// When no ratio data exists for the period, the counts are replaced by a fixed message rather
    /// than showing zero low days.
    /// </summary>
    private static string WeeklyLow(WeeklyUsageItem item, int threshold) {
      if (!item.Current.LowDaysAvailable) return L.Text("저잔량 관측일 · 비율 정보 없음");
      return String.Format(CultureInfo.CurrentCulture, L.Text("저잔량 관측 {0}일 · {1}% 이하 · 비율 확인 {2}일"), item.Current.LowDays, threshold, item.Current.LowSampleDays);
    }
    private static string WeeklyPeak(WeeklyUsageItem item) {
      // Both the peak day and the peak amount must be present. Without them, a measured
      // consumption of exactly 0 gives a "no consumption observed" text, while missing data gives
      // an "insufficient records" text.
      if (!item.Current.PeakDay.HasValue || !item.Current.PeakConsumption.HasValue) return L.Text(item.Current.HasConsumption && item.Current.Consumption == 0 ? "일별 관측 소모 최다 · 관측된 소모 없음" : "일별 관측 소모 최다 · 기록 부족");
      return String.Format(CultureInfo.CurrentCulture, L.Text("일별 관측 소모 최다 · {0} · {1} {2}"), item.Current.PeakDay.Value.ToString("MM.dd", CultureInfo.InvariantCulture), WeeklyNumber(item.Current.PeakConsumption.Value), L.Text(item.Unit ?? ""));
    }
    /// <summary>
    /// Picks the comparable item with the largest absolute change, so a -40% item wins over a +25%
    /// item. Because OrderByDescending is stable, ties keep the order of report.Items. With no such
    /// item, it falls back to a count of items that have measured consumption, or to a
    /// collecting-records message when that count is 0.
    /// </summary>
    private static string WeeklyHighlightsText(WeeklyUsageReport report, bool example) {
      WeeklyUsageItem item = report.Items.Where(candidate => candidate.Comparable && candidate.DifferencePercent.HasValue).OrderByDescending(candidate => Math.Abs(candidate.DifferencePercent.Value)).FirstOrDefault();
      if (item != null) return WeeklyIdentity(item, example) + " · " + String.Format(CultureInfo.CurrentCulture, L.Text("이전 7일 대비 {0}%"), item.DifferencePercent.Value.ToString("+0.#;-0.#;0", CultureInfo.CurrentCulture));
      int measured = report.Items.Count(candidate => candidate.Current.HasConsumption);
      return measured > 0 ? String.Format(CultureInfo.CurrentCulture, L.Text("{0}개 항목의 관측 소모량을 정리했습니다."), measured) : L.Text("기록을 모으고 있습니다. 관측하지 못한 사용량을 0으로 표시하지 않습니다.");
    }
    /// <summary>
    /// When history is off or no journal exists, the summary view is refreshed instead of copying.
    /// </summary>
    private void CopyWeeklySummary() {
      if (usageJournal == null || !usageJournal.Options.HistoryEnabled) { RefreshWeeklySummary(); return; }
      try {
        // The journal and owner are captured before the read, so WeeklyAccessMatches can later
        // detect whether either changed while the report was being built.
        UsageJournal journal = usageJournal; string owner = ServiceReadingOwner; WeeklyUsageReport report = ReadWeeklySummary(DateTimeOffset.Now);
        // Does nothing when no item has a current data point or measured consumption, so an empty
        // summary is never copied.
        if (report == null || !report.Items.Any(item => item.Current.PointCount > 0 || item.Current.HasConsumption)) return;
        // The text is built before the access check, and nothing reaches the clipboard unless the
        // check passes. On a mismatch the view is refreshed instead.
        string text = WeeklySummaryText(report, demo); if (!WeeklyAccessMatches(journal, owner)) { RefreshWeeklySummary(); return; }
        System.Windows.Clipboard.SetText(text); if (weeklyCopyStatus != null) weeklyCopyStatus.Text = L.Text("주간 요약을 복사했습니다.");
      } catch { if (weeklyCopyStatus != null) weeklyCopyStatus.Text = L.Text("복사하지 못했습니다. 잠시 뒤 다시 시도해 주세요."); }
    }
    /// <summary>
    /// Writes the same lines the card shows, in card order, with a blank line between items. The
    /// low threshold comes from the report rather than from a caller.
    /// </summary>
    internal static string WeeklySummaryText(WeeklyUsageReport report, bool example = false) {
      StringBuilder text = new StringBuilder();
      text.AppendLine("Nephylo · " + L.Text("주간 요약")); text.AppendLine(WeeklyRangeText(report));
      text.AppendLine(L.Text("관측한 구간의 소모량입니다. 앱을 끈 시간과 누락 구간은 추정하지 않으며 실제 총사용량과 다를 수 있습니다."));
      foreach (WeeklyUsageItem item in report.Items) {
        text.AppendLine(); text.AppendLine(WeeklyIdentity(item, example)); text.AppendLine(L.Text("관측 소모량") + " · " + WeeklyConsumption(item.Current, item.Unit));
        text.AppendLine(String.Format(CultureInfo.CurrentCulture, L.Text("관측 {0}/7일 · 확정 구간 {1}시간"), item.Current.ObservedDays, WeeklyNumber(item.Current.CoveredHours)));
        text.AppendLine(WeeklyComparison(item)); text.AppendLine(WeeklyLow(item, report.LowThresholdPercent)); text.AppendLine(WeeklyPeak(item));
        text.AppendLine(String.Format(CultureInfo.CurrentCulture, L.Text("이전 7일 · 관측 {0}/7일 · 확정 구간 {1}시간"), item.Previous.ObservedDays, WeeklyNumber(item.Previous.CoveredHours)));
        if (item.Current.UnassignedDayBuckets > 0) text.AppendLine(L.Text("날짜 경계를 넘은 구간은 주간 합계에만 포함하며 일별 최다 계산에서는 제외합니다."));
      }
      // TrimEnd drops the trailing newline left by the last AppendLine.
      return text.ToString().TrimEnd();
    }
    #region Window Geometry

    /// <summary>
    /// Applies saved bounds right away, before a window handle exists. The message hook can only be
    /// added in SourceInitialized. Closing, dispatcher shutdown and HwndSource disposal all lead to
    /// WidgetGeometryClosed, which ignores every call after the first.
    /// </summary>
    private void InitializeWidgetGeometry() {
      ApplyWidgetGeometry();
      SourceInitialized += WidgetGeometrySourceInitialized;
      LocationChanged += WidgetGeometryLocationChanged;
      Closed += WidgetGeometryClosed;
      Dispatcher.ShutdownStarted += WidgetGeometryClosed;
      SystemEvents.DisplaySettingsChanged += WidgetGeometryDisplaySettingsChanged;
    }

    /// <summary>
    /// Skipped after disposal, so a late handle creation does not reattach the hook. A refresh is
    /// queued because the handle now lets GetWidgetWorkArea find the actual monitor.
    /// </summary>
    private void WidgetGeometrySourceInitialized(object sender, EventArgs args) {
      if (widgetGeometryDisposed) return;
      widgetGeometrySource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
      if (widgetGeometrySource != null) {
        widgetGeometrySource.AddHook(WidgetGeometryMessage);
        widgetGeometrySource.Disposed += WidgetGeometryClosed;
      }
      QueueWidgetGeometryRefresh();
    }

    /// <summary>
    /// Tracks a user move or resize from start to end, using the standard Win32 message numbers
    /// named in the constants. It always returns zero and never sets handled, so WPF still
    /// processes every message.
    /// </summary>
    private IntPtr WidgetGeometryMessage(IntPtr handle, int message, IntPtr wParam, IntPtr lParam, ref bool handled) {
      const int ENTERSIZEMOVE = 0x0231, SIZING = 0x0214, EXITSIZEMOVE = 0x0232, DISPLAYCHANGE = 0x007E, DPICHANGED = 0x02E0, SETTINGCHANGE = 0x001A;
      // At the start of a drag, the current size is recorded and any pending clamp is aborted, so
      // the clamp does not fight the user's drag.
      if (message == ENTERSIZEMOVE) {
        widgetGeometryMoving = true;
        widgetGeometryVerticalResize = widgetGeometryHorizontalResize = false;
        widgetGeometryInitialHeight = ActualHeight > 0 ? ActualHeight : Height;
        widgetGeometryInitialWidth = ActualWidth > 0 ? ActualWidth : Width;
        if (widgetGeometryRefresh != null) { widgetGeometryRefresh.Abort(); widgetGeometryRefresh = null; }
        return IntPtr.Zero;
      }
      // wParam is the Win32 sizing-edge code: 1 left, 2 right, 3 top, 4 top-left, 5 top-right, 6
      // bottom, 7 bottom-left and 8 bottom-right. Codes 3 to 8 involve a vertical edge, and 1, 2,
      // 4, 5, 7 and 8 involve a horizontal edge.
      if (message == SIZING && widgetGeometryMoving) {
        int edge = wParam.ToInt32();
        if (edge >= 3 && edge <= 8) widgetGeometryVerticalResize = true;
        if (edge == 1 || edge == 2 || edge == 4 || edge == 5 || edge == 7 || edge == 8) widgetGeometryHorizontalResize = true;
      }
      if (message == EXITSIZEMOVE) {
        widgetGeometryMoving = false;
        double finalHeight = ActualHeight > 0 ? ActualHeight : Height;
        double finalWidth = ActualWidth > 0 ? ActualWidth : Width;
        // Changing the compact width by hand by more than 1 unit saves the geometry first, then
        // turns off auto width, so the size the user chose is kept instead of being recomputed. A
        // move alone changes neither size, so it leaves both settings alone.
        if (settings.CompactView && widgetGeometryHorizontalResize && settings.CompactAutoWidth && Math.Abs(finalWidth - widgetGeometryInitialWidth) > 1) {
          CaptureWidgetGeometry(); SetCompactAutoWidth(false);
        }
        // The non-compact case works the same way: a manual vertical resize turns off
        // fit-to-content height after saving the current bounds.
        if (!settings.CompactView && widgetGeometryVerticalResize && settings.FitContentHeight && Math.Abs(finalHeight - widgetGeometryInitialHeight) > 1) {
          CaptureWidgetGeometry(); SetFitContentHeight(false);
        }
        widgetGeometryVerticalResize = widgetGeometryHorizontalResize = false;
        // The refresh is queued again after the drag, since every refresh request made while
        // moving was held back.
        QueueWidgetGeometryRefresh();
        RequestFitHeight();
        return IntPtr.Zero;
      }
      if (message == DISPLAYCHANGE || message == DPICHANGED || message == SETTINGCHANGE) QueueWidgetGeometryRefresh();
      return IntPtr.Zero;
    }

    private void WidgetGeometryLocationChanged(object sender, EventArgs args) { QueueWidgetGeometryRefresh(); }

    /// <summary>
    /// SystemEvents may raise this event outside the window's thread, so the work is marshalled to
    /// the dispatcher. InvalidOperationException is swallowed in case the dispatcher shuts down
    /// between the check and the call.
    /// </summary>
    private void WidgetGeometryDisplaySettingsChanged(object sender, EventArgs args) {
      if (widgetGeometryDisposed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
      try { Dispatcher.BeginInvoke(new Action(QueueWidgetGeometryRefresh)); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Combines many triggers into one Background-priority clamp. The request flag is set even
    /// while moving or while a clamp is pending, and at most one dispatcher operation exists at a
    /// time. Calls made while applying bounds are ignored, so the LocationChanged raised by
    /// SetWidgetBounds does not loop back into another clamp.
    /// </summary>
    private void QueueWidgetGeometryRefresh() {
      if (widgetGeometryDisposed || widgetGeometryApplying || exiting || Dispatcher.HasShutdownStarted) return;
      widgetGeometryRefreshRequested = true;
      if (widgetGeometryMoving || widgetGeometryRefresh != null) return;
      widgetGeometryRefresh = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate {
        widgetGeometryRefresh = null;
        // The state is checked again when the operation runs, because a drag, an apply or disposal
        // may have started after it was queued.
        if (widgetGeometryDisposed || exiting || widgetGeometryMoving || widgetGeometryApplying || !widgetGeometryRefreshRequested) return;
        widgetGeometryRefreshRequested = false;
        ClampCurrentWidgetGeometry();
      }));
    }

    private void QueueCompactAutoWidth() { if (settings.CompactView && settings.CompactAutoWidth) QueueWidgetGeometryRefresh(); }

    /// <summary>
    /// Only the first call runs. It detaches every handler, including the static SystemEvents one,
    /// and aborts any pending refresh. RemoveHook is wrapped because the source may already be torn
    /// down.
    /// </summary>
    private void WidgetGeometryClosed(object sender, EventArgs args) {
      if (widgetGeometryDisposed) return;
      widgetGeometryDisposed = true;
      SourceInitialized -= WidgetGeometrySourceInitialized;
      LocationChanged -= WidgetGeometryLocationChanged;
      Closed -= WidgetGeometryClosed;
      Dispatcher.ShutdownStarted -= WidgetGeometryClosed;
      SystemEvents.DisplaySettingsChanged -= WidgetGeometryDisplaySettingsChanged;
      if (widgetGeometryRefresh != null) { widgetGeometryRefresh.Abort(); widgetGeometryRefresh = null; }
      HwndSource source = widgetGeometrySource; widgetGeometrySource = null;
      if (source != null) {
        source.Disposed -= WidgetGeometryClosed;
        try { source.RemoveHook(WidgetGeometryMessage); } catch (InvalidOperationException) { }
      }
    }

    /// <summary>
    /// In compact mode, each compact coordinate falls back to its full-mode value when it is not a
    /// finite number. The stored position picks the monitor. Auto width then replaces the resolved
    /// width, while the stored position and the fixed compact height are kept.
    /// </summary>
    private void ApplyWidgetGeometry() {
      double storedLeft = settings.CompactView && IsGeometryNumber(settings.CompactLeft) ? settings.CompactLeft : settings.Left;
      double storedTop = settings.CompactView && IsGeometryNumber(settings.CompactTop) ? settings.CompactTop : settings.Top;
      Rect area = GetWidgetWorkArea(storedLeft, storedTop);
      Rect bounds = ResolveWidgetBounds(settings, settings.CompactView, area);
      if (settings.CompactView && settings.CompactAutoWidth) bounds = ClampWidgetBounds(storedLeft, storedTop, CalculateCompactAutoWidth(CompactPreferredWidth, area), CompactWidgetHeight, true, area);
      SetWidgetBounds(bounds, area);
    }

    /// <summary>
    /// Passing NaN makes GetWidgetWorkArea use the monitor that holds the window handle rather than
    /// a stored point.
    /// </summary>
    private void ClampCurrentWidgetGeometry() {
      if (exiting || widgetGeometryDisposed || widgetGeometryMoving) return;
      Rect area = GetWidgetWorkArea(double.NaN, double.NaN);
      ApplyWidgetWorkArea(area);
    }

    private void ApplyWidgetWorkArea(Rect area) {
      if (widgetGeometryDisposed || widgetGeometryMoving) return;
      // The current position and size are clamped into the area. Only compact auto width
      // recalculates the width. Otherwise the rendered size is used, falling back to Width and
      // Height before layout.
      double width = settings.CompactView && settings.CompactAutoWidth ? CalculateCompactAutoWidth(CompactPreferredWidth, area) : (ActualWidth > 0 ? ActualWidth : Width);
      Rect bounds = ClampWidgetBounds(Left, Top, width, ActualHeight > 0 ? ActualHeight : Height, settings.CompactView, area);
      SetWidgetBounds(bounds, area);
    }

    /// <summary>
    /// The Min and Max limits are reset to open values before the new ones are set, so the previous
    /// mode's limits cannot restrict the new values while they are assigned. The applying flag,
    /// cleared in finally even on error, stops the resulting LocationChanged from queuing a
    /// refresh.
    /// </summary>
    private void SetWidgetBounds(Rect bounds, Rect area) {
      widgetGeometryApplying = true;
      try {
        MinWidth = 0; MinHeight = 0; MaxWidth = double.PositiveInfinity; MaxHeight = double.PositiveInfinity;
        // Each minimum is capped by the area, so on a 200-unit-wide work area the minimum width
        // becomes 200 instead of 240 or 280.
        MinWidth = Math.Min(settings.CompactView ? 240 : 280, area.Width);
        MinHeight = Math.Min(settings.CompactView ? CompactWidgetHeight : 220, area.Height);
        MaxWidth = settings.CompactView ? area.Width : Math.Min(1000, area.Width);
        MaxHeight = settings.CompactView ? CompactWidgetHeight : Math.Min(1400, area.Height);
        ResizeMode = ResizeMode.CanResize;
        Width = bounds.Width;
        Height = bounds.Height;
        Left = bounds.Left;
        Top = bounds.Top;
      } finally { widgetGeometryApplying = false; }
    }

    /// <summary>
    /// Saves under the current mode's fields, preferring the rendered size over the requested size.
    /// </summary>
    private void CaptureWidgetGeometry() { SaveWidgetGeometry(settings, settings.CompactView, Left, Top, ActualWidth > 0 ? ActualWidth : Width, ActualHeight > 0 ? ActualHeight : Height); }
    /// <summary>
    /// Copies both the full and the compact geometry, plus the auto-width flag and LayoutVersion.
    /// CompactView and FitContentHeight are not copied.
    /// </summary>
    internal static void CopyWidgetGeometry(WidgetSettings source, WidgetSettings target) {
      target.Left = source.Left; target.Top = source.Top; target.Width = source.Width; target.Height = source.Height;
      target.CompactLeft = source.CompactLeft; target.CompactTop = source.CompactTop; target.CompactWidth = source.CompactWidth;
      target.CompactAutoWidth = source.CompactAutoWidth; target.LayoutVersion = source.LayoutVersion;
    }
    /// <summary>
    /// Non-finite values and widths below the mode minimum (240 compact, 280 full) leave the stored
    /// value unchanged. Compact mode never stores a height, because its height is fixed at
    /// CompactWidgetHeight.
    /// </summary>
    internal static void SaveWidgetGeometry(WidgetSettings target, bool compact, double left, double top, double width, double height) {
      if (compact) {
        if (IsGeometryNumber(left)) target.CompactLeft = left;
        if (IsGeometryNumber(top)) target.CompactTop = top;
        if (IsGeometryNumber(width) && width >= 240) target.CompactWidth = width;
        return;
      }
      if (IsGeometryNumber(left)) target.Left = left;
      if (IsGeometryNumber(top)) target.Top = top;
      if (IsGeometryNumber(width) && width >= 280) target.Width = width;
      if (IsGeometryNumber(height) && height >= 220) target.Height = height;
    }
    internal static Rect ResolveWidgetBounds(WidgetSettings value, bool compact, Rect area) {
      double left = compact && IsGeometryNumber(value.CompactLeft) ? value.CompactLeft : value.Left;
      double top = compact && IsGeometryNumber(value.CompactTop) ? value.CompactTop : value.Top;
      return ClampWidgetBounds(left, top, compact ? value.CompactWidth : value.Width, compact ? CompactWidgetHeight : value.Height, compact, area);
    }
    /// <summary>
    /// An empty or invalid area falls back to 1024 by 768. For a 1920-wide area, the minimum is 240
    /// and the maximum is 1536 (80%). A preferred width of 300.2 rounds up to 301, and 2000 is cut
    /// to 1536. On a 200-wide area, both limits are 200, so the result is always 200.
    /// </summary>
    internal static double CalculateCompactAutoWidth(double preferredWidth, Rect area) {
      if (area.IsEmpty || !IsGeometryNumber(area.Width) || area.Width <= 0) area = new Rect(0, 0, 1024, 768);
      double minimum = Math.Min(240, area.Width);
      double maximum = Math.Min(area.Width, Math.Max(minimum, area.Width * 0.8));
      if (!IsGeometryNumber(preferredWidth)) preferredWidth = minimum;
      return Math.Max(minimum, Math.Min(Math.Ceiling(preferredWidth), maximum));
    }
    /// <summary>
    /// Missing sizes default to 420 compact or 320 full, and the height to CompactWidgetHeight or
    /// 280. A missing left places the window 24 units in from the right edge, and a missing top
    /// places it 40 units down. For a full-mode area of 0,0 to 1920 by 1040 with no stored values,
    /// the result is 1576, 40, 320, 280. A stored left of 1800 with width 320 is pulled back to
    /// 1600.
    /// </summary>
    internal static Rect ClampWidgetBounds(double left, double top, double width, double height, bool compact, Rect area) {
      if (area.IsEmpty || area.Width <= 0 || area.Height <= 0) area = new Rect(0, 0, 1024, 768);
      double minimumWidth = Math.Min(compact ? 240 : 280, area.Width);
      double maximumWidth = compact ? area.Width : Math.Min(1000, area.Width);
      double minimumHeight = Math.Min(compact ? CompactWidgetHeight : 220, area.Height);
      double maximumHeight = compact ? Math.Min(CompactWidgetHeight, area.Height) : Math.Min(1400, area.Height);
      width = IsGeometryNumber(width) ? width : (compact ? 420 : 320);
      height = IsGeometryNumber(height) ? height : (compact ? CompactWidgetHeight : 280);
      width = Math.Max(minimumWidth, Math.Min(width, maximumWidth));
      height = Math.Max(minimumHeight, Math.Min(height, maximumHeight));
      left = IsGeometryNumber(left) ? left : area.Right - width - 24;
      top = IsGeometryNumber(top) ? top : area.Top + 40;
      left = Math.Max(area.Left, Math.Min(left, area.Right - width));
      top = Math.Max(area.Top, Math.Min(top, area.Bottom - height));
      return new Rect(left, top, width, height);
    }
    /// <summary>
    /// Windows Forms screens report device pixels, so the chosen working area is converted back to
    /// WPF units through the window's composition transform.
    /// </summary>
    private Rect GetWidgetWorkArea(double preferredLeft, double preferredTop) {
      PresentationSource source = PresentationSource.FromVisual(this);
      Matrix fromDevice, toDevice;
      if (source != null && source.CompositionTarget != null) { fromDevice = source.CompositionTarget.TransformFromDevice; toDevice = source.CompositionTarget.TransformToDevice; }
      else { var primary = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea; Rect area = SystemParameters.WorkArea; double scale = area.Width > 0 ? primary.Width / area.Width : 1; if (!IsGeometryNumber(scale) || scale <= 0) scale = 1; toDevice = new Matrix(scale, 0, 0, scale, 0, 0); fromDevice = new Matrix(1 / scale, 0, 0, 1 / scale, 0, 0); }
      System.Windows.Forms.Screen screen;
      // A valid preferred point is scaled to pixels to find the monitor containing it. Otherwise
      // the monitor holding the window is used, or the primary monitor if there is no handle yet.
      if (IsGeometryNumber(preferredLeft) && IsGeometryNumber(preferredTop)) { Point preferred = toDevice.Transform(new Point(preferredLeft, preferredTop)); screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)preferred.X, (int)preferred.Y)); }
      else { IntPtr handle = new WindowInteropHelper(this).Handle; screen = handle != IntPtr.Zero ? System.Windows.Forms.Screen.FromHandle(handle) : System.Windows.Forms.Screen.PrimaryScreen; }
      System.Drawing.Rectangle workingArea = screen.WorkingArea;
      return new Rect(fromDevice.Transform(new Point(workingArea.Left, workingArea.Top)), fromDevice.Transform(new Point(workingArea.Right, workingArea.Bottom)));
    }
    private static bool IsGeometryNumber(double value) { return !Double.IsNaN(value) && !Double.IsInfinity(value); }
    #endregion

    /// <summary>
    /// Registers the group and its divider under the id, so other code can later find this card and
    /// its divider by service id.
    /// </summary>
    private StackPanel AddProviderCard(StackPanel parent, string id, string name, ProviderView view) {
      LocalizedStackPanel group = new LocalizedStackPanel();
      LocalizedBorder divider = new LocalizedBorder {
        Height = 3, Background = PaperDetails.Rule(),
        Margin = new Thickness(0, 9, 0, 9) };
      group.Children.Add(divider);
      group.Children.Add(CreateCard(name, id, view));
      serviceCards[id] = group; serviceDividers[id] = divider;
      parent.Children.Add(group);
      return group;
    }

    /// <summary>
    /// Maps a service id to its view field. Any id not listed throws ArgumentException, so callers
    /// must pass one of these ids.
    /// </summary>
    private ProviderView ViewFor(string id) {
      switch (id) {
        case "codex": return codexView;
        case "eleven": return elevenView;
        case "openai": return openAiView;
        case "claude": return claudeView;
        case "gemini": return geminiView;
        case "cursor": return cursorView;
        case "higgsfield": return higgsfieldView;
        case "higgsfield-api": return higgsfieldApiView;
        default: throw new ArgumentException("지원하지 않는 서비스입니다.");
      }
    }

  }
}
