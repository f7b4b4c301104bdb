/*
 * Two nested helpers of the widget window run the connection panels. ApiKeySetup serves an API-key
 * service, with isEleven choosing which reader and store it uses. CheckAndSave validates the key
 * and optional budget and holds a service-connection lease while it reads usage and stores the
 * key. It then updates the shared view, and RemoveKey clears the stored key. CodexSetup decides
 * whether Codex is installed, either locally by path or in a chosen WSL distribution, and sets the
 * buttons to match. It keeps an operation's message until the Codex view's snapshot, last success
 * or error changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace UsageWidget
{
    public partial class WidgetWindow : LocalizedWindow
    {
        private sealed partial class ApiKeySetup
        {
            /// <summary>
            /// Window whose stores, in-memory keys, views and feedback helpers every method here
            /// reads and writes.
            /// </summary>
            public WidgetWindow owner;

            public string id;

            /// <summary>
            /// True selects the eleven reader with SettingsStore and owner.secret. False selects
            /// the openAi reader with ExtraSettingsStore, owner.openAiKey and the monthly budget.
            /// </summary>
            public bool isEleven;

            public ProviderView view;

            public PasswordBox key;

            /// <summary>
            /// Returns the key stored right now. It is called again at each use, so checks made
            /// after a save see the new key.
            /// </summary>
            public Func<string> savedKey;

            /// <summary>
            /// May be null, and every use checks for that. Only the non-eleven path passes its
            /// value to the reader and stores it.
            /// </summary>
            public TextBox budget;

            public Button save;

            public Button remove;

            public TextBlock hint;

            public ConnectionFeedback feedback;

            /// <summary>
            /// Rebuilds the status message. It does nothing while save is disabled, which is the
            /// case while CheckAndSave runs, so an in-progress message is not overwritten. A stored
            /// issue is reported in preference to a plain error text.
            /// </summary>
            public void Update()
            {
                if (!this.save.IsEnabled)
                {
                    return;
                }
                if (!this.owner.RequireActiveService(this.id, this.feedback))
                {
                    return;
                }
                this.owner.Feedback(this.feedback, this.view.LastSuccess.HasValue ? "연결됨" : "연결 준비", this.view.LastSuccess.HasValue ? "저장된 키로 사용량을 확인했습니다." : "연결에 성공한 키만 이 PC에 암호화 저장합니다.", false);
                if (this.view.Issue != null)
                {
                    this.owner.FeedbackIssue(this.feedback, this.id, new ConnectionException(this.view.Issue));
                }
                else if (!string.IsNullOrEmpty(this.view.Error))
                {
                    this.owner.Feedback(this.feedback, "연결을 확인해 주세요", this.view.Error, true);
                }
            }

            /// <summary>
            /// The async void click handler checks in order: service allowed, no pending check or
            /// login, a key available, a valid budget, and a lease reserved. Only then does it call
            /// the network and maybe write to disk.
            /// </summary>
            public async void CheckAndSave(object s, RoutedEventArgs e)
            {
                if (!this.owner.RequireServiceConnection(this.id, this.feedback))
                {
                    return;
                }
                // Refuses while another check or login for this service is running, instead of
                // racing it.
                bool pending = this.owner.IsServiceConnectionPending(this.id);
                if (pending)
                {
                    this.owner.Feedback(this.feedback, "조회 진행 중", "현재 조회 또는 로그인이 끝난 뒤 다시 눌러 주세요.", false);
                    return;
                }
                // An empty box is accepted only when a key is already stored, because that key is
                // then re-checked.
                if (this.key.Password.Length == 0 && string.IsNullOrEmpty(this.savedKey()))
                {
                    this.owner.Feedback(this.feedback, "API 키가 필요합니다", "위의 발급 페이지에서 키를 만든 뒤 입력란에 붙여 넣어 주세요.", true);
                    this.key.Focus();
                }
                else
                {
                    double? amount = null;
                    if (this.budget != null && !string.IsNullOrWhiteSpace(this.budget.Text))
                    {
                        double value;
                        // AllowDecimalPoint with the invariant culture rejects signs, thousands
                        // separators and commas, so "20.00" parses but "1,000" and "-5" do not.
                        // The range is 0.01 to 1e9, so "0.005" fails and the handler returns
                        // before any lock is taken.
                        bool invalid = !double.TryParse(this.budget.Text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) || value < 0.01 || value > 1000000000.0;
                        if (invalid)
                        {
                            this.owner.Feedback(this.feedback, "월 예산을 확인해 주세요", "0.01 USD 이상의 금액을 입력하거나 비워 두세요. 예: 20.00", true);
                            return;
                        }
                        amount = value;
                    }
                    // An empty password box falls back to the stored key. In that case the
                    // comparison below is always equal, unless the stored key carries spaces that
                    // Trim would remove.
                    string candidateKey = (this.key.Password.Length == 0) ? this.savedKey() : this.key.Password;
                    bool changed;
                    // changed marks a different stored connection: any new key, or the same key
                    // with a new budget on the non-eleven path. For example, same key, stored
                    // budget null, typed 20 gives null != 20, so changed is true.
                    if (candidateKey.Trim() == this.savedKey())
                    {
                        changed = !this.isEleven && this.owner.extras.OpenAiMonthlyBudgetUsd != amount;
                    }
                    else
                    {
                        changed = true;
                    }
                    // storedPhase becomes true once saveKey begins, which separates a failed read
                    // from a failed save. committed becomes true only after the whole flow
                    // returns.
                    bool storedPhase = false;
                    bool committed = false;
                    IDisposable lease;
                    // Everything below runs only while the lease is held. The finally block
                    // disposes it and re-enables the inputs.
                    if (this.owner.TryReserveServiceConnection(this.id, out lease))
                    {
                        // Disabling save also makes Update return early, so background refreshes
                        // leave the progress message alone.
                        this.save.IsEnabled = false;
                        this.key.IsEnabled = false;
                        this.remove.IsEnabled = false;
                        if (this.budget != null)
                        {
                            this.budget.IsEnabled = false;
                        }
                        this.owner.Feedback(this.feedback, "연결 확인 중…", "사용량 조회에 성공하면 키를 저장합니다.", false);
                        try
                        {
                            // In demo mode only a preview message is shown. No reader, store or
                            // view is touched, but finally still re-renders.
                            if (this.owner.demo)
                            {
                                this.owner.Feedback(this.feedback, "미리보기", "실제 API를 호출하거나 키를 저장하지 않았습니다.", false);
                            }
                            else
                            {
                                // Waits for any running refresh of this service, then throws if
                                // the reserved connection changed meanwhile.
                                await this.owner.WaitForServiceRefreshAsync(this.id, this.owner.ServiceConnectionsToken);
                                this.owner.ThrowIfServiceConnectionChanged(this.id, lease);
                                // amount is captured here, so the non-eleven read uses the budget
                                // validated above.
                                Func<string, Task<UsageSnapshot>> readUsage = (string value) => this.isEleven ? this.owner.eleven.ReadAsync(value) : this.owner.openAi.ReadAsync(value, amount);
                                // Handed to ApiConnectionFlow.CheckAndSaveAsync together with the
                                // reader. It writes the key and then the in-memory copy.
                                Action<string> saveKey = delegate(string value)
                                {
                                    // Re-checks the lease just before writing, so a connection
                                    // change during the read aborts before anything is stored.
                                    this.owner.ThrowIfServiceConnectionChanged(this.id, lease);
                                    storedPhase = true;
                                    if (this.isEleven)
                                    {
                                        SettingsStore.SaveApiKey(value);
                                        this.owner.secret = value;
                                    }
                                    else
                                    {
                                        // Both the key and the settings are written. On any
                                        // failure the in-memory budget is restored and the
                                        // previous key rewritten. If that rewrite also fails, the
                                        // in-memory key is reloaded from the store so it matches
                                        // what was left there. The exception is rethrown.
                                        string previousKey = this.owner.openAiKey;
                                        double? previousBudget = this.owner.extras.OpenAiMonthlyBudgetUsd;
                                        this.owner.extras.OpenAiMonthlyBudgetUsd = amount;
                                        try
                                        {
                                            ExtraSettingsStore.SaveOpenAiKey(value);
                                            ExtraSettingsStore.Save(this.owner.extras);
                                        }
                                        catch
                                        {
                                            this.owner.extras.OpenAiMonthlyBudgetUsd = previousBudget;
                                            try
                                            {
                                                ExtraSettingsStore.SaveOpenAiKey(previousKey);
                                            }
                                            catch
                                            {
                                                this.owner.openAiKey = ExtraSettingsStore.LoadOpenAiKey();
                                            }
                                            throw;
                                        }
                                        // The in-memory key changes only after both writes
                                        // succeed.
                                        this.owner.openAiKey = value;
                                    }
                                };
                                UsageSnapshot result = await ApiConnectionFlow.CheckAndSaveAsync(candidateKey, readUsage, saveKey);
                                // From here the key is stored, so a later exception falls into the
                                // "saved, switch needs retry" branch instead of a key failure.
                                committed = true;
                                // While the window is exiting, no view or control is updated.
                                if (!this.owner.exiting)
                                {
                                    this.owner.CommitVerifiedServiceSelection(this.id);
                                    this.view.Snapshot = result;
                                    this.view.LastSuccess = DateTimeOffset.Now;
                                    this.view.Error = null;
                                    this.view.Issue = null;
                                    this.owner.RefreshSucceeded(this.view);
                                    // ForgetUsageService runs only when the key or budget differs
                                    // from what was stored. Re-checking an unchanged key keeps it.
                                    if (changed)
                                    {
                                        this.owner.ForgetUsageService(this.id);
                                    }
                                    this.owner.ObserveUsage(this.view, "api");
                                    // Clears the typed key from the control. The hint tells the
                                    // user an empty box re-checks the stored key.
                                    this.key.Clear();
                                    this.hint.Text = "저장된 키가 있습니다. 비워 두면 기존 키로 다시 확인합니다.";
                                    this.owner.Feedback(this.feedback, "연결 완료 · 저장됨", "사용량을 확인했습니다. 선택한 서비스는 위젯에서 자동으로 갱신합니다.", false);
                                }
                            }
                        }
                        catch (ArgumentException exc)
                        {
                            // An ArgumentException message is shown as-is as a key problem. This
                            // catch precedes the general one and runs even while exiting.
                            this.owner.Feedback(this.feedback, "API 키를 확인해 주세요", exc.Message, true);
                        }
                        catch (Exception exc)
                        {
                            if (!this.owner.exiting)
                            {
                                if (committed)
                                {
                                    this.owner.Feedback(this.feedback, "연결 저장 완료 · 전환 확인 필요", "연결 정보는 저장했습니다. 기존 서비스 선택은 유지되며, 위의 전환 버튼으로 다시 시도할 수 있습니다.", true);
                                }
                                else
                                {
                                    // The read worked but the save threw. The message asks for a
                                    // restart rather than a retry.
                                    if (storedPhase)
                                    {
                                        this.owner.Feedback(this.feedback, "조회 성공 · 저장 실패", "키를 저장하지 못했습니다. 위젯을 다시 실행한 뒤 연결해 주세요.", true);
                                    }
                                    else
                                    {
                                        // The failure came before any write. The diagnostic is
                                        // shown, then a line saying whether an older stored key
                                        // remains.
                                        this.owner.FeedbackIssue(this.feedback, this.id, exc);
                                        this.feedback.Detail.Text = UiL.Source(this.feedback.Detail, TextBlock.TextProperty) + (string.IsNullOrEmpty(this.savedKey()) ? "\n키는 저장하지 않았습니다." : "\n기존에 저장된 키는 유지했습니다.");
                                        // The view is marked failed only when the rejected key is
                                        // the stored one, since the stored connection is then
                                        // known to fail. A rejected new key leaves the view's
                                        // earlier state.
                                        bool sameKey = !string.IsNullOrEmpty(this.savedKey()) && candidateKey.Trim() == this.savedKey();
                                        if (sameKey)
                                        {
                                            this.owner.RefreshFailed(this.view, exc);
                                            this.view.Issue = ConnectionDiagnostics.For(this.id, exc);
                                            this.view.Error = this.view.Issue.Title;
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Drops this method's reference to the key string once the attempt
                            // ends.
                            candidateKey = null;
                            lease.Dispose();
                            this.save.IsEnabled = true;
                            this.key.IsEnabled = true;
                            // Remove is enabled only if a key is stored after the attempt, whether
                            // kept, saved or absent.
                            this.remove.IsEnabled = !string.IsNullOrEmpty(this.savedKey());
                            if (this.budget != null)
                            {
                                this.budget.IsEnabled = true;
                            }
                            if (!this.owner.exiting)
                            {
                                // Redraws extras, the eleven view and the footer after every
                                // non-exiting attempt, including failures and demo mode.
                                this.owner.RefreshLocalExtras();
                                this.owner.Render(this.owner.elevenView, false);
                                this.owner.UpdateFooter();
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Deletes the stored key by saving an empty string and resets the view. On the
            /// non-eleven path the stored budget is left as it is.
            /// </summary>
            public void RemoveKey(object s, RoutedEventArgs e)
            {
                // Refuses while a check, login or view refresh is busy, so a running read cannot
                // repopulate the view after it is cleared.
                bool busy = this.owner.IsServiceConnectionPending(this.id) || this.view.Busy;
                if (busy)
                {
                    this.owner.Feedback(this.feedback, "조회 진행 중", "현재 조회가 끝난 뒤 연결을 해제해 주세요.", false);
                }
                else
                {
                    try
                    {
                        if (this.owner.demo)
                        {
                            this.owner.Feedback(this.feedback, "미리보기", "실제 저장된 키는 변경하지 않았습니다.", false);
                        }
                        else
                        {
                            // The store write happens first, so if it throws the in-memory key,
                            // view and controls stay unchanged and only the failure message
                            // appears.
                            if (this.isEleven)
                            {
                                SettingsStore.SaveApiKey("");
                                this.owner.secret = "";
                            }
                            else
                            {
                                ExtraSettingsStore.SaveOpenAiKey("");
                                this.owner.openAiKey = "";
                            }
                            this.key.Clear();
                            this.view.Snapshot = null;
                            this.view.LastSuccess = null;
                            this.view.Error = null;
                            this.view.Issue = null;
                            this.owner.ForgetUsageService(this.id);
                            this.remove.IsEnabled = false;
                            this.hint.Text = "새 키를 붙여 넣으면 다시 연결할 수 있습니다.";
                            this.owner.Feedback(this.feedback, "연결 해제됨", "저장된 키를 삭제했습니다. 다시 연결하거나 위에서 다른 서비스로 전환할 수 있습니다.", false);
                            this.owner.RefreshLocalExtras();
                            this.owner.Render(this.owner.elevenView, false);
                            this.owner.UpdateFooter();
                        }
                    }
                    catch
                    {
                        this.owner.Feedback(this.feedback, "연결 해제 실패", "키를 삭제하지 못했습니다. 위젯을 다시 실행한 뒤 시도해 주세요.", true);
                    }
                }
            }
        }

        private sealed partial class CodexSetup
        {
            /// <summary>
            /// While true, UpdateState keeps the current operation message until the Codex view
            /// differs from the state captured by CaptureOperationState.
            /// </summary>
            public bool operationFeedback;

            public UsageSnapshot operationSnapshot;

            public DateTimeOffset? operationLastSuccess;

            public string operationError;

            /// <summary>
            /// The delegate fields are called by this class itself, for example updateState and
            /// installed. They can be replaced to change that behaviour.
            /// </summary>
            public Action rememberResult;

            public ConnectionEnvironmentPicker environment;

            public LocalizedButton check;

            public LocalizedButton login;

            public LocalizedButton cancel;

            public LocalizedButton install;

            public WidgetWindow.ConnectionFeedback feedback;

            public CodexBrowserRecovery recovery;

            public WrapPanel recoveryActions;

            public Action clearRecovery;

            public Action openBrowser;

            public LocalizedTextBox path;

            public LocalizedButton browse;

            public Func<bool> installed;

            public Action updateActions;

            public Action updateState;

            public WidgetWindow owner;

            /// <summary>
            /// The delegate fields run this editor's own methods.
            /// </summary>
            public CodexSetup()
            {
                this.rememberResult = this.CaptureOperationState;
                this.clearRecovery = this.ClearRecovery;
                this.openBrowser = this.OpenBrowser;
                this.installed = this.IsInstalled;
                this.updateActions = this.UpdateActions;
                this.updateState = this.UpdateState;
            }

            public void CaptureOperationState()
            {
                // Records the view's state when this panel's own feedback was shown. UpdateState
                // compares against it, so the operation message is only replaced once the view has
                // really changed.
                this.operationSnapshot = this.owner.codexView.Snapshot;
                this.operationLastSuccess = this.owner.codexView.LastSuccess;
                this.operationError = this.owner.codexView.Error;
            }

            /// <summary>
            /// Forgets the recovery login address and hides the buttons that use it.
            /// </summary>
            public void ClearRecovery()
            {
                this.recovery.Clear();
                this.recoveryActions.Visibility = Visibility.Collapsed;
            }

            /// <summary>
            /// Does nothing unless a recovery address is available. Process.Start with
            /// UseShellExecute opens the address in the default browser.
            /// </summary>
            public void OpenBrowser()
            {
                if (this.recovery.Available)
                {
                    try
                    {
                        this.recovery.Use(delegate(string url)
                        {
                            Process.Start(new ProcessStartInfo(url)
                            {
                                UseShellExecute = true
                            });
                        });
                        this.owner.Feedback(this.feedback, "브라우저 로그인 대기", "브라우저에서 Codex 계정으로 로그인하세요. 완료하면 자동으로 갱신합니다. 최대 3분 동안 기다립니다.\n이 창을 닫아도 로그인 대기는 계속됩니다.", false);
                    }
                    catch
                    {
                        // A launch failure only changes the message. The login wait is not
                        // cancelled here.
                        this.owner.Feedback(this.feedback, "브라우저를 열지 못했습니다", "다시 열거나 로그인 주소를 복사해 브라우저에 붙여 넣으세요. 로그인 대기는 계속됩니다.", true);
                    }
                }
            }

            /// <summary>
            /// Goes through the openBrowser field rather than calling OpenBrowser directly.
            /// </summary>
            public void ReopenBrowser(object s, RoutedEventArgs e)
            {
                this.openBrowser();
            }

            /// <summary>
            /// Clipboard.SetText can throw when another process holds the clipboard, which the
            /// catch turns into a retry message.
            /// </summary>
            public void CopyLoginUrl(object s, RoutedEventArgs e)
            {
                if (this.recovery.Available)
                {
                    try
                    {
                        this.recovery.Use(delegate(string url)
                        {
                            Clipboard.SetText(url);
                        });
                        this.owner.Feedback(this.feedback, "로그인 주소를 복사했습니다", "브라우저 주소창에 붙여 넣어 로그인하세요. 이 주소를 다른 사람에게 공유하지 마세요.", false);
                    }
                    catch
                    {
                        this.owner.Feedback(this.feedback, "주소를 복사하지 못했습니다", "잠시 후 다시 누르거나 브라우저 다시 열기를 이용하세요.", true);
                    }
                }
            }

            /// <summary>
            /// In demo mode Codex always counts as installed.
            /// </summary>
            public bool IsInstalled()
            {
                bool result;
                if (this.owner.demo)
                {
                    result = true;
                }
                else
                {
                    // A non-empty distribution means WSL. No probe result yet counts as installed.
                    // A probe counts only with no error and a Codex path.
                    if (this.environment.Distribution.Length > 0)
                    {
                        WslDistribution selectedProbe = this.environment.SelectedProbe;
                        result = (selectedProbe == null || (string.IsNullOrEmpty(selectedProbe.Error) && !string.IsNullOrEmpty(selectedProbe.CodexPath)));
                    }
                    else
                    {
                        // Locally, FindExecutable throwing for the typed path, including an empty
                        // one, means not installed.
                        try
                        {
                            CodexService.FindExecutable(this.path.Text);
                            result = true;
                        }
                        catch
                        {
                            result = false;
                        }
                    }
                }
                return result;
            }

            /// <summary>
            /// Path and browse are editable only for a local setup while check is enabled. Install
            /// and login are mutually exclusive, and the check label follows the same test.
            /// </summary>
            public void UpdateActions()
            {
                bool isInstalled = this.installed();
                this.path.IsEnabled = (this.browse.IsEnabled = (this.environment.Distribution.Length == 0 && this.check.IsEnabled));
                this.install.Visibility = (isInstalled ? Visibility.Collapsed : Visibility.Visible);
                this.login.Visibility = (isInstalled ? Visibility.Visible : Visibility.Collapsed);
                this.check.Content = (isInstalled ? "연결 확인" : "설치 다시 확인");
            }

            /// <summary>
            /// Runs only while idle, meaning check is enabled and no login is pending. Otherwise
            /// the current message stays.
            /// </summary>
            public void UpdateState()
            {
                if (this.check.IsEnabled && !this.owner.loginPending)
                {
                    this.updateActions();
                    // Snapshot is compared by reference, so a new snapshot object counts as a
                    // change even with equal values. For example, a capture at LastSuccess 10:00
                    // followed by a refresh at 10:05 gives changed, and the message is replaced.
                    bool changed = !this.operationFeedback || !object.ReferenceEquals(this.operationSnapshot, this.owner.codexView.Snapshot) || !this.operationLastSuccess.Equals(this.owner.codexView.LastSuccess) || this.operationError != this.owner.codexView.Error;
                    if (changed)
                    {
                        this.operationFeedback = false;
                        if (!this.installed())
                        {
                            if (this.environment.Distribution.Length > 0)
                            {
                                this.owner.Feedback(this.feedback, "WSL 연결을 확인해 주세요", this.environment.Hint.Text, true);
                            }
                            else
                            {
                                // The flag passed to CodexMissing says whether a path was typed,
                                // so the diagnostic can differ for a wrong path and for no path.
                                this.owner.FeedbackIssue(this.feedback, "codex", new ConnectionException(ConnectionDiagnostics.CodexMissing(!string.IsNullOrWhiteSpace(this.path.Text))));
                            }
                        }
                        else
                        {
                            // The chosen distribution differs from the saved one, compared
                            // ordinally. The message says the switch waits for a successful check.
                            if (!string.Equals(this.environment.Distribution, this.owner.settings.CodexWslDistribution, StringComparison.Ordinal))
                            {
                                this.owner.Feedback(this.feedback, "연결 환경 선택됨", "연결 확인에 성공하면 선택한 환경으로 전환합니다. 기존 연결은 그때까지 유지됩니다.", false);
                            }
                            else
                            {
                                if (!this.owner.IsServiceActive("codex"))
                                {
                                    this.owner.Feedback(this.feedback, "설치 확인 완료 · 연결 준비", this.owner.InactiveServiceMessage, false);
                                }
                                else
                                {
                                    // Connected needs both a last success and an empty error. A
                                    // stored issue or error is then reported after the base
                                    // message.
                                    bool connected = this.owner.codexView.LastSuccess != null && string.IsNullOrEmpty(this.owner.codexView.Error);
                                    if (connected)
                                    {
                                        this.owner.Feedback(this.feedback, "연결됨", "기존 Codex 로그인으로 사용량을 확인했습니다.", false);
                                    }
                                    else
                                    {
                                        this.owner.Feedback(this.feedback, "설치 확인 완료 · 연결 준비", "연결 확인을 눌러 로그인과 사용량을 확인하세요. 처음 연결한다면 브라우저로 로그인하세요.", false);
                                    }
                                    if (this.owner.codexView.Issue != null)
                                    {
                                        this.owner.FeedbackIssue(this.feedback, "codex", new ConnectionException(this.owner.codexView.Issue));
                                    }
                                    else
                                    {
                                        if (!string.IsNullOrEmpty(this.owner.codexView.Error))
                                        {
                                            this.owner.Feedback(this.feedback, "연결을 확인해 주세요", this.owner.codexView.Error, true);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// When idle, the operation flag is dropped so UpdateState rewrites the message for the
            /// new environment. When busy, UpdateState does nothing anyway.
            /// </summary>
            public void EnvironmentChanged()
            {
                bool idle = !this.owner.loginPending && this.check.IsEnabled;
                if (idle)
                {
                    this.operationFeedback = false;
                }
                this.updateState();
            }

            /// <summary>
            /// Same handling as EnvironmentChanged, so editing the path recomputes the installed
            /// state and message.
            /// </summary>
            public void PathTextChanged(object s, TextChangedEventArgs e)
            {
                bool idle = !this.owner.loginPending && this.check.IsEnabled;
                if (idle)
                {
                    this.operationFeedback = false;
                }
                this.updateState();
            }

            /// <summary>
            /// The dialog is owned by servicesWindow, and only a true result changes the path. The
            /// filter text goes through L.Text.
            /// </summary>
            public void BrowseExecutable(object s, RoutedEventArgs e)
            {
                OpenFileDialog dialog = new OpenFileDialog();
                dialog.Filter = L.Text("Codex 실행 파일 (*.exe)|*.exe");
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this.owner.servicesWindow) == true)
                {
                    this.path.Text = dialog.FileName;
                }
            }
        }
    }
}
