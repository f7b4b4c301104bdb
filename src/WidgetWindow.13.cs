using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using WinForms = System.Windows.Forms;

namespace UsageWidget
{
    public partial class WidgetWindow : LocalizedWindow
    {
        private void OpenSettings()
        {
            // Only one settings window exists at a time. A second request brings the open one to
            // the front.
            if (settingsWindow != null)
            {
                settingsWindow.Activate();
                return;
            }

            Window dialog = CreateManagementDialog("위젯 설정", 540, 790, 430);
            settingsWindow = dialog;
            StackPanel footer;
            StackPanel body = ManagementBody(dialog, "위젯 설정", "화면 표시와 자동 갱신을 설정합니다.", out footer);
            Button cancel = ManagementAction("취소", () => { dialog.Close(); }, false);
            cancel.IsCancel = true;
            Button save = ManagementAction("저장", null, true);
            footer.Children.Add(cancel);
            footer.Children.Add(save);

            StackPanel appearance = ManagementSection(body, "화면과 언어", null);
            LocalizedComboBox language = new LocalizedComboBox { Width = 155, FontSize = 14 };
            language.Items.Add(new LocalizedComboBoxItem { Content = "한국어", Tag = "ko" });
            language.Items.Add(new LocalizedComboBoxItem { Content = "English", Tag = "en" });
            language.SelectedIndex = settings.Language == "en" ? 1 : 0;
            AutomationProperties.SetName(language, "언어 / Language");
            ManagementRow(appearance, "언어 / Language", null, language);
            LocalizedComboBox theme = new LocalizedComboBox { Width = 155, FontSize = 14 };
            theme.IsEnabled = ProFeaturesAvailable;
            theme.Items.Add(new LocalizedComboBoxItem { Content = "다크 · 블랙", Tag = "dark" });
            theme.Items.Add(new LocalizedComboBoxItem { Content = "라이트 · 페이퍼", Tag = "light" });
            theme.SelectedIndex = EffectiveTheme(settings.Theme) == "light" ? 1 : 0;
            AutomationProperties.SetName(theme, "화면 테마");
            // Choosing a theme previews it right away. Closing the dialog without saving reapplies
            // the saved theme (see Closed below).
            theme.SelectionChanged += (s, e) => ApplyRequestedTheme((string)((ComboBoxItem)theme.SelectedItem).Tag);
            ManagementRow(appearance, "화면 테마", "선택하면 미리 보고, 저장하면 다음 실행에도 유지됩니다.", theme);
            LocalizedCheckBox animations = new LocalizedCheckBox { IsChecked = settings.AnimationsEnabled };
            AutomationProperties.SetName(animations, "부드러운 애니메이션");
            ManagementRow(appearance, "부드러운 애니메이션", "수치 갱신과 카드 접기에 적용합니다. Windows 애니메이션 설정도 따릅니다.", animations);

            StackPanel display = ManagementSection(body, "위젯 표시", null);
            LocalizedCheckBox pin = new LocalizedCheckBox { IsChecked = settings.AlwaysOnTop };
            AutomationProperties.SetName(pin, "항상 다른 창 위에 표시");
            ManagementRow(display, "항상 다른 창 위에 표시", null, pin);
            LocalizedCheckBox compact = new LocalizedCheckBox { IsChecked = settings.CompactView };
            AutomationProperties.SetName(compact, "간략 보기");
            ManagementRow(display, "간략 보기", "아이콘·잔량·초기화 날짜를 한 줄의 작은 위젯으로 표시합니다.", compact);
            LocalizedCheckBox fitHeight = new LocalizedCheckBox { IsChecked = settings.FitContentHeight };
            AutomationProperties.SetName(fitHeight, "내용에 맞춰 위젯 높이 조절");
            ManagementRow(display, "내용에 맞춰 위젯 높이 조절", "끄면 직접 조절한 높이를 유지합니다.", fitHeight);

            StackPanel automations = ManagementSection(body, "자동 실행과 갱신", null);
            string startupCommand = null;
            string startupReadError = "";
            // Demo mode never reads the Windows startup registration; the checkbox uses the demo
            // settings value instead.
            try { if (!demo) startupCommand = SettingsStore.ReadStartupCommand(); }
            catch { startupReadError = "Windows 자동 실행 등록을 읽지 못했습니다.";}
            LocalizedCheckBox startup = new LocalizedCheckBox { IsChecked = demo ? settings.StartWithWindows : startupCommand != null };
            AutomationProperties.SetName(startup, "Windows 로그인 시 자동 실행");
            ManagementRow(automations, "Windows 로그인 시 자동 실행", null, startup);
            // Only a startup entry that was read successfully is compared with the current
            // executable path. A mismatch is shown as a notice, and saving rewrites it.
            if (!demo && startupCommand != null && startupReadError.Length == 0)
            {
                try { if (!SettingsStore.IsStartupAtCurrentPath()) startupReadError = "이전 실행 위치가 등록되어 있습니다. 저장하면 현재 위치로 갱신합니다."; }
                catch { startupReadError = "자동 실행 경로를 확인하지 못했습니다."; }
            }
            if (startupReadError.Length > 0)
                automations.Children.Add(T(startupReadError, 11, "#91501F", FontWeights.Normal, new Thickness(0, 0, 0, 8)));
            LocalizedComboBox interval = new LocalizedComboBox { Width = 155, FontSize = 14 };
            int[] values = new int[] { 60, 120, 300, 600 };
            foreach (int value in values) interval.Items.Add(new LocalizedComboBoxItem { Content = (value / 60) + "분마다", Tag = value });
            // A stored interval that is not one of the four choices falls back to index 1, which
            // is 120 seconds. Tag holds seconds, so 300 shows as "5분마다".
            interval.SelectedIndex = Array.IndexOf(values, settings.RefreshSeconds);
            if (interval.SelectedIndex < 0) interval.SelectedIndex = 1;
            AutomationProperties.SetName(interval, "자동 갱신 간격");
            ManagementRow(automations, "자동 갱신", "API 연결 서비스에 적용됩니다. Claude Code 수신값과 수동 기록은 각각의 확인 시각을 표시합니다.", interval);

            StackPanel connections = ManagementSection(body, "연결과 기능", null);
            connections.Children.Add(SmallAction("서비스 연결 · 순서 관리", () => OpenServices(CurrentServiceSelection())));
            connections.Children.Add(SmallAction("알림 · 이력 설정", OpenNotificationSettings));
            TextBlock error = T("", 11, "#91501F", FontWeights.Normal, new Thickness(0, 12, 0, 0));
            body.Children.Add(error);

            save.Click += delegate
            {
                try
                {
                    // The current window position and size are captured first so the geometry
                    // copied below and the Left/Top/Width/Height values are current.
                    CaptureWidgetGeometry();
                    WidgetSettings updated = new WidgetSettings
                    {
                        AutoUpdateEnabled = settings.AutoUpdateEnabled,
                        Language = (string)((ComboBoxItem)language.SelectedItem).Tag,
                        FitContentHeight = fitHeight.IsChecked == true,
                        AnimationsEnabled = animations.IsChecked == true,
                        Theme = ThemeForSettingsSave((string)((ComboBoxItem)theme.SelectedItem).Tag),
                        CodexPath = settings.CodexPath,
                        CodexWslDistribution = settings.CodexWslDistribution,
                        ClaudeWslDistribution = settings.ClaudeWslDistribution,
                        ClaudeWindowsConfigDirectory = settings.ClaudeWindowsConfigDirectory,
                        ClaudeUseExistingStatusLine = settings.ClaudeUseExistingStatusLine,
                        AlwaysOnTop = pin.IsChecked == true,
                        CompactView = compact.IsChecked == true,
                        ServiceOrder = settings.ServiceOrder,
                        CollapsedServices = settings.CollapsedServices,
                        StartWithWindows = startup.IsChecked == true,
                        RefreshSeconds = (int)((ComboBoxItem)interval.SelectedItem).Tag,
                        Left = Left, Top = Top, Width = ActualWidth, Height = ActualHeight
                    };
                    CopyWidgetGeometry(settings, updated);
                    CopyDashboardGeometry(settings, updated);
                    CopyDashboardPreferences(settings, updated);
                    if (!demo)
                    {
                        // The startup command is read before it is changed so a failed save can
                        // put back exactly what was registered.
                        string autoRunBefore = SettingsStore.ReadStartupCommand();
                        bool autoRunChanged = false;
                        try { SettingsStore.SetStartup(updated.StartWithWindows); autoRunChanged = true; SettingsStore.Save(updated); }
                        catch
                        {
                            // Roll the startup registration back only if SetStartup succeeded and
                            // the later Save failed. If the rollback itself fails, a dedicated
                            // message replaces the original error so the user knows to check
                            // Windows startup manually.
                            if (autoRunChanged) { try { SettingsStore.RestoreStartupCommand(autoRunBefore); } catch { throw new InvalidOperationException("자동 실행 설정을 복구하지 못했습니다. Windows 시작 프로그램 설정을 확인해 주세요."); } }
                            // Rethrow the original failure so the catch below shows it and the
                            // in-memory settings stay unchanged, because the assignment to
                            // settings comes after this block.
                            throw;
                        }
                    }

                    // Both flags are compared against the old settings before they are replaced.
                    bool intervalChanged = settings.RefreshSeconds != updated.RefreshSeconds;
                    bool viewModeChanged = settings.CompactView != updated.CompactView;
                    settings = updated;
                    Topmost = settings.AlwaysOnTop;
                    ApplyWidgetViewVisibility();
                    if (viewModeChanged) ApplyWidgetGeometry();
                    // Only a changed interval reschedules each provider's refresh, counting from
                    // now.
                    if (intervalChanged) foreach (ProviderView view in new ProviderView[] { codexView, elevenView, openAiView, higgsfieldView, claudeView }) view.RefreshSchedule.ChangeInterval(DateTimeOffset.Now, settings.RefreshSeconds);
                    ApplyLanguage(settings.Language);
                    RequestFitHeight();
                    if (!MotionAllowed) StopWidgetMotion();
                    else UpdateRefreshMotion();
                    // Example: with a 300-second interval saved at 12:00:00, the next refresh is
                    // due at 12:05:00.
                    nextRefresh = DateTimeOffset.Now.AddSeconds(settings.RefreshSeconds);
                    Render(codexView, true);
                    Render(elevenView, false);
                    RefreshLocalExtras();
                    UpdateFooter();
                    dialog.Close();
                }
                catch (Exception ex) { error.Text = Friendly(ex); error.BringIntoView(); }
            };
            // Runs on both save and cancel. After a save, settings.Theme is already the new value,
            // so the preview becomes permanent. After a cancel, the previously saved theme is
            // restored.
            dialog.Closed += (s, e) => { ApplyRequestedTheme(settings.Theme); settingsWindow = null; };
            dialog.Show();
        }

