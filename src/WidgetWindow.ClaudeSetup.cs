/*
 * Drives the Claude Code connection panel of the services dialog and the show/hide toggle for
 * extras. Each action handler checks canStart, reserves the "claude" service connection and marks
 * the panel busy. It then awaits ClaudeUsageService work and calls ThrowIfServiceConnectionChanged
 * between awaits, so shared owner state is only touched while the reservation still holds. The
 * reservation is disposed and busy cleared in finally. Update rebuilds enabled states and the
 * feedback text from the selected distribution, config directory and existing-status-line
 * checkbox, and every successful action ends by calling it. In demo mode no real Claude settings
 * are read or written.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace UsageWidget {
    public partial class WidgetWindow : LocalizedWindow {
        private sealed partial class ServicesDialogState {
            internal sealed partial class ExtraToggle {
                /// <summary>
                /// The previous value is captured before the change so that the catch can restore
                /// both the owner's state and the checkbox if saving or the refresh below throws.
                /// </summary>
                public async void ShownClicked(object s, RoutedEventArgs e) {
                    var previous = state.owner.IsExtraShown(selection.id);
                    state.owner.SetExtraShown(selection.id, shown.IsChecked == true);

                    try {
                        if (!state.owner.demo) {
                            ExtraSettingsStore.Save(state.owner.extras);
                        }

                        // The old error text is cleared only after the save has succeeded.
                        toggleError.Text = "";

                        state.owner.RefreshLocalExtras();

                        // Only turning "openai" on outside demo mode starts a full refresh.
                        // Turning it off, or toggling any other id, just refreshes local extras. A
                        // failed refresh still rolls the toggle back, even though Save already
                        // ran.
                        if (selection.id == "openai" && state.owner.IsExtraShown(selection.id) && !state.owner.demo) {
                            await state.owner.RefreshAsync();
                        }
                    } catch {
                        state.owner.SetExtraShown(selection.id, previous);
                        shown.IsChecked = previous;
                        toggleError.Text = "표시 설정을 저장하지 못했습니다.";
                    }
                }
            }
        }

        private sealed partial class ClaudeSetup {
            public ConnectionEnvironmentPicker environment;

            public LocalizedButton connect;

            public LocalizedButton check;

            public LocalizedButton disconnect;

            public ConnectionFeedback feedback;

            /// <summary>
            /// Passed unchanged to every ClaudeUsageService call and to IsClaudeConfigured.
            /// </summary>
            public string exe;

            public LocalizedTextBox configDirectory;

            public Button browseDirectory;

            public LocalizedCheckBox existing;

            public Button copyCommand;

            /// <summary>
            /// The handlers below call through these three delegates rather than calling the
            /// methods directly.
            /// </summary>
            public Action update;

            public Action<bool> busy;

            public Func<bool> canStart;

            /// <summary>
            /// Source of the shared flags used here: demo, exiting, claudeConnectionBusy, settings
            /// and claudeConfigured.
            /// </summary>
            public WidgetWindow owner;

            /// <summary>
            /// The delegate fields run this panel's own methods.
            /// </summary>
            public ClaudeSetup() {
                update = Update;
                busy = SetBusy;
                canStart = CanStart;
            }

            public void BrowseConfigDirectory() {
                // The WinForms folder dialog is disposed by the using block. The text box changes
                // only when the user confirms with OK.
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog()) {
                    dialog.ShowNewFolderButton = false;

                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                        configDirectory.Text = dialog.SelectedPath;
                    }
                }
            }

            /// <summary>
            /// No connection is reserved here. The method returns silently in demo mode or while
            /// another Claude action is busy.
            /// </summary>
            public async void CopyReceiveCommand() {
                if (owner.demo || owner.claudeConnectionBusy) {
                    return;
                }

                try {
                    var command = await ClaudeUsageService.GetStatusLineCommandAsync(exe, environment.Distribution, configDirectory.Text.Trim());

                    // The window may have started closing during the await, so neither the
                    // clipboard nor the feedback is touched then.
                    if (owner.exiting) {
                        return;
                    }

                    System.Windows.Clipboard.SetText(command);
                    owner.Feedback(feedback, "수신 명령을 복사했습니다", "기존 스크립트에서 같은 JSON 입력을 이 명령에 전달하면 응답 수신도 함께 사용할 수 있습니다.", false);
                } catch (Exception error) {
                    // Any failure, including one from the clipboard call, is reported through
                    // FeedbackIssue unless the window is exiting.
                    if (!owner.exiting) {
                        owner.FeedbackIssue(feedback, "claude", error);
                    }
                }
            }

            public void Update() {
                // While busy, the method returns early so it does not overwrite the disabled
                // states that SetBusy applied.
                if (owner.claudeConnectionBusy) {
                    return;
                }

                // The directory can only be edited when no distribution is selected. An empty
                // distribution means the Windows-side setup, as in ConnectStatusLine.
                configDirectory.IsEnabled = browseDirectory.IsEnabled = environment.Distribution.Length == 0;
                // Connect stays disabled while the existing status line is chosen.
                connect.IsEnabled = existing.IsChecked != true;

                if (owner.demo) {
                    owner.Feedback(feedback, "미리보기", "실제 Claude 설정을 읽거나 변경하지 않습니다.", false);

                    return;
                }

                if (!owner.RequireServiceConnection("claude", feedback)) {
                    return;
                }

                var distribution = environment.Distribution;
                var directory = configDirectory.Text.Trim();
                var useExisting = existing.IsChecked == true;
                var configured = WidgetWindow.IsClaudeConfigured(exe, distribution, directory, useExisting);

                // claudeConfigured is only changed when the panel shows the saved target with the
                // saved existing flag. Previewing another environment therefore leaves the
                // widget's state alone.
                if (owner.IsSavedClaudeTarget(distribution, directory) && useExisting == owner.settings.ClaudeUseExistingStatusLine) {
                    owner.claudeConfigured = configured;
                }

                var status = ClaudeUsageService.StatusLineStatus(exe, distribution, directory);
                // The button switches to the repair label when the status text contains the
                // restore marker.
                connect.Content = status.Contains("복구") ? "Claude Code 연결 복구" : "Claude Code 연결";

                if (!configured) {
                    // The restore marker is checked first, then the existing-status-line marker.
                    // Otherwise the raw status text is shown with a prompt to connect.
                    if (status.Contains("복구")) {
                        owner.Feedback(feedback, "위젯 위치가 변경되었습니다", "이전 위젯 연결을 찾았습니다. ‘Claude Code 연결 복구’를 누르면 현재 위치로 연결하고 이전 설정을 백업합니다.", false);
                    } else if (status.Contains("기존")) {
                        owner.Feedback(feedback, "기존 상태 표시줄 사용 중", "고급 연결에서 수신 명령을 기존 스크립트에 연결하고 ‘기존 상태 표시줄에서 수신’을 선택하세요. 수동 기록도 사용할 수 있습니다.", false);
                    } else {
                        owner.Feedback(feedback, "연결 전", status + "\n위의 연결 버튼을 누르면 사용량 수신을 설정합니다.", false);
                    }

                    return;
                }

                try {
                    var latest = ClaudeUsageService.ReadLatest(distribution, directory);
                    // A direct query goes stale after 10 minutes and a status-line receipt after
                    // 30. For example, data observed 12 minutes ago is stale if it came from a
                    // direct query but fresh if it was received. Expired windows force stale
                    // either way.
                    var stale = latest.HasExpiredWindows || DateTimeOffset.Now - latest.ObservedAt > TimeSpan.FromMinutes(latest.IsDirectQuery ? 10 : 30);
                    // Unsaved means the chosen target or existing flag differs from what settings
                    // hold.
                    var unsaved = !owner.IsSavedClaudeTarget(distribution, directory) || useExisting != owner.settings.ClaudeUseExistingStatusLine;

                    // The title is picked by priority: stale, then no quota data, then unsaved,
                    // then direct query, then received. The body shows a local "MM/dd HH:mm"
                    // timestamp plus a hint when the data is stale or has quota, and
                    // ClaudeQuotaUnavailable otherwise.
                    owner.Feedback(feedback,
                        stale ? "이전 값 · 새로고침 필요" : !latest.HasQuotaData ? "수신됨 · 한도 미제공" : unsaved ? "잔여량 조회 후 연결을 저장하세요" : latest.IsDirectQuery ? "잔여량 조회 완료" : "사용량 수신 완료",
                        (stale || latest.HasQuotaData ? (latest.IsDirectQuery ? "마지막 확인 " : "마지막 수신 ") + latest.ObservedAt.ToLocalTime().ToString("MM/dd HH:mm") +
                            (stale ? "\n‘잔여량 조회’로 현재 한도를 확인하세요." : unsaved ? "\n‘잔여량 조회’를 누르면 선택한 환경을 저장합니다." : latest.IsDirectQuery ? "\n새로고침으로 대화 없이 잔여량을 갱신합니다." : "\n기존 응답 수신도 유지하며 새로고침으로 직접 조회할 수 있습니다.") : ClaudeQuotaUnavailable), stale);
                } catch (ConnectionException error) {
                    owner.FeedbackIssue(feedback, "claude", error);
                } catch {
                    owner.Feedback(feedback, "연결 설정됨 · 조회 대기", "‘잔여량 조회’로 대화 없이 현재 한도를 확인하세요. Claude Code 2.1.304 이상과 구독 로그인이 필요합니다.", false);
                }
            }

            public void SetBusy(bool value) {
                // The flag is set first, because Update and CanStart read it from the owner.
                owner.claudeConnectionBusy = value;
                environment.SetEnabled(!value);
                // Even after busy clears, Connect stays disabled while the existing checkbox is
                // checked, and the directory stays locked while a distribution is chosen, matching
                // Update.
                connect.IsEnabled = !value && existing.IsChecked != true;
                check.IsEnabled = disconnect.IsEnabled = existing.IsEnabled = copyCommand.IsEnabled = !value;
                configDirectory.IsEnabled = browseDirectory.IsEnabled = !value && environment.Distribution.Length == 0;
            }

            public bool CanStart() {
                if (!owner.RequireServiceConnection("claude", feedback)) {
                    return false;
                }

                // A busy panel or a pending service connection both block a new action, with an
                // explanatory message.
                if (owner.claudeConnectionBusy || owner.IsServiceConnectionPending("claude")) {
                    owner.Feedback(feedback, "조회 진행 중", "조회 또는 로그인을 마친 뒤 전환해 주세요.", false);
                    return false;
                }

                return true;
            }

            public void OnConfigDirectoryChanged(object s, TextChangedEventArgs e) {
                // Updates are skipped while busy, so edits made during an action are not evaluated
                // until it ends.
                update();
            }

            public void OnExistingChecked(object s, RoutedEventArgs e) {
                update();
            }

            public void OnExistingUnchecked(object s, RoutedEventArgs e) {
                update();
            }

            public async void ConnectStatusLine(object s, RoutedEventArgs e) {
                if (!canStart()) {
                    return;
                }

                if (owner.demo) {
                    update();
                    return;
                }

                // The target is captured before any await, so later UI edits cannot change the
                // in-flight connection.
                var distribution = environment.Distribution;
                var directory = configDirectory.Text.Trim();
                IDisposable reservation;

                // If no reservation is granted, the method returns before marking the panel busy,
                // so there is nothing to undo.
                if (!owner.TryReserveServiceConnection("claude", out reservation)) {
                    return;
                }

                busy(true);
                owner.Feedback(feedback, "연결 확인 중…", "선택한 환경의 Claude Code 연결을 설정합니다.", false);

                try {
                    await owner.WaitForServiceRefreshAsync("claude", owner.ServiceConnectionsToken);
                    owner.ThrowIfServiceConnectionChanged("claude", reservation);

                    // Windows bridge verification runs only when no distribution is selected.
                    if (string.IsNullOrEmpty(distribution)) {
                        await ClaudeUsageService.VerifyWindowsBridgeAsync(exe, directory, owner.ServiceConnectionsToken);
                    }

                    owner.ThrowIfServiceConnectionChanged("claude", reservation);
                    await ClaudeUsageService.InstallStatusLineAsync(exe, distribution, directory);

                    // When exiting, the method returns without feedback. The finally block still
                    // disposes the reservation and clears busy.
                    if (owner.exiting) {
                        return;
                    }

                    owner.ThrowIfServiceConnectionChanged("claude", reservation);
                    // The environment is always saved with the existing-status-line flag false.
                    // Connect is disabled while that box is checked.
                    owner.SaveClaudeEnvironment(distribution, directory, false);
                    owner.ForgetUsageService("claude");
                    // The text is replaced with the directory value now stored in settings.
                    configDirectory.Text = owner.settings.ClaudeWindowsConfigDirectory;
                    owner.claudeConfigured = true;
                    owner.RefreshLocalExtras();
                    // Busy is cleared before update, because Update returns early while busy.
                    // Clearing it again in finally has no further effect.
                    busy(false);
                    update();
                } catch (Exception error) {
                    if (!owner.exiting) {
                        owner.FeedbackIssue(feedback, "claude", error);
                    }
                } finally {
                    reservation.Dispose();
                    busy(false);
                }
            }

            public async void CheckUsage(object s, RoutedEventArgs e) {
                if (!canStart()) {
                    return;
                }

                if (owner.demo) {
                    update();
                    return;
                }

                var distribution = environment.Distribution;
                var directory = configDirectory.Text.Trim();
                var useExisting = existing.IsChecked == true;
                IDisposable reservation;

                if (!owner.TryReserveServiceConnection("claude", out reservation)) {
                    return;
                }

                busy(true);
                owner.Feedback(feedback, "잔여량 조회 중…", "질문을 보내지 않고 Claude 구독 한도를 확인합니다.", false);

                try {
                    await owner.WaitForServiceRefreshAsync("claude", owner.ServiceConnectionsToken);
                    owner.ThrowIfServiceConnectionChanged("claude", reservation);
                    // After the refresh, configuration is checked again. If the target is not
                    // configured, Update shows the unconfigured message and nothing is saved.
                    await ClaudeUsageService.RefreshStatusLineAsync(exe, distribution, directory);

                    if (owner.exiting) {
                        return;
                    }

                    owner.ThrowIfServiceConnectionChanged("claude", reservation);

                    if (!WidgetWindow.IsClaudeConfigured(exe, distribution, directory, useExisting)) {
                        busy(false);
                        update();
                        return;
                    }

                    var result = await owner.claudeQuota.ReadAsync(distribution, directory, owner.ServiceConnectionsToken);
                    owner.ThrowIfServiceConnectionChanged("claude", reservation);
                    // The environment is saved only after the quota read succeeds and the
                    // reservation still holds.
                    owner.SaveClaudeEnvironment(distribution, directory, useExisting);

                    // Windows sources are keyed by config directory, and WSL sources by
                    // distribution.
                    var sourceId = string.IsNullOrEmpty(distribution) ? ClaudeUsageService.GetWindowsSourceId(directory) : ClaudeUsageService.GetSourceId(distribution);

                    // A false result becomes an InvalidOperationException. The general catch below
                    // shows it as a waiting message.
                    if (!ClaudeUsageService.CaptureJson(result.QuotaJson, result.ObservedAt, sourceId, result.AccountFingerprint)) {
                        throw new InvalidOperationException("Claude 사용량 기록이 사용 중입니다. 잠시 후 다시 조회해 주세요.");
                    }

                    // Earlier query errors are cleared so the Claude view shows this success.
                    owner.claudeQueryError = null;
                    owner.claudeQueryRejectsReceipt = false;
                    owner.RefreshSucceeded(owner.claudeView);
                    owner.ForgetUsageService("claude");
                    configDirectory.Text = owner.settings.ClaudeWindowsConfigDirectory;
                    owner.claudeConfigured = true;

                    // The Claude service is auto-selected only when at least one row reports a
                    // remaining percentage and Claude is not already active.
                    if (result.HasQuotaData && result.Snapshot.Rows.Any(row => row.RemainingPercent.HasValue) && !owner.IsServiceActive("claude")) {
                        owner.CommitVerifiedServiceSelection("claude");
                    }

                    owner.RefreshLocalExtras();
                    busy(false);
                    update();
                } catch (ConnectionException error) {
                    if (!owner.exiting) {
                        owner.FeedbackIssue(feedback, "claude", error);
                    }
                } catch (Exception error) {
                    // Errors other than ConnectionException get a friendly message saying the
                    // current service selection was kept.
                    if (!owner.exiting) {
                        owner.Feedback(feedback, "사용량 수신 대기", WidgetWindow.Friendly(error) + "\n기존 서비스 선택은 유지했습니다. 아래에서 연결을 확인해 주세요.", false);
                    }
                } finally {
                    reservation.Dispose();
                    busy(false);
                }
            }
        }
    }
}
