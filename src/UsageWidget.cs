/*
 * Saves usage-alert settings from a dialog, makes sure usage history is saved before exit, matches
 * notices to services, lists the active services, and wires handlers for a plan label and a
 * refresh popup. Saving alert settings validates the thresholds, stores the options and flushes
 * the journal before it closes the dialog. The exit check loops until history is flushed or backed
 * up, or the user discards or cancels. The two wiring methods subscribe to window-level events and
 * remove those subscriptions when their control unloads or closes, or when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace UsageWidget
{
    public partial class WidgetWindow : LocalizedWindow
    {
        /// <summary>
        /// Answer from the save-recovery prompt. ConfirmUsageHistorySavedAsync returns false for
        /// Cancel and true for Discard, loops again for Retry, and opens a file picker for Backup.
        /// </summary>
        private enum UsageRecoveryChoice
        {
            Cancel = 0,
            Retry = 1,
            Backup = 2,
            Discard = 3,
        }

        /// <summary>
        /// These handlers are async void so they fit RoutedEventHandler, and nothing here catches
        /// exceptions from the awaited task.
        /// </summary>
        async void Install(object sender, RoutedEventArgs e) => await ApplyPreparedUpdateAsync(true);

        async void CheckForUpdate(object sender, RoutedEventArgs e) => await CheckForUpdateAsync(true);

        /// <summary>
        /// The save button stays disabled across the await, so a second click cannot start an
        /// overlapping save. The finally block enables it again even after Close.
        /// </summary>
        async void SaveUsageAlertSettings(Window dialog, Button save, TextBlock status, ComboBox threshold, ComboBox critical, CheckBox low, CheckBox reset, CheckBox history, CheckBox forecast, CheckBox creditEnabled, TextBox creditThreshold, CheckBox usdEnabled, TextBox usdThreshold)
        {
            save.IsEnabled = false;
            try
            {
                // Each Tag must hold a boxed int. If nothing is selected or the Tag has another
                // type, the cast throws and the generic catch handles it.
                int lowPercent = (int)((ComboBoxItem)threshold.SelectedItem).Tag;
                int criticalPercent = (int)((ComboBoxItem)critical.SelectedItem).Tag;
                // This runs before any option is built, so a rejected pair leaves stored settings
                // unchanged.
                ValidateUsageAlertThresholds(lowPercent, criticalPercent);
                UsageTrackingOptions options = new UsageTrackingOptions();
                options.LowEnabled = low.IsChecked == true;
                options.ResetEnabled = reset.IsChecked == true;
                options.HistoryEnabled = history.IsChecked == true;
                options.ForecastEnabled = forecast.IsChecked == true;
                options.LowThresholdPercent = lowPercent;
                options.CriticalThresholdPercent = criticalPercent;
                // An unchecked box stores null, so the text is parsed only when that threshold is
                // enabled.
                options.HiggsfieldCreditsThreshold = creditEnabled.IsChecked == true ? (double?)ParseAbsoluteThreshold(creditThreshold.Text, "웹 크레딧") : null;
                options.HiggsfieldApiUsdThreshold = usdEnabled.IsChecked == true ? (double?)ParseAbsoluteThreshold(usdThreshold.Text, "API USD") : null;
                SaveUsageOptions(options);
                await usageJournal.FlushAsync();
                RefreshUsageHistoryIfOpen();
                dialog.Close();
            }
            catch (ArgumentException ex)
            {
                // An ArgumentException message is shown as it is, and the dialog stays open for
                // correction.
                status.Text = ex.Message;
                status.BringIntoView();
            }
            catch
            {
                // Any other failure, including a failed flush, shows a fixed message. The options
                // may already be saved, because SaveUsageOptions runs before the flush.
                status.Text = "설정을 저장하지 못했습니다. 저장 폴더의 쓰기 권한을 확인하고 다시 시도해 주세요.";
                status.BringIntoView();
            }
            finally { save.IsEnabled = true; }
        }

        /// <summary>
        /// Returns true when it is fine to continue (history flushed, backed up or discarded) and
        /// false when the user cancels.
        /// </summary>
        async Task<bool> ConfirmUsageHistorySavedAsync()
        {
            while (true)
            {
                // memoryOnly means tracking fell back to memory and there is history or notices to
                // lose. In that case the flush is skipped and the user is asked straight away.
                bool memoryOnly = usageTrackingMemoryFallback && usageJournal != null && (usageJournal.GetHistory().Count > 0 || usageJournal.GetRecentNotices().Count > 0);
                if (!memoryOnly)
                {
                    try
                    {
                        // A failed flush is swallowed, so control falls through to the recovery
                        // prompt.
                        await FlushUsageTrackingAsync();
                        return true;
                    }
                    catch
                    {
                    }
                }

                UsageRecoveryChoice choice = ShowUsageSaveRecovery(!memoryOnly);
                if (choice == UsageRecoveryChoice.Cancel) return false;
                if (choice == UsageRecoveryChoice.Discard) return true;
                if (choice == UsageRecoveryChoice.Retry) continue;

                SaveFileDialog save = new SaveFileDialog();
                save.Title = L.Text("종료 전 이력 백업");
                save.Filter = L.Text("이력 백업 (*.json)|*.json");
                save.DefaultExt = ".json";
                save.AddExtension = true;
                save.OverwritePrompt = true;
                save.FileName = "Evvatra-History-Backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json";
                // Cancelling the picker returns to the prompt rather than exiting.
                if (save.ShowDialog(this) != true) continue;

                try
                {
                    string journalPath = Path.Combine(SettingsStore.DataDirectory, "usage-journal.json");
                    // Full paths are compared without case, so a path that resolves to the live
                    // journal file is refused.
                    if (string.Equals(Path.GetFullPath(save.FileName), Path.GetFullPath(journalPath), StringComparison.OrdinalIgnoreCase))
                        throw new IOException("기존 이력 파일과 다른 위치를 선택해 주세요.");
                    // In memory-only mode the in-memory journal holds the data. Otherwise the
                    // persistent journal is used, or usageJournal when it is null.
                    UsageJournal journal = memoryOnly ? usageJournal : (persistentUsageJournal ?? usageJournal);
                    await Task.Run(() => journal.WriteRecoveryBackup(save.FileName));
                    return true;
                }
                catch
                {
                    // Any write failure, including the same-path IOException, shows this warning
                    // and loops back to the prompt.
                    LocalizedMessageBox.Show(this, "백업을 저장하지 못했습니다. 다른 저장 위치를 선택하거나 기존 파일의 사용 여부를 확인해 주세요.", "Evvatra", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// With preserveManual, notices whose Source is "manual" are left out. Otherwise every
        /// notice with the id matches.
        /// </summary>
        static bool IsServiceNotice(UsageNotice item, string id, bool preserveManual)
        {
            return item.ServiceId == id && (!preserveManual || item.Source != "manual");
        }

        static bool IsServiceNoticeKey(string key, string id, bool preserveManual)
        {
            // Keys take the form id|source. For example, "codex" matches "codex|api", but not
            // "codex|manual" when preserveManual is set. The bar in the prefix keeps "codex" from
            // matching "codex2|x".
            return key.StartsWith(id + "|", StringComparison.Ordinal) && (!preserveManual || key != id + "|manual");
        }

        /// <summary>
        /// Lazily yields ids in a fixed order, and nothing at all when Pro features are
        /// unavailable. Each service must be active and also meet its own condition, such as a key,
        /// manual usage data or a connected session.
        /// </summary>
        IEnumerable<string> ActiveServiceIds()
        {
            if (!ProFeaturesAvailable) yield break;
            if (IsServiceActive("codex") && !loginPending) yield return "codex";
            if (IsServiceActive("eleven") && !string.IsNullOrWhiteSpace(secret)) yield return "eleven";
            if (IsServiceActive("openai") && IsExtraShown("openai") && !string.IsNullOrWhiteSpace(openAiKey)) yield return "openai";
            if (IsServiceActive("claude") && IsExtraShown("claude") && (claudeConfigured || HasManualUsage(extras.ClaudeManual))) yield return "claude";
            if (IsServiceActive("gemini") && IsExtraShown("gemini") && HasManualUsage(extras.GeminiManual)) yield return "gemini";
            if (IsServiceActive("cursor") && IsExtraShown("cursor") && HasManualUsage(extras.CursorManual)) yield return "cursor";
            if (IsServiceActive("higgsfield") && higgsfieldSettings.WebConnected) yield return "higgsfield";
            if (IsServiceActive("higgsfield-api") && IsExtraReady("higgsfield-api")) yield return "higgsfield-api";
        }

        void TrackPlanLabel(TextBlock label)
        {
            // listening stops a Loaded that fires more than once from subscribing twice.
            // unsubscribe is shared by Unloaded and the window's Closed event.
            bool listening = false;
            EventHandler themeChanged = delegate(object s, EventArgs e) { UpdatePlanLabel(label); };
            EventHandler ownerClosed = null;
            Action unsubscribe = delegate()
            {
                if (listening)
                {
                    WidgetPalette.Changed -= themeChanged;
                    listening = false;
                }
                if (ownerClosed != null) Closed -= ownerClosed;
            };
            ownerClosed = delegate(object s, EventArgs e) { unsubscribe(); };
            label.Loaded += delegate(object s, RoutedEventArgs e)
            {
                if (!listening)
                {
                    WidgetPalette.Changed += themeChanged;
                    Closed += ownerClosed;
                    listening = true;
                }
                UpdatePlanLabel(label);
            };
            label.Unloaded += delegate(object s, RoutedEventArgs e) { unsubscribe(); };
        }

        /// <summary>
        /// Refresh closes the popup and refreshes unless in demo mode. Escape closes it and returns
        /// focus to the anchor. Opening the popup focuses the refresh button.
        /// </summary>
        void WireRefreshDetailsPopup(Popup popup, Button anchor, LocalizedButton refresh)
        {
            EventHandler closed = null;
            refresh.Click += async delegate(object s, RoutedEventArgs e)
            {
                popup.IsOpen = false;
                if (!demo) await RefreshAsync();
            };
            popup.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.Key == Key.Escape)
                {
                    popup.IsOpen = false;
                    anchor.Focus();
                    e.Handled = true;
                }
            };
            popup.Opened += delegate(object s, EventArgs e) { refresh.Focus(); };
            // Closing the window closes the popup, and the handler detaches itself.
            closed = delegate(object s, EventArgs e)
            {
                popup.IsOpen = false;
                Closed -= closed;
            };
            Closed += closed;
            // The window handler is also detached here. refreshDetailsPopup is cleared only if it
            // still refers to this popup, so a newer popup is kept.
            popup.Closed += delegate(object s, EventArgs e)
            {
                Closed -= closed;
                if (ReferenceEquals(refreshDetailsPopup, popup)) refreshDetailsPopup = null;
            };
        }
    }
}
