/*
 * Draws a time chart of remaining-quota observations and lets mouse and keyboard users inspect
 * single observations. SetPoints copies and sorts the input, keeps the points inside the window
 * that have a usable value, picks the unit and y-axis maximum, and groups connectable neighbours
 * into segments. If the data cannot be shown as one series, it stores a message instead. OnRender
 * draws the axes and then either that message or the segments, the latest point and the selection
 * tooltip. The fields points, numericIndexes, segments and selectedIndex are rebuilt together by
 * SetPoints and read by rendering and selection. A short fade-in replays only when the series
 * identity changes.
 */
using System; using System.Collections.Generic; using System.ComponentModel; using System.Globalization; using System.IO; using System.Linq; using System.Windows; using System.Windows.Automation; using System.Windows.Automation.Peers; using System.Windows.Controls; using System.Windows.Documents; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Animation; using System.Windows.Navigation; using System.Windows.Shapes; using System.Windows.Threading;
namespace UsageWidget {
    internal sealed class UsageHistoryChart : FrameworkElement {
        /// <summary>
        /// Private dependency property that exists so it can be animated. Its value is the opacity
        /// applied to the series layers, and AffectsRender repaints the chart on each animated
        /// frame.
        /// </summary>
        private static readonly DependencyProperty RevealProperty = DependencyProperty.Register("Reveal", typeof(double), typeof(UsageHistoryChart), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Sorted copies of every observation passed in, including points outside the window or
        /// without a value. All index lists refer into this list.
        /// </summary>
        private List<UsageHistoryPoint> points = new List<UsageHistoryPoint>();
        /// <summary>
        /// Runs of indexes into points that are drawn as one connected line. A run of one is drawn
        /// as a dot.
        /// </summary>
        private readonly List<List<int>> segments = new List<List<int>>();
        /// <summary>
        /// Indexes of the in-window points that have a value, in time order. Selection,
        /// nearest-point search and the latest marker use only these.
        /// </summary>
        private readonly List<int> numericIndexes = new List<int>();
        private DateTimeOffset start, end;
        private double maxGapMinutes;
        private string message, unit = "%";
        private double maximum = 100;
        /// <summary>
        /// Index into points, or -1 when nothing is selected.
        /// </summary>
        private int selectedIndex = -1;
        private bool animationsEnabled, paletteSubscribed, revealPending = true, readableDashboardText;
        /// <summary>
        /// Key built from the first series' service and label, the unit and the window length in
        /// hours. The fade replays only when this key differs.
        /// </summary>
        private string seriesIdentity;
        /// <summary>
        /// Turning animations off cuts any running fade short and snaps the series to full opacity.
        /// </summary>
        public bool AnimationsEnabled { get { return animationsEnabled; } set { animationsEnabled = value; if (!value) StopReveal(); } }
        public bool ReadableDashboardText { get { return readableDashboardText; } set { if (readableDashboardText == value) return; readableDashboardText = value; InvalidateVisual(); } }
        public UsageHistoryChart() {
            Focusable = true; Cursor = Cursors.Cross; AutomationProperties.SetName(this, L.Text("잔량 추이 그래프")); AutomationProperties.SetHelpText(this, L.Text("방향키로 실제 관측값을 확인합니다."));
            Loaded += delegate {
                // The flag stops repeated Loaded events from subscribing twice. Unloaded removes
                // the handlers so the static events no longer reference this chart.
                if (!paletteSubscribed) { WidgetPalette.Changed += PaletteChanged; SystemParameters.StaticPropertyChanged += MotionPreferenceChanged; paletteSubscribed = true; }
                // SetPoints may run before the chart is loaded, when TryReveal returns early with
                // the reveal still pending.
                TryReveal();
            };
            Unloaded += delegate {
                if (paletteSubscribed) { WidgetPalette.Changed -= PaletteChanged; SystemParameters.StaticPropertyChanged -= MotionPreferenceChanged; paletteSubscribed = false; }
                StopReveal();
            };
            IsVisibleChanged += delegate { if (!IsVisible) StopReveal(); };
        }
        private void PaletteChanged(object sender, EventArgs args) { InvalidateVisual(); }
        protected override AutomationPeer OnCreateAutomationPeer() { return new FrameworkElementAutomationPeer(this); }
        private void MotionPreferenceChanged(object sender, PropertyChangedEventArgs args) {
            // The static event fires for every system parameter, so only the animation preference
            // is handled. The work is queued on the dispatcher unless shutdown has begun.
            if (args.PropertyName != "ClientAreaAnimation" || Dispatcher.HasShutdownStarted) return;
            Dispatcher.BeginInvoke(new Action(delegate { if (!SystemParameters.ClientAreaAnimation) StopReveal(); }));
        }
        private void StopReveal() {
            // The animation clock must be removed first; otherwise the animated value would keep
            // overriding the local value 1.0.
            BeginAnimation(RevealProperty, null);
            SetValue(RevealProperty, 1.0);
        }
        private void TryReveal() {
            // Runs only while a reveal is pending and the chart is loaded and visible.
            if (!revealPending || !IsLoaded || !IsVisible) return;
            // The pending flag is cleared before the remaining checks. Disabled animation, an
            // empty series or a message therefore consume the reveal instead of deferring it.
            revealPending = false; StopReveal();
            if (!AnimationsEnabled || !SystemParameters.ClientAreaAnimation || numericIndexes.Count == 0 || !String.IsNullOrEmpty(message)) return;
            // FillBehavior.Stop removes the animation after 250 ms, so Reveal falls back to the
            // local value 1.0 set by StopReveal.
            var animation = new DoubleAnimation(0.15, 1, TimeSpan.FromMilliseconds(250)) { FillBehavior = FillBehavior.Stop, EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            BeginAnimation(RevealProperty, animation);
        }
        public void SetPoints(List<UsageHistoryPoint> observations, DateTimeOffset from, DateTimeOffset to, double gapMinutes, string emptyMessage) {
            // The old selection is captured before points is replaced so it can be matched again
            // by identity.
            var selected = selectedIndex >= 0 && selectedIndex < points.Count ? points[selectedIndex] : null;
            // Null entries are dropped and each point is copied into a new instance. The stable
            // sort keeps equal timestamps in input order.
            points = (observations ?? new List<UsageHistoryPoint>()).Where(p => p != null).OrderBy(p => p.ObservedAt).Select(p => new UsageHistoryPoint { ServiceId = p.ServiceId, Label = p.Label, Source = p.Source, ObservedAt = p.ObservedAt, RemainingPercent = p.RemainingPercent, Remaining = p.Remaining, Limit = p.Limit, ResetsAt = p.ResetsAt, ResolutionMinutes = p.ResolutionMinutes, DisplayValue = p.DisplayValue }).ToList();
            // Guarantees end > start. For example, from = to = 12:00 gives end 12:00:01. If from
            // is MaxValue, end stays at MaxValue and start moves back one second. A negative gap
            // is clamped to 0.
            start = from; end = to > from ? to : (from == DateTimeOffset.MaxValue ? from : from.AddSeconds(1)); if (end == start) start = end.AddSeconds(-1); maxGapMinutes = Math.Max(0, gapMinutes); message = emptyMessage;
            AutomationProperties.SetName(this, L.Text("잔량 추이 그래프")); AutomationProperties.SetHelpText(this, L.Text("방향키로 실제 관측값을 확인합니다."));
            numericIndexes.Clear(); segments.Clear();
            // Only in-window points with a non-null MetricValue count toward the unit, the maximum
            // and the messages.
            var numeric = points.Where(p => p.ObservedAt >= start && p.ObservedAt <= end && MetricValue(p) != null).ToList();
            unit = numeric.Count == 0 ? "%" : MetricUnit(numeric[0]);
            // Message priority: the caller's message first, then mixed units, then more than one
            // service/label pair, then no numeric points at all.
            if (String.IsNullOrEmpty(message) && numeric.Select(MetricUnit).Distinct().Count() > 1) message = "기록의 단위가 변경되었습니다. 아래에서 개별 수치를 확인하세요.";
            if (String.IsNullOrEmpty(message) && numeric.Select(p => p.ServiceId + "\n" + p.Label).Distinct().Count() > 1) message = "항목을 하나 선택하면 잔량 추이를 표시합니다.";
            if (String.IsNullOrEmpty(message) && numeric.Count == 0) message = "이 기간에 확인한 기록이 없습니다.";
            // With no numeric points, largest is 0, which NiceMaximum turns into 1.
            var largest = numeric.Select(MetricValue).Where(v => v.HasValue).Select(v => v.Value).DefaultIfEmpty(0).Max();
            // Percent series always use a 0–100 axis; other units get a rounded-up maximum.
            maximum = unit == "%" ? 100 : NiceMaximum(largest);
            int previous = -1;
            for (int i = 0; i < points.Count; i++) {
                var p = points[i];
                // Any skipped point, whether outside the window or without a value, breaks the
                // run, so the next numeric point starts a new segment.
                if (p.ObservedAt < start || p.ObservedAt > end || MetricValue(p) == null) { previous = -1; continue; }
                numericIndexes.Add(i);
                // A new segment also starts wherever Connects rejects the pair of neighbours.
                if (previous < 0 || !UsageHistoryChart.Connects(points[previous], p, maxGapMinutes)) segments.Add(new List<int>());
                segments[segments.Count - 1].Add(i); previous = i;
            }
            // The selection survives only if a numeric point with the same time, service and label
            // still exists; otherwise it becomes -1.
            selectedIndex = selected == null ? -1 : numericIndexes.Where(i => points[i].ObservedAt == selected.ObservedAt && points[i].ServiceId == selected.ServiceId && points[i].Label == selected.Label).DefaultIfEmpty(-1).First();
            // Example identity: service a, label b, unit %, 24-hour window gives "a\nb\n%\n24".
            var currentIdentity = (numeric.Count == 0 ? "" : numeric[0].ServiceId + "\n" + numeric[0].Label) + "\n" + unit + "\n" + Math.Round((end - start).TotalHours).ToString(CultureInfo.InvariantCulture);
            if (currentIdentity != seriesIdentity) { seriesIdentity = currentIdentity; revealPending = true; }
            // When a message is shown, no series is drawn, so the selection is dropped before the
            // reveal and the accessible value are updated.
            if (!String.IsNullOrEmpty(message)) selectedIndex = -1; TryReveal(); UpdateAccessibleValue(); InvalidateVisual();
        }
        private Rect PlotBounds { get {
            // The left margin leaves room for y labels and the bottom margin for time labels; both
            // are wider in readable mode. Sizes are clamped to at least 1.
            return readableDashboardText ? new Rect(70, 20, Math.Max(1, ActualWidth - 88), Math.Max(1, ActualHeight - 65)) : new Rect(56, 16, Math.Max(1, ActualWidth - 74), Math.Max(1, ActualHeight - 51));
        } }
        /// <summary>
        /// Callers must pass an index whose MetricValue is non-null; the indexes from segments,
        /// numericIndexes and selectedIndex meet this.
        /// </summary>
        private Point Position(int index, Rect plot) {
            double fraction = (points[index].ObservedAt - start).TotalSeconds / Math.Max(1, (end - start).TotalSeconds);
            // The value is clamped to [0, maximum]. Example: maximum 100, value 40, plot top 16
            // and height 200 gives y = 216 − 80 = 136.
            return new Point(plot.Left + fraction * plot.Width, plot.Bottom - Math.Max(0, Math.Min(maximum, MetricValue(points[index]).Value)) / maximum * plot.Height);
        }
        protected override void OnRender(DrawingContext drawing) {
            // Below 120×80 nothing is drawn.
            base.OnRender(drawing); if (ActualWidth < 120 || ActualHeight < 80) return;
            // A transparent fill over the whole area makes every pixel hit-testable, so mouse
            // moves arrive even between lines.
            drawing.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            var plot = PlotBounds; var grid = new Pen(WidgetPalette.Brush("#D6D9D7"), 1) { DashStyle = new DashStyle(new double[] { 2, 4 }, 0) };
            // Three dashed grid lines at 0, half and the maximum, each labelled in the left
            // margin.
            foreach (double value in new[] { 0, maximum / 2, maximum }) {
                double y = plot.Bottom - plot.Height * value / maximum;
                drawing.PushOpacity(.55); drawing.DrawLine(grid, new Point(plot.Left, y), new Point(plot.Right, y)); drawing.Pop();
                DrawText(drawing, AxisLabel(value) + (unit == "%" ? "%" : ""), 10, WidgetPalette.Brush("#647070"), 0, y - (readableDashboardText ? 9 : 7), readableDashboardText ? 64 : 49);
            }
            double range = Math.Max(1, (end - start).TotalSeconds);
            for (int i = 0; i < 3; i++) {
                // The left time label is always drawn. The middle one needs a plot at least 190
                // wide and the right one at least 90.
                if (i == 1 && plot.Width < 190 || i == 2 && plot.Width < 90) continue;
                // Windows up to 24 hours plus one second show clock times; longer windows show
                // dates.
                var label = start.AddSeconds(range * i / 2).ToLocalTime(); string text = range <= 24 * 3600 + 1 ? label.ToString("HH:mm") : label.ToString("MM/dd");
                double width = readableDashboardText ? 56 : 42;
                // The left label is left-aligned at the plot edge, the middle one centred and the
                // right one ends at the plot's right edge.
                DrawText(drawing, text, 10, WidgetPalette.Brush("#647070"), plot.Left + plot.Width * i / 2 - (i == 2 ? width : i == 0 ? 0 : width / 2), plot.Bottom + 14, width);
            }
            // The message replaces the series, but the axes stay drawn.
            if (!String.IsNullOrEmpty(message)) {
                var emptyText = Formatted(message, 12, WidgetPalette.Brush("#647070")); emptyText.MaxTextWidth = Math.Max(40, plot.Width - 24); emptyText.TextAlignment = TextAlignment.Center;
                drawing.DrawText(emptyText, new Point(plot.Left + 12, plot.Top + (plot.Height - emptyText.Height) / 2)); return;
            }
            var ink = WidgetPalette.Brush("#252827");
            var strokePen = new Pen(ink, 1.7) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            // Lone points shrink to radius 1.4 when there are many of them. For a 400-wide plot
            // the threshold is max(12, 22.2), so 23 or more single-point segments qualify.
            double dotSize = segments.Count(s => s.Count == 1) > Math.Max(12, plot.Width / 18.0) ? 1.4 : 2.1;
            // Reveal fades the series layers. The clip is widened by 7 so the latest-point halo at
            // an edge is not cut. Both pushes are popped just before the selection is drawn.
            drawing.PushOpacity((double)GetValue(RevealProperty));
            drawing.PushClip(new RectangleGeometry(new Rect(plot.Left - 7, plot.Top - 7, plot.Width + 14, plot.Height + 14)));
            foreach (var segment in segments) {
                if (segment.Count == 1) { drawing.DrawEllipse(ink, null, Position(segment[0], plot), dotSize, dotSize); continue; }
                var line = new StreamGeometry();
                // Open, unfilled polyline through the segment's points.
                using (var context = line.Open()) { context.BeginFigure(Position(segment[0], plot), false, false); for (int i = 1; i < segment.Count; i++) context.LineTo(Position(segment[i], plot), true, false); }
                line.Freeze();
                var area = new StreamGeometry();
                using (var context = area.Open()) {
                    var first = Position(segment[0], plot); var last = Position(segment[segment.Count - 1], plot);
                    // Closed polygon running from the baseline under the first point, along the
                    // line and back down under the last point.
                    context.BeginFigure(new Point(first.X, plot.Bottom), true, true); context.LineTo(first, true, false); for (int i = 1; i < segment.Count; i++) context.LineTo(Position(segment[i], plot), true, false); context.LineTo(new Point(last.X, plot.Bottom), true, false);
                }
                area.Freeze();
                // The faint fill is drawn before the stroke so the line sits on top.
                drawing.PushOpacity(.055); drawing.DrawGeometry(ink, null, area); drawing.Pop();
                drawing.DrawGeometry(null, strokePen, line);
            }
            if (numericIndexes.Count > 0) {
                // The last numeric index is the latest in-window observation, because points is
                // sorted by time.
                var latest = Position(numericIndexes[numericIndexes.Count - 1], plot);
                drawing.PushOpacity(.1); drawing.DrawEllipse(ink, null, latest, 7, 7); drawing.Pop();
                drawing.DrawEllipse(ink, new Pen(WidgetPalette.Brush("#FAFAF7"), 1.5), latest, 3.8, 3.8);
            }
            drawing.Pop();
            drawing.Pop();
            // Drawn after both pops, so the selection is neither faded by Reveal nor clipped.
            if (selectedIndex >= 0) DrawSelection(drawing, plot, ink);
        }
        private void DrawSelection(DrawingContext drawing, Rect plot, Brush ink) {
            var position = Position(selectedIndex, plot);
            var guide = new Pen(WidgetPalette.Brush("#647070"), 1) { DashStyle = new DashStyle(new double[] { 3, 4 }, 0) };
            drawing.PushOpacity(.65); drawing.DrawLine(guide, new Point(position.X, plot.Top), new Point(position.X, plot.Bottom)); drawing.Pop();
            drawing.DrawEllipse(WidgetPalette.Brush("#FAFAF7"), new Pen(ink, 1.5), position, 4, 4);
            var point = points[selectedIndex]; string value = ValueLabel(point); string time = point.ObservedAt.ToLocalTime().ToString("MM/dd HH:mm:ss", CultureInfo.CurrentCulture);
            var text = Formatted(value, 13, ink); var detail = Formatted(time, 10, WidgetPalette.Brush("#647070"));
            // Content width plus 24 padding, at least 118, capped at the control width minus 16
            // but never below 80.
            double width = Math.Min(Math.Max(118, Math.Max(text.Width, detail.Width) + 24), Math.Max(80, ActualWidth - 16));
            text.MaxTextWidth = width - 24; text.Trimming = TextTrimming.CharacterEllipsis;
            // Normal mode uses fixed offsets and heights (54, or 71 with the manual-entry line).
            // Readable mode stacks measured text heights instead.
            double detailY = readableDashboardText ? 8 + text.Height + 6 : 30; double manualY = readableDashboardText ? detailY + detail.Height + 6 : 47;
            double height = readableDashboardText ? (point.Source == "manual" ? manualY + Formatted("수동 입력", 10, ink).Height : detailY + detail.Height) + 10 : (point.Source == "manual" ? 71 : 54);
            // Centred above the point and kept 8 from the sides. If the box would rise above the
            // plot, it flips below the point, then is clamped inside the control.
            double left = Math.Max(8, Math.Min(ActualWidth - width - 8, position.X - width / 2)); double top = position.Y - height - 12; if (top < plot.Top) top = Math.Min(plot.Bottom - height, position.Y + 14); top = Math.Max(4, Math.Min(ActualHeight - height - 4, top));
            drawing.DrawRoundedRectangle(WidgetPalette.Brush("#FAFAF7"), new Pen(WidgetPalette.Brush("#D6D9D7"), 1), new Rect(left, top, width, height), 7, 7);
            drawing.DrawText(text, new Point(left + 12, top + 8)); drawing.DrawText(detail, new Point(left + 12, top + detailY));
            if (point.Source == "manual") DrawText(drawing, "수동 입력", 10, WidgetPalette.Brush("#647070"), left + 12, top + manualY, width - 24);
        }
        internal int FindClosestPointIndex(double fraction) {
            // Returns -1 when there is no data, when a message is shown or when the fraction is
            // NaN.
            if (numericIndexes.Count == 0 || !String.IsNullOrEmpty(message) || Double.IsNaN(fraction)) return -1;
            double targetSeconds = Math.Max(0, Math.Min(1, fraction)) * (end - start).TotalSeconds;
            int low = 0, high = numericIndexes.Count - 1;
            // Lower-bound binary search for the first numeric point at or after the target time.
            // If every point is earlier, low ends on the last one.
            while (low < high) { int mid = low + (high - low) / 2; if ((points[numericIndexes[mid]].ObservedAt - start).TotalSeconds < targetSeconds) low = mid + 1; else high = mid; }
            // Checks the earlier neighbour, and ties go to it. Points at 10 s and 20 s with a
            // target of 15 s give equal distances of 5, so 10 s is chosen.
            if (low > 0 && Math.Abs((points[numericIndexes[low - 1]].ObservedAt - start).TotalSeconds - targetSeconds) <= Math.Abs((points[numericIndexes[low]].ObservedAt - start).TotalSeconds - targetSeconds)) low--;
            return numericIndexes[low];
        }
        /// <summary>
        /// Returns true when a point was selected, which lets key handlers mark the key as handled.
        /// </summary>
        internal bool MoveSelection(int direction) {
            if (numericIndexes.Count == 0 || !String.IsNullOrEmpty(message)) return false;
            int currentPosition = numericIndexes.IndexOf(selectedIndex);
            // With no current selection, a direction below −1 (Home) starts at the first point and
            // anything else at the latest. Otherwise the step is clamped to the ends, so ±Count
            // reaches them.
            if (currentPosition < 0) currentPosition = direction < -1 ? 0 : numericIndexes.Count - 1; else currentPosition = Math.Max(0, Math.Min(numericIndexes.Count - 1, currentPosition + direction));
            SelectPoint(numericIndexes[currentPosition]); return true;
        }
        /// <summary>
        /// Reselecting the same index is a no-op, which avoids needless repaints on every mouse
        /// move.
        /// </summary>
        private void SelectPoint(int index) { if (index == selectedIndex) return; selectedIndex = index; UpdateAccessibleValue(); InvalidateVisual(); }
        /// <summary>
        /// Up to two decimals with digit grouping. The percent sign is appended directly; other
        /// units follow a space.
        /// </summary>
        private string ValueLabel(UsageHistoryPoint point) { return MetricValue(point).Value.ToString("#,0.##", CultureInfo.CurrentCulture) + (MetricUnit(point) == "%" ? "%" : " " + L.Text(MetricUnit(point))); }
        /// <summary>
        /// Exposes the selected time and value to UI automation, or an empty status when nothing is
        /// selected.
        /// </summary>
        private void UpdateAccessibleValue() { AutomationProperties.SetItemStatus(this, selectedIndex < 0 ? "" : points[selectedIndex].ObservedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) + " · " + ValueLabel(points[selectedIndex])); }
        /// <summary>
        /// Hovering inside the plot selects the nearest point. Leaving the plot clears the
        /// selection only when keyboard focus isn't holding it.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); var plot = PlotBounds; var p = e.GetPosition(this); if (plot.Contains(p)) SelectPoint(FindClosestPointIndex((p.X - plot.Left) / plot.Width)); else if (!IsKeyboardFocused) SelectPoint(-1); }
        protected override void OnMouseLeave(MouseEventArgs e) { base.OnMouseLeave(e); if (!IsKeyboardFocused) SelectPoint(-1); }
        /// <summary>
        /// Clicking takes focus so the arrow keys work afterwards.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) { base.OnMouseLeftButtonDown(e); Focus(); e.Handled = true; }
        /// <summary>
        /// Focus without a selection moves to the latest point.
        /// </summary>
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e) { base.OnGotKeyboardFocus(e); if (selectedIndex < 0) MoveSelection(0); }
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e) { base.OnLostKeyboardFocus(e); if (!IsMouseOver) SelectPoint(-1); }
        protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); if (e.Key == Key.Left) e.Handled = MoveSelection(-1); else if (e.Key == Key.Right) e.Handled = MoveSelection(1); else if (e.Key == Key.Home) e.Handled = MoveSelection(-numericIndexes.Count); else if (e.Key == Key.End) e.Handled = MoveSelection(numericIndexes.Count); else if (e.Key == Key.Escape) { SelectPoint(-1); e.Handled = true; } }
        internal static bool Connects(UsageHistoryPoint previous, UsageHistoryPoint point, double gapMinutes) {
            // A manual point never joins its predecessor. Points also split on any change of
            // service, label, unit or source, or on non-increasing time.
            if (previous == null || point == null || MetricValue(point) == null || MetricValue(previous) == null || point.ServiceId != previous.ServiceId || point.Label != previous.Label || MetricUnit(point) != MetricUnit(previous) || point.Source == "manual" || previous.Source != point.Source || point.ObservedAt <= previous.ObservedAt) return false;
            // Allowed gap is the larger of gapMinutes and 1.5× the coarser resolution. For
            // example, 30 and 60-minute resolution allow 90 minutes.
            if ((point.ObservedAt - previous.ObservedAt).TotalMinutes > Math.Max(gapMinutes, Math.Max(point.ResolutionMinutes, previous.ResolutionMinutes) * 1.5)) return false;
            // Breaks at a reset: the previous reset time has passed, or the reset time or limit
            // changed.
            if (previous.ResetsAt.HasValue && previous.ResetsAt.Value <= point.ObservedAt || point.ResetsAt != previous.ResetsAt || point.Limit != previous.Limit) return false;
            // Remaining values must not rise, except that percent may rise by up to 3 points. From
            // 50%, 52.5% connects but 53.5% does not.
            return MetricValue(point).Value <= MetricValue(previous).Value + (point.RemainingPercent == null ? 0 : 3);
        }
        /// <summary>
        /// Prefers RemainingPercent over Remaining. Rejects NaN, infinity, negatives and
        /// percentages above 100 by returning null.
        /// </summary>
        internal static double? MetricValue(UsageHistoryPoint point) { if (point == null) return null; double? value = point.RemainingPercent == null ? point.Remaining : point.RemainingPercent.Value; if (value == null || Double.IsNaN(value.Value) || Double.IsInfinity(value.Value) || value.Value < 0 || point.RemainingPercent != null && value.Value > 100) return null; return value; }
        /// <summary>
        /// Percent values use %; two specific service ids are labelled USD, and all other absolute
        /// values use a credit unit.
        /// </summary>
        internal static string MetricUnit(UsageHistoryPoint point) { return point == null || MetricValue(point) == null ? "" : point.RemainingPercent != null ? "%" : point.ServiceId == "higgsfield-api" || point.ServiceId == "openai" ? "USD" : "크레딧"; }
        internal static double NiceMaximum(double largest) {
            if (Double.IsNaN(largest) || Double.IsInfinity(largest) || largest <= 0) return 1;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(largest))); if (magnitude == 0) return largest;
            // Adds 10% headroom, then rounds up to a multiple of the leading power of ten. For
            // 734, magnitude is 100 and ceiling(8.074) is 9, giving 900.
            double result = Math.Ceiling(largest / magnitude * 1.1) * magnitude;
            return Double.IsInfinity(result) || Double.IsNaN(result) ? largest : result;
        }
        /// <summary>
        /// Example: 25000 becomes 25k and 2500000 becomes 2.5M. Positive values below 0.01 use
        /// scientific notation.
        /// </summary>
        private static string AxisLabel(double value) { if (value >= 1000000) return (value / 1000000).ToString("0.#", CultureInfo.CurrentCulture) + "M"; if (value >= 10000) return (value / 1000).ToString("0.#", CultureInfo.CurrentCulture) + "k"; if (value > 0 && value < 0.01) return value.ToString("0.##E+0", CultureInfo.CurrentCulture); return value.ToString("0.##", CultureInfo.CurrentCulture); }
        /// <summary>
        /// Readable mode maps sizes up to 10 to 13, up to 12 to 14 and larger ones to 16. The DPI
        /// scale keeps text crisp.
        /// </summary>
        private FormattedText Formatted(string value, double size, Brush brush) { if (readableDashboardText) size = size <= 10 ? 13 : size <= 12 ? 14 : 16; return new FormattedText(L.Text(value), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI, Malgun Gothic"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip); }
        /// <summary>
        /// Width is clamped to at least 1 before it is used as the wrap width.
        /// </summary>
        private void DrawText(DrawingContext drawing, string text, double size, Brush brush, double x, double y, double width) { var formatted = Formatted(text, size, brush); formatted.MaxTextWidth = Math.Max(1, width); drawing.DrawText(formatted, new Point(x, y)); }
    }
}
