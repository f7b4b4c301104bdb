/*
 * Builds and runs the widget's settings dialog and the ElevenLabs and OpenAI key editors, and
 * seeds demo data. OpenSettings keeps a single settings window open and fills it with controls
 * read from the current settings. Its save handler builds a new WidgetSettings from those controls
 * plus the fields the dialog does not edit. Outside demo mode it persists the startup registration
 * and the settings together, rolling the registration back if the save fails, before applying the
 * result to the live window. BuildApiKeySettings hands its controls to an ApiKeySetup and
 * registers that editor's Update as the service's state refresher.
 */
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
        /// <summary>
        /// Opens the settings dialog, or brings the existing one forward, with each control seeded
        /// from the current settings.
        /// </summary>
        private void OpenSettings()
        {
            // Only one settings window exists at a time; the Closed handler below sets this field
            // back to null.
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
            // The save button starts with no action because its Click handler needs every control,
            // so it is attached once the controls below exist.
            Button save = ManagementAction("저장", null, true);
            footer.Children.Add(cancel);
            footer.Children.Add(save);

            StackPanel appearance = ManagementSection(body, "화면과 언어", null);
            LocalizedComboBox language = new LocalizedComboBox { Width = 155, FontSize = 14 };
            language.Items.Add(new LocalizedComboBoxItem { Content = "한국어", Tag = "ko" });
            language.Items.Add(new LocalizedComboBoxItem { Content = "English", Tag = "en" });
            // Any stored language other than "en" selects the first item, so an unknown value
            // shows as Korean.
            language.SelectedIndex = settings.Language == "en" ? 1 : 0;
            AutomationProperties.SetName(language, "언어 / Language");
            ManagementRow(appearance, "언어 / Language", null, language);
            LocalizedComboBox theme = new LocalizedComboBox { Width = 155, FontSize = 14 };
            // Without Pro features the combo is disabled but still shows the effective theme,
            // which save then passes through ThemeForSettingsSave.
            theme.IsEnabled = ProFeaturesAvailable;
            theme.Items.Add(new LocalizedComboBoxItem { Content = "다크 · 블랙", Tag = "dark" });
            theme.Items.Add(new LocalizedComboBoxItem { Content = "라이트 · 페이퍼", Tag = "light" });
            theme.SelectedIndex = EffectiveTheme(settings.Theme) == "light" ? 1 : 0;
            AutomationProperties.SetName(theme, "화면 테마");
            // Each selection is applied at once as a preview; the dialog's Closed handler puts
            // back whatever theme settings holds at that point.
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
            // Demo mode never reads the startup registration, and a failed read only sets a
            // message and leaves startupCommand null.
            try { if (!demo) startupCommand = SettingsStore.ReadStartupCommand(); }
            catch { startupReadError = "Windows 자동 실행 등록을 읽지 못했습니다.";}
            // Outside demo mode the checkbox reflects whether a startup command is registered, not
            // the stored StartWithWindows flag.
            LocalizedCheckBox startup = new LocalizedCheckBox { IsChecked = demo ? settings.StartWithWindows : startupCommand != null };
            AutomationProperties.SetName(startup, "Windows 로그인 시 자동 실행");
            ManagementRow(automations, "Windows 로그인 시 자동 실행", null, startup);
            // The path check runs only when a command was read without error, and its result
            // reuses the same message slot as a warning.
            if (!demo && startupCommand != null && startupReadError.Length == 0)
            {
                try { if (!SettingsStore.IsStartupAtCurrentPath()) startupReadError = "이전 실행 위치가 등록되어 있습니다. 저장하면 현재 위치로 갱신합니다."; }
                catch { startupReadError = "자동 실행 경로를 확인하지 못했습니다."; }
            }
            if (startupReadError.Length > 0)
                automations.Children.Add(T(startupReadError, 11, "#91501F", FontWeights.Normal, new Thickness(0, 0, 0, 8)));
            LocalizedComboBox interval = new LocalizedComboBox { Width = 155, FontSize = 14 };
            int[] values = new int[] { 60, 120, 300, 600 };
            // Each label shows whole minutes, so 300 becomes 5, while Tag keeps the seconds as an
            // int for the save handler to cast back.
            foreach (int value in values) interval.Items.Add(new LocalizedComboBoxItem { Content = (value / 60) + "분마다", Tag = value });
            // IndexOf returns -1 for a stored interval outside the list, such as 90; the next line
            // then selects index 1, so saving writes 120 seconds.
            interval.SelectedIndex = Array.IndexOf(values, settings.RefreshSeconds);
            if (interval.SelectedIndex < 0) interval.SelectedIndex = 1;
            AutomationProperties.SetName(interval, "자동 갱신 간격");
            ManagementRow(automations, "자동 갱신", "API 연결 서비스에 적용됩니다. Claude Code 수신값과 수동 기록은 각각의 확인 시각을 표시합니다.", interval);

            StackPanel connections = ManagementSection(body, "연결과 기능", null);
            connections.Children.Add(SmallAction("서비스 연결 · 순서 관리", () => OpenServices(CurrentServiceSelection())));
            connections.Children.Add(SmallAction("알림 · 이력 설정", OpenNotificationSettings));
            // Stays empty until a save fails, when the catch block fills it with the friendly
            // message and scrolls it into view.
            TextBlock error = T("", 11, "#91501F", FontWeights.Normal, new Thickness(0, 12, 0, 0));
            body.Children.Add(error);

            save.Click += delegate
            {
                try
                {
                    // Runs first, before the Copy calls below read from settings into the new
                    // object.
                    CaptureWidgetGeometry();
                    // A fresh object is built rather than editing settings, so a failed save
                    // leaves the live settings untouched; fields the dialog does not edit are
                    // carried over from settings.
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
                    // Demo mode skips the startup registration and the settings file and only
                    // applies the values in memory.
                    if (!demo)
                    {
                        // The old startup command is read before anything changes so it can be
                        // restored; this read sits outside the inner try, so an error here reaches
                        // the outer catch.
                        string autoRunBefore = SettingsStore.ReadStartupCommand();
                        bool autoRunChanged = false;
                        // autoRunChanged turns true only after SetStartup succeeds, so a failure
                        // in SetStartup itself skips the restore and a failure in Save triggers
                        // it.
                        try { SettingsStore.SetStartup(updated.StartWithWindows); autoRunChanged = true; SettingsStore.Save(updated); }
                        catch
                        {
                            // A failed restore replaces the original error with one asking the
                            // user to check startup programs; either way the dialog stays open
                            // with settings unchanged.
                            if (autoRunChanged) { try { SettingsStore.RestoreStartupCommand(autoRunBefore); } catch { throw new InvalidOperationException("자동 실행 설정을 복구하지 못했습니다. Windows 시작 프로그램 설정을 확인해 주세요."); } }
                            throw;
                        }
                    }

                    // Both flags compare old and new values, so they must be taken before settings
                    // is replaced.
                    bool intervalChanged = settings.RefreshSeconds != updated.RefreshSeconds;
                    bool viewModeChanged = settings.CompactView != updated.CompactView;
                    settings = updated;
                    Topmost = settings.AlwaysOnTop;
                    ApplyWidgetViewVisibility();
                    // Stored geometry is reapplied only when switching between compact and full
                    // view.
                    if (viewModeChanged) ApplyWidgetGeometry();
                    // All five provider views restart their schedule from now with the new
                    // interval.
                    if (intervalChanged) foreach (ProviderView view in new ProviderView[] { codexView, elevenView, openAiView, higgsfieldView, claudeView }) view.RefreshSchedule.ChangeInterval(DateTimeOffset.Now, settings.RefreshSeconds);
                    ApplyLanguage(settings.Language);
                    RequestFitHeight();
                    if (!MotionAllowed) StopWidgetMotion();
                    else UpdateRefreshMotion();
                    // The next refresh time restarts from the save, so a 300-second interval puts
                    // it five minutes after saving.
                    nextRefresh = DateTimeOffset.Now.AddSeconds(settings.RefreshSeconds);
                    Render(codexView, true);
                    Render(elevenView, false);
                    RefreshLocalExtras();
                    UpdateFooter();
                    dialog.Close();
                }
                catch (Exception ex) { error.Text = Friendly(ex); error.BringIntoView(); }
            };
            // After a save settings.Theme is the saved choice; after cancel it is the old one,
            // which undoes any unsaved preview.
            dialog.Closed += (s, e) => { ApplyRequestedTheme(settings.Theme); settingsWindow = null; };
            // Show is non-modal, so this returns at once and the handlers above do the rest.
            dialog.Show();
        }

        /// <summary>
        /// Fills the Codex and ElevenLabs views with fixed sample data whose reset times are
        /// offsets from now, then renders as a real refresh would.
        /// </summary>
        private void ShowDemo()
        {
            DateTimeOffset now = DateTimeOffset.Now;
            codexView.Snapshot = new UsageSnapshot
            {
                Plan = "PLUS",
                Rows = new List<UsageRow> {
                    new UsageRow { Label = "5시간 한도", RemainingPercent = 72, ResetsAt = now.AddHours(3).AddMinutes(18) },
                    new UsageRow { Label = "주간 한도", RemainingPercent = 86, ResetsAt = now.AddDays(4).AddHours(7) }
                }
            };
            // Remaining 64200 of Limit 100000 agrees with RemainingPercent 64.2.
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
        private void CancelCodexLogin()
        {
            // The recovery callback runs at most once because it is cleared right after, before
            // the login operation is cancelled.
            if (clearCodexBrowserRecovery != null) clearCodexBrowserRecovery();
            clearCodexBrowserRecovery = null;
            if (codexLoginOperation != null) codexLoginOperation.Cancel();
        }

        private void BuildElevenSettings(StackPanel body) { BuildApiKeySettings(body, "eleven"); }

        private void BuildOpenAiSettings(StackPanel body) { BuildApiKeySettings(body, "openai"); }

        /// <summary>
        /// Builds the ElevenLabs or OpenAI key editor. Its controls live in an ApiKeySetup, whose handlers
        /// store a key only after a usage read with it has succeeded.
        /// </summary>
        private void BuildApiKeySettings(StackPanel body, string id)
        {
            // isEleven is fixed from the id, so any id other than "eleven" gets the OpenAI texts,
            // links and budget field.
            ApiKeySetup editor = new ApiKeySetup { owner = this, id = id, isEleven = id == "eleven", view = ViewFor(id) };
            // The delegate reads the stored key each time it is called, so the editor sees keys
            // saved or removed after it was built.
            editor.savedKey = delegate { return editor.isEleven ? secret : openAiKey; };
            ConnectionSteps(body, "API 연결 · 한 번 설정하면 자동 갱신", new string[] {
                editor.isEleven ? "키 발급 페이지에서 API 키를 만드세요." : "조직 소유자 계정으로 Admin API 키를 만드세요.",
                editor.isEleven ? "권한에서 사용자 → 읽기 (User → Read)를 켜세요." : "일반 API 키 대신 조직의 관리자 키를 사용하세요.",
                "아래에 키를 붙여 넣고 ‘연결 확인 후 저장’을 누르세요."
            });
            WrapPanel links = new WrapPanel();
            links.Children.Add(SmallAction(editor.isEleven ? "키 발급 · 권한 설정 ↗" : "관리자 키 발급 ↗", () => OpenOfficialPage(editor.isEleven ? ElevenKeysUrl : OpenAiKeysUrl)));
            if (!editor.isEleven) links.Children.Add(SmallAction("사용량 페이지 ↗", () => OpenUsagePage(id)));
            body.Children.Add(links);
            body.Children.Add(ConnectionText(editor.isEleven ? "ElevenLabs API 키" : "OpenAI Admin API 키", 14, "#252827", FontWeights.SemiBold, new Thickness(0, 15, 0, 7)));
            editor.key = new PasswordBox();
            AutomationProperties.SetName(editor.key, editor.isEleven ? "ElevenLabs API 키" : "OpenAI Admin API 키");
            body.Children.Add(editor.key);
            // The hint text depends on whether a key is already stored when the editor is built.
            editor.hint = ConnectionText(string.IsNullOrEmpty(editor.savedKey()) ? "붙여 넣은 키는 화면에 표시되지 않습니다." : "저장된 키가 있습니다. 비워 두면 기존 키로 다시 확인합니다.", 10, "#647070", FontWeights.Normal, new Thickness(0, 6, 0, 12));
            body.Children.Add(editor.hint);
            editor.save = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "연결 확인 후 저장", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MinWidth = 150 };
            body.Children.Add(editor.save);
            editor.feedback = MakeConnectionFeedback(body);
            StackPanel advanced = new LocalizedStackPanel();
            // Only OpenAI gets the monthly budget field, so editor.budget stays unset for
            // ElevenLabs.
            if (!editor.isEleven)
            {
                advanced.Children.Add(ConnectionText("월 예산 (USD · 선택)", 14, "#475256", FontWeights.SemiBold, new Thickness(0, 0, 0, 6)));
                // Shown with the invariant culture and at most two decimals, the form the save
                // handler parses back.
                editor.budget = new LocalizedTextBox { Text = extras.OpenAiMonthlyBudgetUsd.HasValue ? extras.OpenAiMonthlyBudgetUsd.Value.ToString("0.##", CultureInfo.InvariantCulture) : "" };
                AutomationProperties.SetName(editor.budget, "OpenAI 월 예산 USD");
                advanced.Children.Add(editor.budget);
                advanced.Children.Add(ConnectionText("비우면 사용 금액만 표시합니다. 입력하면 설정 예산에서 사용 금액을 뺍니다. 실제 결제 한도는 바뀌지 않습니다.", 10, "#647070", FontWeights.Normal, new Thickness(0, 6, 0, 12)));
            }
            advanced.Children.Add(ConnectionText(editor.isEleven ? "웹과 API가 함께 사용하는 구독 크레딧입니다. 별도 PAYG 선불 잔액은 포함하지 않습니다." : "UTC 기준 이번 달 조직 전체 API 비용입니다. ChatGPT 구독·선불 잔액은 포함하지 않으며 집계가 지연될 수 있습니다.", 11, "#647070", FontWeights.Normal, null));
            // Removal starts enabled only when a key is already stored.
            editor.remove = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "저장된 키 삭제 · 연결 해제", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0), IsEnabled = !string.IsNullOrEmpty(editor.savedKey()) };
            advanced.Children.Add(editor.remove);
            // Budget, scope note and removal sit in a collapsible details section below the main
            // key entry.
            Details(body, editor.isEleven ? "표시 범위 · 연결 해제" : "월 예산 · 표시 범위 · 연결 해제", advanced);
            // Handlers are attached only after every editor field is assigned, since they read
            // those fields.
            editor.save.Click += editor.CheckAndSave;
            editor.remove.Click += editor.RemoveKey;
            // Registered per service, so a rebuilt editor replaces the earlier refresher.
            connectionStateRefreshers[id] = editor.Update;
            // One immediate call sets the initial state before any refresher call comes in.
            editor.Update();
        }
    }
}