        private void ShowDemo()
        {
            DateTimeOffset now = DateTimeOffset.Now;
            // Demo data is fixed: reset times are offsets from now, and the ElevenLabs row is
            // 64,200 of 100,000 credits, which is 64.2%.
            codexView.Snapshot = new UsageSnapshot
            {
                Plan = "PLUS",
                Rows = new List<UsageRow> {
                    new UsageRow { Label = "5시간 한도", RemainingPercent = 72, ResetsAt = now.AddHours(3).AddMinutes(18) },
                    new UsageRow { Label = "주간 한도", RemainingPercent = 86, ResetsAt = now.AddDays(4).AddHours(7) }
                }
            };
            elevenView.Snapshot = new UsageSnapshot
            {
                Plan = "CREATOR",
                Rows = new List<UsageRow> {
                    new UsageRow { Label = "기본 제공 크레딧", RemainingPercent = 64.2, Remaining = 64200, Limit = 100000, ResetsAt = now.AddDays(12) }
                }
            };
            codexView.LastSuccess = now;
            elevenView.LastSuccess = now;
            SeedDemoUsageHistory();
            ShowExtraDemo();
            Render(codexView, true);
            Render(elevenView, false);
            UpdateFooter();
        }
        /// <summary>
        /// Clearing the recovery UI comes before cancelling, so leftover login URL buttons do not
        /// stay on screen after a cancel.
        /// </summary>
        private void CancelCodexLogin()
        {
            if (clearCodexBrowserRecovery != null) clearCodexBrowserRecovery();
            clearCodexBrowserRecovery = null;
            if (codexLoginOperation != null) codexLoginOperation.Cancel();
        }

