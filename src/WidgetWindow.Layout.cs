/*
 * Folds and unfolds provider cards, keeps them in the saved order with dividers between them, and
 * sizes the window to fit its content. ToggleProvider and ApplyServiceLayout call
 * UpdateProviderFold, which either snaps a card to its end state through FinishProviderFold or
 * animates height, opacity and margin through AnimateFoldPart. A version counter on each
 * ProviderFoldMotion lets only the latest animation finish the fold. Finishing a fold and changing
 * the layout both call RequestFitHeight, which merges requests into one dispatcher callback that
 * measures the content and clamps the height to the monitor's work area. Setting changes are saved
 * at once, and if saving throws they are rolled back and a footer message is shown.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace UsageWidget
{
    public partial class WidgetWindow : LocalizedWindow
    {
        private void UpdateProviderFold(ProviderView view, bool animate = false)
        {
            // A view without a summary text block has no fold UI to sync.
            if (view.Summary == null) return;
            var collapsed = settings.CollapsedServices.Contains(view.Id);
            var chevron = (RotateTransform)view.Chevron.RenderTransform;
            // The chevron sits at 0 degrees when collapsed and turns 90 degrees when open.
            chevron.Angle = collapsed ? 0 : 90;
            var verb = collapsed ? " 펼치기" : " 접기";
            var name = (string)view.FoldButton.Tag + verb;
            System.Windows.Automation.AutomationProperties.SetName(view.FoldButton, name);
            System.Windows.Automation.AutomationProperties.SetItemStatus(view.FoldButton, collapsed ? "접힘" : "펼쳐짐");
            // The collapsed summary joins each non-null row as a shortened label plus UsageValue,
            // using " · " between rows. For example, rows labelled A at 40% and B with 1200
            // remaining give "A 40% · B 1,200" under en-US formatting. With no usable rows it
            // falls back to the presentation label.
            view.Summary.Text = view.Snapshot != null && view.Snapshot.Rows != null && view.Snapshot.Rows.Any(row => row != null)
                ? string.Join(" · ", view.Snapshot.Rows.Where(row => row != null).Select(row => (row.Label ?? "잔여량").Replace("Codex · ", "").Replace(" 한도", "") + " " + UsageValue(row)))
                : UsagePresentation.Describe(view, DateTimeOffset.Now).Label;
            // The flag is true only outside demo mode, for a manual freshness source, and for any
            // id except higgsfield-api.
            UiL.Preserve(view.Summary, !demo && UsageFreshness.Source(view) == "manual" && view.Id != "higgsfield-api");
            view.Summary.ToolTip = view.Body.ToolTip;
            FrameworkElement action;
            if (serviceActions.TryGetValue(view.Id, out action))
                action.Visibility = collapsed || settings.CompactView ? Visibility.Collapsed : Visibility.Visible;
            ProviderFoldMotion motion;
            // The first call for a view creates its motion state and snaps straight to the end
            // state, with no animation.
            if (!providerFoldMotions.TryGetValue(view.Id, out motion))
            {
                motion = new ProviderFoldMotion { Body = new FoldPart(view.Body), Summary = new FoldPart(view.Summary), Collapsed = collapsed };
                providerFoldMotions[view.Id] = motion;
                view.Body.IsVisibleChanged += delegate
                {
                    // If the body's visibility changes mid-animation while motion is not allowed,
                    // the fold is snapped so it is not left half-animated.
                    if (motion.Running && !MotionAllowed) FinishProviderFold(motion);
                };
                FinishProviderFold(motion);
                return;
            }
            bool changedCollapse = motion.Collapsed != collapsed;
            motion.Collapsed = collapsed;
            // Snap when motion is disallowed, or when a call without animation changes the state.
            if (!MotionAllowed || (!animate && changedCollapse)) { FinishProviderFold(motion); return; }
            // An unchanged state needs no animation. A non-animated call with no change also ends
            // here without resetting anything.
            if (!changedCollapse) return;
            var parent = view.Body.Parent as UIElement;
            // When the parent is missing or not visible, a measured animation would be
            // meaningless, so the fold snaps instead.
            if (!animate || parent == null || !parent.IsVisible) { FinishProviderFold(motion); return; }
            // Bumping the version makes any earlier animation's completion callback see a mismatch
            // and do nothing.
            var version = ++motion.Version;
            motion.Running = true;
            AnimateFoldPart(motion.Summary, collapsed, null);
            // The summary and body animate in opposite directions at the same time. Only the
            // body's completion finishes the fold.
            AnimateFoldPart(motion.Body, !collapsed, delegate { if (version == motion.Version) FinishProviderFold(motion); });
        }
        /// <summary>
        /// Records the element's current look, measures its natural height at full margin, then
        /// puts back the starting look and animates from it for 190 ms. Returns the height clock it
        /// creates.
        /// </summary>
        private AnimationClock AnimateFoldPart(FoldPart part, bool show, Action completed)
        {
            var element = part.Element;
            bool wasVisible = element.Visibility == Visibility.Visible;
            // A NaN Height means auto-sized, so the laid-out ActualHeight is used. A hidden part
            // starts from height 0, opacity 0.65 and zero margin.
            double from = wasVisible ? (double.IsNaN(element.Height) ? element.ActualHeight : element.Height) : 0;
            double opacity = wasVisible ? element.Opacity : 0.65;
            Thickness marginFrom = wasVisible ? element.Margin : new Thickness(0);
            StopFoldPartClocks(part);
            // Auto height, the real margin and Visible are set briefly so that Measure reports the
            // natural size.
            element.Height = double.NaN;
            element.Margin = part.Margin;
            element.Visibility = Visibility.Visible;
            // Width is the laid-out width plus horizontal margins, or the window width minus 40 if
            // the element has not been laid out yet.
            double width = element.ActualWidth > 0 ? element.ActualWidth + part.Margin.Left + part.Margin.Right : Math.Max(1, ActualWidth - 40);
            element.Measure(new Size(width, double.PositiveInfinity));
            // DesiredSize includes the margins, which the Height target must exclude. For example,
            // desired 60 with margins top 4 and bottom 6 gives a target of 50.
            double target = show ? Math.Max(0, element.DesiredSize.Height - part.Margin.Top - part.Margin.Bottom) : 0;
            element.Height = Math.Max(0, from);
            element.Margin = marginFrom;
            element.Opacity = opacity;
            // Clipping keeps the content from spilling out while the height shrinks.
            element.ClipToBounds = true;
            var duration = new Duration(TimeSpan.FromMilliseconds(190));
            var height = new DoubleAnimation(Math.Max(0, from), target, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            // The clock is created directly so it can be stored on the part and later removed
            // through its controller.
            var heightClock = (AnimationClock)height.CreateClock(true);
            part.Clock = heightClock;
            if (completed != null)
                heightClock.Completed += delegate { if (ReferenceEquals(part.Clock, heightClock)) completed(); };
            element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(opacity, show ? 1 : 0.65, duration));
            element.BeginAnimation(FrameworkElement.MarginProperty, new ThicknessAnimation(marginFrom, show ? part.Margin : new Thickness(0), duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            element.ApplyAnimationClock(FrameworkElement.HeightProperty, heightClock);
            return heightClock;
        }
        /// <summary>
        /// Bumps the version so pending completions are ignored, clears Running, and rests the body
        /// visible only when expanded and the summary only when collapsed. Running must be false
        /// before RequestFitHeight, because its callback skips while any motion is running.
        /// </summary>
        private void FinishProviderFold(ProviderFoldMotion motion)
        {
            motion.Version++;
            motion.Running = false;
            ResetFoldPart(motion.Body, !motion.Collapsed);
            ResetFoldPart(motion.Summary, motion.Collapsed);
            RequestFitHeight();
        }
        /// <summary>
        /// Puts back auto height, full opacity, and the margin and clip values stored on the part,
        /// then shows or collapses the element.
        /// </summary>
        private static void ResetFoldPart(FoldPart part, bool show)
        {
            StopFoldPartClocks(part);
            part.Element.Height = double.NaN;
            part.Element.Opacity = 1;
            part.Element.Margin = part.Margin;
            part.Element.ClipToBounds = part.ClipToBounds;
            part.Element.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Removes the stored clock and the three property animations, so that local values set
        /// afterwards take effect instead of being overridden by animations.
        /// </summary>
        private static void StopFoldPartClocks(FoldPart part)
        {
            var old = part.Clock;
            part.Clock = null;
            if (old != null) old.Controller.Remove();
            part.Element.BeginAnimation(FrameworkElement.HeightProperty, null);
            part.Element.BeginAnimation(UIElement.OpacityProperty, null);
            part.Element.BeginAnimation(FrameworkElement.MarginProperty, null);
        }
        private void ToggleProvider(string id)
        {
            var previous = settings.CollapsedServices;
            // A new array is built, either without the id or with it appended, so the previous
            // array stays intact for rollback.
            settings.CollapsedServices = previous.Contains(id) ? previous.Where(x => x != id).ToArray() : previous.Concat(new[] { id }).ToArray();
            try { if (!demo) SettingsStore.Save(settings); }
            catch { settings.CollapsedServices = previous; footer.Text = "접기 설정을 저장하지 못했습니다."; }
            UpdateProviderFold(ViewFor(id), true);
        }
        /// <summary>
        /// Precedence is DisplayValue first, then RemainingPercent with at most one decimal in the
        /// invariant culture (42.36 gives "42.4%", 42.0 gives "42%"). Next comes Remaining with
        /// group separators in the current culture. Last is a dash, unless Detail contains the
        /// unlimited marker, in which case that word is shown.
        /// </summary>
        internal static string UsageValue(UsageRow row)
        {
            return row.DisplayValue ?? (row.RemainingPercent.HasValue ? row.RemainingPercent.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%" : (row.Remaining.HasValue ? row.Remaining.Value.ToString("N0") : (string.IsNullOrWhiteSpace(row.Detail) || !row.Detail.Contains("무제한") ? "—" : "무제한")));
        }
        private void ApplyServiceLayout()
        {
            if (providerStack == null) return;
            var visibleCards = settings.ServiceOrder.Where(serviceCards.ContainsKey).Select(id => serviceCards[id]).ToArray();
            // Children are rebuilt only when the order differs, which avoids detaching and
            // reattaching unchanged cards.
            if (!providerStack.Children.Cast<UIElement>().SequenceEqual(visibleCards))
            {
                providerStack.Children.Clear();
                foreach (var card in visibleCards) providerStack.Children.Add(card);
            }
            bool firstPlacement = true;
            foreach (var id in settings.ServiceOrder)
            {
                if (!serviceCards.ContainsKey(id)) continue;
                bool wasVisible = serviceCards[id].Visibility == Visibility.Visible;
                // A divider is shown above each visible card except the first visible one, so
                // hidden cards never produce a leading divider. Each card id must have an entry in
                // serviceDividers.
                serviceDividers[id].Visibility = wasVisible && !firstPlacement ? Visibility.Visible : Visibility.Collapsed;
                serviceDividers[id].Margin = new Thickness(0, settings.CompactView ? 7 : 9, 0, settings.CompactView ? 7 : 9);
                if (wasVisible) firstPlacement = false;
                UpdateProviderFold(ViewFor(id));
            }
            RequestFitHeight();
            RefreshCompactBar();
        }
        /// <summary>
        /// fitHeightQueued merges repeated calls into one callback. Loaded priority runs it after
        /// pending layout work.
        /// </summary>
        private void RequestFitHeight()
        {
            if (fitHeightQueued || exiting || widgetGeometryMoving || settings.CompactView || !settings.FitContentHeight || !IsLoaded) return;
            fitHeightQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new System.Action(delegate
            {
                fitHeightQueued = false;
                // Conditions are checked again because they can change before the callback runs. A
                // running fold skips the fit, since finishing that fold requests a new one.
                if (exiting || widgetGeometryMoving || settings.CompactView || !settings.FitContentHeight || providerStack == null || providerFoldMotions.Values.Any(m => m.Running)) return;
                double width = Math.Max(1, ActualWidth - 39);
                providerStack.Measure(new Size(width, double.PositiveInfinity));
                // SystemParameters.WorkArea covers the primary display. When a presentation source
                // exists, the working area of the window's own monitor is used instead, converted
                // from device pixels to DIPs.
                Rect workArea = SystemParameters.WorkArea; var source = PresentationSource.FromVisual(this);
                if (source != null && source.CompositionTarget != null)
                {
                    var physical = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle).WorkingArea;
                    var transform = source.CompositionTarget.TransformFromDevice;
                    workArea = new Rect(transform.Transform(new Point(physical.Left, physical.Top)), transform.Transform(new Point(physical.Right, physical.Bottom)));
                }
                double memberHeight = widgetMembershipNotice != null && widgetMembershipNotice.Visibility == Visibility.Visible ? widgetMembershipNotice.DesiredSize.Height : 0;
                double desired = CalculateContentHeight(providerStack.DesiredSize.Height + memberHeight, widgetHeader.DesiredSize.Height,
                    widgetFooter.DesiredSize.Height, MinHeight, workArea.Height);
                // The 1-unit tolerance avoids resizing over rounding noise.
                if (Math.Abs(Height - desired) > 1) Height = desired;
                // Keeps the bottom edge 12 units above the work-area bottom, but never moves the
                // top above work-area top plus 12.
                if (Top + Height > workArea.Bottom - 12) Top = Math.Max(workArea.Top + 12, workArea.Bottom - Height - 12);
            }));
        }
        /// <summary>
        /// Adds 26 of padding, rounds up, caps at the work height minus 24, and never goes below
        /// the minimum. For example, content 300, header 40, footer 30, minimum 200 and work height
        /// 1000 give 396. With a work height of 300 the cap is 276.
        /// </summary>
        internal static double CalculateContentHeight(double content, double header, double footerHeight, double minimum, double workHeight)
        {
            return Math.Max(minimum, Math.Min(Math.Ceiling(content + header + footerHeight + 26), Math.Max(minimum, workHeight - 24)));
        }
        private void SetFitContentHeight(bool enabled)
        {
            bool old = settings.FitContentHeight;
            settings.FitContentHeight = enabled;
            try { if (!demo) SettingsStore.Save(settings); }
            catch { settings.FitContentHeight = old; footer.Text = "높이 설정을 저장하지 못했습니다."; return; }
            RequestFitHeight();
        }
        private void SetCompactView(bool compact)
        {
            if (settings.CompactView == compact) return;
            // Geometry is captured while the old view mode is still set.
            CaptureWidgetGeometry();
            bool previous = settings.CompactView;
            settings.CompactView = compact;
            try { if (!demo) SettingsStore.Save(settings); }
            catch { settings.CompactView = previous; footer.Text = "보기 설정을 저장하지 못했습니다."; return; }
            ApplyWidgetViewVisibility();
            ApplyWidgetGeometry();
            Render(codexView, true); Render(elevenView, false);
            RefreshLocalExtras(); UpdateFooter();
            RequestFitHeight();
        }
        private void ApplyWidgetViewVisibility()
        {
            if (normalWidgetRoot != null) normalWidgetRoot.Visibility = settings.CompactView ? Visibility.Collapsed : Visibility.Visible;
            if (compactWidgetRoot != null) compactWidgetRoot.Visibility = settings.CompactView ? Visibility.Visible : Visibility.Collapsed;
            UpdateRefreshMotion();
        }
        private void BuildOrderControls(StackPanel body, string id)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            var position = T("", 11, "#647070", FontWeights.Normal, new Thickness(0, 7, 12, 0));
            row.Children.Add(position);
            var up = new LocalizedButton { Content = "위로", Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 6, 0) };
            var down = new LocalizedButton { Content = "아래로", Padding = new Thickness(10, 5, 10, 5) };
            System.Windows.Automation.AutomationProperties.SetName(up, "서비스 표시 순서 위로");
            System.Windows.Automation.AutomationProperties.SetName(down, "서비스 표시 순서 아래로");
            Action update = delegate
            {
                // An id missing from the order gives index -1, which shows "0 / n" and disables
                // both buttons.
                int index = Array.IndexOf(settings.ServiceOrder, id);
                position.Text = "표시 순서 " + (index + 1) + " / " + settings.ServiceOrder.Length;
                up.IsEnabled = index > 0;
                down.IsEnabled = index >= 0 && index < settings.ServiceOrder.Length - 1;
            };
            Action<int> move = delegate(int offset)
            {
                var old = settings.ServiceOrder;
                var next = old.ToArray();
                int current = Array.IndexOf(next, id);
                int destination = current + offset;
                if (current < 0 || destination < 0 || destination >= next.Length) return;
                // Swaps the service with its neighbour, after the bounds check has ruled out
                // moving past either end.
                next[current] = next[destination]; next[destination] = id;
                settings.ServiceOrder = next;
                try
                {
                    if (!demo) SettingsStore.Save(settings);
                    ApplyServiceLayout(); update();
                }
                catch { settings.ServiceOrder = old; position.Text = "순서 저장 실패"; }
            };
            up.Click += delegate { move(-1); }; down.Click += delegate { move(1); };
            row.Children.Add(up); row.Children.Add(down); update();
            body.Children.Add(row);
            // Other cards' moves change this card's position, so the label and buttons are
            // refreshed whenever the row becomes visible.
            row.IsVisibleChanged += delegate { if (row.IsVisible) update(); };
        }
    }
}
