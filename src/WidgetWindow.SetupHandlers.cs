/*
 * Backs the Higgsfield setup panel and the Claude disconnect step. HiggsfieldSetup binds its
 * delegate fields to its own methods. Two flags decide whether ShowCurrentFeedback may replace the
 * message on screen: operationFeedback marks a message left by an operation, and
 * workspaceSelectionPending marks a workspace list shown for picking. CaptureOperationState
 * records the view's snapshot, last success and error, so later calls can tell whether the view
 * has changed since then. ClaudeSetup.Disconnect removes the status line and saves the environment
 * while holding a reserved service connection.
 */
using System;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Controls = System.Windows.Controls;

namespace UsageWidget {
    public partial class WidgetWindow : LocalizedWindow {
        sealed partial class HiggsfieldSetup {
            /// <summary>
            /// True while the message on screen came from the last operation. Editing the path, or
            /// the workspace outside an operation, clears it.
            /// </summary>
            public bool operationFeedback;
            /// <summary>
            /// Set when a workspace list is shown, and it keeps the operation message even if the
            /// view has changed since capture. Cleared by a path edit or by disconnecting.
            /// </summary>
            public bool workspaceSelectionPending;
            /// <summary>
            /// Compared by reference with the view's snapshot in ShowCurrentFeedback.
            /// </summary>
            public UsageSnapshot operationSnapshot;
            public DateTimeOffset? operationLastSuccess;
            public string operationError;
            public Action rememberResult;
            public LocalizedButton login;
            public LocalizedButton check;
            public LocalizedButton loadWorkspaces;
            public LocalizedButton cancel;
            public ConnectionFeedback feedback;
            public LocalizedStackPanel workspacePanel;
            public LocalizedComboBox workspaceChoices;
            public LocalizedButton connectWorkspace;
            public LocalizedTextBox path;
            public LocalizedButton browse;
            public LocalizedTextBox workspace;
            public System.Windows.Controls.TextBlock commandNotice;
            public Action<string> copyCommand;
            public LocalizedButton disconnect;
            public Action updateWorkspaceAction;
            public Action<ReadOnlyCollection<HiggsfieldWorkspace>> showWorkspaces;
            public Action<bool> operationBusy;
            public Func<bool, Task> connect;
            public WidgetWindow owner;
            /// <summary>
            /// The delegate fields run this panel's own methods.
            /// </summary>
            public HiggsfieldSetup() {
                rememberResult = CaptureOperationState;
                copyCommand = CopyCliCommand;
                updateWorkspaceAction = UpdateWorkspaceAction;
                showWorkspaces = ShowWorkspaces;
                operationBusy = SetOperationBusy;
                connect = ConnectHiggsfieldCore;
            }
            /// <summary>
            /// Requires owner to be set. Call it after the view holds the operation's result, as
            /// Disconnect does at its end.
            /// </summary>
            public void CaptureOperationState() {
                operationSnapshot = owner.higgsfieldView.Snapshot;
                operationLastSuccess = owner.higgsfieldView.LastSuccess;
                operationError = owner.higgsfieldView.Error;
            }
            /// <summary>
            /// Uses the typed path, or FindCliPath when the box is blank, and requires the file to
            /// exist. It builds a PowerShell call-operator command with single quotes doubled. For
            /// example, C:\it's\hf.exe with "auth login" becomes &amp; 'C:\it''s\hf.exe' auth
            /// login. A clipboard failure only changes the notice.
            /// </summary>
            public void CopyCliCommand(string arguments) {
                var cli = string.IsNullOrWhiteSpace(path.Text)
                    ? HiggsfieldUsageService.FindCliPath()
                    : path.Text.Trim();
                if (string.IsNullOrEmpty(cli) || !System.IO.File.Exists(cli)) {
                    commandNotice.Text = "먼저 CLI를 설치하거나 실행 파일을 선택하세요.";
                    return;
                }
                try {
                    var quotedCli = "& '" + cli.Replace("'", "''") + "'";
                    System.Windows.Clipboard.SetText(quotedCli + " " + arguments);
                    commandNotice.Text = "명령을 복사했습니다. PowerShell에 붙여 넣어 실행하세요.";
                } catch {
                    commandNotice.Text = "명령을 복사하지 못했습니다. 잠시 후 다시 시도하세요.";
                }
            }
            public void CopyWorkspaceListCommand() {
                copyCommand("workspace list");
            }
            public void CopyLoginCommand() {
                copyCommand("auth login");
            }
            /// <summary>
            /// Only an OK result replaces the path, which then raises PathTextChanged.
            /// </summary>
            public void BrowseCli(object s, RoutedEventArgs e) {
                var dialog = new OpenFileDialog {
                    Filter = L.Text("실행 파일 (*.exe)|*.exe"),
                    CheckFileExists = true
                };
                if (dialog.ShowDialog(owner.servicesWindow) == true) {
                    path.Text = dialog.FileName;
                }
            }
            /// <summary>
            /// Connect is enabled only when no operation runs, an item is selected, and its tag
            /// equals the trimmed workspace text, ignoring case. Typing a different id therefore
            /// disables it.
            /// </summary>
            public void UpdateWorkspaceAction() {
                var selected = workspaceChoices.SelectedItem as ComboBoxItem;
                connectWorkspace.IsEnabled = owner.higgsfieldOperation == null &&
                    selected != null &&
                    string.Equals(selected.Tag as string, workspace.Text.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            public void WorkspaceChoiceChanged(object s, SelectionChangedEventArgs e) {
                var selected = workspaceChoices.SelectedItem as ComboBoxItem;
                if (selected != null) {
                    // Writing the tag changes the text box, which raises WorkspaceTextChanged. The
                    // pending selection keeps the feedback.
                    workspace.Text = selected.Tag as string ?? "";
                }
                updateWorkspaceAction();
            }
            public void WorkspaceTextChanged(object s, TextChangedEventArgs e) {
                // During an operation or a pending list choice, edits keep the current message.
                if (owner.higgsfieldOperation == null && !workspaceSelectionPending) {
                    operationFeedback = false;
                }
                updateWorkspaceAction();
            }
            public void PathTextChanged(object s, TextChangedEventArgs e) {
                // A new CLI path makes a loaded workspace list meaningless, so it is dropped.
                // During an operation the list is left alone.
                if (owner.higgsfieldOperation == null) {
                    operationFeedback = false;
                    workspaceSelectionPending = false;
                    workspaceChoices.Items.Clear();
                    workspacePanel.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            /// <summary>
            /// Preselects the entry whose id matches the typed text, ignoring case. For choices [A,
            /// B] with text "b", index 1 is selected. A single choice with empty text is selected
            /// too, which fills the text through WorkspaceChoiceChanged. An empty list hides the
            /// panel.
            /// </summary>
            public void ShowWorkspaces(ReadOnlyCollection<HiggsfieldWorkspace> choices) {
                workspaceSelectionPending = true;
                var currentId = workspace.Text.Trim();
                workspaceChoices.Items.Clear();
                // Resetting the index first drops any selection left from the old items.
                workspaceChoices.SelectedIndex = -1;
                foreach (var choice in choices) {
                    var item = new ComboBoxItem {
                        Content = choice.Name + (string.IsNullOrWhiteSpace(choice.PlanType) ? "" : " · " + choice.PlanType),
                        Tag = choice.Id
                    };
                    workspaceChoices.Items.Add(item);
                }
                workspacePanel.Visibility = choices.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                for (var i = 0; i < choices.Count; i++) {
                    if (string.Equals(choices[i].Id, currentId, StringComparison.OrdinalIgnoreCase)) {
                        workspaceChoices.SelectedIndex = i;
                        break;
                    }
                }
                if (choices.Count == 1 && currentId.Length == 0) {
                    workspaceChoices.SelectedIndex = 0;
                }
                updateWorkspaceAction();
            }
            public void SetOperationBusy(bool busy) {
                login.IsEnabled = check.IsEnabled = loadWorkspaces.IsEnabled = path.IsEnabled =
                    browse.IsEnabled = workspace.IsEnabled = workspaceChoices.IsEnabled = !busy;
                // The disconnect button may be null, so it is checked separately.
                if (disconnect != null) disconnect.IsEnabled = !busy;
                cancel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
                // The connect button reads owner.higgsfieldOperation rather than the busy
                // argument, so that field must already reflect the operation's state.
                updateWorkspaceAction();
            }
            /// <summary>
            /// Nothing is shown while an operation runs, or when RequireServiceConnection fails,
            /// since it is handed this feedback control.
            /// </summary>
            public void ShowCurrentFeedback() {
                if (owner.higgsfieldOperation != null ||
                    !owner.RequireServiceConnection("higgsfield", feedback)) return;
                // The operation message stays while a workspace choice is pending, or while the
                // view's snapshot, last success and error still equal the captured values.
                if (operationFeedback &&
                    (workspaceSelectionPending ||
                     (ReferenceEquals(operationSnapshot, owner.higgsfieldView.Snapshot) &&
                      operationLastSuccess == owner.higgsfieldView.LastSuccess &&
                      operationError == owner.higgsfieldView.Error))) return;
                operationFeedback = false;
                var cli = string.IsNullOrWhiteSpace(path.Text)
                    ? HiggsfieldUsageService.FindCliPath()
                    : path.Text;
                // The message is chosen in priority order: a stored error first, then an active
                // web connection, then whether a CLI path is known.
                if (!string.IsNullOrWhiteSpace(owner.higgsfieldView.Error)) {
                    owner.Feedback(feedback, "연결 확인 필요", owner.higgsfieldView.Error, true);
                } else if (owner.higgsfieldSettings.WebConnected) {
                    owner.Feedback(feedback, "위젯 연결됨", "웹 구독 크레딧을 자동으로 확인합니다. 다른 계정은 다시 로그인해 연결하세요.", false);
                } else {
                    owner.Feedback(feedback,
                        string.IsNullOrEmpty(cli) ? "CLI 설치 필요" : "로그인 준비됨",
                        string.IsNullOrEmpty(cli)
                            ? "공식 설치 안내를 따라 설치한 뒤 연결하세요. 별도로 받은 실행 파일은 고급 설정에서 선택할 수 있습니다."
                            : "기존 CLI 로그인이 있으면 ‘연결 확인’을 누르세요. 처음 연결한다면 ‘힉스필드 로그인’을 누르세요.",
                        false);
                }
            }
            public void Disconnect(object s, RoutedEventArgs e) {
                // Disconnecting is refused while a refresh, a connection step or a setup operation
                // is running.
                if (owner.higgsfieldView.Busy || owner.IsServiceConnectionPending("higgsfield") || owner.higgsfieldOperation != null) {
                    owner.Feedback(feedback, "조회 진행 중", "조회를 마치거나 취소한 뒤 연결을 해제하세요.", false);
                    return;
                }
                try {
                    var saved = owner.CopyHiggsfieldSettings();
                    saved.WebConnected = false;
                    owner.SaveHiggsfieldSettings(saved);
                    // The flag is set before the view is cleared, and rememberResult runs last.
                    // The captured values then equal the cleared view, so ShowCurrentFeedback
                    // keeps the disconnect message.
                    operationFeedback = true;
                    workspaceSelectionPending = false;
                    owner.higgsfieldView.Snapshot = null;
                    owner.higgsfieldView.LastSuccess = null;
                    owner.higgsfieldView.Error = null;
                    owner.ForgetUsageService("higgsfield");
                    owner.RenderHiggsfield();
                    owner.UpdateServiceVisibility();
                    owner.UpdateFooter();
                    owner.Feedback(feedback, "위젯 연결 해제됨", "자동 조회를 중단했습니다. 공식 CLI의 로그인은 유지됩니다.", false);
                    rememberResult();
                } catch {
                    owner.Feedback(feedback, "저장 실패", "설정 폴더의 쓰기 권한을 확인한 뒤 다시 시도하세요.", true);
                }
            }
        }
        sealed partial class ClaudeSetup {
            /// <summary>
            /// The method is async void, so every exception after reserving the connection must be
            /// caught here. The finally block releases the reservation and clears busy on every
            /// path.
            /// </summary>
            public async void Disconnect() {
                if (!canStart()) return;
                // The target is read before any await, so every later step works on the same
                // distribution and folder even if the inputs change.
                var distribution = environment.Distribution;
                var configDirectory = this.configDirectory.Text.Trim();
                IDisposable serviceConnection;
                if (!owner.TryReserveServiceConnection("claude", out serviceConnection)) return;
                busy(true);
                try {
                    // Waits for a running Claude refresh, then throws if the reserved connection
                    // was replaced in the meantime.
                    await owner.WaitForServiceRefreshAsync(
                        "claude",
                        owner.ServiceConnectionsToken);
                    owner.ThrowIfServiceConnectionChanged(
                        "claude",
                        serviceConnection);
                    if (!owner.demo) {
                        // Removal also runs when the status text carries a specific marker, not
                        // only when the line is reported installed.
                        if (ClaudeUsageService.IsStatusLineInstalled(exe, distribution, configDirectory) ||
                            ClaudeUsageService.StatusLineStatus(exe, distribution, configDirectory).Contains("복구")) {
                            await ClaudeUsageService.RemoveStatusLineAsync(exe, distribution, configDirectory);
                        }
                        // This return still runs finally. The connection is checked again because
                        // the removal awaited.
                        if (owner.exiting) return;
                        owner.ThrowIfServiceConnectionChanged(
                            "claude",
                            serviceConnection);
                        // Saved settings change only when this distribution and folder are the
                        // saved target.
                        if (owner.IsSavedClaudeTarget(distribution, configDirectory)) {
                            owner.SaveClaudeEnvironment(distribution, configDirectory, false);
                            owner.claudeConfigured = false;
                            owner.ForgetUsageService("claude");
                        }
                        existing.IsChecked = false;
                    }
                    // Runs in demo mode too, where nothing else was changed.
                    owner.RefreshLocalExtras();
                    owner.Feedback(feedback, owner.demo ? "미리보기" : "연결 해제됨",
                        owner.demo ? "실제 설정을 변경하지 않았습니다." : "자동 수신 연결을 해제했습니다. 보관된 사용 이력은 유지하며, 직접 입력한 기록이 없으면 위젯에서 숨깁니다.",
                        false);
                } catch (Exception ex) {
                    if (!owner.exiting) {
                        owner.FeedbackIssue(feedback, "claude", ex);
                    }
                } finally {
                    serviceConnection.Dispose();
                    busy(false);
                }
            }
        }
    }
}
