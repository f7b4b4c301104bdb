/*
 * Handles service-connection bookkeeping and the usage-analysis views for the widget window.
 * Connection work is guarded by a per-service lease: TryReserveServiceConnection records a
 * snapshot of the reading epoch, Pro flag and active service, and ThrowIfServiceConnectionChanged
 * compares that snapshot with the current state before results are applied. Connection editors for
 * two services can be retained across rebuilds, and their password inputs are cleared whenever
 * editors are detached. The analysis part picks candidate usage rows, builds compact and inline
 * panels, and keeps weak references to them so RefreshUsageAnalysisPanels can update live panels
 * without keeping removed ones alive.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using MediaColor = System.Windows.Media.Color;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfBrush = System.Windows.Media.Brush;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WinForms = System.Windows.Forms;
using static UsageWidget.WidgetWindow;

namespace UsageWidget
{
    public partial class WidgetWindow : LocalizedWindow
    {
        /// <summary>
        /// Walks the logical tree depth-first and clears every PasswordBox it meets, including the
        /// starting element itself, so secrets typed into a removed editor do not stay in its
        /// controls.
        /// </summary>
        private static void ClearSecretInputs(DependencyObject parent)
        {
            var passwordBox = parent as System.Windows.Controls.PasswordBox;
            if (passwordBox != null) passwordBox.Clear();
            foreach (var child in LogicalTreeHelper.GetChildren(parent))
            {
                var dependency = child as DependencyObject;
                if (dependency != null) ClearSecretInputs(dependency);
            }
        }

        /// <summary>
        /// Only the two ids checked here are kept; other ids return at once. The refresher is read
        /// from connectionStateRefreshers at call time, so calling this after DetachServiceEditors
        /// has cleared that map stores a null Refresh.
        /// </summary>
        private void RetainConnectionEditor(string id, StackPanel body, Expander order)
        {
            if (id != "codex" && id != "higgsfield") return;
            Action refresh;
            connectionStateRefreshers.TryGetValue(id, out refresh);
            retainedConnectionEditors[id] = new RetainedConnectionEditor
            {
                Body = body,
                Order = order,
                Refresh = refresh
            };
        }

        /// <summary>
        /// Both outputs are null and the result is false when nothing was retained for the id. On
        /// success the stored refresher is registered again, so later state refreshes reach the
        /// reused editor instead of being lost.
        /// </summary>
        private bool RestoreConnectionEditor(string id, out StackPanel body, out Expander order)
        {
            body = null;
            order = null;
            RetainedConnectionEditor editor;
            if (!retainedConnectionEditors.TryGetValue(id, out editor)) return false;
            body = editor.Body;
            order = editor.Order;
            if (editor.Refresh != null) connectionStateRefreshers[id] = editor.Refresh;
            return true;
        }

        /// <summary>
        /// Passwords are cleared before the panels are removed from the body and the maps are
        /// emptied. Retained editors survive this so they can be restored on the next rebuild,
        /// except during exit, when they are dropped as well.
        /// </summary>
        private void DetachServiceEditors(Dictionary<string, StackPanel> editors, StackPanel body)
        {
            foreach (var editor in editors.Values) ClearSecretInputs(editor);
            body.Children.Clear();
            editors.Clear();
            connectionStateRefreshers.Clear();
            if (exiting) retainedConnectionEditors.Clear();
        }

        /// <summary>
        /// After StopServiceConnections cancels the lifetime source, this token stays cancelled and
        /// every later reservation is refused.
        /// </summary>
        private CancellationToken ServiceConnectionsToken
        {
            get { return serviceConnectionsLifetime.Token; }
        }

        private bool HasServiceConnectionWork
        {
            get { return serviceConnectionWork.Count != 0; }
        }

        /// <summary>
        /// A null id reports not pending before any lookup is made.
        /// </summary>
        private bool IsServiceConnectionPending(string id)
        {
            return id != null && serviceConnectionWork.ContainsKey(id);
        }

        /// <summary>
        /// The reading owner is the current local reading epoch string; a reading captured under
        /// one epoch may be applied only while the epoch is unchanged.
        /// </summary>
        private string ServiceReadingOwner
        {
            get { return localReadingEpoch; }
        }

        /// <summary>
        /// Requires all three: the window is not exiting, the id is supported, and the owner
        /// matches the current epoch with an ordinal comparison, so owner "A" is rejected once the
        /// epoch has moved to "B".
        /// </summary>
        private bool CanApplyServiceReading(string id, string owner)
        {
            return !exiting && IsServiceActive(id) &&
                string.Equals(owner, ServiceReadingOwner, StringComparison.Ordinal);
        }

        /// <summary>
        /// Refuses when exiting, after cancellation, for unsupported ids, or when a reservation for
        /// the id already exists, so each id has at most one reservation at a time. The reservation
        /// snapshots the epoch, the Pro flag and the active free service (an empty string when
        /// there is no plan), which ThrowIfServiceConnectionChanged compares against later.
        /// </summary>
        private bool TryReserveServiceConnection(string id, out IDisposable lease)
        {
            lease = null;
            if (exiting || serviceConnectionsLifetime.IsCancellationRequested ||
                !ServicePlan.IsSupported(id) ||
                IsServiceConnectionPending(id))
                return false;
            var reservation = new ServiceConnectionLease
            {
                Window = this,
                ServiceId = id,
                AnalysisOwner = ServiceReadingOwner,
                Pro = ProFeaturesAvailable,
                FreeService = servicePlan == null ? "" : servicePlan.ActiveServiceId
            };
            serviceConnectionWork.Add(id, reservation);
            lease = reservation;
            return true;
        }

        /// <summary>
        /// Shutdown or cancellation raises OperationCanceledException. A lease that is missing,
        /// belongs to another window or id, or is no longer the exact object registered for the id
        /// raises the first InvalidOperationException. A changed Pro flag or epoch, or, for non-Pro
        /// leases, a changed active service, raises the second. For example, a lease taken under
        /// epoch "A" fails here once the epoch is "B", even for the same id.
        /// </summary>
        private void ThrowIfServiceConnectionChanged(string id, IDisposable lease)
        {
            var reservation = lease as ServiceConnectionLease;
            if (exiting || serviceConnectionsLifetime.IsCancellationRequested)
                throw new OperationCanceledException();
            ServiceConnectionLease current;
            if (reservation == null || reservation.Window != this ||
                reservation.ServiceId != id ||
                !serviceConnectionWork.TryGetValue(id, out current) ||
                !ReferenceEquals(current, reservation))
                throw new InvalidOperationException("연결 작업이 끝났습니다. 다시 연결을 확인해 주세요.");
            if (reservation.Pro != ProFeaturesAvailable ||
                !string.Equals(reservation.AnalysisOwner, ServiceReadingOwner,
                    StringComparison.Ordinal) ||
                (!reservation.Pro && !string.Equals(
                    reservation.FreeService,
                    servicePlan == null ? "" : servicePlan.ActiveServiceId,
                    StringComparison.Ordinal)))
                throw new InvalidOperationException("계정 또는 사용 중인 서비스가 변경되었습니다. 현재 선택을 유지했으니 연결을 다시 확인해 주세요.");
        }

        /// <summary>
        /// Cancellation is one-way here; no reset follows, so reservations stay refused afterwards.
        /// </summary>
        private void StopServiceConnections()
        {
            serviceConnectionsLifetime.Cancel();
        }

        /// <summary>
        /// The getter returns true, so every Pro check in this file passes. The free-service
        /// comparison in ThrowIfServiceConnectionChanged is never reached while this holds.
        /// </summary>
        private bool ProFeaturesAvailable
        {
            get
            {
                return true;
            }
        }

        private string EffectiveTheme(string requested)
        {
            return requested;
        }

        private string ThemeForSettingsSave(string requested)
        {
            return requested;
        }

        /// <summary>
        /// The palette is switched first so the dashboard refresh that follows draws with the new
        /// theme.
        /// </summary>
        private void ApplyRequestedTheme(string requested)
        {
            WidgetPalette.SetTheme(EffectiveTheme(requested));
            RefreshDashboardIfOpen();
        }

        /// <summary>
        /// Being active means only being supported by ServicePlan; no per-user selection is
        /// consulted.
        /// </summary>
        private bool IsServiceActive(string id)
        {
            return ServicePlan.IsSupported(id);
        }

        /// <summary>
        /// Checks in order: a configured distribution setting, then demo mode or a view holding
        /// both a snapshot and a success time, and finally an auth.json file. That file is looked
        /// for in the folder named by the environment variable read here, or in a dot-folder under
        /// the user profile when the variable is blank.
        /// </summary>
        private bool HasCodexConnection()
        {
            if (!string.IsNullOrEmpty(settings.CodexWslDistribution)) return true;
            if (demo || (codexView.Snapshot != null && codexView.LastSuccess.HasValue)) return true;
            var codexHome = Environment.GetEnvironmentVariable("CODEX_HOME");
            if (string.IsNullOrWhiteSpace(codexHome))
                codexHome = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.UserProfile), ".codex");
            return File.Exists(Path.Combine(codexHome, "auth.json"));
        }

        /// <summary>
        /// A candidate is current only before its expiry and while both the path and the
        /// distribution still match the settings exactly. Changing either setting invalidates it at
        /// once; two null values compare as equal.
        /// </summary>
        private bool HasCurrentCodexCandidate(DateTimeOffset now)
        {
            return now < codexCandidateExpires &&
                string.Equals(codexCandidatePath, settings.CodexPath, StringComparison.Ordinal) &&
                string.Equals(codexCandidateDistribution, settings.CodexWslDistribution,
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// The configured list is built in a fixed sequence: the first service only outside demo
        /// mode, the next when a non-blank secret exists, then each listed extra that is both shown
        /// and ready. ServicePlan receives this list together with the stored service order.
        /// </summary>
        private void InitializeServicePlan()
        {
            var configured = new List<string>();
            if (!demo && HasCodexConnection()) configured.Add("codex");
            if (!string.IsNullOrWhiteSpace(secret)) configured.Add("eleven");
            foreach (var id in new[] { "openai", "claude", "gemini", "cursor",
                "higgsfield", "higgsfield-api" })
            {
                if (IsExtraShown(id) && IsExtraReady(id)) configured.Add(id);
            }
            servicePlan = new ServicePlan(SettingsStore.DataDirectory, demo,
                settings.ServiceOrder, configured);
        }

        private string InactiveServiceMessage
        {
            get { return "지원하지 않는 서비스입니다."; }
        }

        /// <summary>
        /// Unlike RequireServiceConnection, this reports the id as an archived, unused service and
        /// passes false as the final feedback flag.
        /// </summary>
        private bool RequireActiveService(string id, ConnectionFeedback feedback)
        {
            if (IsServiceActive(id)) return true;
            Feedback(feedback, "보관된 서비스 · 현재 사용 안 함", InactiveServiceMessage, false);
            return false;
        }

        /// <summary>
        /// Performs the same support check as RequireActiveService but words the result as a
        /// connection problem and passes true as the final flag.
        /// </summary>
        private bool RequireServiceConnection(string id, ConnectionFeedback feedback)
        {
            if (ServicePlan.IsSupported(id)) return true;
            Feedback(feedback, "연결을 확인해 주세요", "지원하지 않는 서비스입니다.", true);
            return false;
        }

        /// <summary>
        /// Switching is refused while a reservation is pending or the service's view is busy, so a
        /// selection change cannot happen in the middle of a lookup or sign-in.
        /// </summary>
        private void SelectFreeService(string id)
        {
            if (IsServiceConnectionPending(id) || ViewFor(id).Busy)
                throw new InvalidOperationException("조회 또는 로그인을 마친 뒤 전환해 주세요.");
            CommitVerifiedServiceSelection(id);
        }

        /// <summary>
        /// Returns without changes in demo mode or when the id already counts as active. Otherwise
        /// it clears the storage error and drops pending notices for other services. It then
        /// updates visibility, plan text and the editor, and sets nextRefresh to MinValue so the
        /// next scheduled check treats a refresh as due.
        /// </summary>
        private void CommitVerifiedServiceSelection(string id)
        {
            if (demo || IsServiceActive(id)) return;
            servicePlan.Select(id);
            planStorageError = null;
            pendingUsageNotices.RemoveAll(item => item.ServiceId != id);
            UpdateServiceVisibility();
            if (refreshPlanControls != null) refreshPlanControls();
            RefreshConnectionEditor(id);
            nextRefresh = DateTimeOffset.MinValue;
        }

        /// <summary>
        /// The text blocks start empty; the delegate stored in refreshPlanControls fills them and
        /// is run once right away. Later callers such as CommitVerifiedServiceSelection reuse it to
        /// update the card.
        /// </summary>
        private void BuildServicePlanControls(StackPanel top, Func<string> selected)
        {
            var text = new LocalizedStackPanel();
            var title = T("", 12, "#252827", FontWeights.SemiBold);
            var detail = T("", 12, "#647070", FontWeights.Normal, new Thickness(0, 7, 0, 7));
            text.Children.Add(title);
            text.Children.Add(detail);
            top.Children.Add(new LocalizedBorder
            {
                Child = text, Background = BrushOf("#FBFBF8"),
                BorderBrush = BrushOf("#C8CECF"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5), Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 14)
            });
            refreshPlanControls = delegate
            {
                title.Text = demo ? "전체 서비스 미리보기" : "지원 서비스 등록 무제한";
                detail.Text = demo
                    ? "미리보기 · 예시 데이터입니다. 실제 사용량이 아니며 PC에 저장하지 않습니다."
                    : "Evvatra 로그인 없이 모든 기능을 무료로 이용합니다. 각 AI 서비스의 연결은 별도로 필요합니다.";
            };
            refreshPlanControls();
        }

        private void OpenSponsorship()
        {
            OpenOfficialPage("https://github.com/sponsors/evverio");
        }

        /// <summary>
        /// Only one plan dialog exists at a time: a second call activates it. The Closed handler
        /// clears planWindow so the next call builds a new one.
        /// </summary>
        private void OpenPlan()
        {
            if (planWindow != null) { planWindow.Activate(); return; }
            var window = CreateManagementDialog("무료 이용 안내", 530, 620, 430);
            planWindow = window;
            StackPanel dialogBody;
            var stack = ManagementBody(window, "모든 기능 무료", "Evvatra 회원가입이나 로그인 없이 이용할 수 있습니다.", out dialogBody);
            AddPlanCard(stack, "Evvatra", "무료", "지원 서비스 등록 무제한\n잔량·초기화 알림 · 하루 평균 소모량 · 소진 예상\n주간 요약 · 30일 이력 · CSV 내보내기\n다크·라이트 테마");
            stack.Children.Add(T("연결 정보, 설정과 사용 이력은 이 PC에 보관합니다.", 12, "#252827", FontWeights.Normal, new Thickness(0, 2, 0, 10)));
            stack.Children.Add(T("무제한은 지원 서비스 수 기준이며 같은 서비스의 여러 계정을 뜻하지 않습니다. 각 AI 서비스의 구독·API 비용은 별도입니다.", 11, "#647070", FontWeights.Normal, new Thickness(0, 0, 0, 10)));
            stack.Children.Add(SmallAction("사이트에서 무료 이용 안내 보기 ↗",
                delegate { OpenOfficialPage("https://evvatra.com/#pricing"); }));
            stack.Children.Add(T("후원은 선택입니다. 후원 여부와 관계없이 모든 위젯 기능을 무료로 사용할 수 있습니다.", 11, "#647070", FontWeights.Normal, new Thickness(0, 16, 0, 4)));
            stack.Children.Add(SmallAction("후원하기 ↗", OpenSponsorship));
            dialogBody.Children.Add(ManagementAction("닫기",
                delegate { window.Close(); }, false));
            window.Closed += delegate { planWindow = null; };
            window.Show();
        }

        private void AddPlanCard(StackPanel body, string title, string price, string detail)
        {
            var card = ManagementSection(body, title, null);
            card.Children.Add(T(price, 25, "#252827", FontWeights.SemiBold, new Thickness(0, 0, 0, 12)));
            card.Children.Add(T(detail, 12, "#647070"));
        }

        /// <summary>
        /// Null rows become an empty list, and null rows, blank labels and non-candidates are
        /// dropped. Only the first row per label is kept. Automatic mode orders by period priority,
        /// while manual mode uses a constant key, so the stable OrderBy keeps the original order.
        /// For example, automatic rows labelled monthly then weekly come out weekly first.
        /// </summary>
        internal static List<UsageRow> AnalysisCandidates(string serviceId,
            IEnumerable<UsageRow> rows, bool manual)
        {
            return (rows ?? Enumerable.Empty<UsageRow>())
                .Where(delegate(UsageRow row)
                {
                    return row != null && !string.IsNullOrWhiteSpace(row.Label) &&
                        UsageJournal.IsAnalysisCandidate(serviceId, row);
                })
                .GroupBy(delegate(UsageRow row) { return row.Label; })
                .Select(delegate(System.Linq.IGrouping<string, UsageRow> group)
                {
                    return group.First();
                })
                .OrderBy(delegate(UsageRow row)
                {
                    return manual ? 0 : AnalysisPeriodPriority(row.Label);
                })
                .ToList();
        }

        /// <summary>
        /// Weekly markers are tested first, so a label containing both a week and a month marker
        /// ranks 0. Monthly ranks 1, short limits rank 3, and everything else ranks 2.
        /// </summary>
        private static int AnalysisPeriodPriority(string label)
        {
            var normalized = (label ?? "").ToLowerInvariant();
            if (normalized.Contains("주간") || normalized.Contains("weekly") ||
                normalized.Contains("week") || normalized.Contains("7일")) return 0;
            if (normalized.Contains("월간") || normalized.Contains("월별") ||
                normalized.Contains("monthly") || normalized.Contains("month") ||
                normalized.Contains("30일")) return 1;
            return UsageJournal.IsShortAnalysisLimit(label) ? 3 : 2;
        }

        /// <summary>
        /// Returns null without a journal or candidates, and a single candidate gets its panel
        /// directly. With several candidates it builds a selector, a content area and an update
        /// closure. That closure is stored in panel.Tag so RefreshUsageAnalysisPanel can drive it,
        /// and the panel is tracked before it is returned.
        /// </summary>
        private FrameworkElement BuildCompactAnalysis(string serviceId,
            DateTimeOffset now)
        {
            if (!ProFeaturesAvailable || usageJournal == null) return null;
            var view = ViewFor(serviceId);
            var source = CurrentAnalysisSource(serviceId);
            var candidates = AnalysisCandidates(serviceId,
                view.Snapshot == null ? null : view.Snapshot.Rows,
                source == "manual");
            if (candidates.Count == 0) return null;
            if (candidates.Count == 1)
                return BuildUsageAnalysisPanel(serviceId, candidates[0].Label, source, now, true);
            var panel = new StackPanel();
            AddAnalysisText(panel, "최근 7일 분석", true, true, false);
            var selector = new LocalizedComboBox
            {
                FontSize = 14, MinHeight = 38,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 7, 0, 4),
                Style = (Style)Resources[typeof(WpfComboBox)],
                ItemContainerStyle = (Style)Resources[typeof(WpfComboBoxItem)]
            };
            System.Windows.Automation.AutomationProperties.SetName(selector, "분석 항목");
            foreach (var row in candidates)
                selector.Items.Add(new AnalysisMetricChoice
                {
                    Label = row.Label,
                    Manual = source == "manual"
                });
            selector.SelectedIndex = 0;
            panel.Children.Add(selector);
            var content = new StackPanel();
            panel.Children.Add(content);
            // The closure keeps the label, source and panel it last built, so it can tell whether
            // a rebuild is needed.
            string displayedLabel = null, displayedSource = null;
            FrameworkElement displayed = null;
            Action<DateTimeOffset> update = delegate(DateTimeOffset at)
            {
                if (!ProFeaturesAvailable)
                {
                    panel.Visibility = Visibility.Collapsed;
                    return;
                }
                panel.Visibility = Visibility.Visible;
                var choice = selector.SelectedItem as AnalysisMetricChoice;
                if (choice == null) return;
                var livePanelSource = CurrentAnalysisSource(serviceId);
                // A rebuild happens only when nothing is shown yet or the selected label or the
                // live source has changed. Otherwise the existing panel is refreshed in place
                // through its own Tag action.
                if (displayed == null || displayedLabel != choice.Label ||
                    displayedSource != livePanelSource)
                {
                    displayed = BuildUsageAnalysisPanelCore(serviceId, choice.Label,
                        livePanelSource, at, true, false, false);
                    displayedLabel = choice.Label;
                    displayedSource = livePanelSource;
                    content.Children.Clear();
                    if (displayed != null) content.Children.Add(displayed);
                }
                else RefreshUsageAnalysisPanel(displayed, at);
            };
            selector.SelectionChanged += delegate
            { update(DateTimeOffset.Now); };
            update(now);
            panel.Tag = update;
            return TrackUsageAnalysisPanel(panel);
        }

        /// <summary>
        /// A weak reference keeps the tracking list from holding removed panels alive. Loaded adds
        /// the reference back after an Unloaded removed it and refreshes the panel; Unloaded takes
        /// it out again.
        /// </summary>
        private FrameworkElement TrackUsageAnalysisPanel(FrameworkElement panel)
        {
            if (panel == null) return null;
            var reference = new WeakReference(panel);
            usageAnalysisPanels.Add(reference);
            panel.Loaded += delegate(object sender, RoutedEventArgs e)
            {
                if (!usageAnalysisPanels.Contains(reference)) usageAnalysisPanels.Add(reference);
                RefreshUsageAnalysisPanel(panel, DateTimeOffset.Now);
            };
            panel.Unloaded += delegate(object sender, RoutedEventArgs e)
            {
                usageAnalysisPanels.Remove(reference);
            };
            return panel;
        }

        /// <summary>
        /// Only panels whose Tag holds an Action&lt;DateTimeOffset&gt; are refreshed; any other
        /// panel, or null, is ignored.
        /// </summary>
        private static void RefreshUsageAnalysisPanel(FrameworkElement panel,
            DateTimeOffset now)
        {
            var refresh = panel == null ? null :
                panel.Tag as Action<DateTimeOffset>;
            if (refresh != null) refresh(now);
        }

        private void RefreshUsageAnalysisPanels(DateTimeOffset now)
        {
            // Iterates a copy because references whose panels were collected are removed during
            // the loop.
            foreach (var reference in usageAnalysisPanels.ToArray())
            {
                var panel = reference.Target as FrameworkElement;
                if (panel == null) { usageAnalysisPanels.Remove(reference); continue; }
                RefreshUsageAnalysisPanel(panel, now);
            }
        }

        /// <summary>
        /// A manual source wins as is. Two services take their source from dedicated helpers, and
        /// all others use the freshness source of their view.
        /// </summary>
        private string CurrentAnalysisSource(string id)
        {
            var source = UsageFreshness.Source(ViewFor(id));
            if (source == "manual") return source;
            if (id == "codex") return CodexUsageSource();
            if (id == "claude") return ClaudeUsageSource();
            return source;
        }

        private UsageAnalysis InlineUsageAnalysis(ProviderView view, UsageRow row,
            DateTimeOffset now)
        {
            // An inline analysis needs history enabled, a current snapshot that holds this row
            // with a label occurring exactly once, no view error, a long-period candidate and a
            // reset time still in the future.
            if (!ProFeaturesAvailable || usageJournal == null || !usageJournal.Options.HistoryEnabled ||
                view == null || row == null || string.IsNullOrEmpty(view.Id) ||
                view.Snapshot == null || view.Snapshot.Rows == null ||
                !view.Snapshot.Rows.Contains(row) ||
                view.Snapshot.Rows.Count(item => item != null && item.Label == row.Label) != 1 ||
                !string.IsNullOrEmpty(view.Error) ||
                !UsageJournal.IsAnalysisCandidate(view.Id, row) ||
                UsageJournal.IsShortAnalysisLimit(row.Label) || !row.ResetsAt.HasValue ||
                row.ResetsAt.Value <= now) return null;
            var source = CurrentAnalysisSource(view.Id);
            if (source == "manual") return null;
            // When the freshness source is "code", the receipt observation time is preferred over
            // the last success time.
            var freshnessTime = UsageFreshness.Source(view) == "code"
                ? (view.ReceiptObservedAt ?? view.LastSuccess) : view.LastSuccess;
            // Future timestamps are rejected. The age limit is 30 minutes for code sources and 10
            // minutes for others, so a success 12 minutes ago passes for "code:x" but returns null
            // for any other source.
            if (!freshnessTime.HasValue || freshnessTime.Value > now ||
                now - freshnessTime.Value > TimeSpan.FromMinutes(
                    source == "code" || source.StartsWith("code:", StringComparison.Ordinal)
                    ? 30 : 10)) return null;
            // Rows already exhausted by count or percent get no forecast.
            if ((row.Remaining.HasValue && row.Remaining.Value <= 0) ||
                (row.RemainingPercent.HasValue && row.RemainingPercent.Value <= 0)) return null;
            UsageAnalysis analysis;
            try
            {
                analysis = usageJournal.GetAnalysis(view.Id, row.Label, source, now);
            }
            catch { return null; }
            // The analysis must match the row's reset time and must yield display text, otherwise
            // nothing is shown.
            return analysis.ResetAt != row.ResetsAt ? null :
                (string.IsNullOrEmpty(InlineUsageInsightText(analysis, now)) ? null : analysis);
        }

        private FrameworkElement BuildInlineUsageInsight(ProviderView view,
            UsageRow row, DateTimeOffset now)
        {
            var analysis = InlineUsageAnalysis(view, row, now);
            if (analysis == null) return null;
            var text = InlineUsageInsightText(analysis, now);
            var label = T(text, 10, analysis.RiskLevel > 0 ? "#252827" : "#647070",
                FontWeights.Normal);
            label.TextWrapping = TextWrapping.NoWrap;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            var button = new LocalizedButton
            {
                Content = label, Style = (Style)Resources["WidgetServiceToggle"],
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin = new Thickness(-1, 3, -1, 0), Padding = new Thickness(0, 2, 0, 2),
                ToolTip = L.Text(text) + "\n" +
                    L.Text("관측한 사용 추세에 따른 참고값입니다. 사용 패턴에 따라 달라질 수 있습니다.") +
                    "\n" + L.Text("잔량 분석 자세히 보기")
            };
            var capturedLabel = row.Label;
            System.Windows.Automation.AutomationProperties.SetName(button,
                UsageMetricTitle(view.Id, row.Label, UsageFreshness.Source(view) == "manual") +
                " · " + L.Text("잔량 분석 자세히 보기"));
            System.Windows.Automation.AutomationProperties.SetHelpText(button, L.Text(text));
            // The click repeats the check at click time, so a button left from an older state does
            // nothing. It then opens the history view and selects the captured metric.
            button.Click += delegate
            {
                if (InlineUsageAnalysis(view, row, DateTimeOffset.Now) == null) return;
                OpenUsageHistory();
                SelectUsageHistoryMetric(view.Id, capturedLabel);
            };
            // The key joins the id and the label with a newline; building again for the same row
            // replaces the earlier weak reference.
            inlineUsageInsights[view.Id + "\n" + row.Label] = new WeakReference(button);
            return button;
        }

        private void ClearInlineUsageInsights()
        {
            // Buttons still alive are hidden before the map is emptied, since they may still be in
            // the visual tree.
            foreach (var reference in inlineUsageInsights.Values)
            {
                var element = reference.Target as FrameworkElement;
                if (element != null) element.Visibility = Visibility.Collapsed;
            }
            inlineUsageInsights.Clear();
        }

        internal static string InlineUsageInsightText(UsageAnalysis analysis, DateTimeOffset now)
        {
            // Returns null unless the status literal matches, the source is not manual, the label
            // is not a short limit, and every sample, observed-hour and collection threshold is
            // met. The reset time must lie ahead, both empty estimates must exist, and the daily
            // trend must be positive.
            if (analysis == null || analysis.Status != "분석 가능" ||
                analysis.Source == "manual" || UsageJournal.IsShortAnalysisLimit(analysis.Label) ||
                analysis.ForecastSampleDays < analysis.RequiredSampleDays ||
                analysis.ForecastObservedHours < analysis.RequiredObservedHours ||
                analysis.CollectionHours < analysis.RequiredCollectionHours ||
                !analysis.ResetAt.HasValue || analysis.ResetAt.Value <= now ||
                !analysis.PredictedEmptyAt.HasValue || !analysis.EarliestEmptyAt.HasValue ||
                !analysis.TrendPerDay.HasValue || analysis.TrendPerDay.Value <= 0) return null;
            if (analysis.RiskLevel == 3) return "추세상 24시간 내 소진 예상";
            if (analysis.RiskLevel == 2) return "추세상 초기화 전 소진 예상";
            if (analysis.RiskLevel == 1) return "추세상 초기화 전 소진 가능";
            // Risk level 0 produces text only when the earliest empty time falls at or after the
            // reset. A level 0 analysis that is expected to empty before the reset returns null.
            return analysis.RiskLevel == 0 && analysis.EarliestEmptyAt.Value >= analysis.ResetAt.Value
                ? "현 추세라면 초기화까지 여유" : null;
        }

        private void SelectUsageHistoryMetric(string serviceId, string label)
        {
            // Does nothing unless both history selectors exist. The service is chosen by the Tag
            // of its item before the metric is looked up, so the metric search sees the list as it
            // stands after that selection.
            if (!ProFeaturesAvailable || historyService == null || historyMetric == null) return;
            var serviceChoice = historyService.Items.OfType<WpfComboBoxItem>()
                .FirstOrDefault(item => (string)item.Tag == serviceId);
            if (serviceChoice == null) return;
            historyService.SelectedItem = serviceChoice;
            var metricChoice = historyMetric.Items.OfType<HistoryMetricChoice>()
                .FirstOrDefault(item => item.ServiceId == serviceId && item.Label == label);
            if (metricChoice != null) historyMetric.SelectedItem = metricChoice;
            if (historyAnalysis != null) historyAnalysis.BringIntoView();
        }

        /// <summary>
        /// Passes true for both trailing flags, whereas the compact selector path in
        /// BuildCompactAnalysis calls the core builder with false for both.
        /// </summary>
        private FrameworkElement BuildUsageAnalysisPanel(string serviceId, string label,
            string source, DateTimeOffset now, bool compact)
        {
            return BuildUsageAnalysisPanelCore(serviceId, label, source, now, compact,
                true, true);
        }
    }
}
