/*
 * Builds and updates the dashboard's usage-analysis cards and keeps the dashboard window's size
 * and position inside a monitor's work area. UpdateDashboardAnalysisCards keeps one card per
 * selected metric, keyed by DashboardMetricKey. For each card it picks a data source, asks
 * usageJournal for an analysis, and uses DashboardAnalysisCurrent to decide whether forecasts may
 * be shown. RestoreDashboardGeometry applies the saved bounds when the window opens and re-clamps
 * them after moves and state changes. It saves them on close through SaveDashboardGeometry, and
 * both pass through ClampDashboardBounds and GetDashboardWorkArea. The Reset methods clear the
 * history page's shared fields and the card cache so that a rebuilt page starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Threading;

namespace UsageWidget
{
    public partial class WidgetWindow : LocalizedWindow
    {
        /// <summary>
        /// Adds a collapsible list of numbered steps to a service's body, headed by the mode line,
        /// and returns nothing, because the expander is added to body by Details.
        /// </summary>
        private void ConnectionSteps(StackPanel body, string mode, params string[] steps)
        {
            LocalizedStackPanel stepList = new LocalizedStackPanel();
            stepList.Children.Add(this.ConnectionText(mode, 14.0, "#2448F5", FontWeights.SemiBold, new Thickness(0.0, 0.0, 0.0, 8.0)));
            for (int i = 0; i < steps.Length; i++)
            {
                // Steps are numbered from 1, so steps {"a","b"} become "1  a" and "2  b".
                stepList.Children.Add(this.ConnectionText((i + 1) + "  " + steps[i], 14.0, "#475256", FontWeights.Normal, new Thickness(0.0, 0.0, 0.0, 7.0)));
            }
            // The body's Tag carries the service id and chooses the header: the three listed ids
            // get "기록 방법" and every other id, or none, gets "연결 방법".
            string serviceId = body.Tag as string;
            Expander details = this.Details(body, (serviceId == "gemini" || serviceId == "cursor") || serviceId == "higgsfield-api" ? "기록 방법" : "연결 방법", stepList);
            details.Margin = new Thickness(0.0, 0.0, 0.0, 12.0);
            // Details always creates the expander collapsed, so this line alone decides its state:
            // it is open when there is no service id or the service has no saved connection, and
            // closed once one is saved.
            details.IsExpanded = string.IsNullOrEmpty(serviceId) || !ServiceHasSavedConnection(serviceId);
        }

        /// <summary>
        /// Wraps content in a collapsed expander with the given header, appends it to body and
        /// returns it so that callers can adjust it.
        /// </summary>
        private Expander Details(StackPanel body, string title, StackPanel content)
        {
            content.Margin = new Thickness(0.0);
            LocalizedExpander expander = new LocalizedExpander
            {
                Header = title,
                Content = content,
                Foreground = WidgetWindow.Fore,
                Margin = new Thickness(0.0, 10.0, 0.0, 0.0),
                FontSize = 14.0
            };
            expander.IsExpanded = false;
            // The automation name is bound to the expander's own Header, so screen readers
            // announce the header text and follow any later change to it.
            BindingOperations.SetBinding(expander, AutomationProperties.NameProperty, new Binding("Header")
            {
                Source = expander
            });
            body.Children.Add(expander);
            return expander;
        }

        private void AddConnectionHelp(ProviderView view)
        {
            // The help button sends the user to the services page for this provider, and its
            // accessible name includes the provider id so that several such buttons can be told
            // apart.
            Button help = this.SmallAction("해결 방법", delegate
            {
                this.OpenServices(view.Id);
            });
            AutomationProperties.SetName(help, view.Id + " 연결 문제 해결 방법");
            view.Body.Children.Add(help);
        }
        /// <summary>
        /// Builds one analysis card without data: identity, conclusion and basis text, a
        /// three-column metric grid, a description, and a collapsed "관측·계산 안내" expander holding the
        /// support text. UpdateDashboardAnalysisCard fills in every field afterwards.
        /// </summary>
        private DashboardAnalysisCard CreateDashboardAnalysisCard(string key)
        {
            DashboardAnalysisCard card = new DashboardAnalysisCard();
            LocalizedStackPanel content = new LocalizedStackPanel();
            card.Identity = this.DashboardText("", 14.0, "#647070", FontWeights.Normal, null);
            UiL.Raw(card.Identity);
            content.Children.Add(card.Identity);
            card.Conclusion = this.DashboardText("", 22.0, "#252827", FontWeights.SemiBold, new Thickness(0.0, 10.0, 0.0, 0.0));
            content.Children.Add(card.Conclusion);
            card.Basis = this.DashboardText("", 13.0, "#647070", FontWeights.Normal, new Thickness(0.0, 8.0, 0.0, 0.0));
            UiL.Raw(card.Basis);
            content.Children.Add(card.Basis);
            Grid grid = new Grid
            {
                Margin = new Thickness(0.0, 22.0, 0.0, 20.0)
            };
            for (int column = 0; column < 3; column++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1.0, GridUnitType.Star)
                });
            }
            // The order of these three calls fixes child indexes 0, 1 and 2 in the grid, and
            // ArrangeDashboardAnalysisMetrics relies on index 2 being the reset metric when it
            // moves that metric to a row of its own.
            card.Average = this.AddDashboardAnalysisMetric(grid, 0, "하루 평균 소모량", out card.AverageUnit);
            card.Recommended = this.AddDashboardAnalysisMetric(grid, 1, "하루 권장 소모량", out card.RecommendedUnit);
            card.Reset = this.AddDashboardAnalysisMetric(grid, 2, "초기화 예정", out card.ResetUnit);
            // The reset value shows a date rather than a number, so it gets a smaller font than
            // the 30-point default that AddDashboardAnalysisMetric sets.
            card.Reset.FontSize = 18.0;
            card.Reset.LineHeight = 27.0;
            card.ResetUnit.Text = "현지 시간";
            // The layout is recomputed on every size change, but ArrangeDashboardAnalysisMetrics
            // returns early unless the width crosses its narrow threshold.
            grid.SizeChanged += delegate
            {
                WidgetWindow.ArrangeDashboardAnalysisMetrics(grid);
            };
            content.Children.Add(grid);
            card.Description = this.DashboardText("", 14.0, "#647070", FontWeights.Normal, null);
            UiL.Raw(card.Description);
            content.Children.Add(card.Description);
            card.Support = this.DashboardText("", 13.0, "#647070", FontWeights.Normal, new Thickness(0.0, 12.0, 0.0, 0.0));
            UiL.Raw(card.Support);
            card.Disclosure = new LocalizedExpander
            {
                Header = "관측·계산 안내",
                Content = card.Support,
                FontSize = 13.0,
                Foreground = WidgetWindow.Muted,
                Margin = new Thickness(0.0, 16.0, 0.0, 0.0),
                IsExpanded = false
            };
            // The open or closed state of the disclosure is restored per metric key from
            // dashboardHistoryDisclosureStates, so a rebuilt card keeps the user's choice. Keys
            // not in the dictionary stay collapsed.
            bool expanded;
            if (this.dashboardHistoryDisclosureStates.TryGetValue(key, out expanded))
            {
                card.Disclosure.IsExpanded = expanded;
            }
            content.Children.Add(card.Disclosure);
            card.Card = this.DashboardCard(content);
            // The Tag holds the metric key, which identifies the card control outside the card
            // object.
            card.Card.Tag = key;
            card.Card.Padding = new Thickness(20.0);
            return card;
        }

        /// <summary>
        /// Switches the metric grid between one row of three columns and a narrow layout in which
        /// the third metric takes a full-width second row. For example, at a width of 500 the grid
        /// is narrow, column 2 shrinks to zero and the reset metric moves to row 1 and spans all
        /// columns.
        /// </summary>
        private static void ArrangeDashboardAnalysisMetrics(Grid metrics)
        {
            // An ActualWidth of 0, before layout, counts as wide, so the first pass does not force
            // the narrow layout.
            bool narrow = metrics.ActualWidth > 0.0 && metrics.ActualWidth < 560.0;
            // The grid's Tag caches the last layout as a bool. When it matches the new state the
            // method returns and skips rebuilding rows and margins on each resize.
            if (metrics.Tag is bool && (bool)metrics.Tag == narrow)
            {
                return;
            }
            metrics.Tag = narrow;
            metrics.RowDefinitions.Clear();
            metrics.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            if (narrow)
            {
                metrics.RowDefinitions.Add(new RowDefinition
                {
                    Height = GridLength.Auto
                });
            }
            // In the narrow layout column 2 has zero width, so the two remaining star columns
            // share the full width equally.
            metrics.ColumnDefinitions[2].Width = (narrow ? new GridLength(0.0) : new GridLength(1.0, GridUnitType.Star));
            for (int i = 0; i < metrics.Children.Count; i++)
            {
                FrameworkElement child = metrics.Children[i] as FrameworkElement;
                if (child != null)
                {
                    bool ownRow = narrow && i == 2;
                    Grid.SetRow(child, ownRow ? 1 : 0);
                    Grid.SetColumn(child, ownRow ? 0 : i);
                    Grid.SetColumnSpan(child, ownRow ? 3 : 1);
                    // Children after the first get a 20-unit left gap in the same row. A child on
                    // its own row instead gets no left gap and a 20-unit top gap.
                    child.Margin = new Thickness((i == 0 || ownRow) ? 0 : 20, ownRow ? 20 : 0, 0.0, 0.0);
                }
            }
        }

        /// <summary>
        /// Adds one metric panel at the given column, with a title, a large value that starts as
        /// "—" and a unit line below it. It returns the value block and passes the unit block
        /// through out so that the caller can update both later.
        /// </summary>
        private TextBlock AddDashboardAnalysisMetric(Grid metrics, int column, string title, out TextBlock unit)
        {
            LocalizedStackPanel panel = new LocalizedStackPanel
            {
                Margin = new Thickness((column == 0) ? 0 : 20, 0.0, 0.0, 0.0)
            };
            panel.Children.Add(this.DashboardText(title, 13.0, "#647070", FontWeights.Normal, null));
            TextBlock value = this.DashboardText("—", 30.0, "#252827", FontWeights.SemiBold, new Thickness(0.0, 8.0, 0.0, 0.0));
            UiL.Raw(value);
            // Tabular numerals give every digit the same width, so the value's width changes less
            // as its digits change.
            Typography.SetNumeralAlignment(value, FontNumeralAlignment.Tabular);
            panel.Children.Add(value);
            unit = this.DashboardText("", 13.0, "#647070", FontWeights.Normal, new Thickness(0.0, 4.0, 0.0, 0.0));
            panel.Children.Add(unit);
            Grid.SetColumn(panel, column);
            metrics.Children.Add(panel);
            return value;
        }

        /// <summary>
        /// Reconciles the card list with the selected metrics, keeping existing cards and their
        /// controls and creating only the missing ones. Without pro features the history view is
        /// locked instead.
        /// </summary>
        private void UpdateDashboardAnalysisCards(List<HistoryMetricChoice> metrics, List<UsageHistoryPoint> points, HashSet<string> connected, DateTimeOffset now)
        {
            if (!this.ProFeaturesAvailable)
            {
                this.LockDashboardHistory();
                return;
            }
            HashSet<string> keys = new HashSet<string>(metrics.Select(DashboardMetricKey), StringComparer.Ordinal);
            // Cards whose keys are no longer selected are removed from both the panel and the
            // cache. The keys are copied with ToList first because the dictionary is changed
            // inside the loop.
            foreach (string staleKey in dashboardAnalysisCards.Keys.Where(key => !keys.Contains(key)).ToList())
            {
                dashboardHistoryContent.Children.Remove(dashboardAnalysisCards[staleKey].Card);
                dashboardAnalysisCards.Remove(staleKey);
            }
            // With no metrics, the loop above has already removed every card, so the panel is
            // cleared and holds only the prompt to pick a service and item.
            if (metrics.Count == 0)
            {
                dashboardHistoryContent.Children.Clear();
                dashboardHistoryContent.Children.Add(this.DashboardCard(this.DashboardText("서비스와 항목을 하나 선택하면 분석을 표시합니다.", 14.0, "#647070", FontWeights.Normal, null)));
                return;
            }
            // An empty cache means the panel may still hold the prompt or other earlier content,
            // which is cleared before any cards are inserted.
            if (dashboardAnalysisCards.Count == 0)
            {
                dashboardHistoryContent.Children.Clear();
            }
            for (int i = 0; i < metrics.Count; i++)
            {
                HistoryMetricChoice metric = metrics[i];
                string metricKey = DashboardMetricKey(metric);
                DashboardAnalysisCard card;
                if (!dashboardAnalysisCards.TryGetValue(metricKey, out card))
                {
                    card = CreateDashboardAnalysisCard(metricKey);
                    dashboardAnalysisCards.Add(metricKey, card);
                    // The index is capped at the child count, so that when earlier slots are
                    // missing the card is appended rather than inserted past the end, which would
                    // throw.
                    dashboardHistoryContent.Children.Insert(Math.Min(i, dashboardHistoryContent.Children.Count), card.Card);
                }
                UsageHistoryPoint latest = points.LastOrDefault((UsageHistoryPoint item) => item.ServiceId == metric.ServiceId && item.Label == metric.Label);
                // Connected services use their current source. Disconnected ones fall back to the
                // source of the most recent recorded point, or null when there is none.
                string source = connected.Contains(metric.ServiceId) ? CurrentAnalysisSource(metric.ServiceId) : ((latest == null) ? null : latest.Source);
                // The point shown as "last checked" must come from the chosen source, not just
                // from the most recent point for the label.
                UsageHistoryPoint latestFromSource = points.LastOrDefault((UsageHistoryPoint item) => item.ServiceId == metric.ServiceId && item.Label == metric.Label && item.Source == source);
                UsageAnalysis analysis = null;
                try
                {
                    // Any exception leaves analysis null, which the card shows as a message that
                    // the analysis could not be loaded, instead of stopping the update of the
                    // other cards.
                    analysis = usageJournal.GetAnalysis(metric.ServiceId, metric.Label, source, now);
                }
                catch
                {
                }
                // Only connected services have a live view. A null view makes
                // DashboardAnalysisCurrent return false, so disconnected metrics show averages
                // only.
                ProviderView view = connected.Contains(metric.ServiceId) ? ViewFor(metric.ServiceId) : null;
                bool current = DashboardAnalysisCurrent(view, metric.Label, analysis, now);
                UpdateDashboardAnalysisCard(card, metric, source, analysis, latestFromSource, current, now);
            }
        }

        /// <summary>
        /// Decides whether the live view is fresh enough to show the recommendation and the reset
        /// date. The view must have no error, exactly one row with the label, and a row that passes
        /// IsUsableRow, and then its freshness is checked by source.
        /// </summary>
        internal static bool DashboardAnalysisCurrent(ProviderView view, string label, UsageAnalysis analysis, DateTimeOffset now)
        {
            if (view == null || view.Snapshot == null || view.Snapshot.Rows == null || !string.IsNullOrEmpty(view.Error))
            {
                return false;
            }
            List<UsageRow> matches = view.Snapshot.Rows.Where((UsageRow item) => item != null && item.Label == label).ToList();
            // Zero or several rows with the same label count as ambiguous, and the result is
            // false.
            if (matches.Count != 1)
            {
                return false;
            }
            UsageRow row = matches[0];
            if (!DashboardAssessment.IsUsableRow(view, row, now))
            {
                return false;
            }
            // A manual source counts as current as soon as the row is usable, with no time window
            // and no reset check.
            if (UsageFreshness.Source(view) == "manual")
            {
                return true;
            }
            string source = UsageFreshness.Source(view);
            bool codeSource = source == "code" || source.StartsWith("code:", StringComparison.Ordinal);
            // Code sources prefer the receipt time and fall back to the last success time. For
            // example, an observation 12 minutes old passes for a code source, whose window is 30
            // minutes, but fails for any other source, whose window is 10 minutes.
            DateTimeOffset? observedAt = (codeSource ? (view.ReceiptObservedAt ?? view.LastSuccess) : view.LastSuccess);
            // Observation times later than now are rejected, so clock skew cannot make stale data
            // look current.
            if (observedAt.HasValue && observedAt.Value <= now && now - observedAt.Value <= TimeSpan.FromMinutes(codeSource ? 30 : 10))
            {
                // A reset time that has already passed means the observed remaining amount no
                // longer applies.
                if (row.ResetsAt.HasValue && row.ResetsAt.Value <= now)
                {
                    return false;
                }
                // If the analysis predicts a reset, it must match the row's reset time. Otherwise
                // the forecast is based on a different cycle, and the result is false.
                if (analysis == null || !analysis.ResetAt.HasValue || analysis.ResetAt == row.ResetsAt)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fills every field of a card. The average is shown whenever the analysis has one, while
        /// the recommendation and the reset date also need current to be true, and otherwise show
        /// "—" with a reason in the unit line.
        /// </summary>
        private void UpdateDashboardAnalysisCard(DashboardAnalysisCard card, HistoryMetricChoice metric, string source, UsageAnalysis analysis, UsageHistoryPoint latest, bool current, DateTimeOffset now)
        {
            card.Identity.Text = UsageMetricTitle(metric.ServiceId, metric.Label, metric.Manual);
            // The time is converted to local time but formatted with the invariant culture, so the
            // pattern "MM/dd HH:mm" stays fixed whatever the UI language.
            card.Basis.Text = ((latest == null) ? L.Text("아직 확인된 사용량이 없습니다.") : string.Format(CultureInfo.CurrentCulture, L.Text("마지막 확인 · {0}"), latest.ObservedAt.ToLocalTime().ToString("MM/dd HH:mm", CultureInfo.InvariantCulture)));
            card.Average.Text = ((analysis != null && analysis.AveragePerDay.HasValue) ? AnalysisNumber(analysis.AveragePerDay.Value) : "—");
            card.AverageUnit.Text = ((analysis != null && analysis.AveragePerDay.HasValue) ? AnalysisUnit(analysis.Unit) : L.Text("계산 가능한 기록 없음"));
            card.Recommended.Text = ((current && analysis != null && analysis.RecommendedPerDay.HasValue) ? AnalysisNumber(analysis.RecommendedPerDay.Value) : "—");
            card.RecommendedUnit.Text = ((current && analysis != null && analysis.RecommendedPerDay.HasValue) ? (AnalysisUnit(analysis.Unit) + " · " + L.Text("24시간 환산")) : L.Text(current ? "계산 대기" : "최근 잔량 확인 필요"));
            card.Reset.Text = ((current && analysis != null && analysis.ResetAt.HasValue) ? AnalysisDate(analysis.ResetAt.Value) : "—");
            card.ResetUnit.Text = ((current && analysis != null && analysis.ResetAt.HasValue) ? L.Text("현지 시간") : L.Text(current ? "초기화 일정 없음" : "최근 잔량 확인 필요"));
            // When the analysis is null, the metric fields above have already shown "—", and the
            // text fields are cleared so that text from an earlier update does not remain.
            if (analysis == null)
            {
                card.Conclusion.Text = "분석을 불러오지 못했습니다. 잠시 뒤 다시 확인해 주세요.";
                card.Description.Text = "";
                card.Support.Text = "";
                return;
            }
            string insight = (current ? InlineUsageInsightText(analysis, now) : null);
            // The conclusion falls back in this order: "최근 잔량 확인 필요" when not current, then the
            // inline insight, then "최근 7일 분석" when the status is "분석 가능", and otherwise the raw
            // status.
            card.Conclusion.Text = ((!current) ? "최근 잔량 확인 필요" : (string.IsNullOrEmpty(insight) ? ((analysis.Status == "분석 가능") ? "최근 7일 분석" : analysis.Status) : insight));
            List<string> lines = new List<string>();
            if (!current)
            {
                lines.Add(L.Text("마지막 확인 기록으로 평균만 표시합니다. 새 잔량을 확인하면 예측을 다시 표시합니다."));
            }
            else
            {
                foreach (string line in AnalysisDisplayLines(analysis, current: true))
                {
                    // Lines that repeat the three grid metrics are dropped. Each prefix is the
                    // localized template up to its first '{'; for example, "하루 평균 소모량 · {0} {1}"
                    // gives "하루 평균 소모량 · ". Matching against the localized text keeps the filter
                    // correct in any language.
                    if (!line.StartsWith(L.Text("하루 평균 소모량 · {0} {1}").Split('{')[0], StringComparison.Ordinal) && !line.StartsWith(L.Text("하루 권장 소모량 · {0} {1} 이하 (24시간 환산)").Split('{')[0], StringComparison.Ordinal) && !line.StartsWith(L.Text("초기화 예정") + " · ", StringComparison.Ordinal))
                    {
                        lines.Add(line);
                    }
                }
            }
            lines = lines.Distinct().ToList();
            // Only the first two distinct lines appear in the description. The rest go to the
            // support text, after the source name.
            card.Description.Text = string.Join("\n", lines.Take(2));
            card.Description.Visibility = ((lines.Count == 0) ? Visibility.Collapsed : Visibility.Visible);
            List<string> supportLines = new List<string> { L.Text(HistorySourceName(source)) };
            supportLines.AddRange(lines.Skip(2));
            supportLines.AddRange(AnalysisSupportLines(analysis, current));
            supportLines.Add(L.Text("관측한 사용 추세에 따른 참고값입니다. 사용 패턴에 따라 달라질 수 있습니다."));
            // Distinct drops lines that appear in both the leftover description lines and
            // AnalysisSupportLines.
            card.Support.Text = string.Join("\n", supportLines.Distinct());
        }

        /// <summary>
        /// Places the window at the saved bounds, clamped to the work area of the monitor under the
        /// saved position, and sets up handlers that keep it inside a work area. The local
        /// variables are shared by these closures: queued lets only one reconcile wait at a time,
        /// moving holds the drag state, and closed stops any work after the window closes.
        /// </summary>
        private void RestoreDashboardGeometry(Window window)
        {
            if (window == null)
            {
                return;
            }
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            Rect dashboardWorkArea = GetDashboardWorkArea(window, settings.DashboardLeft, settings.DashboardTop);
            Rect bounds = ClampDashboardBounds(settings.DashboardLeft, settings.DashboardTop, settings.DashboardWidth, settings.DashboardHeight, dashboardWorkArea);
            ApplyDashboardBounds(window, bounds, dashboardWorkArea);
            HwndSource source = null;
            HwndSourceHook hook = null;
            DispatcherOperation queued = null;
            bool closed = false;
            bool moving = false;
            // Re-clamps the current bounds to the work area of the monitor the window is now on.
            // It acts only in the Normal state, because the bounds of a maximized or minimized
            // window are not the bounds to keep.
            Action reconcile = delegate
            {
                if (closed || window.WindowState != WindowState.Normal)
                {
                    return;
                }
                Rect area = GetDashboardWorkArea(window, window.Left, window.Top);
                ApplyDashboardBounds(window, ClampDashboardBounds(window.Left, window.Top, window.ActualWidth > 0.0 ? window.ActualWidth : window.Width, window.ActualHeight > 0.0 ? window.ActualHeight : window.Height, area), area);
            };
            EventHandler initialized = null;
            // The handler removes itself so that the hook is installed once, when the native
            // window handle first exists.
            initialized = delegate
            {
                window.SourceInitialized -= initialized;
                source = PresentationSource.FromVisual(window) as HwndSource;
                if (source == null)
                {
                    return;
                }
                hook = delegate (IntPtr _, int message, IntPtr wParam, IntPtr rect, ref bool handled)
                {
                    // Message 70 only queues a reconcile at background priority, and queued is
                    // cleared inside that callback, so a burst of these messages while the window
                    // is moving causes a single reconcile.
                    if (message == 70 && window.WindowState == WindowState.Normal && queued == null)
                    {
                        queued = window.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate
                        {
                            queued = null;
                            // The high bit of GetAsyncKeyState(1) is set while that key is held;
                            // clamping is skipped mid-drag so the window is not pulled back while
                            // the user is still moving it; the next message after release, or the
                            // end of the move loop, triggers it.
                            moving = (GetAsyncKeyState(1) & 32768) != 0;
                            if (!moving)
                            {
                                reconcile();
                            }
                        });
                    }
                    // Message 562 marks the end of the move or size loop, after the button is
                    // released, so the drag flag is cleared and the bounds are reconciled.
                    if (message == 562)
                    {
                        moving = false;
                        // The reconcile is queued rather than run here, so that the window
                        // finishes leaving the move loop first.
                        window.Dispatcher.BeginInvoke(DispatcherPriority.Background, reconcile);
                    }
                    return IntPtr.Zero;
                };
                source.AddHook(hook);
            };
            window.SourceInitialized += initialized;
            EventHandler stateChanged = delegate
            {
                if (window.WindowState == WindowState.Normal)
                {
                    reconcile();
                }
            };
            window.StateChanged += stateChanged;
            // The geometry is not saved if the window closes during a drag, because its bounds at
            // that moment are not final.
            window.Closed += delegate
            {
                closed = true;
                if (!moving)
                {
                    SaveDashboardGeometry(window);
                }
            };
        }

        /// <summary>
        /// Saves the window's bounds to settings after clamping them to the work area under their
        /// top-left corner, so that no position off-screen is saved. Demo mode saves nothing.
        /// </summary>
        private void SaveDashboardGeometry(Window window)
        {
            if (demo || window == null)
            {
                return;
            }
            // When the window is maximized or minimized, RestoreBounds holds the normal-state
            // bounds, so those are saved instead of the full-screen or hidden size. An empty rect
            // is not saved.
            Rect rect = ((window.WindowState == WindowState.Normal) ? new Rect(window.Left, window.Top, (window.ActualWidth > 0.0) ? window.ActualWidth : window.Width, (window.ActualHeight > 0.0) ? window.ActualHeight : window.Height) : window.RestoreBounds);
            if (rect.IsEmpty)
            {
                return;
            }
            Rect dashboardWorkArea = GetDashboardWorkArea(window, rect.Left, rect.Top);
            rect = ClampDashboardBounds(rect.Left, rect.Top, rect.Width, rect.Height, dashboardWorkArea);
            settings.DashboardLeft = rect.Left;
            settings.DashboardTop = rect.Top;
            settings.DashboardWidth = rect.Width;
            settings.DashboardHeight = rect.Height;
            TrySaveSettings();
        }

        /// <summary>
        /// Copies the four bounds and the sidebar-collapsed flag from one settings object to
        /// another.
        /// </summary>
        internal static void CopyDashboardGeometry(WidgetSettings source, WidgetSettings target)
        {
            target.DashboardLeft = source.DashboardLeft;
            target.DashboardTop = source.DashboardTop;
            target.DashboardWidth = source.DashboardWidth;
            target.DashboardHeight = source.DashboardHeight;
            target.DashboardSidebarCollapsed = source.DashboardSidebarCollapsed;
        }

        /// <summary>
        /// Fits a rectangle inside area. An invalid area becomes 1024×768 at the origin, an invalid
        /// size becomes 1100×760, and an invalid position centers the window. Size is capped at the
        /// area but kept at least 620×440 when the area allows, and the position is then moved so
        /// that the rectangle fits. For example, in a 1920×1040 area at the origin, width 1100 with
        /// left 1500 gives left min(1500, 820) = 820.
        /// </summary>
        internal static System.Windows.Rect ClampDashboardBounds(double left, double top, double width, double height, System.Windows.Rect area)
        {
            if (area.IsEmpty || !IsGeometryNumber(area.Width) || !IsGeometryNumber(area.Height) || area.Width <= 0.0 || area.Height <= 0.0)
            {
                area = new Rect(0.0, 0.0, 1024.0, 768.0);
            }
            width = (IsGeometryNumber(width) ? width : 1100.0);
            height = (IsGeometryNumber(height) ? height : 760.0);
            // The minimum is itself capped at the area's size, so on an area narrower than 620 the
            // width equals the area's width and can still fit.
            width = Math.Max(Math.Min(620.0, area.Width), Math.Min(width, area.Width));
            height = Math.Max(Math.Min(440.0, area.Height), Math.Min(height, area.Height));
            left = (IsGeometryNumber(left) ? left : (area.Left + (area.Width - width) / 2.0));
            top = (IsGeometryNumber(top) ? top : (area.Top + (area.Height - height) / 2.0));
            // Min is applied before Max, so if the window is somehow larger than the area it is
            // pinned to the area's top-left corner rather than pushed off its start.
            return new Rect(Math.Max(area.Left, Math.Min(left, area.Right - width)), Math.Max(area.Top, Math.Min(top, area.Bottom - height)), width, height);
        }

        private static void ApplyDashboardBounds(Window window, System.Windows.Rect bounds, System.Windows.Rect area)
        {
            // The old limits are cleared first so that limits from an earlier monitor cannot clamp
            // the Width and Height set below. The new minimums use the same 620×440 floor, capped
            // by the area, as ClampDashboardBounds.
            window.MinWidth = 0.0;
            window.MinHeight = 0.0;
            window.MaxWidth = double.PositiveInfinity;
            window.MaxHeight = double.PositiveInfinity;
            window.MinWidth = Math.Min(620.0, area.Width);
            window.MinHeight = Math.Min(440.0, area.Height);
            window.Width = bounds.Width;
            window.Height = bounds.Height;
            window.Left = bounds.Left;
            window.Top = bounds.Top;
        }

        /// <summary>
        /// Returns the working area, in device-independent units, of the monitor chosen by the
        /// preferred point. If the point is invalid, it uses the monitor under the window's handle,
        /// then the one under this widget's handle, and finally the primary screen.
        /// </summary>
        private System.Windows.Rect GetDashboardWorkArea(Window window, double preferredLeft, double preferredTop)
        {
            System.Windows.Media.Matrix transformFromDevice;
            System.Windows.Media.Matrix transformToDevice;
            PresentationSource presentationSource = PresentationSource.FromVisual(window) ?? PresentationSource.FromVisual(this);
            if (presentationSource != null && presentationSource.CompositionTarget != null)
            {
                transformFromDevice = presentationSource.CompositionTarget.TransformFromDevice;
                transformToDevice = presentationSource.CompositionTarget.TransformToDevice;
            }
            else
            {
                // With no presentation source, the scale is estimated as the ratio of the primary
                // screen's pixel width to its width in device-independent units. For example, 2880
                // pixels over 1920 units gives 1.5. An invalid or non-positive ratio falls back to
                // 1.
                System.Drawing.Rectangle workingArea = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                System.Windows.Rect workArea = SystemParameters.WorkArea;
                double scale = ((workArea.Width > 0.0) ? (workingArea.Width / workArea.Width) : 1.0);
                if (!IsGeometryNumber(scale) || scale <= 0.0)
                {
                    scale = 1.0;
                }
                transformToDevice = new System.Windows.Media.Matrix(scale, 0.0, 0.0, scale, 0.0, 0.0);
                transformFromDevice = new System.Windows.Media.Matrix(1.0 / scale, 0.0, 0.0, 1.0 / scale, 0.0, 0.0);
            }
            System.Windows.Forms.Screen screen;
            if (IsGeometryNumber(preferredLeft) && IsGeometryNumber(preferredTop))
            {
                // Screen.FromPoint works in device pixels, so the preferred point in
                // device-independent units is converted with the scale before the monitor lookup.
                System.Windows.Point point = transformToDevice.Transform(new System.Windows.Point(preferredLeft, preferredTop));
                screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)point.X, (int)point.Y));
            }
            else
            {
                System.IntPtr handle = new WindowInteropHelper(window).Handle;
                if (handle == System.IntPtr.Zero)
                {
                    handle = new WindowInteropHelper(this).Handle;
                }
                screen = ((handle == System.IntPtr.Zero) ? System.Windows.Forms.Screen.PrimaryScreen : System.Windows.Forms.Screen.FromHandle(handle));
            }
            System.Drawing.Rectangle screenArea = screen.WorkingArea;
            // The working area is converted back from pixels through both corners, so it matches
            // the units that Window.Left, Top, Width and Height use.
            return new System.Windows.Rect(transformFromDevice.Transform(new System.Windows.Point(screenArea.Left, screenArea.Top)), transformFromDevice.Transform(new System.Windows.Point(screenArea.Right, screenArea.Bottom)));
        }

        /// <summary>
        /// Clears every field of the history page, setting the day range back to 7 and forgetting
        /// the disclosure states, so that the next page build starts from defaults. It then clears
        /// the visual references through ResetDashboardHistoryVisuals.
        /// </summary>
        private void ResetDashboardHistoryState()
        {
            dashboardHistoryService = (dashboardHistoryMetric = null);
            dashboardHistoryRange = null;
            dashboardHistoryContent = (dashboardHistoryPageRoot = null);
            dashboardHistoryStatus = null;
            dashboardHistoryServiceId = (dashboardHistoryMetricKey = null);
            dashboardHistoryDays = 7;
            dashboardHistoryExport = null;
            dashboardHistoryFiltered.Clear();
            dashboardHistoryDisclosureStates.Clear();
            dashboardHistoryUpdating = false;
            ResetDashboardHistoryVisuals();
        }

        /// <summary>
        /// Drops the references to the chart, records and insight controls and clears the card
        /// cache. The next card update then sees no cards, clears the content panel and rebuilds
        /// every card.
        /// </summary>
        private void ResetDashboardHistoryVisuals()
        {
            dashboardHistoryChart = null;
            dashboardHistoryChartCaption = (dashboardHistoryRecordsCaption = null);
            dashboardHistoryChartRange = null;
            dashboardHistoryRecords = null;
            dashboardHistoryRecordsKey = null;
            dashboardHistoryRefreshPending = false;
            dashboardHistoryInsights = null;
            dashboardAnalysisCards.Clear();
        }

        private void SetDashboardHistoryService(string id)
        {
            // The id "elevenlabs" is stored as "eleven", and the metric key is cleared so that a
            // metric chosen for the previous service is not carried over to this one.
            dashboardHistoryServiceId = ((id == "elevenlabs") ? "eleven" : id);
            dashboardHistoryMetricKey = null;
        }
    }
}