        private void BuildElevenSettings(StackPanel body) { BuildApiKeySettings(body, "eleven"); }

        private void BuildOpenAiSettings(StackPanel body) { BuildApiKeySettings(body, "openai"); }

        private void BuildApiKeySettings(StackPanel body, string id)
        {
            bool isEleven = id == "eleven";
            ProviderView view = ViewFor(id);
            ConnectionSteps(body, "API 연결 · 한 번 설정하면 자동 갱신", new string[] {
                isEleven ? "키 발급 페이지에서 API 키를 만드세요." : "조직 소유자 계정으로 Admin API 키를 만드세요.",
                isEleven ? "권한에서 사용자 → 읽기 (User → Read)를 켜세요." : "일반 API 키 대신 조직의 관리자 키를 사용하세요.",
                "아래에 키를 붙여 넣고 ‘연결 확인 후 저장’을 누르세요."
            });
            WrapPanel links = new WrapPanel();
            links.Children.Add(SmallAction(isEleven ? "키 발급 · 권한 설정 ↗" : "관리자 키 발급 ↗", () => OpenOfficialPage(isEleven ? "https://elevenlabs.io/app/settings/api-keys" : "https://platform.openai.com/settings/organization/admin-keys")));
            if (!isEleven) links.Children.Add(SmallAction("사용량 페이지 ↗", () => OpenOfficialPage("https://platform.openai.com/usage")));
            body.Children.Add(links);
            body.Children.Add(ConnectionText(isEleven ? "ElevenLabs API 키" : "OpenAI Admin API 키", 14, "#252827", FontWeights.SemiBold, new Thickness(0, 15, 0, 7)));
            PasswordBox key = new PasswordBox(); AutomationProperties.SetName(key, isEleven ? "ElevenLabs API 키" : "OpenAI Admin API 키"); body.Children.Add(key);
            Func<string> savedKey = delegate { return isEleven ? eleven.ApiKey : extras.OpenAiAdminApiKey; };
            TextBlock hint = ConnectionText(String.IsNullOrEmpty(savedKey()) ? "붙여 넣은 키는 화면에 표시되지 않습니다." : "저장된 키가 있습니다. 비워 두면 기존 키로 다시 확인합니다.", 10, "#647070", FontWeights.Normal, new Thickness(0, 6, 0, 12));
            body.Children.Add(hint);
            LocalizedButton save = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "연결 확인 후 저장", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MinWidth = 150 };
            body.Children.Add(save);
            TextBlock feedback = MakeConnectionFeedback(body);
            // Registered per provider id, so rebuilding this page replaces the earlier refresher.
            connectionStateRefreshers[id] = delegate { RefreshConnectionEditor(id); };
            RefreshConnectionEditor(id);
            StackPanel advanced = new LocalizedStackPanel();
            TextBox budget = null;
            if (!isEleven)
            {
                advanced.Children.Add(ConnectionText("월 예산 (USD · 선택)", 14, "#475256", FontWeights.SemiBold, new Thickness(0, 0, 0, 6)));
                // The budget is shown with the invariant culture and at most two decimals, for
                // example 25.5 shows as "25.5".
                budget = new LocalizedTextBox { Text = extras.OpenAiMonthlyBudgetUsd.HasValue ? extras.OpenAiMonthlyBudgetUsd.Value.ToString("0.##", CultureInfo.InvariantCulture) : "" };
                AutomationProperties.SetName(budget, "OpenAI 월 예산 USD"); advanced.Children.Add(budget);
                advanced.Children.Add(ConnectionText("비우면 사용 금액만 표시합니다. 입력하면 설정 예산에서 사용 금액을 뺍니다. 실제 결제 한도는 바뀌지 않습니다.", 10, "#647070", FontWeights.Normal, new Thickness(0, 6, 0, 12)));
            }
            advanced.Children.Add(ConnectionText(isEleven ? "웹과 API가 함께 사용하는 구독 크레딧입니다. 별도 PAYG 선불 잔액은 포함하지 않습니다." : "UTC 기준 이번 달 조직 전체 API 비용입니다. ChatGPT 구독·선불 잔액은 포함하지 않으며 집계가 지연될 수 있습니다.", 11, "#647070", FontWeights.Normal));
            LocalizedButton remove = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "저장된 키 삭제 · 연결 해제", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0), IsEnabled = !String.IsNullOrEmpty(savedKey()) };
            advanced.Children.Add(remove);
            Details(body, isEleven ? "표시 범위 · 연결 해제" : "월 예산 · 표시 범위 · 연결 해제", advanced);
            save.Click += delegate
            {
                string text = key.Password.Trim();
                // An empty box means verify the stored key again. In that case nothing is written
                // to disk, because the reuse check below skips the commit.
                bool reuseSavedKey = text.Length == 0;
                if (reuseSavedKey) text = savedKey() ?? "";
                save.IsEnabled = false; remove.IsEnabled = false;
                feedback.Text = "";
                Task.Factory.StartNew(delegate
                {
                    UsageSnapshot test = isEleven ? eleven.Test(text) : extras.TestOpenAi(text);
                    return test;
                }).ContinueWith(delegate(Task<UsageSnapshot> task)
                {
                    // The box is cleared on every outcome, success or failure, so the pasted key
                    // does not stay in the control.
                    key.Clear(); save.IsEnabled = true;
                    if (task.IsFaulted)
                    {
                        AggregateException failure = task.Exception;
                        Exception error = failure.InnerException ?? failure;
                        feedback.Text = Friendly(error);
                        // After a failure, the remove button is enabled again only if a key is
                        // still stored.
                        remove.IsEnabled = !String.IsNullOrEmpty(savedKey());
                        return;
                    }
                    if (!demo && !reuseSavedKey)
                    {
                        try
                        {
                            WidgetSettings committed = ConnectionConfiguration.CloneSettings(settings);
                            // The in-memory provider key is set before the commit, and the commit
                            // then checks that the reloaded file holds the same value.
                            if (isEleven) { eleven.ApiKey = text; committed.ElevenApiKey = eleven.ApiKey; }
                            else { extras.OpenAiAdminApiKey = text; committed.OpenAiAdminApiKey = extras.OpenAiAdminApiKey; }
                            SettingsOperation.Commit(settings,
                                delegate { return ReloadSettings(); },
                                delegate(WidgetSettings stored)
                                {
                                    if (stored == null) throw new InvalidOperationException();
                                    // The reloaded settings must hold exactly the keys this commit
                                    // wrote, compared ordinally with null treated as empty. A
                                    // mismatch means another running instance wrote in between,
                                    // and the commit is refused instead of overwriting its change.
                                    if (!String.Equals(stored.ElevenApiKey ?? "", committed.ElevenApiKey ?? "", StringComparison.Ordinal) ||
                                        !String.Equals(stored.OpenAiAdminApiKey ?? "", committed.OpenAiAdminApiKey ?? "", StringComparison.Ordinal))
                                        throw new SettingsOperationException("다른 실행 중인 인스턴스가 연결 설정을 변경했습니다. 최신 설정을 확인한 뒤 다시 시도해 주세요.");
                                    ReplaceSharedSettingsFromDisk(stored);
                                    ApplyProviderSettings(stored, isEleven ? "eleven" : "openai");
                                    foreach (ProviderView changed in SidebarProviderViews) SyncViewConnection(changed, ConnectionForView(stored, changed));
                                    SyncViewConnection(view, isEleven ? ConnectionForEleven(stored) : ConnectionForExtra(stored, id));
                                });
                        }
                        catch (SettingsSaveFailure failure) { feedback.Text = failure.Message; remove.IsEnabled = !String.IsNullOrEmpty(savedKey()); return; }
                        catch (Exception failure) { feedback.Text = Friendly(failure); remove.IsEnabled = !String.IsNullOrEmpty(savedKey()); return; }
                    }
                    remove.IsEnabled = !String.IsNullOrEmpty(savedKey());
                    hint.Text = "저장된 키가 있습니다. 비워 두면 기존 키로 다시 확인합니다.";
                    // Completing the schedule restarts the automatic refresh timing from this
                    // successful manual test.
                    view.Snapshot = task.Result; view.LastSuccess = DateTimeOffset.Now; view.RefreshSchedule.Complete(DateTimeOffset.Now); Render(view, selectedId == id); UpdateFooter();
                }, TaskScheduler.FromCurrentSynchronizationContext());
            };
            remove.Click += delegate
            {
                try
                {
                    if (!demo)
                    {
                        WidgetSettings committed = ConnectionConfiguration.CloneSettings(settings);
                        if (isEleven) { eleven.ApiKey = ""; committed.ElevenApiKey = ""; }
                        else { extras.OpenAiAdminApiKey = ""; committed.OpenAiAdminApiKey = ""; }
                        SettingsOperation.Commit(settings,
                            delegate { return ReloadSettings(); },
                            delegate(WidgetSettings stored)
                            {
                                if (stored == null) throw new InvalidOperationException();
                                // Same concurrency check as for saving: after removal both stored
                                // keys must equal the committed values, where the removed key is
                                // now empty.
                                if (!String.Equals(stored.ElevenApiKey ?? "", committed.ElevenApiKey ?? "", StringComparison.Ordinal) ||
                                    !String.Equals(stored.OpenAiAdminApiKey ?? "", committed.OpenAiAdminApiKey ?? "", StringComparison.Ordinal))
                                    throw new SettingsOperationException("다른 실행 중인 인스턴스가 연결 설정을 변경했습니다. 최신 설정을 확인한 뒤 다시 시도해 주세요.");
                                ReplaceSharedSettingsFromDisk(stored);
                                ApplyProviderSettings(stored, isEleven ? "eleven" : "openai");
                                foreach (ProviderView changed in SidebarProviderViews) SyncViewConnection(changed, ConnectionForView(stored, changed));
                                SyncViewConnection(view, isEleven ? ConnectionForEleven(stored) : ConnectionForExtra(stored, id));
                            });
                    }
                    // Runs in demo mode too, where nothing is written to disk. Deactivating the
                    // schedule stops automatic refresh for the removed connection.
                    key.Clear(); view.LastSuccess = null; view.RefreshSchedule.Deactivate(); ApplyCachedConnectionState(view); Render(view, selectedId == id); UpdateFooter(); remove.IsEnabled = false; hint.Text = "붙여 넣은 키는 화면에 표시되지 않습니다.";
                }
                catch (SettingsSaveFailure failure) { feedback.Text = failure.Message; }
                catch (Exception failure) { feedback.Text = Friendly(failure); }
            };
        }

        private void BuildCodexSettings(StackPanel body)
        {
            bool operationFeedback = false;
            UsageSnapshot operationSnapshot = null;
            DateTimeOffset? operationLastSuccess = null;
            string operationError = null;
            Action rememberResult = delegate
            {
                // Captures the view state only once per run. Repeated calls before the run
                // finishes keep the first capture, so the value restored on cancel is the
                // pre-operation state and never an intermediate one.
                if (!operationFeedback)
                {
                    operationFeedback = true;
                    operationSnapshot = codexView.Snapshot;
                    operationLastSuccess = codexView.LastSuccess;
                    operationError = codexView.ErrorMessage;
                }
            };
            ConnectionEnvironmentControl environment = AddConnectionEnvironment(body, "codex", settings.CodexWslDistribution);
            // Order of the steps shown to the user matches the button flow below: install check
            // first, then the connection check or browser login, and only a successful usage read
            // counts as connected.
            ConnectionSteps(body, "설치 확인 → 로그인 확인 → 사용량 확인", new string[] {
                "Codex가 설치되어 있는지 먼저 확인합니다. 없으면 설치 안내를 따라 설치하세요.",
                "설치 후 ‘연결 확인’을 누르세요. 로그인이 필요하면 브라우저에서 로그인합니다.",
                "사용량 확인에 성공하면 연결합니다. 기존 서비스 연결과 이력은 유지됩니다."
            });
            WrapPanel actions = new WrapPanel();
            LocalizedButton check = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "연결 확인", Margin = new Thickness(0, 0, 8, 8) };
            LocalizedButton login = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "브라우저로 로그인", Margin = new Thickness(0, 0, 8, 8) };
            LocalizedButton cancel = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "로그인 취소", Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
            LocalizedButton install = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "Codex 설치 방법 보기", Margin = new Thickness(0, 0, 8, 8), Visibility = Visibility.Collapsed };
            actions.Children.Add(install);
            actions.Children.Add(check);
            actions.Children.Add(login);
            actions.Children.Add(cancel);
            body.Children.Add(actions);

            TextBlock feedback = MakeConnectionFeedback(body);
            CodexBrowserRecovery recovery = new CodexBrowserRecovery();
            WrapPanel recoveryActions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
            LocalizedButton openLoginUrl = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "브라우저 다시 열기", Margin = new Thickness(0, 0, 8, 8) };
            LocalizedButton copyLoginUrl = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "로그인 주소 복사", Margin = new Thickness(0, 0, 0, 8) };
            recoveryActions.Children.Add(openLoginUrl);
            recoveryActions.Children.Add(copyLoginUrl);
            body.Children.Add(recoveryActions);
            Action clearRecovery = delegate
            {
                recovery.Clear();
                recoveryActions.Visibility = Visibility.Collapsed;
            };
            // Stored on the window so CancelCodexLogin can hide this page's recovery buttons.
            clearCodexBrowserRecovery = clearRecovery;
            Action openBrowser = delegate { recovery.Open(login, Clipboard.SetText); };
            openLoginUrl.Click += delegate { openBrowser(); };
            copyLoginUrl.Click += delegate { recovery.Copy(login, Clipboard.SetText); };
            install.Click += delegate { OpenOfficialPage(CodexGuideUrl); };

            WrapPanel officialGuide = new WrapPanel();
            officialGuide.Children.Add(SmallAction("Codex 설치 안내 ↗", () => OpenOfficialPage(CodexGuideUrl)));
            body.Children.Add(officialGuide);
            StackPanel advanced = new LocalizedStackPanel();
            advanced.Children.Add(ConnectionText("자동 검색에 실패한 경우에만 codex.exe를 선택하세요.", 11, "#647070", FontWeights.Normal, new Thickness(0, 0, 0, 8)));
            Grid pathRow = new LocalizedGrid();
            pathRow.ColumnDefinitions.Add(new ColumnDefinition());
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBox path = new LocalizedTextBox { Text = settings.CodexPath };
            AutomationProperties.SetName(path, "Codex 실행 파일 경로");
            pathRow.Children.Add(path);
            LocalizedButton browse = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "찾기", Margin = new Thickness(8, 0, 0, 0) };
            Grid.SetColumn(browse, 1); pathRow.Children.Add(browse);
            advanced.Children.Add(pathRow);
            Details(body, "고급 설정 · Codex 실행 파일 위치", advanced);

            Func<bool> installed = delegate { return codex.IsInstalled(); };
            Action updateActions = delegate
            {
                // installed() returns a plain bool, so this means "not installed". Without Codex
                // only the install guide button is shown. The cancel button appears only while an
                // operation is running.
                bool missing = installed().Equals(false);
                check.Visibility = missing ? Visibility.Collapsed : Visibility.Visible;
                install.Visibility = missing ? Visibility.Visible : Visibility.Collapsed;
                login.Visibility = missing ? Visibility.Collapsed : Visibility.Visible;
                cancel.Visibility = !missing && operationFeedback ? Visibility.Visible : Visibility.Collapsed;
            };
            Action updateState = delegate { updateActions(); UpdatePreview("codex"); };
            // Changing the environment can change whether Codex is found, so the buttons are
            // enabled again from a fresh install check.
            environment.Changed = delegate { updateState(); check.IsEnabled = installed(); login.IsEnabled = installed(); };
            connectionStateRefreshers["codex"] = updateState;
            updateState();

            Action<bool> runLogin = delegate(bool browserLogin)
            {
                // Only one Codex login or check can run at a time. A second click is ignored while
                // a token is pending.
                if (codexLoginOperation != null) return;
                rememberResult(); check.IsEnabled = false; login.IsEnabled = false; cancel.Visibility = Visibility.Visible;
                recovery.Clear(); recoveryActions.Visibility = Visibility.Collapsed; feedback.Text = "";
                CancellationTokenSource operationToken = new CancellationTokenSource();
                codexLoginOperation = operationToken;
                Action<string> showLoginUrl = delegate(string url)
                {
                    // The login URL callback may arrive on the background task, so showing the
                    // recovery buttons is sent through the dispatcher to the UI thread.
                    Dispatcher.BeginInvoke(new Action(delegate { recovery.Show(url); recoveryActions.Visibility = Visibility.Visible; }));
                };
                Task.Factory.StartNew(delegate
                {
                    return browserLogin ? codex.Login(operationToken.Token, showLoginUrl) : codex.CheckConnection(operationToken.Token);
                }).ContinueWith(delegate(Task<UsageSnapshot> task)
                {
                    // Clear the shared operation slot only if it still holds this run's token. If
                    // a newer run has already replaced it, this stale continuation must leave that
                    // one in place so it stays cancellable.
                    if (ReferenceEquals(codexLoginOperation, operationToken)) codexLoginOperation = null;
                    operationToken.Dispose();
                    if (task.IsFaulted)
                    {
                        Exception error = task.Exception.InnerException ?? task.Exception;
                        // A cancelled login or check puts back the snapshot, last-success time and
                        // error captured before the run. Cancelling must leave the view as it was,
                        // without showing a failure message.
                        if (error is OperationCanceledException)
                        {
                            codexView.Snapshot = operationSnapshot;
                            codexView.LastSuccess = operationLastSuccess;
                            codexView.ErrorMessage = operationError;
                        }
                        else feedback.Text = Friendly(error);
                    }
                    else
                    {
                        codexView.Snapshot = task.Result; codexView.LastSuccess = DateTimeOffset.Now; codexView.RefreshSchedule.Complete(DateTimeOffset.Now);
                    }
                    // The next operation captures the view state afresh. updateActions also reads
                    // this flag to hide the cancel button.
                    operationFeedback = false;
                    updateState(); check.IsEnabled = installed(); login.IsEnabled = installed();
                    Render(codexView, selectedId == "codex"); UpdateFooter();
                }, TaskScheduler.FromCurrentSynchronizationContext());
            };

            path.TextChanged += delegate
            {
                string trimmed = path.Text.Trim();
                string current = settings == null ? "" : (settings.CodexPath ?? "").Trim();
                // TextChanged also fires when the box is filled with the saved path. Stopping when
                // the trimmed text matches the stored path avoids a save and any login cancel when
                // nothing really changed.
                if (trimmed == current) return;
                bool operation = codexLoginOperation != null; login.IsEnabled = false; check.IsEnabled = false;
                // A running login or check is cancelled when the executable path changes.
                if (operation) CancelCodexLogin();
                try
                {
                    // The path is saved on every edit. RemoveForbidden is applied to the copy
                    // before the save, so the in-memory settings always match what was written.
                    WidgetSettings committed = ConnectionConfiguration.CloneSettings(settings); committed.CodexPath = trimmed; ConnectionConfiguration.RemoveForbidden(committed, "codex");
                    // In demo mode the change stays in memory only.
                    if (!demo) SettingsStore.Save(committed);
                    settings = committed;
                    feedback.Text = "";
                }
                catch (Exception failure) { feedback.Text = Friendly(failure); return; }
                updateState();
                check.IsEnabled = installed(); login.IsEnabled = installed();
            };
            browse.Click += delegate
            {
                WinForms.OpenFileDialog dialog = new WinForms.OpenFileDialog();
                dialog.Filter = "Codex 실행 파일 (codex.exe)|codex.exe|실행 파일 (*.exe)|*.exe|모든 파일 (*.*)|*.*";
                dialog.Title = "Codex 실행 파일 선택";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog() == WinForms.DialogResult.OK) path.Text = dialog.FileName;
            };
            login.Click += delegate { runLogin(true); };
            cancel.Click += delegate { CancelCodexLogin(); };
            check.Click += delegate { runLogin(false); };
            body.Children.Add(ConnectionText("Codex 구독 한도와 추가 크레딧을 표시합니다. 일반 ChatGPT 대화의 남은 횟수는 포함하지 않습니다.", 11, "#647070", FontWeights.Normal, new Thickness(0, 16, 0, 0)));
        }
    }
}
