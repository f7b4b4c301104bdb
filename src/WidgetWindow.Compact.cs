using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace UsageWidget {
    public partial class WidgetWindow : LocalizedWindow {
        /// <summary>
        /// The number and meter of each card row, kept per card and row key between renders, so a
        /// changed value can move from the old one instead of appearing anew.
        /// </summary>
        readonly Dictionary<ProviderView, Dictionary<string, UsageRowVisual>> usageVisuals = new Dictionary<ProviderView, Dictionary<string, UsageRowVisual>>();

        /// <summary>
        /// Widget motion follows the animation setting and the system's client-area animation, and
        /// only runs while the widget is on screen.
        /// </summary>
        bool MotionAllowed {
            get { return settings.AnimationsEnabled && SystemParameters.ClientAreaAnimation && IsVisible && !exiting; }
        }

        /// <summary>
        /// Lays the cells out in settings order: as many as fit beside the controls keep their
        /// natural width, the rest go behind the overflow button. A single cell that cannot fit is
        /// shrunk by FitCompactCell. Children are replaced only when the set changes, so a size
        /// pass does not rebuild the strip it is measuring.
        /// </summary>
        void ArrangeCompactCells() {
            if (compactBarRoot == null || compactServiceStrip == null || arrangingCompact) return;
            arrangingCompact = true;
            try {
                string[] ids = CompactServiceIds().Where(compactCells.ContainsKey).ToArray();
                // Before the first layout the bar has no width yet, and the preferred width stands
                // in for it.
                double barWidth = compactBarRoot.ActualWidth > 0 ? compactBarRoot.ActualWidth : CompactPreferredWidth;
                List<double> widths = ids.Select(delegate(string id) { return compactCells[id].Width; }).ToList();
                // The drag grip is 12 wide; the controls take whatever width CompactControlWidth
                // settles on for this bar.
                double available = Math.Max(0, barWidth - 12 - CompactControlWidth(barWidth, widths));
                int visible = CompactUsageSummary.VisibleCount(widths, available, 36);
                bool overflow = visible < ids.Length;
                double room = Math.Max(0, available - (overflow ? 36 : 0));
                double natural = widths.Take(visible).Sum();
                var shown = new List<UIElement>();
                compactOverflowIds.Clear();
                for (int i = 0; i < ids.Length; i++) {
                    CompactServiceCell cell = compactCells[ids[i]];
                    if (i >= visible) {
                        compactOverflowIds.Add(ids[i]);
                        continue;
                    }
                    // Shown cells share the room in proportion to their natural widths when they
                    // do not all fit.
                    if (natural <= room) RestoreCompactCell(cell);
                    else FitCompactCell(cell, Math.Floor(room * cell.Width / natural));
                    shown.Add(cell.Button);
                }
                if (overflow) {
                    DateTimeOffset now = DateTimeOffset.Now;
                    compactOverflowButton.Content = "+" + compactOverflowIds.Count.ToString(CultureInfo.InvariantCulture);
                    string hidden = String.Join("\n", compactOverflowIds.Select(delegate(string id) { return CompactOverflowLabel(id, now); }));
                    SetPresentationTooltip(compactOverflowButton, hidden);
                    AutomationProperties.SetName(compactOverflowButton, L.Text("추가 서비스 보기") + " · " + compactOverflowIds.Count.ToString(CultureInfo.InvariantCulture));
                    AutomationProperties.SetHelpText(compactOverflowButton, hidden);
                    shown.Add(compactOverflowButton);
                }
                if (ids.Length == 0) shown.Add(compactEmptyButton);
                if (!compactServiceStrip.Children.Cast<UIElement>().SequenceEqual(shown)) {
                    compactServiceStrip.Children.Clear();
                    foreach (UIElement element in shown) compactServiceStrip.Children.Add(element);
                }
            } finally {
                arrangingCompact = false;
            }
        }

        /// <summary>
        /// One line per hidden service: name, value and reset, the same parts its cell shows.
        /// </summary>
        string CompactOverflowLabel(string id, DateTimeOffset now) {
            CompactUsageSummary summary = CompactUsageSummary.From(ViewFor(id), now);
            return L.Text(UsageServiceName(id)) + " · "
                + (String.IsNullOrEmpty(summary.Metric) ? "" : L.Text(summary.Metric) + " ")
                + L.Text(CompactDisplayValue(summary))
                + (summary.Reset == "—" ? "" : " · ↻ " + L.Text(summary.Reset))
                + (summary.Warning ? " · " + L.Text(summary.StateLabel) : "");
        }

        /// <summary>
        /// Lists the services that did not fit; choosing one opens its details from the overflow
        /// button.
        /// </summary>
        void OpenCompactOverflow() {
            if (compactOverflowIds.Count == 0 || exiting) return;
            CloseCompactTip(compactOverflowButton);
            DateTimeOffset now = DateTimeOffset.Now;
            ContextMenu menu = CompactMenu(compactOverflowButton);
            foreach (string id in compactOverflowIds) {
                var item = new MenuItem {
                    Header = CompactOverflowLabel(id, now),
                    Icon = new Image { Source = ServiceIcons.Get(id), Width = 16, Height = 16 },
                    ToolTip = CompactTooltipText(id, now)
                };
                // The overflow menu is still closing when the item is chosen, so the details open
                // once it has gone.
                item.Click += delegate {
                    Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(delegate { OpenCompactDetails(id, compactOverflowButton); }));
                };
                menu.Items.Add(item);
            }
            compactOverflowButton.ContextMenu = menu;
            menu.IsOpen = true;
        }

        /// <summary>
        /// A service's details under its cell: every row, how the service is read and when, the
        /// compact analysis where history allows one, and the actions for the service.
        /// </summary>
        void OpenCompactDetails(string id, Button anchor) {
            if (anchor == null || exiting) return;
            CloseCompactTip(anchor);
            DateTimeOffset now = DateTimeOffset.Now;
            ContextMenu menu = CompactMenu(anchor);
            var panel = new StackPanel { MaxWidth = 360, Margin = new Thickness(2, 4, 2, 4) };
            string[] lines = CompactDetailsText(id, now).Split('\n');
            for (int i = 0; i < lines.Length; i++) panel.Children.Add(CompactDetailText(lines[i], i == 0));
            FrameworkElement analysis = BuildCompactAnalysis(id, now);
            if (analysis != null) {
                analysis.Margin = new Thickness(0, 12, 0, 0);
                panel.Children.Add(analysis);
            }
            // The details stay open on a click, so the analysis selector inside can be used.
            menu.Items.Add(new MenuItem { Header = panel, StaysOpenOnClick = true, Focusable = false });
            menu.Items.Add(new Separator());
            AddCompactMenuItem(menu, "자세히 보기", delegate {
                OpenDashboard();
                OpenDashboardService(id);
            });
            AddCompactMenuItem(menu, "연결 · 설정", delegate { OpenServices(id); });
            MenuItem refresh = AddCompactMenuItem(menu, "새로고침", async delegate { await RefreshAsync(); });
            refresh.IsEnabled = !refreshing && !demo;
            // Codex and ElevenLabs have no usage page of their own in UsageUrl.
            if (id != "codex" && id != "eleven") AddCompactMenuItem(menu, "사용량 페이지 ↗", delegate { OpenUsagePage(id); });
            anchor.ContextMenu = menu;
            menu.IsOpen = true;
        }

        ContextMenu CompactMenu(Button anchor) {
            var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom, FontFamily = FontFamily, FontSize = 13 };
            menu.Resources.MergedDictionaries.Add(WidgetStyles());
            return menu;
        }

        static MenuItem AddCompactMenuItem(ItemsControl menu, string title, Action click) {
            var item = new LocalizedMenuItem { Header = title };
            item.Click += delegate { click(); };
            menu.Items.Add(item);
            return item;
        }

        /// <summary>
        /// The full details of one service, translated, one fact a line: name and plan, state,
        /// every row with its reset, how it is updated, when it was last seen, and any error.
        /// </summary>
        string CompactDetailsText(string id, DateTimeOffset now) {
            ProviderView view = ViewFor(id);
            UsagePresentationState state = UsagePresentation.Describe(view, now);
            string source = UsageFreshness.Source(view);
            bool manual = !demo && source == "manual";
            var lines = new List<string>();
            lines.Add(L.Text(UsageServiceName(id)) + (view.Snapshot != null && !String.IsNullOrWhiteSpace(view.Snapshot.Plan) ? " · " + view.Snapshot.Plan.ToUpperInvariant() : ""));
            lines.Add(L.Text(state.Label) + (String.IsNullOrEmpty(state.Message) ? "" : " · " + L.Text(state.Message)));
            if (view.Snapshot != null) {
                foreach (UsageRow row in view.Snapshot.Rows.Where(delegate(UsageRow r) { return r != null; })) {
                    string line = (manual ? row.Label ?? "" : L.Text(row.Label ?? "사용 한도")) + " · " + L.Text(CompactUsageSummary.ValueText(row));
                    if (row.ResetsAt.HasValue) line += " · " + L.Text(ResetText(row.ResetsAt.Value)) + " (" + row.ResetsAt.Value.ToLocalTime().ToString("MM/dd HH:mm", CultureInfo.InvariantCulture) + ")";
                    lines.Add(line);
                }
                if (!String.IsNullOrWhiteSpace(view.Snapshot.Note)) lines.Add(L.Text(view.Snapshot.Note));
            }
            // The update line reads as in the refresh status: manual records and Claude receipts
            // never poll, the others poll every RefreshSeconds.
            lines.Add(source == "manual" ? L.Text("수동 기록 · 자동 갱신 안 됨")
                : source == "code" ? L.Text("Claude 응답 시 갱신")
                : L.Text("자동 조회 " + (settings.RefreshSeconds / 60.0).ToString("0.#", CultureInfo.InvariantCulture) + "분"));
            lines.Add(state.ObservedAt.HasValue
                ? L.Text(source == "manual" ? "마지막 기록 " : source == "code" ? "마지막 수신 " : "마지막 확인: ") + UsageFreshness.Stamp(state.ObservedAt.Value, now)
                : L.Text("아직 확인된 사용량이 없습니다."));
            if (!String.IsNullOrEmpty(view.Error)) lines.Add(L.Text(view.Error));
            if (view.Issue != null && !String.IsNullOrEmpty(view.Issue.Message) && view.Issue.Message != view.Error) lines.Add(L.Text(view.Issue.Message));
            return String.Join("\n", lines);
        }

        /// <summary>
        /// The cell's tooltip: the shown value with its metric, the reset time, a warning when the
        /// value needs checking, the last reading and the click hint.
        /// </summary>
        string CompactTooltipText(string id, DateTimeOffset now) {
            CompactUsageSummary summary = CompactUsageSummary.From(ViewFor(id), now);
            var lines = new List<string>();
            lines.Add(L.Text(UsageServiceName(id)) + " · " + (String.IsNullOrEmpty(summary.Metric) ? "" : L.Text(summary.Metric) + " ") + L.Text(CompactDisplayValue(summary)));
            if (summary.Row != null && summary.Row.ResetsAt.HasValue)
                lines.Add(L.Text("초기화 예정") + " · " + summary.Row.ResetsAt.Value.ToLocalTime().ToString("MM/dd HH:mm", CultureInfo.InvariantCulture));
            if (summary.Warning)
                lines.Add(L.Text(summary.StateLabel) + (String.IsNullOrEmpty(summary.StateMessage) ? "" : " · " + L.Text(summary.StateMessage)));
            if (summary.ObservedAt.HasValue)
                lines.Add(L.Text("마지막 확인") + " " + UsageFreshness.Stamp(summary.ObservedAt.Value, now));
            lines.Add(L.Text("클릭하여 자세히 보기"));
            return String.Join("\n", lines);
        }

        /// <summary>
        /// The widget's menu, from the header in full view and from the compact bar: the windows
        /// of the tray menu, the view and size choices of the current view, hiding to the tray
        /// and exit.
        /// </summary>
        void OpenMoreMenu(Button anchor) {
            if (anchor == null || exiting) return;
            ContextMenu menu = CompactMenu(anchor);
            AddCompactMenuItem(menu, "대시보드 열기", OpenDashboard);
            AddCompactMenuItem(menu, "사용 이력", OpenUsageHistory);
            AddCompactMenuItem(menu, "주간 요약", OpenWeeklySummary);
            menu.Items.Add(new Separator());
            AddCompactMenuItem(menu, "서비스 연결 · 관리", delegate { OpenServices(CurrentServiceSelection()); });
            AddCompactMenuItem(menu, "알림 · 이력 설정", OpenNotificationSettings);
            AddCompactMenuItem(menu, "위젯 설정", OpenSettings);
            AddCompactMenuItem(menu, "연결 시작 도우미", OpenOnboarding);
            menu.Items.Add(new Separator());
            AddCompactMenuItem(menu, "간략 보기", delegate { SetCompactView(!settings.CompactView); }).IsChecked = settings.CompactView;
            // Each view has its own automatic size, which a manual resize turns off and this menu
            // turns on again.
            if (settings.CompactView) {
                MenuItem width = AddCompactMenuItem(menu, "서비스 수에 맞춘 너비", delegate { SetCompactAutoWidth(!settings.CompactAutoWidth); });
                width.IsChecked = settings.CompactAutoWidth;
                width.ToolTip = L.Text("표시하는 서비스 수에 맞춰 미니바 너비를 조절합니다. 직접 크기를 조절하면 자동 너비가 꺼지며 이 메뉴에서 다시 켤 수 있습니다.");
            } else {
                MenuItem height = AddCompactMenuItem(menu, "내용에 맞는 높이", delegate { SetFitContentHeight(!settings.FitContentHeight); });
                height.IsChecked = settings.FitContentHeight;
                height.ToolTip = L.Text("서비스 개수와 접기 상태에 맞춰 높이를 맞춥니다. 끄면 직접 조절한 높이를 유지합니다.");
            }
            menu.Items.Add(new Separator());
            AddCompactMenuItem(menu, "무료 이용 안내", OpenPlan);
            AddCompactMenuItem(menu, "후원하기 ↗", OpenSponsorship);
            menu.Items.Add(new Separator());
            AddCompactMenuItem(menu, "트레이로 숨기기", Hide);
            AddCompactMenuItem(menu, "종료", delegate { Exit_Click(this, EventArgs.Empty); });
            anchor.ContextMenu = menu;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Turning automatic width back on starts from the measured width instead of a wider one
        /// kept from before; the compact bar then queues the geometry pass that applies it.
        /// </summary>
        private void SetCompactAutoWidth(bool enabled) {
            bool old = settings.CompactAutoWidth;
            settings.CompactAutoWidth = enabled;
            try { if (!demo) SettingsStore.Save(settings); }
            catch { settings.CompactAutoWidth = old; footer.Text = "너비 설정을 저장하지 못했습니다."; return; }
            if (enabled) {
                ResetCompactWidthMeasurement();
                RefreshCompactBar();
            }
        }

        UsageRowVisual UsageVisual(ProviderView view, string key) {
            Dictionary<string, UsageRowVisual> visuals;
            if (!usageVisuals.TryGetValue(view, out visuals)) usageVisuals[view] = visuals = new Dictionary<string, UsageRowVisual>(StringComparer.Ordinal);
            UsageRowVisual visual;
            if (!visuals.TryGetValue(key, out visual)) visuals[key] = visual = new UsageRowVisual();
            return visual;
        }

        /// <summary>
        /// A cached element still sits in the row built by the previous render; it leaves that
        /// row before the new one takes it.
        /// </summary>
        static void DetachUsageVisual(FrameworkElement element) {
            var parent = element == null ? null : element.Parent as Panel;
            if (parent != null) parent.Children.Remove(element);
        }

        /// <summary>
        /// The row's value. The same block is reused for the row; when its value changes and
        /// motion is allowed the new value rises and fades in.
        /// </summary>
        TextBlock UsageNumber(ProviderView view, string key, string value, double size) {
            UsageRowVisual visual = UsageVisual(view, key);
            bool changed = visual.Number != null && visual.Quantity != value;
            if (visual.Number == null) {
                visual.Number = T(value, size, "#252827", FontWeights.SemiBold);
                visual.Number.TextWrapping = TextWrapping.NoWrap;
                visual.Number.VerticalAlignment = VerticalAlignment.Center;
                visual.Number.TextAlignment = TextAlignment.Right;
                Typography.SetNumeralAlignment(visual.Number, FontNumeralAlignment.Tabular);
            } else {
                DetachUsageVisual(visual.Number);
            }
            TextBlock number = visual.Number;
            number.Text = value;
            number.FontSize = size;
            visual.Quantity = value;
            if (changed && MotionAllowed) {
                // The version lets the last animation alone reset the transform when it ends.
                int version = ++visual.MotionVersion;
                var duration = TimeSpan.FromMilliseconds(220);
                var move = new TranslateTransform();
                number.RenderTransform = move;
                var rise = new DoubleAnimation(4, 0, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop };
                rise.Completed += delegate { if (version == visual.MotionVersion) number.RenderTransform = Transform.Identity; };
                number.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(.35, 1, duration) { FillBehavior = FillBehavior.Stop });
                move.BeginAnimation(TranslateTransform.YProperty, rise);
            }
            return number;
        }

        /// <summary>
        /// The row's remaining-percent bar, reused across renders; a changed percent slides when
        /// motion is allowed.
        /// </summary>
        PaperMeter UsageMeter(ProviderView view, string key, double percent) {
            UsageRowVisual visual = UsageVisual(view, key);
            if (visual.Meter == null) {
                visual.Meter = new PaperMeter(percent);
            } else {
                DetachUsageVisual(visual.Meter);
                visual.Meter.SetPercentage(percent, MotionAllowed);
            }
            return visual.Meter;
        }

        /// <summary>
        /// A row shown without its bar (compact cards, or no percent). A kept bar follows the
        /// percent without moving, so showing it again starts from the current value; a row that
        /// lost its percent drops the bar.
        /// </summary>
        void HideUsageMeter(ProviderView view, string key, double? percent) {
            UsageRowVisual visual = UsageVisual(view, key);
            if (visual.Meter == null) return;
            DetachUsageVisual(visual.Meter);
            if (percent.HasValue) visual.Meter.SetPercentage(percent.Value, false);
            else visual.Meter = null;
        }

        /// <summary>
        /// Drops the cached visuals of rows the card no longer shows; an empty set drops them all.
        /// </summary>
        void PruneUsageVisuals(ProviderView view, HashSet<string> keep) {
            Dictionary<string, UsageRowVisual> visuals;
            if (!usageVisuals.TryGetValue(view, out visuals)) return;
            foreach (string key in visuals.Keys.Where(delegate(string k) { return !keep.Contains(k); }).ToList()) {
                UsageRowVisual visual = visuals[key];
                visual.MotionVersion++;
                if (visual.Number != null) {
                    visual.Number.BeginAnimation(UIElement.OpacityProperty, null);
                    DetachUsageVisual(visual.Number);
                }
                DetachUsageVisual(visual.Meter);
                visuals.Remove(key);
            }
            if (visuals.Count == 0) usageVisuals.Remove(view);
        }

        /// <summary>
        /// The card header's tooltip and help text: the service with its badge, then the details
        /// (last reading, note or error) that the collapsed time line would show.
        /// </summary>
        void UpdateProviderHeaderDetails(ProviderView view, string details) {
            if (view.FoldButton == null) return;
            string title = L.Text(view.FoldButton.Tag as string ?? UsageServiceName(view.Id));
            if (view.Badge != null && view.Badge.Visibility == Visibility.Visible && !String.IsNullOrEmpty(view.Badge.Text))
                title += " · " + view.Badge.Text;
            string text = String.IsNullOrEmpty(details) ? title : title + "\n" + L.Text(details);
            SetPresentationTooltip(view.FoldButton, text);
            AutomationProperties.SetHelpText(view.FoldButton, text);
        }

        /// <summary>
        /// Ends every widget animation at its final state: running folds, value changes and
        /// meters; the refresh glyph stops turning.
        /// </summary>
        void StopWidgetMotion() {
            foreach (ProviderFoldMotion motion in providerFoldMotions.Values.Where(delegate(ProviderFoldMotion m) { return m.Running; }).ToList()) FinishProviderFold(motion);
            foreach (Dictionary<string, UsageRowVisual> visuals in usageVisuals.Values) {
                foreach (UsageRowVisual visual in visuals.Values) {
                    visual.MotionVersion++;
                    if (visual.Number != null) {
                        visual.Number.BeginAnimation(UIElement.OpacityProperty, null);
                        visual.Number.RenderTransform = Transform.Identity;
                    }
                    if (visual.Meter != null) visual.Meter.SetPercentage(visual.Meter.TargetPercentage, false);
                }
            }
            UpdateRefreshMotion();
        }

        /// <summary>
        /// The refresh glyph of the shown view turns while a refresh is shown as running and
        /// motion is allowed; otherwise it rests upright.
        /// </summary>
        void UpdateRefreshMotion() {
            bool spin = ShowRefreshStatus && MotionAllowed;
            SpinRefreshGlyph(refreshButton, spin && !settings.CompactView);
            SpinRefreshGlyph(compactRefreshButton, spin && settings.CompactView);
        }

        static void SpinRefreshGlyph(Button button, bool spin) {
            if (button == null) return;
            var turn = button.RenderTransform as RotateTransform;
            bool spinning = turn != null && turn.HasAnimatedProperties;
            if (spin == spinning) return;
            if (!spin) {
                turn.BeginAnimation(RotateTransform.AngleProperty, null);
                turn.Angle = 0;
                return;
            }
            if (turn == null) {
                turn = new RotateTransform();
                button.RenderTransformOrigin = new Point(.5, .5);
                button.RenderTransform = turn;
            }
            turn.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.2)) { RepeatBehavior = RepeatBehavior.Forever });
        }
    }
}
