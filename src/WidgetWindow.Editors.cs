using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace UsageWidget
{
    public partial class WidgetWindow : LocalizedWindow
    {
        /// <summary>
        /// Builds the Claude Code editor. Its controls live in a ClaudeSetup, whose handlers
        /// install, check and remove the status-line receiver for the chosen environment.
        /// </summary>
        private void BuildClaudeSettings(StackPanel body)
        {
            ClaudeSetup setup = new ClaudeSetup { owner = this, exe = Assembly.GetExecutingAssembly().Location };
            StackPanel summary = new LocalizedStackPanel();
            summary.Children.Add(ConnectionText("자동 잔량 연동 · Claude Pro·Max", 14, "#252827", FontWeights.SemiBold));
            summary.Children.Add(ConnectionText("Claude Free는 자동 잔량 연동을 지원하지 않습니다. Free·API 키·웹 사용자는 아래 수동 기록을 이용해 주세요.", 11, "#566369", FontWeights.Normal, new Thickness(0, 5, 0, 0)));
            body.Children.Add(new LocalizedBorder { Child = summary, Background = BrushOf("#F2F3EF"), CornerRadius = new CornerRadius(6), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 10) });
            ConnectionSteps(body, "Claude Code 연결 · API 키 불필요", new string[] {
                "Claude Code에서 Pro 또는 Max 계정으로 로그인하세요.",
                "‘Claude Code 연결’을 눌러 선택한 환경을 연결하세요.",
                "Claude Code 2.1.304 이상은 대화 없이 ‘잔여량 조회’와 위젯 새로고침으로 확인할 수 있습니다."
            });
            setup.environment = AddConnectionEnvironment(body, "claude", settings.ClaudeWslDistribution);
            WrapPanel actions = new WrapPanel();
            setup.connect = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "Claude Code 연결", Margin = new Thickness(0, 0, 8, 8) };
            setup.check = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "잔여량 조회", Margin = new Thickness(0, 0, 0, 8) };
            actions.Children.Add(setup.connect);
            actions.Children.Add(setup.check);
            body.Children.Add(actions);
            setup.feedback = MakeConnectionFeedback(body);

            StackPanel advanced = new LocalizedStackPanel();
            advanced.Children.Add(ConnectionText("Windows Claude 설정 폴더", 14, "#647070", FontWeights.SemiBold));
            setup.configDirectory = new LocalizedTextBox { Text = settings.ClaudeWindowsConfigDirectory, MaxLength = 32767 };
            AutomationProperties.SetName(setup.configDirectory, "Windows Claude 설정 폴더");
            advanced.Children.Add(setup.configDirectory);
            advanced.Children.Add(ConnectionText("비워 두면 CLAUDE_CONFIG_DIR 또는 기본 .claude 폴더를 사용합니다. 설정할 폴더 안의 settings.json을 변경합니다.", 11, "#647070", FontWeights.Normal, new Thickness(0, 6, 0, 6)));
            setup.browseDirectory = SmallAction("설정 폴더 찾기", setup.BrowseConfigDirectory);
            advanced.Children.Add(setup.browseDirectory);
            setup.existing = new LocalizedCheckBox { Content = "기존 상태 표시줄에서 수신", IsChecked = settings.ClaudeUseExistingStatusLine, Margin = new Thickness(0, 12, 0, 8) };
            advanced.Children.Add(setup.existing);
            advanced.Children.Add(ConnectionText("기존 상태 표시줄을 유지하려면 체크한 뒤 ‘잔여량 조회’를 누르세요. 아래 명령으로 같은 JSON 입력을 전달하면 기존 응답 수신도 함께 사용할 수 있습니다.", 11, "#647070", FontWeights.Normal, null));
            setup.copyCommand = SmallAction("수신 명령 복사", setup.CopyReceiveCommand);
            advanced.Children.Add(setup.copyCommand);
            Details(body, "고급 연결 · 설정 폴더 · 기존 상태 표시줄", advanced);

            WrapPanel help = new WrapPanel();
            help.Children.Add(SmallAction("설치 · 로그인 안내 ↗", () => OpenOfficialPage(ClaudeGuideUrl)));
            help.Children.Add(SmallAction("기존 상태 표시줄 연결 ↗", () => OpenOfficialPage("https://code.claude.com/docs/en/statusline")));
            body.Children.Add(help);

            StackPanel diagnostics = new LocalizedStackPanel();
            diagnostics.Children.Add(ConnectionText("• 데이터 수신과 구독 한도 제공 여부는 다릅니다. 한도 미제공만으로 계정의 요금제를 판단하지 않습니다.\n• 프로젝트 설정이 상태 표시줄을 덮어쓰거나 실행을 막고 있는지 확인하세요.\n• Free·API 키·웹 전용 사용자는 수동 기록을 이용할 수 있습니다.", 11, "#647070", FontWeights.Normal));
            diagnostics.Children.Add(ConnectionText("WSL은 배포판 기본 사용자의 ~/.claude/settings.json에 연결합니다. Windows 프로그램 실행(interop)이 허용되어 있어야 합니다. WSL의 별도 설정 폴더는 지원하지 않습니다.", 11, "#647070", FontWeights.Normal, new Thickness(0, 8, 0, 0)));
            diagnostics.Children.Add(ConnectionText("실행 확인 성공은 Claude의 실제 데이터 수신이나 백신 허용을 보장하지 않습니다. 차단 팝업이 보이면 보안 프로그램의 진단 로그를 확인하세요. 보호 기능을 끄거나 예외를 등록하지 마세요.", 11, "#647070", FontWeights.Normal, new Thickness(0, 8, 0, 0)));
            setup.disconnect = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "위젯 연결 해제", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
            diagnostics.Children.Add(setup.disconnect);
            Details(body, "연결 문제 해결 · 연결 해제", diagnostics);

            // Assigned rather than added, so the environment selector keeps a single Changed
            // handler.
            setup.environment.Changed = setup.update;
            setup.configDirectory.TextChanged += setup.OnConfigDirectoryChanged;
            setup.existing.Checked += setup.OnExistingChecked;
            setup.existing.Unchecked += setup.OnExistingUnchecked;
            setup.connect.Click += setup.ConnectStatusLine;
            setup.check.Click += setup.CheckUsage;
            // Wrapped in a delegate because Disconnect does not take the Click arguments.
            setup.disconnect.Click += delegate { setup.Disconnect(); };
            // Registered per service, so a rebuilt editor replaces the earlier refresher.
            connectionStateRefreshers["claude"] = setup.update;
            // Runs last, after every handler and the refresher are in place, so the first state
            // shown already reflects the loaded settings.
            setup.update();
        }

        /// <summary>
        /// Builds the Codex editor. Its controls live in a CodexSetup, whose ConnectCodex and TestCodex
        /// run the browser login and the connection check.
        /// </summary>
        private void BuildCodexSettings(StackPanel body)
        {
            CodexSetup editor = new CodexSetup { owner = this };
            editor.environment = AddConnectionEnvironment(body, "codex", settings.CodexWslDistribution);
            ConnectionSteps(body, "설치 확인 → 로그인 확인 → 사용량 확인", new string[] {
                "Codex가 설치되어 있는지 먼저 확인합니다. 없으면 설치 안내를 따라 설치하세요.",
                "설치 후 ‘연결 확인’을 누르세요. 로그인이 필요하면 브라우저에서 로그인합니다.",
                "사용량 확인에 성공하면 연결합니다. 기존 서비스 연결과 이력은 유지됩니다."
            });
            WrapPanel actions = new WrapPanel();
            editor.check = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "연결 확인", Margin = new Thickness(0, 0, 8, 8) };
            editor.login = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "브라우저로 로그인", Margin = new Thickness(0, 0, 8, 8) };
            editor.cancel = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "로그인 취소", Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
            editor.install = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "Codex 설치 방법 보기", Margin = new Thickness(0, 0, 8, 8), Visibility = Visibility.Collapsed };
            // Added first, so when shown the install button comes before the connection check.
            actions.Children.Add(editor.install);
            actions.Children.Add(editor.check);
            actions.Children.Add(editor.login);
            actions.Children.Add(editor.cancel);
            body.Children.Add(actions);

            editor.feedback = MakeConnectionFeedback(body);
            editor.recovery = new CodexBrowserRecovery();
            editor.recoveryActions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
            LocalizedButton openLoginUrl = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "브라우저 다시 열기", Margin = new Thickness(0, 0, 8, 8) };
            LocalizedButton copyLoginUrl = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "로그인 주소 복사", Margin = new Thickness(0, 0, 0, 8) };
            editor.recoveryActions.Children.Add(openLoginUrl);
            editor.recoveryActions.Children.Add(copyLoginUrl);
            body.Children.Add(editor.recoveryActions);

            WrapPanel officialGuide = new WrapPanel();
            officialGuide.Children.Add(SmallAction("Codex 설치 안내 ↗", () => OpenOfficialPage(CodexGuideUrl)));
            body.Children.Add(officialGuide);
            StackPanel advanced = new LocalizedStackPanel();
            advanced.Children.Add(ConnectionText("자동 검색에 실패한 경우에만 codex.exe를 선택하세요.", 11, "#647070", FontWeights.Normal, new Thickness(0, 0, 0, 8)));
            advanced.Children.Add(ExecutablePathRow(settings.CodexPath, "Codex 실행 파일 경로", out editor.path, out editor.browse));
            Details(body, "고급 설정 · Codex 실행 파일 위치", advanced);
            body.Children.Add(ConnectionText("Codex 구독 한도와 추가 크레딧을 표시합니다. 일반 ChatGPT 대화의 남은 횟수는 포함하지 않습니다.", 11, "#647070", FontWeights.Normal, new Thickness(0, 16, 0, 0)));

            openLoginUrl.Click += editor.ReopenBrowser;
            copyLoginUrl.Click += editor.CopyLoginUrl;
            editor.install.Click += delegate { OpenOfficialPage(CodexGuideUrl); };
            // Assigned rather than added, so the environment selector keeps a single Changed
            // handler.
            editor.environment.Changed = editor.EnvironmentChanged;
            editor.path.TextChanged += editor.PathTextChanged;
            editor.browse.Click += editor.BrowseExecutable;
            // ConnectCodex and TestCodex take a path setter (setPath) that neither calls.
            editor.login.Click += delegate { editor.ConnectCodex(editor.feedback, editor.updateState, editor.installed, null, editor.clearRecovery, editor.updateActions, editor.login, editor.cancel, editor.check, editor.browse, editor.path, editor.environment, editor.rememberResult); };
            editor.check.Click += delegate { editor.TestCodex(editor.feedback, editor.updateState, editor.installed, null, editor.updateActions, editor.check, editor.login, editor.browse, editor.path, editor.environment, editor.rememberResult); };
            // Cancelling goes through the window, not the editor.
            editor.cancel.Click += delegate { CancelCodexLogin(); };
            // Registered per service, so a rebuilt editor replaces the earlier refresher.
            connectionStateRefreshers["codex"] = editor.updateState;
            // Runs after all handlers and the refresher are registered, so the initial button
            // visibility comes from the current state.
            editor.updateState();
        }

        /// <summary>
        /// The favourite toggle and the overview metric choice of a service's dashboard page. The
        /// controls live in a DashboardPreferenceEditor, whose handlers save each change at once.
        /// </summary>
        private FrameworkElement BuildDashboardPreferencesControls(ProviderView view)
        {
            StackPanel panel = new StackPanel();
            // A null view yields an empty, uncarded panel, so callers always get an element back.
            if (view == null) return panel;
            DashboardPreferenceEditor editor = new DashboardPreferenceEditor { owner = this, view = view, id = view.Id, preferred = DashboardPreferredMetric(view.Id) };
            // Demo mode never counts as manual, so its labels are always translated.
            bool manual = !demo && UsageFreshness.Source(view) == "manual";
            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            editor.favorite = ManagementAction("☆ 즐겨찾기", null, false);
            editor.favorite.Margin = new Thickness(0, 0, 16, 0);
            editor.favorite.VerticalAlignment = VerticalAlignment.Bottom;
            editor.favorite.MinWidth = 108;
            editor.favorite.MinHeight = 38;
            editor.favorite.FontSize = 14;
            editor.favorite.Padding = new Thickness(12, 8, 12, 8);
            AutomationProperties.SetAutomationId(editor.favorite, "favorite:" + editor.id);
            UpdateDashboardFavoriteButton(editor.favorite, editor.id);
            row.Children.Add(editor.favorite);
            StackPanel controls = new StackPanel();
            Grid.SetColumn(controls, 1);
            row.Children.Add(controls);
            controls.Children.Add(DashboardText("개요에 표시할 한도", 13, "#647070", FontWeights.Normal, new Thickness(0, 0, 0, 8)));
            editor.combo = new LocalizedComboBox { FontSize = 14, MinHeight = 38, HorizontalAlignment = HorizontalAlignment.Stretch, IsTextSearchEnabled = true, MaxDropDownHeight = 280 };
            editor.combo.Style = (Style)Resources[typeof(ComboBox)];
            editor.combo.ItemContainerStyle = (Style)Resources[typeof(ComboBoxItem)];
            // The dashboard holds back its refresh while this list is open (see
            // DashboardPreferencePopupOpen).
            dashboardPreferenceMetric = editor.combo;
            // Reset together with the tracked list, so a refresh held back for an earlier list
            // does not carry over to this one.
            dashboardPreferenceRefreshPending = false;
            AutomationProperties.SetAutomationId(editor.combo, "metric:" + editor.id);
            AutomationProperties.SetName(editor.combo, L.Text("개요에 표시할 한도") + " · " + L.Text(UsageServiceName(editor.id)));
            AutomationProperties.SetHelpText(editor.combo, L.Text("Alt+아래쪽 방향키로 목록을 열고 방향키로 선택하세요. 선택한 한도를 확인할 수 없으면 다른 잔량을 표시합니다."));
            editor.combo.ToolTip = L.Text("자동 선택은 확인 가능한 한도 중 잔여 비율이 가장 낮은 항목을 표시합니다.");
            // The empty Tag marks the automatic entry; a null preferred metric selects this item
            // directly.
            editor.automatic = new LocalizedComboBoxItem { Content = "자동 · 낮은 잔량 우선", Tag = "" };
            editor.combo.Items.Add(editor.automatic);
            // A missing snapshot or row list becomes an empty list, and null rows are dropped, so
            // the grouping and the pending check below never see null.
            List<UsageRow> rows = view.Snapshot == null || view.Snapshot.Rows == null ? new List<UsageRow>() : view.Snapshot.Rows.Where(value => value != null).ToList();
            // The preference is stored by label, so a label shared by several rows is not offered.
            foreach (IGrouping<string, UsageRow> group in rows.Where(value => SettingsStore.ValidDashboardMetricLabel(value.Label)).GroupBy(value => value.Label, StringComparer.Ordinal))
            {
                if (group.Count() != 1) continue;
                // A label the user typed is shown as typed.
                editor.combo.Items.Add(manual ? new ComboBoxItem { Content = group.Key, Tag = group.Key } : new LocalizedComboBoxItem { Content = group.Key, Tag = group.Key });
            }
            // FirstOrDefault returns null when the stored label is not among the offered items,
            // for instance because it now appears on two rows or on none.
            ComboBoxItem selected = editor.preferred == null ? editor.automatic : editor.combo.Items.OfType<ComboBoxItem>().FirstOrDefault(editor.IsPreferred);
            // A stored choice missing from the current rows stays visible but cannot be picked.
            if (selected == null)
            {
                // The Tag keeps the stored label, so the disabled placeholder still carries the
                // saved preference. A manual label is shown as typed; any other label is
                // translated before the "현재 확인 불가" suffix.
                selected = new ComboBoxItem { Content = (manual ? editor.preferred : L.Text(editor.preferred)) + " · " + L.Text("현재 확인 불가"), Tag = editor.preferred, IsEnabled = false };
                editor.combo.Items.Add(selected);
            }
            editor.combo.SelectedItem = selected;
            // previous starts at the item shown, which may be the disabled placeholder.
            editor.previous = selected;
            controls.Children.Add(editor.combo);
            panel.Children.Add(row);

            Grid feedbackGrid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            feedbackGrid.ColumnDefinitions.Add(new ColumnDefinition());
            feedbackGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            feedbackGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            feedbackGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            editor.preview = DashboardText(DashboardPreferencePreview(view), 13, "#647070", FontWeights.Normal, null);
            UiL.Raw(editor.preview);
            editor.preview.ToolTip = editor.preview.Text;
            AutomationProperties.SetAutomationId(editor.preview, "preference-preview:" + editor.id);
            feedbackGrid.Children.Add(editor.preview);
            editor.feedback = DashboardText("", 13, "#475256", FontWeights.Normal, null);
            UiL.Raw(editor.feedback);
            AutomationProperties.SetAutomationId(editor.feedback, "preference-feedback:" + editor.id);
            // Polite lets screen readers announce feedback changes without interrupting current
            // speech.
            AutomationProperties.SetLiveSetting(editor.feedback, AutomationLiveSetting.Polite);
            ShowDashboardPreferenceFeedback(editor.id, editor.feedback);
            feedbackGrid.Children.Add(editor.feedback);
            // A preferred metric that is not exactly one usable row now is waiting; the overview
            // shows another remaining value meanwhile, and one click returns to automatic.
            List<UsageRow> pending = editor.preferred == null ? new List<UsageRow>() : rows.Where(editor.IsPreferredRow).ToList();
            // The || short-circuits, so pending[0] is read only when exactly one row matches. Zero
            // rows (label gone) and two or more (label shared) both count as waiting. Usability is
            // judged against DateTimeOffset.Now at build time, so the notice changes only when the
            // card is rebuilt.
            if (editor.preferred != null && (pending.Count != 1 || !DashboardAssessment.IsUsableRow(view, pending[0], DateTimeOffset.Now)))
            {
                DockPanel notice = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = true };
                Button automatic = ManagementAction("자동 선택으로 변경", editor.SelectAutomatic, false);
                automatic.Margin = new Thickness(16, 0, 0, 0);
                automatic.Padding = new Thickness(10, 7, 10, 7);
                automatic.FontSize = 13;
                AutomationProperties.SetAutomationId(automatic, "preference-auto:" + editor.id);
                // LastChildFill stretches the last child, so the button is docked right and added
                // before the text, which then fills the remaining width.
                DockPanel.SetDock(automatic, Dock.Right);
                notice.Children.Add(automatic);
                notice.Children.Add(DashboardText("선택한 한도 확인 대기 · 선택은 유지됩니다.", 13, "#647070", FontWeights.Normal, null));
                panel.Children.Add(notice);
            }
            panel.Children.Add(feedbackGrid);
            // Handlers are attached only after SelectedItem and previous are set. Attaching them
            // earlier would let the initial selection raise SelectionChanged and save a preference
            // the user never chose.
            editor.favorite.Click += editor.FavoriteClicked;
            editor.combo.SelectionChanged += editor.MetricChanged;
            // Paired with the held-back refresh: the window's handler deals with it once the list
            // closes.
            editor.combo.DropDownClosed += DashboardPreferenceDropDownClosed;
            Border card = DashboardCard(panel);
            card.Padding = new Thickness(18, 16, 18, 16);
            return card;
        }

        /// <summary>
        /// An entry of the compact analysis "분석 항목" ComboBox, which shows ToString(); a Manual
        /// label is the user's own text and is not translated.
        /// </summary>
        private sealed class AnalysisMetricChoice
        {
            public string Label;
            public bool Manual;

            public override string ToString()
            {
                return Manual ? Label : L.Text(Label);
            }
        }
    }
}
