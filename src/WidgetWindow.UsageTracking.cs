/*
 * Builds the alert and history settings dialog and the dialog shown when history cannot be saved.
 * It also connects provider snapshots to a usage journal and turns the journal's notices into tray
 * balloon tips. InitializeUsageTracking runs first: it picks the persistent journal, or an
 * in-memory one if opening it throws, and wires the notice timer. ObserveUsage and
 * CheckUsageResetReminders pass journal notices to QueueUsageNotices, which buffers them for
 * FlushUsageNotices to filter and show as one balloon. Failures along these paths are caught and
 * reported through usageTrackingError text instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using WinColor = System.Windows.Media.Color;

namespace UsageWidget {
    public partial class WidgetWindow : LocalizedWindow {
        /// <summary>
        /// Builds the dialog but does not show it. notificationWindow holds it only until Closed
        /// fires. Every control starts from usageJournal.Options, and nothing is written back until
        /// the save button hands all editors to SaveUsageAlertSettings.
        /// </summary>
        Window BuildNotificationSettingsDialog() {
            var dialog = CreateManagementDialog("알림 · 이력 설정", 560, 760, 430);
            notificationWindow = dialog;
            StackPanel footerPanel;
            var body = ManagementBody(dialog, "알림 · 이력", "필요한 순간만 알려드리고, 확인한 사용량을 보관합니다.", out footerPanel);
            var cancel = ManagementAction("취소", () => dialog.Close(), false);
            cancel.IsCancel = true;
            // No action is passed here because the click handler needs every editor, so it is
            // attached near the end of the method.
            var save = ManagementAction("저장", null, true);
            footerPanel.Children.Add(cancel);
            footerPanel.Children.Add(save);
            var options = usageJournal.Options;
            var low = ManagementSection(body, "잔량 알림", null);
            var lowBox = new LocalizedCheckBox { IsChecked = options.LowEnabled };
            AutomationProperties.SetName(lowBox, "잔량 부족 알림");
            ManagementRow(low, "잔량 부족 알림", "같은 부족 상태를 반복해서 알리지 않습니다.", lowBox);
            var thresholdCombo = new LocalizedComboBox { Width = 180, FontSize = 14, MinHeight = 38, IsEnabled = options.LowEnabled };
            // The saved threshold is merged into the fixed choices so a custom value stays
            // selectable. A saved 15 gives 10, 15, 20, 30. A saved 20 gives 10, 20, 30 after
            // Distinct.
            var values = new[] { 10, 20, 30, options.LowThresholdPercent }.Distinct().OrderBy(n => n);
            foreach (var value in values) thresholdCombo.Items.Add(new LocalizedComboBoxItem { Content = "잔량 " + value + "% 이하", Tag = value });
            // The saved value is always one of the items, so First finds a match. The Tag cast
            // works because each Tag holds the boxed int added above.
            thresholdCombo.SelectedItem = thresholdCombo.Items.Cast<ComboBoxItem>().First(i => (int)i.Tag == options.LowThresholdPercent);
            AutomationProperties.SetName(thresholdCombo, "잔량 부족 알림 기준");
            // These handlers react only to later changes. The starting enabled state comes from
            // options in the initializer above.
            lowBox.Checked += (s, e) => thresholdCombo.IsEnabled = true;
            lowBox.Unchecked += (s, e) => thresholdCombo.IsEnabled = false;
            ManagementRow(low, "알림 기준", "백분율이 있는 항목에 적용합니다.", thresholdCombo);
            var criticalCombo = new LocalizedComboBox { Width = 180, FontSize = 14, MinHeight = 38, IsEnabled = options.LowEnabled };
            AutomationProperties.SetName(criticalCombo, "긴급 잔량 알림 기준");
            // Reads options.CriticalThresholdPercent rather than the current critical selection.
            // Changing the low threshold therefore drops any unsaved critical pick back to the
            // saved value, or to 0 if that value is no longer offered.
            Action updateCritical = delegate {
                int threshold = (int)((ComboBoxItem)thresholdCombo.SelectedItem).Tag;
                criticalCombo.Items.Clear();
                ComboBoxItem selected = null;
                foreach (var pair in new[] { Tuple.Create(5, "잔량 5% 이하"), Tuple.Create(10, "잔량 10% 이하"), Tuple.Create(0, "잔량 소진(0%)만") }) {
                    // Critical choices at or above the low threshold are hidden. With a 10% low
                    // threshold the list is 5 and 0; with a custom saved threshold of 3, only 0
                    // remains.
                    if (pair.Item1 == 0 || pair.Item1 < threshold) {
                        var item = new LocalizedComboBoxItem { Content = pair.Item2, Tag = pair.Item1 };
                        criticalCombo.Items.Add(item);
                        if (pair.Item1 == options.CriticalThresholdPercent) selected = item;
                    }
                }
                // Falls back to the 0% entry when the saved critical value is no longer offered,
                // for example a saved 10 once the low threshold is 10, which leaves only 5 and 0.
                // The 0 entry is always added, so First cannot throw here.
                criticalCombo.SelectedItem = selected ?? criticalCombo.Items.Cast<ComboBoxItem>().First(i => (int)i.Tag == 0);
            };
            // The handler is attached first, and the direct call that follows fills the list for
            // the starting selection.
            thresholdCombo.SelectionChanged += (s, e) => updateCritical();
            updateCritical();
            lowBox.Checked += (s, e) => criticalCombo.IsEnabled = true;
            lowBox.Unchecked += (s, e) => criticalCombo.IsEnabled = false;
            ManagementRow(low, "긴급 기준", "부족 알림 이후 더 낮아지면 한 번 더 알립니다. 0% 소진 알림은 별도입니다.", criticalCombo);
            var serviceBody = new LocalizedStackPanel { Margin = new Thickness(0, 12, 0, 0) };
            // Starts expanded only when at least one service-specific threshold is already saved.
            var serviceExpander = new LocalizedExpander { Header = "서비스별 알림 기준", Content = serviceBody, IsExpanded = options.HiggsfieldCreditsThreshold != null || options.HiggsfieldApiUsdThreshold != null };
            low.Children.Add(serviceExpander);
            var creditEnabled = new LocalizedCheckBox { Content = "Higgsfield 웹 · 크레딧 기준", IsChecked = options.HiggsfieldCreditsThreshold != null };
            // Each call appends its checkbox and editor row to serviceBody, so the credit editor
            // appears above the USD editor.
            var creditThreshold = AbsoluteThresholdEditor(serviceBody, creditEnabled, options.HiggsfieldCreditsThreshold, "크레딧 이하");
            var usdEnabled = new LocalizedCheckBox { Content = "Higgsfield API · 달러 기준", IsChecked = options.HiggsfieldApiUsdThreshold != null };
            var usdThreshold = AbsoluteThresholdEditor(serviceBody, usdEnabled, options.HiggsfieldApiUsdThreshold, "USD 이하");
            // A text box is editable only while both the main low-alert box and its own checkbox
            // are checked; the service checkboxes themselves stay enabled. The call at the end of
            // the next line sets the starting state.
            Action updateAbsolute = delegate { creditThreshold.IsEnabled = lowBox.IsChecked == true && creditEnabled.IsChecked == true; usdThreshold.IsEnabled = lowBox.IsChecked == true && usdEnabled.IsChecked == true; };
            lowBox.Checked += (s, e) => updateAbsolute(); lowBox.Unchecked += (s, e) => updateAbsolute(); creditEnabled.Checked += (s, e) => updateAbsolute(); creditEnabled.Unchecked += (s, e) => updateAbsolute(); usdEnabled.Checked += (s, e) => updateAbsolute(); usdEnabled.Unchecked += (s, e) => updateAbsolute(); updateAbsolute();
            serviceBody.Children.Add(HistoryText("API 달러 잔액은 새로 저장한 수동 입력값으로만 알립니다. 자동 사용 감지는 지원하지 않습니다.", 11, "#647070", FontWeights.Normal, new Thickness(0, 0, 0, 4)));
            var reset = ManagementSection(body, "초기화 알림", null);
            var resetBox = new LocalizedCheckBox { IsChecked = options.ResetEnabled };
            AutomationProperties.SetName(resetBox, "초기화 예정 시각 알림");
            ManagementRow(reset, "초기화 예정 시각 알림", "서비스가 알려준 예정 시각이 지나면 알려드립니다. 실제 한도 충전 여부는 새로고침 후 확인하세요.", resetBox);
            reset.Children.Add(HistoryText("절전·종료 중 놓친 일정은 다시 실행할 때 한 번에 안내합니다. 이미 알고 있던 최근 30일 일정만 대상으로 합니다.", 12, "#566369", FontWeights.Normal, new Thickness(0, 0, 0, 8)));
            var history = ManagementSection(body, "사용 이력", null);
            var historyBox = new LocalizedCheckBox { IsChecked = options.HistoryEnabled };
            // Forecast alerts depend on history recording, so this box starts disabled when
            // history is off. Its checked value is kept either way.
            var forecastBox = new LocalizedCheckBox { IsChecked = options.ForecastEnabled, IsEnabled = options.HistoryEnabled };
            AutomationProperties.SetName(historyBox, "사용 이력 기록");
            ManagementRow(history, "사용 이력 기록", "최근 30일의 확인값을 이 PC에 보관합니다. 끄면 새 기록을 남기지 않습니다.", historyBox);
            AutomationProperties.SetName(forecastBox, "소진 예상 알림");
            ManagementRow(history, "소진 예상 알림", "최근 7일의 관측 추세에서 초기화 전에 소진될 것으로 예상하면 알립니다. 이력 기록이 필요합니다.", forecastBox);
            history.Children.Add(HistoryText("위험이 커지거나 회복 후 다시 부족해질 때만 재알림합니다. 소진 예상 알림 사이에는 최소 6시간 간격을 둡니다.", 11, "#647070", FontWeights.Normal, new Thickness(0, 0, 0, 8)));
            historyBox.Checked += (s, e) => forecastBox.IsEnabled = true;
            historyBox.Unchecked += (s, e) => forecastBox.IsEnabled = false;
            history.Children.Add(SmallAction("사용 이력 보기", () => OpenUsageHistory()));
            history.Children.Add(SmallAction("최근 알림 보기", () => OpenRecentUsageNotices()));
            var test = ManagementSection(body, "알림 확인", "알림은 위젯이 실행 중일 때만 작동합니다. 트레이에 숨겨도 받을 수 있으며, Windows 알림 설정·방해 금지에 따라 표시되지 않을 수 있습니다.");
            var testButton = ManagementAction("알림 테스트", null, false);
            testButton.HorizontalAlignment = HorizontalAlignment.Left;
            testButton.Margin = new Thickness(0, 0, 0, 0);
            test.Children.Add(testButton);
            // Outside demo mode the status line starts empty. The same text block later shows the
            // test result and is also passed to the save handler.
            var status = HistoryText(demo ? "미리보기 모드의 설정은 PC에 저장하지 않습니다." : "", 11, "#647070", FontWeights.Normal, new Thickness(0, 12, 0, 0));
            body.Children.Add(status);
            // The string returned by TestUsageNotification is shown directly as the status text.
            testButton.Click += (s, e) => { status.Text = TestUsageNotification(); };
            save.Click += (s, e) => SaveUsageAlertSettings(dialog, save, status, thresholdCombo, criticalCombo, lowBox, resetBox, historyBox, forecastBox, creditEnabled, creditThreshold, usdEnabled, usdThreshold);
            // Clearing the field when the dialog closes keeps a closed window from being treated
            // as open.
            dialog.Closed += (s, e) => notificationWindow = null;
            return dialog;
        }

        /// <summary>
        /// Appends the enabling checkbox and then a horizontal row holding the text box and unit
        /// label, and returns the box so its text can be read at save time. The unit string also
        /// picks the default when nothing is saved: 5 for the USD unit, 20 otherwise. The value is
        /// formatted with at most two decimals in invariant culture, so 12.5 shows as "12.5" and
        /// 3.456 as "3.46".
        /// </summary>
        TextBox AbsoluteThresholdEditor(StackPanel body, CheckBox enabled, double? value, string unit) {
            body.Children.Add(enabled);
            var panel = new LocalizedStackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(28, 0, 0, 12) };
            var box = new LocalizedTextBox { Text = (value ?? (unit == "USD 이하" ? 5 : 20)).ToString("0.##", CultureInfo.InvariantCulture), Width = 110 };
            // The accessible name is built from the checkbox content, so each editor names its own
            // service.
            AutomationProperties.SetName(box, enabled.Content + " 알림 기준");
            panel.Children.Add(box);
            panel.Children.Add(HistoryText(unit, 12, "#475256", FontWeights.Normal, new Thickness(10, 9, 0, 0)));
            body.Children.Add(panel);
            return box;
        }

        /// <summary>
        /// Only digits and a decimal point are allowed, in invariant culture, after trimming. So "
        /// 7.5 " parses, while "1,000" and "-1" fail, and null becomes empty and fails. Values from
        /// 0 to 1,000,000,000 inclusive pass. Anything else throws ArgumentException with the label
        /// prefixed, for the caller to display.
        /// </summary>
        internal static double ParseAbsoluteThreshold(string text, string label) {
            double value;
            if (!double.TryParse((text ?? "").Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) ||
                double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value > 1000000000)
                throw new ArgumentException(label + " 기준은 0부터 1,000,000,000 사이의 숫자로 입력해 주세요. 소수점은 마침표(.)를 사용합니다.");
            return value;
        }

        /// <summary>
        /// Runs modally and returns the chosen recovery, or Cancel if the window closes any other
        /// way, including the cancel button or the title bar. canRetry selects the message and
        /// whether the retry button appears. Each action sets choice before calling Close, so the
        /// value is ready when ShowDialog returns.
        /// </summary>
        UsageRecoveryChoice ShowUsageSaveRecovery(bool canRetry) {
            var choice = UsageRecoveryChoice.Cancel;
            var dialog = CreateManagementDialog("이력 저장 확인", 560, 590, 430);
            StackPanel footer;
            var body = ManagementBody(dialog, "이력을 저장하지 못했습니다", canRetry
                ? "저장 공간이나 폴더 권한을 확인해 주세요. 이전에 저장한 파일은 유지됩니다."
                : "저장 폴더를 열지 못해 이번 실행의 기록을 메모리에만 보관하고 있습니다. 종료 전에 다른 위치에 백업할 수 있습니다.", out footer);
            if (canRetry) {
                var retry = ManagementAction("저장 다시 시도", () => { choice = UsageRecoveryChoice.Retry; dialog.Close(); }, true);
                retry.HorizontalAlignment = HorizontalAlignment.Left;
                retry.Margin = new Thickness(0, 0, 0, 6);
                body.Children.Add(retry);
                body.Children.Add(ManagementDescription("문제를 해결했다면 현재 기록을 다시 저장합니다.", new Thickness(0, 0, 0, 20)));
            }
            var backup = ManagementAction("다른 위치에 백업 후 종료", () => { choice = UsageRecoveryChoice.Backup; dialog.Close(); }, false);
            backup.HorizontalAlignment = HorizontalAlignment.Left; backup.Margin = new Thickness(0, 0, 0, 6);
            body.Children.Add(backup);
            body.Children.Add(ManagementDescription("현재 이력·알림 기록·설정을 JSON 파일로 보관합니다. API 키와 계정 정보는 포함하지 않습니다.", new Thickness(0, 0, 0, 20)));
            // Asks for confirmation with No as the default. Answering No leaves the dialog open
            // and choice unchanged.
            var discard = ManagementAction("저장하지 않고 종료", () => {
                var confirm = LocalizedMessageBox.Show(dialog, "아직 저장되지 않은 이력·알림 기록·설정은 사라집니다. 기존 저장 파일은 유지됩니다. 종료할까요?", "저장하지 않고 종료", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (confirm == MessageBoxResult.Yes) { choice = UsageRecoveryChoice.Discard; dialog.Close(); }
            }, false);
            discard.HorizontalAlignment = HorizontalAlignment.Left; discard.Margin = new Thickness(0, 0, 0, 6);
            body.Children.Add(discard);
            body.Children.Add(ManagementDescription("이번 실행에서 아직 저장하지 못한 변경만 포기합니다.", new Thickness(0, 0, 0, 0)));
            var cancel = ManagementAction("종료 취소", () => dialog.Close(), false);
            cancel.IsCancel = true;
            footer.Children.Add(cancel);
            dialog.ShowDialog();
            return choice;
        }

        /// <summary>
        /// The result becomes the source part of the observation key in ObserveUsage, so each WSL
        /// distribution setting is tracked separately.
        /// </summary>
        string CodexUsageSource() {
            return UsageSourceIdentity.ForWsl("api", settings.CodexWslDistribution);
        }

        /// <summary>
        /// A WSL distribution takes precedence. Otherwise a Windows config id is prefixed with
        /// "code:", and plain "code" is used when there is neither.
        /// </summary>
        string ClaudeUsageSource() {
            if (!string.IsNullOrEmpty(settings.ClaudeWslDistribution))
                return UsageSourceIdentity.ForWsl("code", settings.ClaudeWslDistribution);
            string configSource = ClaudeUsageService.GetWindowsSourceId(settings.ClaudeWindowsConfigDirectory);
            if (!string.IsNullOrEmpty(configSource)) return "code:" + configSource;
            return "code";
        }

        /// <summary>
        /// Can run more than once. The timer Tick handler is attached only on the first call, and
        /// an existing persistent journal is reused, so PersistenceChanged is never subscribed
        /// twice.
        /// </summary>
        void InitializeUsageTracking() {
            usageTrackingMemoryFallback = false;
            usageTrackingError = "";
            if (!noticeTimerInitialized) {
                noticeTimer.Interval = TimeSpan.FromSeconds(2);
                noticeTimer.Tick += (s, e) => FlushUsageNotices();
                noticeTimerInitialized = true;
            }
            try {
                if (persistentUsageJournal == null) {
                    persistentUsageJournal = new UsageJournal(SettingsStore.DataDirectory, demo, true);
                    persistentUsageJournal.PersistenceChanged += UsagePersistenceChanged;
                }
                usageJournal = persistentUsageJournal;
                usageTrackingError = usageJournal.LastSaveError ?? "";
            }
            catch {
                // The fallback journal is not stored in persistentUsageJournal.
                // FlushUsageTrackingAsync therefore has nothing to flush, and a later call tries
                // the persistent journal again.
                usageJournal = new UsageJournal(null, true);
                usageTrackingMemoryFallback = true;
                usageTrackingError = "이력 저장 폴더를 열지 못했습니다. 이번 실행의 기록만 표시합니다. 폴더 권한을 확인한 뒤 다시 실행해 주세요.";
            }
        }

        /// <summary>
        /// Work is moved onto the Dispatcher, and the conditions are checked again inside because
        /// exit or a journal swap can happen before it runs. Events from a journal other than the
        /// current usageJournal are ignored.
        /// </summary>
        void UsagePersistenceChanged(object sender, EventArgs args) {
            if (exiting || Dispatcher.HasShutdownStarted) return;
            Dispatcher.BeginInvoke(new Action(() => {
                if (exiting || !ProFeaturesAvailable || !ReferenceEquals(sender, usageJournal)) return;
                // In memory-fallback mode the folder error message set at startup is kept rather
                // than overwritten.
                if (!usageTrackingMemoryFallback) usageTrackingError = usageJournal.LastSaveError ?? "";
                UpdateFooter();
            }));
        }

        /// <summary>
        /// Returns a completed task when no persistent journal exists, so callers can always await
        /// the result.
        /// </summary>
        Task FlushUsageTrackingAsync() {
            return persistentUsageJournal != null ? persistentUsageJournal.FlushAsync() : Task.FromResult(0);
        }

        /// <summary>
        /// Records only successful snapshots of active services, with no error text, while pro
        /// features are available.
        /// </summary>
        void ObserveUsage(ProviderView view, string source) {
            if (!ProFeaturesAvailable || !IsServiceActive(view.Id) || exiting || usageJournal == null || view.Snapshot == null || view.LastSuccess == null || !string.IsNullOrEmpty(view.Error)) return;
            DateTimeOffset now = DateTimeOffset.Now;
            // LastSuccess must lie between five minutes before now and one minute after it. Stale
            // or future-dated fetches are skipped.
            if (view.LastSuccess.Value > now.AddMinutes(1) || view.LastSuccess.Value < now.AddMinutes(-5)) return;
            string key = view.Id + "|" + source;
            DateTimeOffset fetchedAt;
            // The key combines service id and source. A fetch no newer than the last one recorded
            // for that key is skipped, so repeated calls for the same fetch are recorded once.
            if (usageObservedAt.TryGetValue(key, out fetchedAt) && fetchedAt >= view.LastSuccess.Value) return;
            try {
                var notices = usageJournal.Observe(view.Id, view.Snapshot, view.LastSuccess.Value, source, now);
                QueueUsageNotices(notices);
                // The timestamp is stored only after Observe and queueing succeed. If either
                // throws, the same fetch is attempted again on the next call.
                usageObservedAt[key] = view.LastSuccess.Value;
                if (!usageTrackingMemoryFallback) usageTrackingError = usageJournal.LastSaveError ?? "";
                RefreshUsageHistoryIfOpen();
            } catch { usageTrackingError = "사용 이력을 저장하지 못했습니다. 저장 공간과 폴더 쓰기 권한을 확인해 주세요."; }
        }

        void ForgetUsageService(string id) {
            ForgetUsageServiceCore(id, false);
        }

        void ForgetAutomaticUsageService(string id) {
            ForgetUsageServiceCore(id, true);
        }

        /// <summary>
        /// Buffered notices and observation keys are always cleared first. The key prefix includes
        /// the "|" separator and is matched case-insensitively, so clearing "a" does not touch keys
        /// of a service named "ab". preserveManual selects whether the journal removes only
        /// automatic data or all of the service's data.
        /// </summary>
        void ForgetUsageServiceCore(string id, bool preserveManual) {
            if (exiting) return;
            pendingUsageNotices.RemoveAll(notice => notice.ServiceId == id);
            foreach (string key in usageObservedAt.Keys.Where(key => key.StartsWith(id + "|", StringComparison.OrdinalIgnoreCase)).ToList()) usageObservedAt.Remove(key);
            // With pro features off, a removal limited to automatic data leaves the journal
            // untouched.
            if (preserveManual && !ProFeaturesAvailable)
                return;
            try {
                // Without pro features usageJournal is not used; the persistent journal is used
                // instead. If none is open and a journal file exists outside demo mode, the file
                // is opened just to remove this service's data.
                var journal = ProFeaturesAvailable ? usageJournal : persistentUsageJournal;
                if (journal == null && !demo && File.Exists(Path.Combine(SettingsStore.DataDirectory, "usage-journal.json"))) {
                    persistentUsageJournal = new UsageJournal(SettingsStore.DataDirectory, false, true);
                    persistentUsageJournal.PersistenceChanged += UsagePersistenceChanged;
                    journal = persistentUsageJournal;
                }
                if (journal != null) {
                    if (preserveManual) journal.ForgetAutomaticService(id);
                    else journal.ForgetService(id);
                }
                CloseUsageAnalysisPopups();
            } catch { usageTrackingError = "연결 변경 후 알림 상태를 저장하지 못했습니다. 위젯을 다시 실행해 주세요."; }
            // Runs after both success and failure, so the dashboard reflects the removed service
            // either way.
            RefreshDashboardIfOpen();
        }

        /// <summary>
        /// Only active service ids are passed to the journal. The history view is refreshed only
        /// when notices were produced.
        /// </summary>
        void CheckUsageResetReminders() {
            if (!ProFeaturesAvailable || demo || exiting || usageJournal == null) return;
            try {
                var notices = usageJournal.CheckResetReminders(DateTimeOffset.Now, ActiveServiceIds());
                QueueUsageNotices(notices);
                if (notices.Count > 0) RefreshUsageHistoryIfOpen();
            } catch { usageTrackingError = "알림 상태를 저장하지 못했습니다. 저장 공간과 폴더 쓰기 권한을 확인해 주세요."; }
        }

        /// <summary>
        /// Notices for inactive services are dropped. The buffer holds at most 100; later notices
        /// are discarded until the next flush. The timer is started only if idle, so a burst shows
        /// as one balloon about two seconds after the first notice.
        /// </summary>
        void QueueUsageNotices(IEnumerable<UsageNotice> notices) {
            if (!ProFeaturesAvailable || demo || exiting) return;
            var active = new HashSet<string>(ActiveServiceIds());
            foreach (var notice in notices) {
                if (active.Contains(notice.ServiceId) && pendingUsageNotices.Count < 100) pendingUsageNotices.Add(notice);
            }
            if (pendingUsageNotices.Count > 0 && !noticeTimer.IsEnabled) noticeTimer.Start();
        }

        void FlushUsageNotices() {
            // Stopping the timer makes each batch fire once. The buffer is cleared before the
            // early returns below, so notices are dropped rather than kept when the tray is
            // missing or demo mode is on.
            noticeTimer.Stop();
            var active = new HashSet<string>(ActiveServiceIds());
            var notices = pendingUsageNotices.Where(n => active.Contains(n.ServiceId)).ToList(); pendingUsageNotices.Clear();
            if (!ProFeaturesAvailable || exiting || demo || tray == null || notices.Count == 0) return;
            var options = usageJournal.Options;
            // Filtering against the current options at flush time means a kind switched off after
            // queueing is not shown.
            notices = notices.Where(notice => UsageNoticeEnabled(notice, options)).ToList();
            if (notices.Count == 0) return;
            // A batch made only of late-reset notices gets the missed-reset title. A single notice
            // uses its service name and kind title. Otherwise the title shows the count, so three
            // mixed notices read as three alerts.
            string title = notices.All(n => n.Kind == "reset-late")
                ? "Evvatra · 놓친 초기화 안내"
                : notices.Count == 1 ? UsageServiceName(notices[0].ServiceId) + " · " + UsageNoticeTitle(notices[0].Kind)
                : "Evvatra · 잔여량 알림 " + notices.Count + "개";
            string message = UsageNoticeSummary(notices);
            title = L.Text(title); message = L.Text(message);
            // Messages over 230 characters keep 227 characters plus one ellipsis character, for
            // 228 in total.
            if (message.Length > 230) message = message.Substring(0, 227) + "…";
            // The warning icon is used when any notice in the batch is a warning kind.
            try { tray.ShowBalloonTip(8000, title, message, notices.Any(n => UsageNoticeWarning(n.Kind)) ? Forms.ToolTipIcon.Warning : Forms.ToolTipIcon.Info); }
            catch { usageTrackingError = "Windows 알림을 표시하지 못했습니다. 위젯의 사용 이력에서 현재 기록을 확인해 주세요."; }
        }

        /// <summary>
        /// Null input or an unknown kind returns false, so such notices are never shown. Critical
        /// notices also need a nonzero critical threshold, and forecasts also need history
        /// recording.
        /// </summary>
        internal static bool UsageNoticeEnabled(UsageNotice notice, UsageTrackingOptions options) {
            if (notice == null || options == null) return false;
            switch (notice.Kind) {
                case "low": case "empty": return options.LowEnabled;
                case "critical": return options.LowEnabled && options.CriticalThresholdPercent > 0;
                case "forecast": return options.ForecastEnabled && options.HistoryEnabled;
                case "reset": case "reset-late": case "reset-confirmed": return options.ResetEnabled;
                default: return false;
            }
        }

        /// <summary>
        /// Only low, critical, empty and forecast count as warnings; the reset kinds get the info
        /// icon.
        /// </summary>
        internal static bool UsageNoticeWarning(string kind) {
            return kind == "low" || kind == "critical" || kind == "empty" || kind == "forecast";
        }

        /// <summary>
        /// Unknown kinds fall back to a generic alert title.
        /// </summary>
        internal static string UsageNoticeTitle(string kind) {
            switch (kind) { case "low": return "잔량 부족"; case "critical": return "잔량 매우 부족"; case "empty": return "잔량 소진"; case "forecast": return "초기화 전 소진 예상"; case "reset-late": return "늦게 확인한 초기화 일정"; case "reset-confirmed": return "초기화 확인"; case "reset": return "초기화 예정 시각"; default: return "잔여량 알림"; }
        }

    }
}
