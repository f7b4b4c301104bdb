/*
 * Builds and maintains the dashboard's usage-history and remaining-quota analysis page: a header,
 * a card of service, metric and (history only) range filters, a content panel, action buttons and
 * a status line. Selection handlers store the chosen filters in window fields and call
 * UpdateDashboardHistoryData, while dashboardHistoryUpdating mutes those handlers during
 * programmatic changes. Refreshes that arrive while a filter dropdown is open are deferred and run
 * when it closes. When pro features are unavailable, LockDashboardHistory swaps the page for a
 * gate and nulls the control fields. RefreshDashboardHistoryIfOpen later uses those nulls to
 * rebuild inside the same root panel.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;

namespace UsageWidget
{
    public partial class WidgetWindow : LocalizedWindow
    {
        /// <summary>
        /// With analysisOnly the page has no range filter and no CSV export button. The root is
        /// returned even when locked, so the caller always gets a panel to host.
        /// </summary>
        FrameworkElement BuildDashboardHistoryPage(bool analysisOnly)
        {
            // This must run before anything replaces dashboardHistoryContent, because it reads the
            // expanders of the previous build to keep their open or closed state.
            CaptureDashboardAnalysisDisclosures();
            ResetDashboardHistoryVisuals();
            dashboardHistoryAnalysisOnly = analysisOnly;
            StackPanel root = new LocalizedStackPanel();
            // Stored before the lock check so LockDashboardHistory can put the pro gate into this
            // panel and a later refresh can rebuild into it.
            dashboardHistoryPageRoot = root;
            if (!ProFeaturesAvailable)
            {
                LockDashboardHistory();
                return root;
            }
            StackPanel header = DashboardPageHeader(analysisOnly ? "잔량 분석" : "사용 이력",
                demo ? "미리보기 · 예시 데이터입니다. 실제 사용량이 아니며 PC에 저장하지 않습니다."
                    : analysisOnly ? "최근 7일의 관측 기록으로 하루 평균과 소진 가능성을 확인합니다."
                    : "이 PC에서 확인한 값을 기록합니다. 과거 사용량을 소급해서 가져오지는 않습니다.");
            header.Margin = new Thickness(0, 0, 0, 16);
            root.Children.Add(header);
            StackPanel filtersPanel = new LocalizedStackPanel();
            LocalizedGrid filters = new LocalizedGrid();
            filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) });
            // Column widths run 1 : 1.35 : 0.7; analysis mode has only the first two columns.
            if (!analysisOnly) filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.7, GridUnitType.Star) });
            dashboardHistoryService = DashboardHistoryFilter(filters, "서비스", 0);
            dashboardHistoryMetric = DashboardHistoryFilter(filters, "항목", 1);
            dashboardHistoryRange = analysisOnly ? null : DashboardHistoryFilter(filters, "기간", 2);
            // Re-run on every resize; ArrangeDashboardHistoryFilters caches its stacked state in
            // filters.Tag, so sizes that do not cross the threshold change nothing.
            filters.SizeChanged += (s, e) => ArrangeDashboardHistoryFilters(filters, analysisOnly);
            if (dashboardHistoryRange != null)
            {
                // Each item's Tag holds its day count as an int. The selection below requires
                // dashboardHistoryDays to be 1, 7 or 30, because First throws when no item
                // matches.
                foreach (int days in new[] { 1, 7, 30 })
                    dashboardHistoryRange.Items.Add(new LocalizedComboBoxItem {
                        Content = days == 7 ? "7일" : days == 1 ? "24시간" : "30일", Tag = days });
                dashboardHistoryRange.SelectedItem = dashboardHistoryRange.Items.Cast<ComboBoxItem>()
                    .First(item => (int)item.Tag == dashboardHistoryDays);
            }
            filtersPanel.Children.Add(filters);
            dashboardHistoryStatus = DashboardText("", 13, "#647070", FontWeights.Normal, new Thickness(0, 0, 0, 16));
            WrapPanel actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            // Cleared so an analysis build does not keep the export button of an earlier history
            // build.
            dashboardHistoryExport = null;
            if (!analysisOnly)
            {
                dashboardHistoryExport = ManagementAction("CSV 내보내기", ExportDashboardHistory, false);
                dashboardHistoryExport.IsEnabled = false;
                dashboardHistoryExport.Margin = new Thickness(0, 0, 10, 8);
                dashboardHistoryExport.MinHeight = 36;
                dashboardHistoryExport.FontSize = 13;
                dashboardHistoryExport.Padding = new Thickness(12, 7, 12, 7);
                actions.Children.Add(dashboardHistoryExport);
            }
            Button notificationSettings = ManagementAction("알림 · 이력 설정", () =>
            {
                // Availability is checked again at click time, since the page can outlive the
                // state it was built under; when locked, the click refreshes the dashboard instead
                // of opening settings.
                if (!ProFeaturesAvailable) { RefreshDashboardIfOpen(); return; }
                OpenNotificationSettings();
            }, false);
            notificationSettings.Margin = new Thickness(0, 0, 0, 8);
            notificationSettings.MinHeight = 36;
            notificationSettings.FontSize = 13;
            notificationSettings.Padding = new Thickness(12, 7, 12, 7);
            actions.Children.Add(notificationSettings);
            Border filterCard = DashboardCard(filtersPanel);
            filterCard.Padding = new Thickness(20);
            filterCard.Margin = new Thickness(0, 0, 0, 16);
            root.Children.Add(filterCard);
            dashboardHistoryContent = new LocalizedStackPanel();
            root.Children.Add(dashboardHistoryContent);
            root.Children.Add(actions);
            root.Children.Add(dashboardHistoryStatus);

            // The handlers are attached only after the initial range selection, so that selection
            // does not trigger an update. Each handler also returns early while
            // dashboardHistoryUpdating is set.
            dashboardHistoryService.SelectionChanged += (s, e) =>
            {
                if (dashboardHistoryUpdating) return;
                ComboBoxItem item = dashboardHistoryService.SelectedItem as ComboBoxItem;
                // An empty string means no service is selected; a Tag that is not a string yields
                // null.
                dashboardHistoryServiceId = item == null ? "" : item.Tag as string;
                // A metric key belongs to one service, so it is cleared when the service changes;
                // passing true makes the update choose a new default.
                dashboardHistoryMetricKey = null;
                UpdateDashboardHistoryData(true);
            };
            dashboardHistoryMetric.SelectionChanged += (s, e) =>
            {
                if (dashboardHistoryUpdating) return;
                dashboardHistoryMetricKey = DashboardMetricKey(dashboardHistoryMetric.SelectedItem as HistoryMetricChoice);
                UpdateDashboardHistoryData(false);
            };
            if (dashboardHistoryRange != null)
                dashboardHistoryRange.SelectionChanged += (s, e) =>
                {
                    if (dashboardHistoryUpdating) return;
                    ComboBoxItem item = dashboardHistoryRange.SelectedItem as ComboBoxItem;
                    // With no selected item the previous day count is kept.
                    if (item != null) dashboardHistoryDays = (int)item.Tag;
                    UpdateDashboardHistoryData(false);
                };
            // First fill of the content; false keeps any metric key restored from earlier state.
            UpdateDashboardHistoryData(false);
            return root;
        }

        /// <summary>
        /// Adds a labelled combo box to the given grid column, with a 10-pixel left gap except in
        /// column 0, and automation ids dashboard-history-filter-0, -1 and -2.
        /// </summary>
        ComboBox DashboardHistoryFilter(Grid grid, string label, int column)
        {
            StackPanel panel = new LocalizedStackPanel { Margin = new Thickness(column == 0 ? 0 : 10, 0, 0, 0) };
            panel.Children.Add(DashboardText(label, 13, "#647070", FontWeights.Normal, new Thickness(0, 0, 0, 6)));
            LocalizedComboBox combo = new LocalizedComboBox();
            combo.FontSize = 14;
            combo.MinHeight = 38;
            combo.HorizontalAlignment = HorizontalAlignment.Stretch;
            combo.Style = (Style)Resources[typeof(ComboBox)];
            combo.ItemContainerStyle = (Style)Resources[typeof(ComboBoxItem)];
            System.Windows.Automation.AutomationProperties.SetName(combo, L.Text("사용 이력") + " · " + L.Text(label));
            System.Windows.Automation.AutomationProperties.SetAutomationId(combo, "dashboard-history-filter-" + column);
            // Runs an update deferred by RefreshDashboardHistoryIfOpen. The reference checks skip
            // combos from an older build that have since been replaced or locked, and nothing runs
            // while another filter popup is still open.
            combo.DropDownClosed += (s, e) =>
            {
                if (dashboardHistoryRefreshPending
                    && (ReferenceEquals(combo, dashboardHistoryService)
                        || ReferenceEquals(combo, dashboardHistoryMetric)
                        || ReferenceEquals(combo, dashboardHistoryRange))
                    && !DashboardHistoryPopupOpen())
                {
                    dashboardHistoryRefreshPending = false;
                    UpdateDashboardHistoryData(false);
                }
            };
            panel.Children.Add(combo);
            Grid.SetColumn(panel, column);
            grid.Children.Add(panel);
            return combo;
        }

        /// <summary>
        /// Stacking happens when the laid-out width is positive but under 540 (420 for analysis).
        /// At width 500 on the history page, the range filter moves to row 1 spanning all three
        /// columns, and column 2 shrinks to 0 so service and metric split row 0 as 1 : 1.35. A
        /// width of 0, before layout, never stacks.
        /// </summary>
        static void ArrangeDashboardHistoryFilters(Grid filters, bool analysisOnly)
        {
            bool stacked = filters.ActualWidth > 0 && filters.ActualWidth < (analysisOnly ? 420 : 540);
            // Tag caches the last layout, so the rows are rebuilt only when stacking flips.
            if (filters.Tag is bool && (bool)filters.Tag == stacked) return;
            filters.Tag = stacked;
            filters.RowDefinitions.Clear();
            filters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (stacked) filters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int index = 0; index < filters.Children.Count; index++)
            {
                FrameworkElement child = filters.Children[index] as FrameworkElement;
                if (child == null) continue;
                bool fullWidth = stacked && index == filters.Children.Count - 1;
                Grid.SetRow(child, fullWidth ? 1 : 0);
                Grid.SetColumn(child, fullWidth ? 0 : index);
                Grid.SetColumnSpan(child, fullWidth ? filters.ColumnDefinitions.Count : 1);
                // Filters after the first get a 10-pixel left gap; the wrapped filter instead gets
                // a 10-pixel top gap.
                child.Margin = new Thickness(index == 0 || fullWidth ? 0 : 10, fullWidth ? 10 : 0, 0, 0);
            }
            if (!analysisOnly) filters.ColumnDefinitions[2].Width = stacked
                ? new GridLength(0) : new GridLength(0.7, GridUnitType.Star);
            else filters.ColumnDefinitions[1].Width = stacked
                ? new GridLength(0) : new GridLength(1.35, GridUnitType.Star);
        }

        static string DashboardMetricKey(HistoryMetricChoice metric)
        {
            // The key joins service id and label with a newline, so the same label under two
            // services gives two keys. For example, service "a" with label "b" gives "a\nb". A
            // missing metric or label gives "".
            return metric == null || metric.Label == null ? "" : metric.ServiceId + "\n" + metric.Label;
        }

        void CaptureDashboardAnalysisDisclosures()
        {
            // Each card Border tagged with a string key records its expander's IsExpanded under
            // that key. The expander is either the Border's direct child or the first one in its
            // StackPanel child. Untagged cards and cards without an expander are skipped.
            if (dashboardHistoryContent == null) return;
            foreach (Border root in dashboardHistoryContent.Children.OfType<Border>())
            {
                StackPanel panel = root.Child as StackPanel;
                string key = root.Tag as string;
                Expander expander = root.Child as Expander
                    ?? (panel == null ? null : panel.Children.OfType<Expander>().FirstOrDefault());
                if (key != null && expander != null) dashboardHistoryDisclosureStates[key] = expander.IsExpanded;
            }
        }

        void RefreshDashboardHistoryIfOpen()
        {
            // Does nothing unless the dashboard window is open on the history or analysis page.
            if (dashboardWindow == null || (dashboardPage != "history" && dashboardPage != "analysis")) return;
            if (!ProFeaturesAvailable) { LockDashboardHistory(); return; }
            // A null service filter with a surviving root means the page was locked earlier. The
            // page is rebuilt and its children are moved into the existing root, so the panel
            // already in the visual tree stays in place.
            if (dashboardHistoryService == null && dashboardHistoryPageRoot != null)
            {
                StackPanel root = dashboardHistoryPageRoot;
                StackPanel replacement = BuildDashboardHistoryPage(dashboardPage == "analysis") as StackPanel;
                if (replacement != null)
                {
                    root.Children.Clear();
                    // Each child is removed from the replacement before being added, since a WPF
                    // element cannot have two parents.
                    while (replacement.Children.Count > 0)
                    {
                        UIElement child = replacement.Children[0];
                        replacement.Children.RemoveAt(0);
                        root.Children.Add(child);
                    }
                    // BuildDashboardHistoryPage pointed the field at the replacement panel, so it
                    // is set back to the root that now holds the content.
                    dashboardHistoryPageRoot = root;
                }
                return;
            }
            // While a dropdown is open, only a flag is set; that combo's DropDownClosed handler
            // performs the update.
            if (DashboardHistoryPopupOpen())
                dashboardHistoryRefreshPending = true;
            else if (dashboardHistoryService != null) UpdateDashboardHistoryData(false);
        }

        bool DashboardHistoryPopupOpen()
        {
            return (dashboardHistoryService != null && dashboardHistoryService.IsDropDownOpen)
                || (dashboardHistoryMetric != null && dashboardHistoryMetric.IsDropDownOpen)
                || (dashboardHistoryRange != null && dashboardHistoryRange.IsDropDownOpen);
        }

        void LockDashboardHistory()
        {
            // The flag stops the SelectionChanged handlers from calling UpdateDashboardHistoryData
            // while Items.Clear changes selections. The finally block resets it even if clearing
            // throws.
            dashboardHistoryUpdating = true;
            try
            {
                dashboardHistoryFiltered.Clear();
                // Saved expander states are dropped, so nothing carries over to a page rebuilt
                // after unlocking.
                dashboardHistoryDisclosureStates.Clear();
                foreach (ComboBox combo in new[] { dashboardHistoryService, dashboardHistoryMetric, dashboardHistoryRange })
                    if (combo != null) { combo.IsEnabled = false; combo.Items.Clear(); }
                if (dashboardHistoryContent != null) dashboardHistoryContent.Children.Clear();
                if (dashboardHistoryStatus != null) dashboardHistoryStatus.Text = "";
                if (dashboardHistoryExport != null) dashboardHistoryExport.IsEnabled = false;
                if (dashboardHistoryPageRoot != null)
                {
                    dashboardHistoryPageRoot.Children.Clear();
                    dashboardHistoryPageRoot.Children.Add(BuildDashboardProGate());
                }
                // Nulling the controls marks the page as locked; RefreshDashboardHistoryIfOpen and
                // DashboardHistoryPopupOpen test these fields.
                dashboardHistoryService = dashboardHistoryMetric = null;
                dashboardHistoryRange = null;
                dashboardHistoryContent = null;
                dashboardHistoryStatus = null;
                dashboardHistoryExport = null;
                ResetDashboardHistoryVisuals();
            }
            finally { dashboardHistoryUpdating = false; }
        }
    }
}
