/*
 * Builds the widget window's status surfaces: the plan label, the collapsible footer warning, the
 * refresh button's indicator and tooltip, a refresh-details popup, the version and update dialog,
 * and the retry-schedule hooks. ActivePresentationViews picks the services to report on.
 * ShowRefreshStatus, StatusTooltip and UpdateRefreshIndicator all build on that list. The text
 * from StatusTooltip is shared by the hover tooltip, the button's automation help text and the
 * details popup. A change to the footer warning calls UpdateRefreshIndicator, because the
 * indicator reads the footer text. The dialog's controls are stored in fields only while it is
 * open and are set back to null when it closes.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;

namespace UsageWidget {
    public partial class WidgetWindow : LocalizedWindow {
        /// <summary>
        /// The label is focusable so that keyboard users can reach it. A click, Return or Space all
        /// call OpenPlan. Its text and tooltip are filled by UpdatePlanLabel before the label is
        /// returned.
        /// </summary>
        private TextBlock CreatePlanLabel() {
            TextBlock label = new TextBlock {
                FontFamily = FontFamily, FontSize = 12, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center,
                Focusable = true, Cursor = Cursors.Hand
            };
            TrackPlanLabel(label);
            label.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) {
                OpenPlan();
                // Marking the event handled keeps the click from reaching handlers on parent
                // elements.
                e.Handled = true;
            };
            label.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.Key == Key.Return || e.Key == Key.Space) {
                    OpenPlan();
                    e.Handled = true;
                }
            };
            AttachKeyboardStatusTooltip(label);
            UpdatePlanLabel(label);
            return label;
        }

        /// <summary>
        /// Returns at once on null. Otherwise it clears the inlines first, so a repeated call
        /// replaces the content instead of appending to it. The tooltip's second line depends on
        /// the demo flag. The automation name and help text give screen readers the same
        /// information as the visible label.
        /// </summary>
        private void UpdatePlanLabel(TextBlock label) {
            if (label == null) return;
            label.Inlines.Clear();
            label.Foreground = Muted;
            label.Inlines.Add(new Run(L.Text("모든 기능 무료")) { Foreground = Muted });
            string[] tip = { "Evvatra · " + L.Text("무료 이용 안내"), L.Text(demo ? "전체 서비스 미리보기" : "Evvatra 회원가입이나 로그인 없이 이용할 수 있습니다.") };
            SetPresentationTooltip(label, String.Join("\n", tip));
            AutomationProperties.SetName(label, "Evvatra · " + L.Text("모든 기능 무료"));
            AutomationProperties.SetHelpText(label, L.Text("무료 이용 안내"));
        }

        /// <summary>
        /// The grid starts collapsed and follows the warning's visibility through WarningChanged,
        /// so an empty footer takes no space. Both the warning (footer) and the grid (widgetFooter)
        /// are kept in fields for other code to use.
        /// </summary>
        private FrameworkElement BuildWidgetStatusFooter() {
            LocalizedGrid area = new LocalizedGrid { Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
            var warning = new WidgetWarningTextBlock {
                FontFamily = FontFamily, FontSize = 13, LineHeight = 20,
                Foreground = BrushOf("#91501F"), TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed
            };
            footer = warning;
            // The order matters here: the visibility is synced first, then the indicator is
            // updated because it reads footer.Text, then the compact bar is refreshed and the
            // window height is refitted.
            warning.WarningChanged = delegate {
                area.Visibility = warning.Visibility;
                UpdateRefreshIndicator();
                RefreshCompactBar();
                RequestFitHeight();
            };
            area.Children.Add(warning);
            widgetFooter = area;
            // Wrapped warning text can change the grid's height, so every size change asks the
            // window to refit.
            area.SizeChanged += delegate { RequestFitHeight(); };
            return area;
        }
        /// <summary>
        /// Walks a fixed list of ids, which sets the order of services in the status text, and
        /// skips inactive ones. A view is included if its card exists and is visible, or if it has
        /// an error even when its card is hidden or absent.
        /// </summary>
        private List<ProviderView> ActivePresentationViews() {
            var views = new List<ProviderView>();
            foreach (string id in new[] { "codex", "eleven", "openai", "claude", "gemini", "cursor", "higgsfield", "higgsfield-api" }) {
                if (!IsServiceActive(id)) continue;
                ProviderView view = ViewFor(id);
                StackPanel card;
                bool visible = serviceCards.TryGetValue(id, out card) && card.Visibility == Visibility.Visible;
                if (visible || !String.IsNullOrEmpty(view.Error)) views.Add(view);
            }
            return views;
        }
        private bool ShowRefreshStatus {
            // Only true while refreshing. For a manual refresh it is always true; during an
            // automatic refresh it needs at least one active view that UsagePresentation.ShowBusy
            // reports as busy.
            get { return refreshing && (!automaticRefreshInProgress || ActivePresentationViews().Any(UsagePresentation.ShowBusy)); }
        }
        /// <summary>
        /// The lines are built in this order: a header, the demo, login and Higgsfield flags, an
        /// indented block per active view, then the plan-storage and usage-tracking errors, then
        /// the footer text. They are joined with newlines.
        /// </summary>
        private string StatusTooltip() {
            var lines = new List<string> { L.Text(ShowRefreshStatus ? "사용량 갱신 중…" : "새로고침") };
            if (demo) lines.Add(L.Text("예시 데이터 · 실제 API 호출 없음"));
            if (loginPending) lines.Add(L.Text("Codex 로그인 대기"));
            if (higgsfieldOperation != null) lines.Add(L.Text("Higgsfield 연결 확인 중"));
            var activeViews = ActivePresentationViews();
            if (activeViews.Count == 0) lines.Add(L.Text("서비스 연결 필요"));
            foreach (var view in activeViews) {
                string source = UsageFreshness.Source(view);
                // A "manual" source and a "code" source get fixed labels. Any other source is
                // labelled CLI when the source is "cli" or the id is codex or higgsfield, and API
                // otherwise, followed by the interval in minutes. For example, RefreshSeconds 90
                // gives 1.5, shown as "1.5", and 300 gives "5", because "0.#" drops a zero
                // fraction. InvariantCulture keeps the decimal point a dot.
                string sync = source == "manual" ? L.Text("수동 기록 · 자동 갱신 안 됨") : source == "code" ? L.Text("Claude 응답 시 갱신") : ((source == "cli" || view.Id == "codex" || view.Id == "higgsfield" ? "CLI" : "API") + " · " + L.Text("자동 조회 " + (settings.RefreshSeconds / 60.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "분"));
                lines.Add(L.Text(UsageServiceName(view.Id)) + " · " + sync);
                var state = UsagePresentation.Describe(view, DateTimeOffset.Now);
                if (state.ObservedAt.HasValue) {
                    string stampLabel = source == "manual" ? "마지막 기록 " : source == "code" ? "마지막 수신 " : "마지막 확인: ";
                    lines.Add("  " + L.Text(stampLabel) + UsageFreshness.Stamp(state.ObservedAt.Value, DateTimeOffset.Now));
                } else {
                    lines.Add("  " + L.Text("아직 확인된 사용량이 없습니다."));
                }
                // The warning label and message are shown only when there is no error, because the
                // error is listed on its own just below.
                if (state.Warning && String.IsNullOrEmpty(view.Error)) {
                    lines.Add("  " + L.Text(state.Label));
                    if (!String.IsNullOrEmpty(state.Message)) lines.Add("  " + L.Text(state.Message));
                }
                if (!String.IsNullOrEmpty(view.Error)) {
                    lines.Add("  " + L.Text(view.Error));
                }
                // The issue message is skipped when it equals Error, so the same text is not
                // listed twice.
                if (view.Issue != null && !String.IsNullOrEmpty(view.Issue.Message) && view.Issue.Message != view.Error) {
                    lines.Add("  " + L.Text(view.Issue.Message));
                }
                // Only automatically refreshed views with at least one failure get a retry line.
                // If the next attempt is in the future, the line shows it in local HH:mm:ss;
                // otherwise it shows a waiting label.
                if (UsageFreshness.Automatic(view) && view.RefreshSchedule.Failures > 0) {
                    string retryLabel = view.RefreshSchedule.NextAttempt > DateTimeOffset.Now ? "다음 재시도 " + view.RefreshSchedule.NextAttempt.ToLocalTime().ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) : "연결 재시도 대기";
                    lines.Add("  " + L.Text(retryLabel));
                }
            }
            foreach (string issue in new[] { planStorageError, usageTrackingError }) if (!String.IsNullOrEmpty(issue)) lines.Add(L.Text(issue));
            // The footer text is added last, and only when no existing line matches it exactly,
            // which avoids repeating a warning that a view already produced.
            if (footer != null && !String.IsNullOrWhiteSpace(footer.Text) && !lines.Contains(footer.Text)) {
                lines.Add(footer.Text);
            }
            return String.Join("\n", lines);
        }
        private void UpdateRefreshIndicator() {
            if (refreshButton == null) return;
            // Attention is needed when any view warns, when a storage or tracking error is set, or
            // when the footer has text. In demo mode the footer's demo notice alone does not
            // count.
            bool needsAttention = ActivePresentationViews().Any(view => UsagePresentation.Describe(view, DateTimeOffset.Now).Warning) || !String.IsNullOrEmpty(planStorageError) || !String.IsNullOrEmpty(usageTrackingError) || (footer != null && !String.IsNullOrWhiteSpace(footer.Text) && (!demo || UiL.Source(footer, TextBlock.TextProperty) != "예시 데이터 · 실제 API 호출 없음"));
            // The attention glyph is used only when not refreshing, so the normal glyph stays
            // during a refresh even if attention is needed.
            refreshButton.Content = (refreshing || !needsAttention) ? "\uE72C" : "\uE7BA";
            refreshButton.IsEnabled = !refreshing;
            refreshButton.Foreground = needsAttention ? BrushOf("#91501F") : Muted;
            string status = StatusTooltip();
            // The ToolTip is created once and kept, so later calls only swap its content. This is
            // also the instance that the keyboard handlers look up through element.ToolTip.
            if (refreshStatusTooltip == null) {
                refreshStatusTooltip = NewPresentationTooltip();
                refreshButton.ToolTip = refreshStatusTooltip;
            }
            refreshStatusTooltip.Content = status;
            // The button is disabled while refreshing, so the tooltip must be allowed on a
            // disabled control to keep showing progress.
            ToolTipService.SetShowOnDisabled(refreshButton, true);
            AutomationProperties.SetName(refreshButton, L.Text(needsAttention ? "연결 확인 필요" : "새로고침"));
            AutomationProperties.SetHelpText(refreshButton, status);
            // The flag makes sure the keyboard handlers are attached only once. Without it, each
            // indicator update would add another set of delegates.
            if (!refreshStatusKeyboardAttached) {
                AttachKeyboardStatusTooltip(refreshButton);
                refreshStatusKeyboardAttached = true;
            }
            UpdateRefreshMotion();
        }

        /// <summary>
        /// Does nothing when the anchor is null or the app is exiting. It closes the hover tooltip
        /// first so the two never overlap. A second call while the popup is open only closes it.
        /// Each opening builds a new popup, so the text is current.
        /// </summary>
        private void ShowRefreshDetails(Button anchor) {
            if (anchor == null || exiting) return;
            if (refreshStatusTooltip != null) refreshStatusTooltip.IsOpen = false;
            if (refreshDetailsPopup != null && refreshDetailsPopup.IsOpen) {
                refreshDetailsPopup.IsOpen = false;
                return;
            }
            Popup popup = CreateRefreshDetailsPopup(anchor);
            refreshDetailsPopup = popup;
            popup.IsOpen = true;
        }

        /// <summary>
        /// The text is taken from StatusTooltip when the popup is built. The scroll height is
        /// capped at 320 and horizontal scrolling is off, so lines wrap at the 330 width. The
        /// refresh button's enabled state also reflects `refreshing` only at build time.
        /// </summary>
        private Popup CreateRefreshDetailsPopup(Button anchor) {
            StackPanel content = new LocalizedStackPanel { MaxWidth = 330 };
            TextBlock detail = new LocalizedTextBlock {
                Text = StatusTooltip(), FontFamily = FontFamily, FontSize = 13, LineHeight = 20,
                Foreground = Fore, TextWrapping = TextWrapping.Wrap
            };
            ScrollViewer scroll = new ScrollViewer();
            scroll.Content = detail;
            scroll.MaxHeight = 320;
            scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            content.Children.Add(scroll);
            LocalizedButton refresh = new LocalizedButton {
                Content = "새로고침",
                ContentTemplate = ActionTextTemplate(), FontFamily = FontFamily,
                FontSize = 14, MinHeight = 38, Margin = new Thickness(0, 10, 0, 0),
                IsEnabled = !refreshing
            };
            // StaysOpen false closes the popup on an outside click. The popup content sits outside
            // the window's visual tree, so the window's Resources are copied onto the border to
            // let styles and templates resolve.
            Popup popup = new Popup {
                PlacementTarget = anchor, Placement = PlacementMode.Bottom,
                AllowsTransparency = true, StaysOpen = false,
                Child = new LocalizedBorder {
                    Child = content,
                    Background = BrushOf("#FBFBF8"), BorderBrush = BrushOf("#C8CECF"),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(12), Resources = Resources
                }
            };
            content.Children.Add(refresh);
            WireRefreshDetailsPopup(popup, anchor, refresh);
            return popup;
        }

        private static ToolTip NewPresentationTooltip() {
            return new ToolTip { Placement = PlacementMode.Bottom, MaxWidth = 380 };
        }

        /// <summary>
        /// Reuses the element's ToolTip if it already is one. Otherwise it replaces whatever
        /// ToolTip held with a new one. Keeping a single instance lets AttachKeyboardStatusTooltip
        /// find and close it.
        /// </summary>
        private static void SetPresentationTooltip(FrameworkElement element, string text) {
            ToolTip tip = element.ToolTip as ToolTip;
            if (tip == null) {
                tip = NewPresentationTooltip();
                element.ToolTip = tip;
            }
            tip.Content = text;
        }

        private static void AttachKeyboardStatusTooltip(FrameworkElement element) {
            // Keyboard focus opens the tooltip, so keyboard users see what hovering shows.
            element.GotKeyboardFocus += delegate(object s, KeyboardFocusChangedEventArgs e) {
                // element.ToolTip is read when the event fires, so a tooltip assigned after
                // attachment is still found. A ToolTip holding a plain string is ignored.
                ToolTip tip = element.ToolTip as ToolTip;
                if (tip != null) {
                    tip.PlacementTarget = element;
                    tip.IsOpen = true;
                }
            };
            element.PreviewKeyDown += delegate(object s, KeyEventArgs e) {
                ToolTip tip = element.ToolTip as ToolTip;
                if (tip == null || !tip.IsOpen) return;
                // Return and Space close the tooltip but are left unhandled, so the button click
                // or label activation still happens. Only Escape is consumed.
                if (e.Key == Key.Escape || e.Key == Key.Return || e.Key == Key.Space) {
                    tip.IsOpen = false;
                    if (e.Key == Key.Escape) e.Handled = true;
                }
            };
            // Closing on focus loss and on Unloaded keeps the tooltip from staying open after the
            // element is no longer focused or no longer in the tree.
            element.LostKeyboardFocus += delegate(object s, KeyboardFocusChangedEventArgs e) {
                ToolTip tip = element.ToolTip as ToolTip;
                if (tip != null) tip.IsOpen = false;
            };
            element.Unloaded += delegate(object s, RoutedEventArgs e) {
                ToolTip tip = element.ToolTip as ToolTip;
                if (tip != null) tip.IsOpen = false;
            };
        }

        /// <summary>
        /// In demo mode the click only writes a notice into the given status block and installs
        /// nothing.
        /// </summary>
        private void AddInstallationControl(StackPanel body, TextBlock status) {
            var install = new LocalizedButton {
                Content = "이 PC에 설치 · 업데이트",
                ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0)
            };
            install.Click += delegate {
                if (demo) {
                    status.Text = "미리보기에서는 실제 파일이나 시작 프로그램을 변경하지 않습니다.";
                    return;
                }
                WidgetInstallation.InstallInteractive(this, false);
            };
            body.Children.Add(install);
        }

        /// <summary>
        /// Allows a single instance: if the dialog is already open it is activated instead. The
        /// release window and its update controls are kept in fields so other code can update them
        /// while the dialog is open.
        /// </summary>
        private void OpenReleaseInfo() {
            if (releaseWindow != null) {
                releaseWindow.Activate();
                return;
            }
            var dialog = CreateManagementDialog("버전과 업데이트", 520, 620, 430);
            releaseWindow = dialog;
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            StackPanel actions;
            StackPanel body = ManagementBody(dialog, "버전과 업데이트", "현재 버전 " + version.ToString(3), out actions);
            StackPanel updateSection = ManagementSection(body, "자동 업데이트", null);
            var automatic = new LocalizedCheckBox { IsChecked = settings.AutoUpdateEnabled };
            ManagementRow(updateSection, "자동으로 최신 버전 유지", "새 버전을 확인하고 다운로드·설치한 뒤 다시 시작합니다.", automatic);
            updateSection.Children.Add(ManagementDescription(
                "시작 후와 6시간마다 확인합니다. 설정·로그인 화면을 사용 중이면 설치를 기다리며, 연결 정보와 이력을 유지합니다.",
                new Thickness(0, 0, 0, 12)));
            // The ZIP notice appears only outside demo mode, when
            // AutoUpdateInstaller.CanAutoInstall returns false.
            if (!demo && !AutoUpdateInstaller.CanAutoInstall()) updateSection.Children.Add(ManagementDescription(
                "ZIP 실행 중에는 자동 설치하지 않습니다. Evvatra-Setup.exe로 한 번 설치하면 자동 업데이트를 사용할 수 있습니다.",
                new Thickness(0, 0, 0, 12)));
            updateStatusText = T(updateStatus, 14, "#252827", FontWeights.Medium, null);
            updateStatusText.LineHeight = 21;
            Border updateStatusPanel = new Border {
                Child = updateStatusText, Padding = new Thickness(12), Margin = new Thickness(0, 4, 0, 16),
                Background = BrushOf("#F0F3FA"), BorderBrush = BrushOf("#D6D9D7"), BorderThickness = new Thickness(3, 0, 0, 0)
            };
            updateSection.Children.Add(updateStatusPanel);
            bool reverting = false;
            // Applies the new checkbox value and saves it (except in demo mode). If this throws,
            // the previous setting and checkbox state are restored and a save-failure message is
            // shown. The reverting flag is set only around that programmatic reset.
            automatic.Click += delegate {
                if (reverting) return;
                bool previous = settings.AutoUpdateEnabled;
                settings.AutoUpdateEnabled = automatic.IsChecked == true;
                try {
                    if (!demo) SettingsStore.Save(settings);
                    // Turning the setting on marks an update check as due now, instead of waiting
                    // for the previous schedule.
                    if (settings.AutoUpdateEnabled) nextUpdateCheckUtc = DateTime.UtcNow;
                    SetUpdateStatus(settings.AutoUpdateEnabled ? "자동 업데이트가 켜졌습니다." : "자동 업데이트가 꺼졌습니다. 새 버전 확인으로 직접 업데이트할 수 있습니다.");
                } catch {
                    settings.AutoUpdateEnabled = previous;
                    reverting = true;
                    automatic.IsChecked = previous;
                    reverting = false;
                    SetUpdateStatus("설정을 저장하지 못했습니다. 저장 폴더의 쓰기 권한을 확인하고 다시 시도해 주세요.");
                }
            };
            var updateButtons = new WrapPanel();
            updateCheckButton = new LocalizedButton {
                Content = "새 버전 확인",
                ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Margin = new Thickness(0, 0, 8, 8)
            };
            updateCheckButton.Click += CheckForUpdate;
            updateButtons.Children.Add(updateCheckButton);
            updateInstallButton = new LocalizedButton {
                Content = "지금 설치하고 다시 시작",
                ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Margin = new Thickness(0, 0, 8, 8)
            };
            updateInstallButton.Click += Install;
            updateButtons.Children.Add(updateInstallButton);
            updateSection.Children.Add(updateButtons);
            updateSection.Children.Add(SmallAction("다운로드 페이지 ↗", delegate { OpenOfficialPage("https://evvatra.example/#download"); }));
            var install = new LocalizedStackPanel();
            install.Children.Add(ManagementDescription(
                "다운로드한 업데이트의 배포 서명과 파일 무결성을 검증합니다. Windows 코드 서명 인증서는 아직 적용되지 않았습니다.",
                new Thickness(0, 0, 0, 8)));
            // The install control writes its demo notice into this dialog's status text.
            AddInstallationControl(install, updateStatusText);
            var details = Details(body, "추가 설치 옵션", install);
            details.FontSize = 13;
            details.Foreground = BrushOf("#566369");
            actions.Children.Add(ManagementAction("닫기", delegate { dialog.Close(); }, false));
            // Clearing the fields on close keeps later status updates from writing to controls of
            // a closed dialog. It also lets the next OpenReleaseInfo build a new dialog.
            dialog.Closed += delegate {
                releaseWindow = null;
                updateStatusText = null;
                updateCheckButton = null;
                updateInstallButton = null;
            };
            // Runs after updateStatusText and the buttons exist, so the current status fills the
            // new controls.
            SetUpdateStatus(updateStatus);
            dialog.Show();
        }

        /// <summary>
        /// Records a success with the current time and the refresh interval in the view's schedule.
        /// </summary>
        private void RefreshSucceeded(ProviderView view) {
            view.RefreshSchedule.Succeeded(DateTimeOffset.Now, settings.RefreshSeconds);
        }

        private void RefreshFailed(ProviderView view, Exception error) {
            ConnectionException connectionError = error as ConnectionException;
            // Only a ConnectionException passes its RetryNotBefore; any other exception passes
            // null.
            view.RefreshSchedule.Failed(DateTimeOffset.Now, settings.RefreshSeconds, connectionError == null ? (DateTimeOffset?) null : connectionError.RetryNotBefore);
        }

        private void AddRetryStatus(ProviderView view) {
            // Skipped in demo mode, while the view is busy, and when there have been no failures.
            // The label logic matches the retry line in StatusTooltip.
            if (demo || view.Busy || view.RefreshSchedule.Failures == 0) return;
            string text = view.RefreshSchedule.NextAttempt > DateTimeOffset.Now
                ? "다음 재시도 " + view.RefreshSchedule.NextAttempt.ToLocalTime().ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                : "연결 재시도 대기";
            var status = T(text, 13, "#566369", FontWeights.Normal, new Thickness(0, 7, 0, 0));
            status.ToolTip = "연결 오류가 반복되면 조회 간격을 늘립니다. 서비스의 요청 제한 시간이 지나면 다시 확인합니다.";
            view.Body.Children.Add(status);
        }

        /// <summary>
        /// Reacts only when the network becomes available, outside demo mode and while the
        /// dispatcher is running. NetworkChange events can arrive on a worker thread, so the work
        /// is marshalled onto the UI dispatcher.
        /// </summary>
        private void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e) {
            if (!e.IsAvailable || demo || Dispatcher.HasShutdownStarted) return;
            try {
                Dispatcher.BeginInvoke((Action)(delegate {
                    // The window may have started exiting between the event and this delegate, so
                    // the check is repeated here.
                    if (exiting) return;
                    DateTimeOffset observed = DateTimeOffset.Now;
                    foreach (ProviderView candidate in new[] { codexView, elevenView, openAiView, higgsfieldView, claudeView }) {
                        // Only the five views listed here are told that the network is back, all
                        // with the same timestamp.
                        candidate.RefreshSchedule.NetworkRestored(observed);
                    }
                    // MinValue makes the next refresh due at once.
                    nextRefresh = DateTimeOffset.MinValue;
                }));
            } catch (InvalidOperationException) { }
        }

        private string CurrentServiceSelection() {
            // Without pro features the plan's active service id is returned. Otherwise the result
            // is the first id in ServiceOrder whose card exists and is visible, or "codex" when
            // none is.
            if (!ProFeaturesAvailable) return servicePlan.ActiveServiceId;
            return settings.ServiceOrder.FirstOrDefault(id => serviceCards.ContainsKey(id) && serviceCards[id].Visibility == Visibility.Visible) ?? "codex";
        }
    }
}
