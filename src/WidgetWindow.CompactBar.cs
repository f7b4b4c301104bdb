/*
 * Builds and maintains the compact one-row form of the widget window: a drag handle, a horizontal
 * strip of per-service usage cells, and a group of refresh, restore and more buttons.
 * BuildCompactBar creates the elements once, stores them in fields, and ends by calling
 * RefreshCompactBar. RefreshCompactBar creates or reuses one cached cell per visible service,
 * fills it from a CompactUsageSummary, and measures its natural width. From those widths it
 * updates compactPreferredWidth, then hands off to ArrangeCompactCells and QueueCompactAutoWidth.
 * FitCompactCell shrinks a cell to a given width in stages, and RestoreCompactCell undoes every
 * stage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace UsageWidget {
    public partial class WidgetWindow : LocalizedWindow {
        /// <summary>
        /// Lays out a three-column grid: an auto-width drag handle, a star-width service strip that
        /// takes the remaining space, and an auto-width control group. It must run before
        /// RefreshCompactBar can fill cells, since that method returns early while compactBarRoot
        /// is null.
        /// </summary>
        FrameworkElement BuildCompactBar() {
            compactBarRoot = new LocalizedGrid();
            compactBarRoot.Height = CompactWidgetHeight;
            compactBarRoot.Margin = new Thickness(7, 0, 7, 0);
            compactBarRoot.Background = Brushes.Transparent;
            // Clipping keeps cells that are wider than the bar from drawing outside its fixed
            // height and side margins.
            compactBarRoot.ClipToBounds = true;
            compactBarRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            compactBarRoot.ColumnDefinitions.Add(new ColumnDefinition());
            compactBarRoot.ColumnDefinitions.Add(new ColumnDefinition {
                Width = GridLength.Auto
            });
            var drag = new LocalizedBorder {
                Width = 12,
                Background = Brushes.Transparent,
                Cursor = Cursors.SizeAll,
                ToolTip = "드래그하여 위젯 이동"
            };
            var grip = new Grid {
                Width = 6,
                Height = 12,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = .55,
                IsHitTestVisible = false
            };
            // Six 2×2 dots in 3 rows and 2 columns, stepped 4 across and 5 down. The last dot sits
            // at (4,10), so it ends exactly at the grip's 6×12 bounds.
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 2; c++) {
                    var dot = new Border {
                        Width = 2,
                        Height = 2,
                        CornerRadius = new CornerRadius(1),
                        Background = Muted,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(c * 4, r * 5, 0, 0)
                    };
                    grip.Children.Add(dot);
                }
            drag.Child = grip;
            // Only single clicks start a window drag. DragMove throws InvalidOperationException
            // when the left button is no longer down, and that case is swallowed. Marking the
            // event handled keeps it from reaching the bar behind the handle.
            drag.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) {
                if (e.ClickCount == 1) {
                    try { DragMove(); } catch (InvalidOperationException) { }
                    e.Handled = true;
                }
            };
            compactBarRoot.Children.Add(drag);

            compactServiceStrip = new LocalizedStackPanel {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(compactServiceStrip, 1);
            compactBarRoot.Children.Add(compactServiceStrip);

            // The overflow and empty-state buttons are stored in fields but are not placed in the
            // grid here.
            compactOverflowButton = CompactButton("추가 서비스 보기");
            compactOverflowButton.Width = 36;
            compactOverflowButton.Padding = new Thickness(2, 0, 2, 0);
            compactOverflowButton.Click += delegate { OpenCompactOverflow(); };
            compactEmptyButton = CompactButton("서비스 연결");
            compactEmptyButton.Content = L.Text("서비스 연결");
            compactEmptyButton.Click += delegate {
                OpenServices(CurrentServiceSelection());
            };

            compactControlGroup = new Grid {
                VerticalAlignment = VerticalAlignment.Center
            };
            compactControls = new LocalizedStackPanel {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The refresh button gets no click delegate from ToolButton and is wired separately.
            // ShowOnDisabled lets its status tooltip still appear while the button is disabled
            // during a refresh.
            compactRefreshButton = ToolButton("\uE72C", "새로고침", null);
            compactRefreshButton.Click += OnCompactRefreshClick;
            AttachKeyboardStatusTooltip(compactRefreshButton);
            ToolTipService.SetShowOnDisabled(compactRefreshButton, true);
            compactRestoreButton = ToolButton("\uE740", "일반 보기로 전환", delegate {
                SetCompactView(false);
            });
            compactRestoreButton.Content = CompactRestoreIcon();
            var more = ToolButton("\uE712", "더 보기", null);
            more.Click += delegate { OpenMoreMenu(more); };
            // All three buttons start at 24 px with a shared style. CompactControlWidth later
            // switches them between 24 and 28.
            foreach (Button button in new[] { compactRefreshButton, compactRestoreButton, more }) {
                button.Style = (Style)Resources["WidgetCompactAction"];
                button.Width = 24;
                compactControls.Children.Add(button);
            }
            compactControlGroup.Children.Add(compactControls);
            // The divider shares the group's single grid cell and overlaps the left edge of the
            // buttons. Hit testing is off so it never swallows clicks meant for them.
            compactControlGroup.Children.Add(new Border {
                Width = 1,
                Height = 16,
                Background = BrushOf("#C8CECF"),
                Opacity = .6,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            });
            Grid.SetColumn(compactControlGroup, 2);
            compactBarRoot.Children.Add(compactControlGroup);
            compactBarRoot.SizeChanged += delegate { ArrangeCompactCells(); };
            // When the bar becomes hidden, every cell tooltip and context menu, the overflow menu
            // and the refresh tooltip are closed, so none stays open over a bar that is no longer
            // shown.
            compactBarRoot.IsVisibleChanged += delegate {
                if (compactBarRoot.IsVisible) return;
                foreach (CompactServiceCell cell in compactCells.Values) {
                    CloseCompactTip(cell.Button);
                    if (cell.Button.ContextMenu != null)
                        cell.Button.ContextMenu.IsOpen = false;
                }
                if (compactOverflowButton.ContextMenu != null)
                    compactOverflowButton.ContextMenu.IsOpen = false;
                CloseCompactTip(compactRefreshButton);
            };
            RefreshCompactBar();
            return compactBarRoot;
        }

        FrameworkElement CompactRestoreIcon() {
            // The path is drawn in its own 0–16 coordinates. Stretch.None keeps the strokes at
            // that scale inside the 16×16 box, and pixel snapping keeps the thin lines crisp.
            var path = new System.Windows.Shapes.Path {
                Data = Geometry.Parse(
                    "M 2,4 L 2,13 L 13,13 L 13,10 M 6,1 L 15,1 L 15,10 M 15,1 L 7,9"
                ),
                Stroke = Muted,
                StrokeThickness = 1.15,
                Width = 16,
                Height = 16,
                Stretch = Stretch.None,
                SnapsToDevicePixels = true,
                IsHitTestVisible = false
            };
            return path;
        }

        /// <summary>
        /// Chooses between a roomy and a tight layout for the control buttons. Services get
        /// barWidth − 84, with 36 reserved for the overflow button. For example, with barWidth 400
        /// and widths [150, 130], if two cells fit, required is 280. That is within 296, so the
        /// layout is padded: buttons become 28 px with an 8 px left margin.
        /// </summary>
        double CompactControlWidth(double barWidth, IList<double> serviceWidths) {
            int visible = CompactUsageSummary.VisibleCount(
                serviceWidths, barWidth - 84, 36);
            double required = serviceWidths.Take(visible).Sum() +
                (visible < serviceWidths.Count ? 36 : 0);
            bool padded = barWidth >= 330 && required <= barWidth - 104;
            foreach (Button button in compactControls.Children)
                button.Width = padded ? 28 : 24;
            compactControls.Margin = new Thickness(padded ? 8 : 0, 0, 0, 0);
            // The measure is done with unbounded width so DesiredSize reflects the button sizes
            // just set, and that width is returned to the caller.
            compactControlGroup.Measure(new Size(double.PositiveInfinity, 32));
            return compactControlGroup.DesiredSize.Width;
        }

        static TextBlock CompactText(string value, double size, bool muted) {
            // Muted text uses the muted brush at normal weight, and other text uses the foreground
            // brush at medium weight. Ellipsis trimming only takes effect once a MaxWidth is set,
            // as FitCompactCell's last stage does.
            return new LocalizedTextBlock {
                Text = value,
                FontSize = size,
                Foreground = muted ? Muted : Fore,
                FontWeight = muted ? FontWeights.Normal : FontWeights.Medium,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        Button CompactButton(string accessibleName) {
            // The fixed 32 px height matches the height used in every measurement in this code.
            var button = new LocalizedButton {
                Height = 32,
                Style = (Style)Resources["WidgetCompactService"],
                Padding = new Thickness(7, 0, 7, 0),
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(button, L.Text(accessibleName));
            ToolTipService.SetInitialShowDelay(button, 450);
            ToolTipService.SetShowDuration(button, 20000);
            // The tooltip is opened by hand on keyboard focus, so keyboard users see the same
            // details as mouse users. PlacementTarget is set because a manually opened tooltip has
            // no target of its own.
            button.GotKeyboardFocus += delegate {
                var tip = button.ToolTip as ToolTip;
                if (tip != null) {
                    tip.PlacementTarget = button;
                    tip.IsOpen = true;
                }
            };
            button.LostKeyboardFocus += delegate { CloseCompactTip(button); };
            button.Unloaded += delegate { CloseCompactTip(button); };
            button.Click += delegate { CloseCompactTip(button); };
            return button;
        }

        static void CloseCompactTip(Button button) {
            // Only ToolTip objects are closed. A plain string tooltip is ignored.
            var tip = button.ToolTip as ToolTip;
            if (tip != null) tip.IsOpen = false;
        }

        /// <summary>
        /// Cell content order is icon, value, metric, reset chip and warning. MeasureCompactCell
        /// sums these same children, and FitCompactCell hides them stage by stage. The "—"
        /// placeholders stay until the first refresh.
        /// </summary>
        CompactServiceCell CreateCompactCell(string id) {
            var cell = new CompactServiceCell {
                Id = id,
                Button = CompactButton(UsageServiceName(id))
            };
            var stack = new LocalizedStackPanel {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            cell.Icon = new Image {
                Source = ServiceIcons.Get(id),
                Width = 18,
                Height = 18,
                Margin = new Thickness(0, 0, 7, 0),
                Stretch = Stretch.Uniform
            };
            stack.Children.Add(cell.Icon);
            cell.Value = CompactText("—", 15, false);
            cell.Value.FontWeight = FontWeights.SemiBold;
            stack.Children.Add(cell.Value);
            cell.Metric = CompactText("", 12, true);
            cell.Metric.Margin = new Thickness(5, 0, 0, 0);
            stack.Children.Add(cell.Metric);
            cell.Reset = CompactText("—", 12, true);
            cell.ResetChip = new Border {
                Background = BrushOf("#F2F3EF"),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 2, 5, 2),
                Margin = new Thickness(9, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = cell.Reset
            };
            stack.Children.Add(cell.ResetChip);
            cell.Warning = CompactText("!", 12, false);
            cell.Warning.Foreground = BrushOf("#91501F");
            cell.Warning.Margin = new Thickness(5, 0, 0, 0);
            stack.Children.Add(cell.Warning);
            cell.Button.Content = stack;
            cell.Button.Click += delegate {
                OpenCompactDetails(id, cell.Button);
            };
            return cell;
        }

        string[] CompactServiceIds() {
            // Order follows settings.ServiceOrder. Ids without a service card, or whose card is
            // not currently Visible, are left out.
            return settings.ServiceOrder
                .Where(delegate(string id) {
                    return serviceCards.ContainsKey(id) &&
                        serviceCards[id].Visibility == Visibility.Visible;
                })
                .ToArray();
        }

        void RefreshCompactBar() {
            // Analysis panels refresh even before the bar exists. The cell work below needs
            // compactBarRoot to have been built.
            RefreshUsageAnalysisPanels(DateTimeOffset.Now);
            if (compactBarRoot == null) return;
            DateTimeOffset now = DateTimeOffset.Now;
            string[] serviceIds = CompactServiceIds();
            foreach (string id in serviceIds) {
                CompactServiceCell cell;
                // Cells are cached by id, so a service keeps the same button, tooltip and event
                // handlers across refreshes.
                if (!compactCells.TryGetValue(id, out cell))
                    compactCells[id] = cell = CreateCompactCell(id);
                ProviderView view = ViewFor(id);
                CompactUsageSummary summary = CompactUsageSummary.From(view, now);
                cell.Summary = summary;
                cell.Metric.Text = summary.Metric;
                cell.Metric.Visibility = String.IsNullOrEmpty(summary.Metric)
                    ? Visibility.Collapsed : Visibility.Visible;
                cell.Value.Text = summary.Value;
                // Value text set here is replaced by RestoreCompactCell through
                // CompactDisplayValue a few steps later.
                cell.Reset.Text = "↻ " + L.Text(summary.Reset);
                cell.Warning.Visibility = summary.Warning ? Visibility.Visible : Visibility.Collapsed;
                string detailsText = CompactDetailsText(id, now);
                var tip = cell.Button.ToolTip as ToolTip;
                // Each tooltip is created once per cell and reused. Only its content is replaced
                // on each refresh.
                if (tip == null) {
                    cell.Button.ToolTip = tip = new ToolTip {
                        Placement = PlacementMode.Bottom,
                        MaxWidth = 430
                    };
                }
                tip.Content = new TextBlock {
                    Text = CompactTooltipText(id, now),
                    TextWrapping = TextWrapping.Wrap
                };
                // The accessible name reads as service · metric value · reset label and reset
                // text. When the summary has a warning, the state label is appended.
                AutomationProperties.SetName(cell.Button,
                    L.Text(UsageServiceName(id)) + " · " + L.Text(summary.Metric) + " " +
                    L.Text(summary.Value) + " · " + L.Text("초기화") + " " +
                    L.Text(summary.Reset) + (summary.Warning ? " · " + L.Text(summary.StateLabel) : ""));
                AutomationProperties.SetHelpText(cell.Button, detailsText);
                // The cell is restored to full layout before measuring, so its width is its
                // natural size rather than a size left over from FitCompactCell. No cell is
                // counted as narrower than 116 px.
                RestoreCompactCell(cell);
                cell.Width = Math.Max(116, MeasureCompactCell(cell));
            }
            // The key is the language plus the service ids sorted ordinally. Reordering services
            // keeps the same key, but adding or removing one, or switching language, changes it.
            string contentKey = L.Language + "\n" + String.Join("\n",
                serviceIds.OrderBy(id => id, StringComparer.Ordinal));
            // Each service adds its cell width to 118 px of fixed space, and the result never
            // drops below 240. For example, cells of 150 and 130 give 398, and no services gives
            // 240.
            double required = Math.Max(240,
                118 + serviceIds.Sum(delegate(string id) { return compactCells[id].Width; }));
            // While the content key is unchanged and compact view is on, the preferred width only
            // grows, so it never shrinks back between refreshes. Otherwise it resets to the new
            // requirement. ResetCompactWidthMeasurement clears the key to force that reset.
            compactPreferredWidth = compactWidthContentKey == contentKey && settings.CompactView
                ? Math.Max(compactPreferredWidth, required) : required;
            compactWidthContentKey = contentKey;
            compactRefreshButton.IsEnabled = !refreshing;
            string refreshTooltip = StatusTooltip();
            SetPresentationTooltip(compactRefreshButton, refreshTooltip);
            AutomationProperties.SetHelpText(compactRefreshButton, refreshTooltip);
            // A check is needed when any cell or active presentation view warns, when a
            // plan-storage or usage-tracking error is set, or when the footer shows text. In demo
            // mode, footer text whose source is the demo notice does not count.
            bool refreshNeedsCheck = serviceIds.Any(delegate(string id) {
                return compactCells[id].Summary.Warning;
            }) || ActivePresentationViews().Any(delegate(ProviderView view) {
                return UsagePresentation.Describe(view, now).Warning;
            }) || (
                !String.IsNullOrEmpty(planStorageError) ||
                !String.IsNullOrEmpty(usageTrackingError) ||
                (footer != null && !String.IsNullOrWhiteSpace(footer.Text) &&
                    (!demo || UiL.Source(footer, TextBlock.TextProperty) !=
                        "예시 데이터 · 실제 API 호출 없음")));
            // The alert glyph replaces the refresh glyph only when not refreshing, but the alert
            // color follows refreshNeedsCheck even during a refresh.
            compactRefreshButton.Content = !refreshing && refreshNeedsCheck
                ? "\uE7BA" : "\uE72C";
            compactRefreshButton.Foreground = refreshNeedsCheck ? BrushOf("#91501F") : Muted;
            AutomationProperties.SetName(compactRefreshButton,
                L.Text(refreshNeedsCheck ? "새로고침 · 확인 필요"
                    : ShowRefreshStatus ? "사용량 갱신 중…" : "새로고침"));
            ArrangeCompactCells();
            QueueCompactAutoWidth();
        }

        void ResetCompactWidthMeasurement() {
            compactWidthContentKey = null;
        }

        /// <summary>
        /// Undoes every change FitCompactCell can make: auto button width (NaN), normal padding,
        /// value text, size, weight and max width, icon size, and element visibility. A summary
        /// without a row shows its value at 12 px medium, and one with a row at 15 px semibold.
        /// </summary>
        void RestoreCompactCell(CompactServiceCell cell) {
            cell.Button.Width = Double.NaN;
            cell.Button.Padding = new Thickness(7, 0, 7, 0);
            cell.Value.Text = CompactDisplayValue(cell.Summary);
            cell.Value.FontSize = cell.Summary.Row == null ? 12 : 15;
            cell.Value.MaxWidth = Double.PositiveInfinity;
            cell.Value.FontWeight = cell.Summary.Row == null
                ? FontWeights.Medium : FontWeights.SemiBold;
            cell.Icon.Width = cell.Icon.Height = 18;
            cell.Icon.Margin = new Thickness(0, 0, 7, 0);
            cell.Metric.Visibility = String.IsNullOrEmpty(cell.Summary.Metric)
                ? Visibility.Collapsed : Visibility.Visible;
            // The reset chip is hidden when there is no reset text.
            cell.ResetChip.Visibility = cell.Summary.Reset == "—"
                ? Visibility.Collapsed : Visibility.Visible;
            cell.Warning.Visibility = cell.Summary.Warning
                ? Visibility.Visible : Visibility.Collapsed;
        }

        static string CompactDisplayValue(CompactUsageSummary summary) {
            // Only values without a row are mapped, and only in English. The two fixed status
            // values become English words, and everything else passes through unchanged.
            if (summary.Row == null && L.English) {
                if (summary.Value == "한도 미제공") return "Unavailable";
                if (summary.Value == "수신 대기") return "Waiting";
            }
            return summary.Value;
        }

        /// <summary>
        /// Returns the sum of the visible children's desired widths plus the button's padding and
        /// border, rounded up. For example, children of 25, 40 and 30 plus padding of 7+7 give 109.
        /// Each child is invalidated first so the measure does not reuse a cached size. The reset
        /// text sits inside the chip, so it is invalidated separately.
        /// </summary>
        static double MeasureCompactCell(CompactServiceCell cell) {
            var stack = (Panel)cell.Button.Content;
            cell.Reset.InvalidateMeasure();
            double width = 0;
            foreach (FrameworkElement child in stack.Children) {
                child.InvalidateMeasure();
                child.Measure(new Size(double.PositiveInfinity, 32));
                if (child.Visibility != Visibility.Collapsed)
                    width += child.DesiredSize.Width;
            }
            stack.InvalidateMeasure();
            stack.Measure(new Size(double.PositiveInfinity, 32));
            return Math.Ceiling(width + cell.Button.Padding.Left +
                cell.Button.Padding.Right + cell.Button.BorderThickness.Left +
                cell.Button.BorderThickness.Right);
        }

        /// <summary>
        /// Shrinks the cell in stages, re-measuring after each one and stopping early once it fits.
        /// The stages are: hide the reset chip, hide the metric (except for the "openai" cell),
        /// switch to the narrow value with tighter padding, a smaller icon and no warning, use a
        /// smaller font, and finally cap the value width so it ellipsizes.
        /// </summary>
        void FitCompactCell(CompactServiceCell cell, double width) {
            RestoreCompactCell(cell);
            if (MeasureCompactCell(cell) > width)
                cell.ResetChip.Visibility = Visibility.Collapsed;
            if (MeasureCompactCell(cell) > width && cell.Id != "openai")
                cell.Metric.Visibility = Visibility.Collapsed;
            if (MeasureCompactCell(cell) > width) {
                cell.Value.Text = cell.Summary.Row == null
                    ? CompactDisplayValue(cell.Summary)
                    : CompactUsageSummary.NarrowValue(cell.Id, cell.Summary.Row, cell.Summary.Value);
                cell.Button.Padding = new Thickness(1, 0, 1, 0);
                cell.Icon.Width = cell.Icon.Height = 14;
                cell.Icon.Margin = new Thickness(0, 0, 4, 0);
                cell.Warning.Visibility = Visibility.Collapsed;
            }
            if (MeasureCompactCell(cell) > width) {
                cell.Value.FontSize = 12;
                cell.Value.FontWeight = FontWeights.Medium;
            }
            if (MeasureCompactCell(cell) > width) {
                // The other width is the total minus the value's width. For example, with a target
                // of 100, a total of 130 and a value of 60, the other width is 70 and the value is
                // capped at 30. The cap never goes below 26.
                double otherWidth = MeasureCompactCell(cell) - cell.Value.DesiredSize.Width;
                cell.Value.MaxWidth = Math.Max(26, width - otherWidth);
            }
            // The button is fixed at the target width, at least 1, and measured at that size.
            cell.Button.Width = Math.Max(1, width);
            cell.Button.Measure(new Size(Math.Max(1, width), 32));
        }

    }
}
