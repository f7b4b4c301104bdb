/*
 * Partial members of the widget window that coordinate refreshes, one service's reading, the
 * dashboard preference editors, the services dialog and window placement. Refresh entry points
 * send demo mode to a plain redraw and otherwise call the async refresh. The service reading
 * captures an ownership token before awaiting, so a reading that finishes after another one
 * started is dropped. The small nested classes hold per-dialog or per-window state and expose
 * handlers wired to controls or window events. In the services dialog, connection editors are
 * taken from a per-dialog cache, then restored from the owner, then built, and are detached from
 * the dialog when it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using MouseButtons = System.Windows.Forms.MouseButtons;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using UserControl = System.Windows.Controls.UserControl;

namespace UsageWidget {
    public partial class WidgetWindow : LocalizedWindow {
        /// <summary>
        /// Refreshes only when paid features are on and no refresh is running; in every other case
        /// it redraws the open dashboard. Being async void, it is meant for event handlers that
        /// can't await.
        /// </summary>
        async void RefreshWhenAvailable() {
            if (!ProFeaturesAvailable || refreshing) { RefreshDashboardIfOpen(); return; }
            if (demo) RefreshDashboardIfOpen();
            else await RefreshAsync();
        }
        /// <summary>
        /// Same as RefreshWhenAvailable but without the feature and in-progress checks.
        /// </summary>
        async void RefreshOrRedraw() {
            if (demo) RefreshDashboardIfOpen();
            else await RefreshAsync();
        }
        async Task RefreshOpenAiAsync() {
            // A hidden or inactive service, or a blank key, just re-renders the view with its
            // current state and reads nothing.
            if (!IsServiceActive("openai") || !IsExtraShown("openai") || string.IsNullOrWhiteSpace(openAiKey)) { RenderOpenAi(); return; }
            openAiView.Busy = true;
            RenderOpenAi();
            // Captured before the await; each CanApplyServiceReading check below compares it so
            // that a reading which finished after a newer one started does not overwrite the view.
            string owner = ServiceReadingOwner;
            try {
                try {
                    UsageSnapshot snapshot = await openAi.ReadAsync(openAiKey, extras.OpenAiMonthlyBudgetUsd);
                    // Returning here still runs the finally block, so Busy is cleared even for a
                    // stale reading.
                    if (!CanApplyServiceReading("openai", owner)) return;
                    openAiView.Snapshot = snapshot;
                    openAiView.LastSuccess = DateTimeOffset.Now;
                    openAiView.Error = null;
                    openAiView.Issue = null;
                    RefreshSucceeded(openAiView);
                    ObserveUsage(openAiView, "api");
                } catch (Exception ex) {
                    // The outer try also covers exceptions thrown by RefreshSucceeded and
                    // ObserveUsage, so a failure there is recorded as a failed refresh too; stale
                    // failures are ignored like stale successes.
                    if (CanApplyServiceReading("openai", owner)) {
                        RefreshFailed(openAiView, ex);
                        openAiView.Issue = ConnectionDiagnostics.For("openai", ex);
                        openAiView.Error = openAiView.Issue.Title;
                    }
                }
            } finally {
                // Runs on success, failure and stale results alike; the render is skipped once the
                // window is exiting.
                openAiView.Busy = false;
                openAiView.BackgroundRefresh = false;
                if (!exiting) RenderOpenAi();
            }
        }
        sealed partial class EnvironmentPickerContext {
            /// <summary>
            /// started is set before the await, so a second call made while the first discovery is
            /// still running returns at once.
            /// </summary>
            public async void DiscoverOnce() {
                if (started) return;
                started = true;
                await discover(false);
            }
            /// <summary>
            /// Unlike DiscoverOnce, this runs on every call and does not look at started.
            /// </summary>
            public async void DiscoverAgain() { await discover(true); }
        }
        sealed class KeyFilter {
            public HashSet<string> keys;
            /// <summary>
            /// keys must be set before use; a key is new when the set does not contain it.
            /// </summary>
            public bool IsNew(string key) { return !keys.Contains(key); }
        }
        sealed class HistoryPointFilter {
            public HistoryMetricChoice metric;
            public string source;
            public bool MatchesMetric(UsageHistoryPoint point) {
                // Plain string equality, so label matching is case-sensitive.
                return point.ServiceId == metric.ServiceId && point.Label == metric.Label;
            }
            public bool MatchesMetricAndSource(UsageHistoryPoint point) {
                // A null source means points from any source match.
                return point.ServiceId == metric.ServiceId && point.Label == metric.Label && (source == null || point.Source == source);
            }
        }
        /// <summary>
        /// Keeps a window inside its work area after it is initialized, restored, or moved, and
        /// after certain window messages arrive. All checks are coalesced into one queued
        /// dispatcher operation.
        /// </summary>
        class WidgetSurfaceHook {
            public HwndSource source;
            public HwndSourceHook hook;
            /// <summary>
            /// The pending reconcile operation; while it is non-null, further Reconcile calls do
            /// nothing.
            /// </summary>
            public DispatcherOperation queued;
            public bool closed;
            /// <summary>
            /// True between the two messages handled in Handle, so bounds are not clamped while the
            /// user is dragging.
            /// </summary>
            public bool moving;
            public Action reconcile;
            public EventHandler initialized;
            public EventHandler stateChanged;
            public readonly WidgetWindow widget;
            public readonly Window window;
            /// <summary>
            /// Handlers are stored in fields so the Closed handler can unsubscribe the same
            /// delegate instances.
            /// </summary>
            public WidgetSurfaceHook(WidgetWindow widget, Window window) {
                this.window = window; this.widget = widget;
                reconcile = Reconcile;
                initialized = delegate(object sender, EventArgs args) {
                    // The window handle exists only after SourceInitialized, so the message hook
                    // is added here. The first reconcile then runs right away.
                    source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
                    if (source != null) { hook = Handle; source.AddHook(hook); }
                    reconcile();
                };
                stateChanged = delegate(object sender, EventArgs args) { reconcile(); };
                window.SourceInitialized += initialized;
                window.StateChanged += stateChanged;
                window.Closed += delegate(object sender, EventArgs args) {
                    // closed stops any reconcile that is already queued. The queued operation is
                    // aborted and the hook is removed; an InvalidOperationException from removal
                    // is ignored.
                    closed = true; window.SourceInitialized -= initialized; window.StateChanged -= stateChanged;
                    if (queued != null) { queued.Abort(); queued = null; }
                    if (source != null && hook != null) { try { source.RemoveHook(hook); } catch (InvalidOperationException) { } }
                };
            }
            public void Reconcile() {
                // Leaves minimized and maximized windows alone and does nothing during dispatcher
                // shutdown.
                if (closed || moving || window.WindowState != WindowState.Normal || window.Dispatcher.HasShutdownStarted || queued != null) return;
                queued = window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate() {
                    // Cleared first so a later request can queue again. State is checked again
                    // because the window may have closed, started moving or changed state since
                    // the call was queued.
                    queued = null;
                    if (closed || moving || window.WindowState != WindowState.Normal) return;
                    Rect workArea = widget.GetDashboardWorkArea(window, Double.NaN, Double.NaN);
                    // ActualWidth and ActualHeight are zero before the first layout pass, so the
                    // declared Width and Height are used in that case.
                    double width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
                    double height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
                    ApplyDashboardBounds(window, ClampDashboardBounds(window.Left, window.Top, width, height, workArea), workArea);
                }));
            }
            /// <summary>
            /// One message sets moving and its paired message clears it and reconciles. Three other
            /// messages only request a reconcile.
            /// </summary>
            public IntPtr Handle(IntPtr handle, int message, IntPtr wParam, IntPtr lParam, ref bool handled) {
                if (message == 0x0231) moving = true;
                else if (message == 0x0232) { moving = false; reconcile(); }
                else if (message == 0x02E0 || message == 0x7E || message == 0x1A) reconcile();
                // handled is never set, so every message still goes on to normal window
                // processing.
                return IntPtr.Zero;
            }
        }
        /// <summary>
        /// State for one dashboard row's favorite button and preferred-metric combo box. Settings
        /// changes go through the owner's SaveDashboardPreferenceChange, and the UI changes only
        /// when that call returns true.
        /// </summary>
        sealed class DashboardPreferenceEditor {
            public string id;
            public Button favorite;
            public LocalizedComboBox combo;
            public LocalizedComboBoxItem automatic;
            public string preferred;
            public TextBlock preview;
            public TextBlock feedback;
            /// <summary>
            /// Set while the combo box is put back to its old item, so the SelectionChanged event
            /// this raises is ignored.
            /// </summary>
            public bool restoring;
            public ComboBoxItem previous;
            public WidgetWindow owner;
            public ProviderView view;
            public bool IsPreferred(ComboBoxItem item) { return string.Equals(item.Tag as string, preferred, StringComparison.Ordinal); }
            public bool IsPreferredRow(UsageRow value) { return string.Equals(value.Label, preferred, StringComparison.Ordinal); }
            public void SelectAutomatic() {
                combo.Focus();
                combo.SelectedItem = automatic;
            }
            public void FavoriteClicked(object s, RoutedEventArgs e) {
                // The current favorite state decides the action: a favorite is removed, and any
                // other id is added and the list normalized.
                bool remove = owner.DashboardFavorite(id);
                if (owner.SaveDashboardPreferenceChange(id, () => {
                    owner.settings.DashboardFavorites = remove
                        ? owner.settings.DashboardFavorites.Where(value => value != id).ToArray()
                        : SettingsStore.NormalizeDashboardFavorites(owner.settings.DashboardFavorites.Concat(new string[] { id }));
                }, feedback)) owner.UpdateDashboardFavoriteButton(favorite, id);
            }
            public void MetricChanged(object s, SelectionChangedEventArgs e) {
                if (restoring) return;
                ComboBoxItem item = combo.SelectedItem as ComboBoxItem;
                // Disabled items and a null selection change no settings.
                if (item == null || !item.IsEnabled) return;
                string label = item.Tag as string;
                if (owner.SaveDashboardPreferenceChange(id, () => {
                    // An empty or null tag stands for the automatic entry: the saved preference is
                    // removed rather than stored as an empty label.
                    if (string.IsNullOrEmpty(label)) { owner.settings.DashboardPreferredMetrics.Remove(id); return; }
                    owner.settings.DashboardPreferredMetrics[id] = label;
                }, feedback)) {
                    // previous is updated only after a successful save, so a failed save can
                    // restore the last saved item.
                    previous = item;
                    preview.Text = owner.DashboardPreferencePreview(view);
                    preview.ToolTip = preview.Text;
                    return;
                }
                // Save failed: the combo box goes back to the last saved item without saving
                // again.
                restoring = true;
                combo.SelectedItem = previous;
                restoring = false;
            }
        }
        sealed partial class ServicesDialogState {
            /// <summary>
            /// ids and names are parallel arrays: the name for ids[i] is names[i], and selector
            /// items follow the same order.
            /// </summary>
            public string[] ids;
            public Window dialog;
            public DockPanel root;
            public Grid columns;
            public ListBox selector;
            public string[] names;
            public Dictionary<string, TextBlock> statuses;
            public Dictionary<string, TextBlock> details;
            public DockPanel detailRoot;
            public TextBlock selectedTitle;
            public TextBlock selectedMode;
            public LocalizedStackPanel body;
            public ScrollViewer editorScroll;
            public Dictionary<string, StackPanel> editors;
            public Dictionary<string, Expander> orderPanels;
            public Action adaptLayout;
            public LocalizedComboBox compactSelector;
            public WidgetWindow owner;
            public void CloseDialog() { dialog.Close(); }
            /// <summary>
            /// A SelectedIndex of -1 (no selection) is clamped to 0, so the first id is returned.
            /// </summary>
            public string SelectedId() { return ids[Math.Max(0, selector.SelectedIndex)]; }
            public void RefreshStatuses() {
                string status;
                foreach (string id in ids) {
                    status = owner.ServiceConnectionStatus(id);
                    statuses[id].Text = status;
                    details[id].Text = names[Array.IndexOf(ids, id)] + "\n" + owner.ServiceConnectionMode(id) + " · " + status;
                }
                // Order panels are shown only when more than one service is active and has a saved
                // connection; for example, 2 of 5 such services shows them and 1 hides them.
                bool several = ids.Count(HasActiveConnection) > 1;
                foreach (Expander panel in orderPanels.Values) panel.Visibility = several ? Visibility.Visible : Visibility.Collapsed;
            }
            public void SelectionChanged(object s, SelectionChangedEventArgs e) {
                StackPanel editor;
                Expander orderPanel;
                ServiceSelection selection = new ServiceSelection();
                selection.state = this;
                // SelectionChanged bubbles, so events from controls nested inside editors also
                // arrive here; only the selector's own events with a valid index are handled.
                if (e.OriginalSource != selector || selector.SelectedIndex < 0) return;
                if (owner.refreshPlanControls != null) owner.refreshPlanControls();
                body.Children.Clear();
                selection.id = ids[selector.SelectedIndex];
                selectedTitle.Text = names[selector.SelectedIndex];
                selectedMode.Text = owner.ServiceConnectionMode(selection.id);
                editorScroll.ScrollToTop();
                // First tier: an editor built or restored earlier in this dialog is shown again
                // and refreshed.
                if (editors.TryGetValue(selection.id, out editor)) {
                    body.Children.Add(editor);
                    owner.RefreshConnectionEditor(selection.id);
                    return;
                }
                // Second tier: the owner may still hold an editor kept from an earlier dialog; it
                // is cached here with its order panel, if one exists.
                if (owner.RestoreConnectionEditor(selection.id, out editor, out orderPanel)) {
                    editors[selection.id] = editor;
                    body.Children.Add(editor);
                    if (orderPanel != null) orderPanels[selection.id] = orderPanel;
                    owner.RefreshConnectionEditor(selection.id);
                    owner.refreshServiceNavigation();
                    return;
                }
                // Third tier: a new editor is built, with a dedicated builder for some ids and a
                // shared layout for the rest.
                editor = new LocalizedStackPanel { Tag = selection.id };
                editors[selection.id] = editor;
                body.Children.Add(editor);
                if (selection.id == "codex") owner.BuildCodexSettings(editor);
                else if (selection.id == "eleven") owner.BuildElevenSettings(editor);
                else if (selection.id == "higgsfield") owner.BuildHiggsfieldSettings(editor);
                else if (selection.id == "higgsfield-api") owner.BuildHiggsfieldApiSettings(editor);
                else {
                    // The checkbox is visible only in demo mode; toggleError sits beneath it to
                    // show messages for the toggle.
                    ExtraToggle toggle = new ExtraToggle();
                    toggle.selection = selection;
                    toggle.state = this;
                    toggle.shown = new LocalizedCheckBox {
                        Content = "미리보기에서 표시",
                        IsChecked = owner.IsExtraShown(selection.id),
                        Visibility = owner.demo ? Visibility.Visible : Visibility.Collapsed
                    };
                    editor.Children.Add(toggle.shown);
                    toggle.toggleError = owner.ConnectionText("", 11, "#91501F", FontWeights.Normal, null);
                    editor.Children.Add(toggle.toggleError);
                    toggle.shown.Click += toggle.ShownClicked;
                    if (selection.id == "openai") owner.BuildOpenAiSettings(editor);
                    else {
                        if (selection.id == "claude") owner.BuildClaudeSettings(editor);
                        else owner.ConnectionSteps(editor, "수동 기록 · API 키 입력 불필요", new string[] {
                            "아래 ‘사용량 페이지’에서 남은 비율을 확인하세요.",
                            "기준 이름과 남은 비율을 입력한 뒤 저장하세요.",
                            "이 서비스는 자동 조회하지 않습니다. 값이 바뀌면 다시 기록하세요."
                        });
                        WrapPanel links = new WrapPanel();
                        links.Children.Add(owner.SmallAction("사용량 페이지 ↗", selection.OpenUsagePage));
                        if (selection.id == "gemini") {
                            links.Children.Add(owner.SmallAction("모델별 한도 ↗", OpenRateLimits));
                            links.Children.Add(owner.SmallAction("결제 잔액 ↗", OpenBilling));
                        }
                        editor.Children.Add(links);
                        // For this id the manual editor goes inside a collapsible section; other
                        // ids get it directly in the editor.
                        if (selection.id == "claude") {
                            LocalizedStackPanel manual = new LocalizedStackPanel();
                            owner.BuildManualEditor(manual, selection.id);
                            owner.Details(editor, "수동 기록 · Free·API 키·웹 사용자", manual);
                        } else owner.BuildManualEditor(editor, selection.id);
                    }
                }
                // Every newly built editor gets an order section, and the editor is handed to the
                // owner so a later dialog can restore it.
                LocalizedStackPanel order = new LocalizedStackPanel();
                owner.BuildOrderControls(order, selection.id);
                orderPanels[selection.id] = owner.Details(editor, "위젯 표시 순서", order);
                owner.RetainConnectionEditor(selection.id, editor, orderPanels[selection.id]);
                owner.refreshServiceNavigation();
            }
            public void SelectorSizeChanged(object s, SizeChangedEventArgs e) {
                // Items switch to compact when there is less than 58 units of height per service;
                // for example, 8 services need 464, so a height of 400 gives 2-unit padding and
                // hides the status lines.
                bool compact = e.NewSize.Height < ids.Length * 58;
                foreach (ListBoxItem item in selector.Items) {
                    item.Padding = new Thickness(9, compact ? 2 : 6, 9, compact ? 2 : 6);
                    statuses[(string)item.Tag].Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
                }
            }
            public void AdaptLayout() {
                // Before the first layout ActualWidth is 0, so the dialog's declared width (680)
                // decides instead of the 632 layout threshold.
                bool narrow = root.ActualWidth > 0 ? root.ActualWidth < 632 : dialog.Width < 680;
                columns.ColumnDefinitions[0].Width = narrow ? new GridLength(0) : new GridLength(206);
                selector.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
                detailRoot.Margin = new Thickness(narrow ? 0 : 20, 0, 0, 0);
            }
            /// <summary>
            /// Each of the two sync handlers forwards only events raised by its own control, so
            /// setting the other selector's index does not bounce back.
            /// </summary>
            public void CompactSelectionChanged(object s, SelectionChangedEventArgs e) {
                if (e.OriginalSource == compactSelector) selector.SelectedIndex = compactSelector.SelectedIndex;
            }
            public void SelectorSelectionChanged(object s, SelectionChangedEventArgs e) {
                if (e.OriginalSource == selector) compactSelector.SelectedIndex = selector.SelectedIndex;
            }
            /// <summary>
            /// Uses the same 632 threshold as AdaptLayout, so the compact combo box appears when
            /// the side list is hidden.
            /// </summary>
            public void RootSizeChanged(object s, SizeChangedEventArgs e) {
                adaptLayout();
                compactSelector.Visibility = root.ActualWidth < 632 ? Visibility.Visible : Visibility.Collapsed;
            }
            /// <summary>
            /// Editors are detached from body so the owner can show them in a later dialog. The
            /// owner's references to this dialog and its callbacks are cleared so later calls don't
            /// reach a closed window.
            /// </summary>
            public void DialogClosed(object s, EventArgs e) {
                owner.DetachServiceEditors(editors, body);
                owner.servicesWindow = null;
                owner.servicesSelector = null;
                owner.refreshPlanControls = null;
                owner.refreshServiceNavigation = null;
                owner.UpdateFooter();
            }
            /// <summary>
            /// Counts only services that are both active and have a saved connection.
            /// </summary>
            bool HasActiveConnection(string id) { return owner.IsServiceActive(id) && owner.ServiceHasSavedConnection(id); }
            void OpenRateLimits() { owner.OpenOfficialPage("https://aistudio.google.com/rate-limit"); }
            void OpenBilling() { owner.OpenOfficialPage("https://aistudio.google.com/billing"); }
            /// <summary>
            /// Captures the id picked at build time, so the link opens that service's page even
            /// after the dialog selection changes.
            /// </summary>
            internal sealed class ServiceSelection {
                public ServicesDialogState state;
                public string id;
                public void OpenUsagePage() { state.owner.OpenUsagePage(id); }
            }
            internal sealed partial class ExtraToggle {
                /// <summary>
                /// Filled in by SelectionChanged when the shared editor layout is built; shown is
                /// the preview checkbox and toggleError its message line.
                /// </summary>
                public ServiceSelection selection;
                public ServicesDialogState state;
                public LocalizedCheckBox shown;
                public TextBlock toggleError;
            }
        }
    }
}
