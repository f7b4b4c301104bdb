/*
 * Handles navigation between the dashboard window's pages and decides when their content is
 * rebuilt. Opening a service detail records the page, scroll offset and focused automation id the
 * user came from, and ReturnFromDashboardService restores them once the previous page has been
 * rebuilt. RenderDashboard builds a text signature of everything the page shows and rebuilds
 * content only when that signature changes; otherwise it refreshes the history, analysis or weekly
 * pages in place. The sidebar keeps its own key, and RefreshDashboardIfOpen merges repeated
 * refresh requests into one queued background render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace UsageWidget
{
    public partial class WidgetWindow : LocalizedWindow
    {
        void OpenDashboardService(string id)
        {
            // An id that is no longer among the connected views is not opened; the dashboard is
            // only re-rendered so the stale entry disappears.
            if (!DashboardViews().Any(view => view.Id == id))
            {
                RefreshDashboardIfOpen();
                return;
            }
            // Return state is recorded only when leaving a non-detail page. Moving from one
            // service detail to another therefore keeps the original page to go back to.
            if (dashboardPage != "detail")
            {
                dashboardReturnPage = DashboardPages().Any(page => page.Key == dashboardPage) ? dashboardPage : "services";
                dashboardReturnOffset = dashboardScroll == null ? 0 : dashboardScroll.VerticalOffset;
                var focused = Keyboard.FocusedElement as DependencyObject;
                // Focus is remembered by automation id rather than by element, because the rebuilt
                // page contains new element instances.
                dashboardReturnFocus = focused == null ? null : AutomationProperties.GetAutomationId(focused);
            }
            dashboardSelectedService = id;
            NavigateDashboard("detail");
            // After opening a detail, keyboard focus moves to the back button.
            RestoreDashboardFocus("dashboard-back:services");
        }
        void OpenDashboardServiceFromMenu(string id, string origin)
        {
            // Captured before the call, because OpenDashboardService switches dashboardPage to
            // "detail".
            bool hadReturn = dashboardPage != "detail";
            OpenDashboardService(id);
            // The focus target is overridden only when return state was freshly recorded and the
            // navigation actually happened. The menu item that opened the detail is gone
            // afterwards, so focus goes back to the sidebar toggle if that was the origin, and to
            // the page menu otherwise.
            if (hadReturn && dashboardPage == "detail" && dashboardSelectedService == id)
            {
                dashboardReturnFocus = origin == "dashboard-toggle-sidebar"
                    ? origin
                    : "dashboard-page-menu";
            }
        }
        void ReturnFromDashboardService()
        {
            bool knownPage = DashboardPages().Any(choice => choice.Key == dashboardReturnPage);
            string page = knownPage ? dashboardReturnPage : "services";
            // Copied into locals so the deferred callback uses the values as they were when the
            // return started.
            double offset = dashboardReturnOffset;
            string focusId = dashboardReturnFocus;
            NavigateDashboard(page);
            // Remembers which content object this navigation produced, so the callback can tell
            // whether it was replaced in the meantime.
            object expectedContent = dashboardContent == null ? null : dashboardContent.Content;
            // Runs at Loaded priority so the rebuilt page has been laid out before the scroll
            // offset and focus are applied.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(delegate
            {
                // If the user moved elsewhere or the content was rebuilt again before this ran,
                // the stale offset and focus are dropped.
                if (dashboardPage != page || dashboardContent == null || dashboardContent.Content != expectedContent || dashboardScroll == null)
                {
                    return;
                }
                dashboardScroll.ScrollToVerticalOffset(offset);
                RestoreDashboardFocus(focusId);
            }));
        }
        string DashboardReturnLabel()
        {
            // "services" and any unknown value fall through to the default label, which matches
            // the fallback page used when returning.
            switch (dashboardReturnPage)
            {
                case "overview":
                    return "← 개요";
                case "timeline":
                    return "← 초기화 일정";
                case "history":
                    return "← 사용 이력";
                case "analysis":
                    return "← 잔량 분석";
                case "weekly":
                    return "← 주간 요약";
                case "settings":
                    return "← 설정 · 계정";
                default:
                    return "← 서비스 목록";
            }
        }
        void RefreshDashboardIfOpen()
        {
            // A non-null dashboardRefreshOperation means a render is already queued. Calls made
            // before it runs are absorbed into that single render.
            if (dashboardWindow == null || exiting || dashboardRefreshOperation != null
                || Dispatcher.HasShutdownStarted)
            {
                return;
            }
            // The callback renders only if the same window is still open. A window closed and
            // reopened before it runs is not touched by the stale request.
            var target = dashboardWindow;
            dashboardRefreshOperation = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
            {
                // Cleared first, so a refresh requested during this render can queue a new
                // operation.
                dashboardRefreshOperation = null;
                if (dashboardWindow == target && !exiting)
                {
                    RenderDashboard(false);
                }
            }));
        }
        void RefreshDashboardAccess()
        {
            LockDashboardHistory();
            LockWeeklySummary();
            if (dashboardContent != null)
            {
                // Drops the current page and sidebar elements so nothing built under the previous
                // state stays visible.
                dashboardContent.Content = null;
            }
            if (dashboardNavigation != null)
            {
                dashboardNavigation.Children.Clear();
            }
            dashboardSelectedService = null;
            dashboardFilter = "all";
            dashboardFavoritesOnly = false;
            // Nulling both keys makes the next RenderDashboard and BuildDashboardNavigation
            // rebuild instead of matching an old signature.
            dashboardSignature = dashboardNavigationKey = null;
            ResetDashboardHistoryState();
            ResetDashboardPreferenceState();
            dashboardReturnPage = "services";
            dashboardReturnFocus = null;
            dashboardReturnOffset = 0;
            // The selected service has just been cleared, so a detail page has nothing to show and
            // falls back to the service list.
            if (dashboardPage == "detail")
            {
                dashboardPage = "services";
            }
            RefreshDashboardIfOpen();
        }
        void CloseDashboard()
        {
            if (dashboardWindow != null)
            {
                dashboardWindow.Close();
            }
        }
        List<ProviderView> DashboardViews()
        {
            var views = new List<ProviderView>();
            // The fixed array sets the order of the sidebar and the overview. A service is listed
            // only when it is active and counts as connected.
            foreach (string id in new[] { "codex", "eleven", "openai", "claude", "gemini", "cursor", "higgsfield", "higgsfield-api" })
            {
                if (!IsServiceActive(id)) continue;
                var view = ViewFor(id);
                // In demo mode a service counts as connected once it has a snapshot. Otherwise
                // codex uses its own check, eleven needs a non-blank secret, and the rest use
                // IsExtraReady.
                bool hasConnection = demo ? view.Snapshot != null
                    : id == "codex" ? HasCodexConnection()
                    : id == "eleven" ? !string.IsNullOrWhiteSpace(secret)
                    : IsExtraReady(id);
                if (hasConnection) views.Add(view);
            }
            return views;
        }
        string DashboardStateKey()
        {
            var key = new StringBuilder();
            // Integer division of Unix seconds by 60 changes the key once per minute: seconds 120
            // to 179 all give 2, and 180 gives 3. The page is therefore rebuilt at least every
            // minute even with no other change.
            key.Append(dashboardPage).Append('|').Append(dashboardSelectedService)
                .Append('|').Append(dashboardFilter)
                .Append('|').Append(ProFeaturesAvailable)
                .Append('|').Append(L.Language).Append('|').Append(WidgetPalette.IsDark)
                .Append('|').Append(DateTimeOffset.Now.ToUnixTimeSeconds() / 60);
            foreach (ProviderView view in DashboardViews())
            {
                // Every field a page may show is appended, so any visible change alters the key
                // and triggers a rebuild.
                key.Append('|').Append(view.Id).Append(view.Source).Append(view.Error)
                    .Append(view.LastSuccess).Append(view.ReceiptState).Append(view.ReceiptObservedAt).Append(view.ReceiptMessage)
                    .Append(UsagePresentation.ShowBusy(view)).Append(view.AwaitingInitialRead);
                if (view.Snapshot != null)
                {
                    key.Append(view.Snapshot.Plan).Append(view.Snapshot.Note);
                    // Null rows are skipped so a partially filled snapshot cannot throw here.
                    foreach (UsageRow row in view.Snapshot.Rows.Where(r => r != null))
                    {
                        key.Append('|').Append(row.Label).Append(row.RemainingPercent)
                            .Append(row.Remaining).Append(row.Limit).Append(row.ResetsAt)
                            .Append(row.DisplayValue).Append(row.Detail).Append(row.DisplaySubtitle);
                    }
                }
            }
            if (usageJournal != null)
            {
                // Thresholds are part of the key only when the journal exists.
                key.Append('|').Append(usageJournal.Options.LowThresholdPercent)
                    .Append('|').Append(usageJournal.Options.HiggsfieldCreditsThreshold)
                    .Append('|').Append(usageJournal.Options.HiggsfieldApiUsdThreshold);
            }
            key.Append('|').Append(settings.AnimationsEnabled).Append('|').Append(dashboardFavoritesOnly).Append('|').Append(DashboardPreferencesKey());
            return key.ToString();
        }
        string DashboardPreferencesKey()
        {
            var key = new StringBuilder();
            foreach (ProviderView view in DashboardViews())
            {
                string preferredMetric = DashboardPreferredMetric(view.Id) ?? "";
                // The metric is prefixed with its length so that text containing ':' or '|' cannot
                // make two different preference sets produce the same key.
                key.Append(view.Id).Append(':').Append(DashboardFavorite(view.Id)).Append(':')
                    .Append(preferredMetric.Length).Append(':').Append(preferredMetric).Append('|');
            }
            return key.ToString();
        }
        void RenderDashboard(bool force)
        {
            if (dashboardContent == null)
            {
                return;
            }
            // The plan label, refresh button and update notice are updated on every call, even
            // when the page content is left as it is.
            UpdatePlanLabel(dashboardPlanLabel);
            dashboardRefresh.IsEnabled = !refreshing;
            dashboardRefresh.ToolTip = StatusTooltip();
            dashboardUpdate.Text = preparedUpdate == null ? "" : (settings.AutoUpdateEnabled
                ? "업데이트가 준비되었습니다. 적용하려면 대시보드와 다른 관리 화면을 닫아 주세요."
                : "업데이트가 준비되었습니다. 설정 · 계정의 버전 · 설치 · 업데이트에서 설치할 수 있습니다.");
            dashboardUpdate.Visibility = preparedUpdate == null ? Visibility.Collapsed : Visibility.Visible;
            // While a preference popup is open on a valid detail page, the rebuild is skipped so
            // the popup is not torn down. A forced render or a language change still goes through.
            if (!force && dashboardPage == "detail" && dashboardLanguage == L.Language
                && DashboardViews().Any(v => v.Id == dashboardSelectedService) && DashboardPreferencePopupOpen())
            {
                return;
            }
            string key = DashboardStateKey();
            // With an unchanged signature, only the live-data pages are refreshed in place and
            // nothing else is rebuilt.
            if (!force && dashboardSignature == key)
            {
                if (ProFeaturesAvailable
                    && (dashboardPage == "history" || dashboardPage == "analysis"))
                {
                    RefreshDashboardHistoryIfOpen();
                }
                if (dashboardPage == "weekly")
                {
                    RefreshWeeklySummary();
                }
                return;
            }
            // A changed key on an already rendered history, analysis or weekly page, in the same
            // language, is handled by an in-place refresh rather than a full rebuild.
            bool refreshHistory = !force && dashboardSignature != null
                && dashboardLanguage == L.Language
                && ProFeaturesAvailable
                && (dashboardPage == "history" || dashboardPage == "analysis");
            bool refreshWeekly = !force && dashboardSignature != null
                && dashboardLanguage == L.Language
                && dashboardPage == "weekly" && weeklyPageRoot != null;
            dashboardSignature = key;
            dashboardLanguage = L.Language;
            BuildDashboardNavigation();
            // FirstOrDefault over key/value pairs yields a pair with a null Value for an unknown
            // page, which the ?? turns into a default label. A null selected service shows the
            // codex name.
            dashboardBreadcrumb.Text = L.Text(dashboardPage == "detail"
                ? UsageServiceName(dashboardSelectedService ?? "codex")
                : DashboardPages().FirstOrDefault(p => p.Key == dashboardPage).Value ?? "개요") + "  ▾";
            if (refreshHistory)
            {
                RefreshDashboardHistoryIfOpen();
                return;
            }
            if (refreshWeekly)
            {
                RefreshWeeklySummary();
                return;
            }
            // Scroll offset and focused id are captured before the content is replaced, so they
            // can be restored on the new page.
            double previousOffset = dashboardScroll.VerticalOffset;
            var focusedElement = Keyboard.FocusedElement as DependencyObject;
            string focusedId = focusedElement == null ? null : AutomationProperties.GetAutomationId(focusedElement);
            dashboardOverviewGrid = null;
            ResetDashboardPreferenceState();
            // The default branch shows the overview both for "overview" and for any unrecognised
            // page key.
            switch (dashboardPage)
            {
                case "services":
                    dashboardContent.Content = BuildDashboardServices();
                    break;
                case "detail":
                    dashboardContent.Content = BuildDashboardServiceDetail(dashboardSelectedService);
                    break;
                case "history":
                    dashboardContent.Content = BuildDashboardHistoryPage(false);
                    break;
                case "analysis":
                    dashboardContent.Content = BuildDashboardHistoryPage(true);
                    break;
                case "timeline":
                    dashboardContent.Content = BuildDashboardTimelinePage();
                    break;
                case "weekly":
                    dashboardContent.Content = BuildWeeklySummaryPage();
                    break;
                case "settings":
                    dashboardContent.Content = BuildDashboardSettings();
                    break;
                default:
                    dashboardContent.Content = BuildDashboardOverview();
                    break;
            }
            // Forced renders keep the new page's default scroll position and focus, while ordinary
            // refreshes keep the user where they were.
            if (!force)
            {
                dashboardScroll.ScrollToVerticalOffset(previousOffset);
            }
            if (!force)
            {
                RestoreDashboardFocus(focusedId);
            }
        }
        void BuildDashboardNavigation()
        {
            string key = dashboardPage + "|" + dashboardSelectedService + "|" + L.Language
                + "|" + DashboardPreferencesKey();
            // The sidebar is rebuilt only when the page, the selected service, the language, or a
            // favorite or metric preference changes.
            if (dashboardNavigationKey == key)
            {
                return;
            }
            dashboardNavigationKey = key;
            dashboardNavigation.Children.Clear();
            // There is one glyph per page, taken in DashboardPages order, so that list must not
            // hold more entries than this array.
            string[] icons = { "\uE80F", "\uE8A9", "\uE787", "\uE81C", "\uE9D9", "\uE8A5", "\uE713" };
            int iconIndex = 0;
            foreach (KeyValuePair<string, string> choice in DashboardPages())
            {
                string page = choice.Key;
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.Children.Add(new TextBlock { Text = icons[iconIndex++], FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14, Width = 16, Margin = new Thickness(0,0,10,0), VerticalAlignment = VerticalAlignment.Center });
                TextBlock label = DashboardText(choice.Value, 14, "#252827", page == dashboardPage ? FontWeights.SemiBold : FontWeights.Normal);
                label.TextWrapping = TextWrapping.Wrap;
                Grid.SetColumn(label, 1);
                grid.Children.Add(label);
                var button = new Button { Content = grid, Style = (Style)Resources["WidgetServiceToggle"], HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(12,11,8,11), Margin = new Thickness(0,2,0,2), Background = BrushOf(page == dashboardPage ? "#E9EDFF" : "#F2F3EF"), BorderThickness = new Thickness(0) };
                AutomationProperties.SetName(button, L.Text(choice.Value));
                // RestoreDashboardFocus finds the button again by this automation id after the
                // sidebar is rebuilt.
                AutomationProperties.SetAutomationId(button, "dashboard-nav:" + page);
                AutomationProperties.SetItemStatus(button, page == dashboardPage ? L.Text("선택됨") : "");
                button.Click += delegate
                {
                    // Each handler captures its own page, because the variable is declared inside
                    // the loop.
                    NavigateDashboard(page);
                    RestoreDashboardFocus("dashboard-nav:" + page);
                };
                dashboardNavigation.Children.Add(button);
            }
            dashboardNavigation.Children.Add(DashboardText("연결된 서비스", 11, "#647070", FontWeights.Normal, new Thickness(12,24,0,8)));
            // Sorting on the boolean puts favorites first. OrderByDescending is stable, so each
            // group keeps the DashboardViews order.
            foreach (ProviderView view in DashboardViews()
                .OrderByDescending(v => DashboardFavorite(v.Id)))
            {
                string id = view.Id;
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.Children.Add(new Image { Source = ServiceIcons.Get(id), Width = 16, Height = 16, Margin = new Thickness(0,0,10,0) });
                TextBlock label = DashboardText(UsageServiceName(id), 14, "#475256");
                label.TextWrapping = TextWrapping.Wrap;
                Grid.SetColumn(label, 1);
                grid.Children.Add(label);
                if (DashboardFavorite(id))
                {
                    TextBlock star = DashboardText("★", 13, "#647070",
                        FontWeights.Normal, new Thickness(7,0,0,0));
                    star.VerticalAlignment = VerticalAlignment.Center;
                    Grid.SetColumn(star, 2);
                    grid.Children.Add(star);
                }
                // A service button is highlighted only while that service's detail page is
                // showing.
                bool selected = dashboardPage == "detail" && dashboardSelectedService == id;
                var button = new Button { Content = grid, Style = (Style)Resources["WidgetServiceToggle"], HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(12,10,6,10), BorderThickness = new Thickness(0), Background = selected ? BrushOf("#E9EDFF") : Brushes.Transparent };
                AutomationProperties.SetName(button, L.Text(UsageServiceName(id)));
                AutomationProperties.SetAutomationId(button, "dashboard-nav-service:" + id);
                AutomationProperties.SetItemStatus(button, selected ? L.Text("선택됨") : "");
                // Going through OpenDashboardService records return state and rejects services
                // that are no longer connected.
                button.Click += delegate { OpenDashboardService(id); };
                dashboardNavigation.Children.Add(button);
            }
        }
        Border DashboardCard(UIElement content)
        {
            // Shared white card frame used to wrap content blocks on the dashboard pages.
            return new Border { Child = content, Padding = new Thickness(22), Margin = new Thickness(0,0,0,18), Background = BrushOf("#FFFFFF"), BorderBrush = BrushOf("#C8CECF"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7) };
        }
        StackPanel DashboardPageHeader(string title, string description)
        {
            // The bottom margin separates the title and description from the first card below
            // them.
            var panel = new StackPanel { Margin = new Thickness(0,0,0,24) };
            panel.Children.Add(DashboardText(title, 28, "#252827", FontWeights.SemiBold));
            panel.Children.Add(DashboardText(description, 14, "#647070", FontWeights.Normal, new Thickness(0,10,0,0)));
            return panel;
        }
    }
}
