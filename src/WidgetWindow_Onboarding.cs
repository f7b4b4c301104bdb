/*
 * Builds the pieces of the management dialogs and the first-run connection guide. Shared helpers
 * make two-column settings rows that restack when narrow, action buttons whose labels wrap, and
 * larger input styles. A collapsible notice strip shows a recovery message read from the data
 * directory, and its button acknowledges that message. The guide runs as follows:
 * InitializeOnboarding decides whether to offer it, ShowInitialOnboarding defers opening to
 * background priority, CreateOnboardingDialog loads and persists state, and RenderOnboarding
 * rebuilds the body and buttons for onboardingStep. onboardingProbeGeneration is incremented on
 * backward steps, on opening connection settings, and on close or stop.
 */
using System;
using WinForms = System.Windows.Forms;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace UsageWidget
{
    public partial class WidgetWindow
    {
        // A two-column settings row with local i18n, Tab reachability and name.
        private Grid ManagementRow(StackPanel parent, string title, string description, FrameworkElement control)
        {
            // Column 0 (star) holds the caption and column 1 (Auto) holds the control. The second
            // row stays empty unless the layout restacks.
            var row = new LocalizedGrid { Margin = new Thickness(0, 4, 0, 12) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var caption = new LocalizedStackPanel { Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
            caption.Children.Add(T(title, 14, "#252827", FontWeights.Medium));
            // Blank or whitespace-only descriptions add no text block, so the caption is just the
            // title.
            if (!string.IsNullOrWhiteSpace(description)) caption.Children.Add(ManagementDescription(description, new Thickness(0, 5, 0, 0)));
            row.Children.Add(caption);
            // Whole-caption hit target for checkbox rows: a click on the
            // caption focuses the checkbox and flips it, as a click on the
            // checkbox itself would.
            var checkbox = control as CheckBox;
            // The cast gives null for any control that is not a CheckBox, so the caption click
            // handling and the restacking below are mutually exclusive.
            if (checkbox != null)
            {
                // A panel with a null background is hit-tested only where its children draw. A
                // transparent brush makes the gaps between texts clickable too.
                caption.Background = System.Windows.Media.Brushes.Transparent;
                caption.MouseLeftButtonUp += (s, e) =>
                {
                    if (!checkbox.IsEnabled) return;
                    checkbox.Focus();
                    // An indeterminate (null) state counts as unchecked, so null becomes true,
                    // true becomes false, and false becomes true.
                    checkbox.IsChecked = !(checkbox.IsChecked ?? false);
                    // Setting IsChecked raises Checked/Unchecked but not Click. Raising Click here
                    // runs the same handlers a direct click on the checkbox would.
                    checkbox.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, checkbox));
                    // Marking the event handled stops it from bubbling to enclosing elements after
                    // the toggle.
                    e.Handled = true;
                };
            }
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
            row.Children.Add(control);
            // Below its caption instead of squeezing the caption to nothing
            // when the row is not wide enough for control plus caption.
            bool stacked = false;
            // `stacked` is captured per row. It remembers the current layout, so the grid is
            // rearranged only when the narrow/wide decision flips.
            row.SizeChanged += (s, e) =>
            {
                // Checkbox rows keep their side-by-side layout. Zero-width notifications during
                // layout are ignored.
                if (e.NewSize.Width <= 0 || checkbox != null) return;
                // An explicit Width is used as is. Otherwise the desired width is used with a
                // floor of 120, so a control that has not measured yet still reserves space.
                double controlWidth = double.IsNaN(control.Width) ? Math.Max(control.DesiredSize.Width, 120) : control.Width;
                // The row is narrow when under 200 px remain for the caption. For example, a 400
                // px row with a 150 px control leaves 400 - 150 - 16 = 234 (wide), while a 350 px
                // row leaves 184 (narrow).
                bool narrow = e.NewSize.Width - controlWidth - 16 < 200;
                // MaxWidth follows the row width, with a floor of 40, on every resize. It is set
                // before the early return so it updates even when the layout does not flip.
                control.MaxWidth = Math.Max(40, e.NewSize.Width);
                if (narrow == stacked) return;
                stacked = narrow;
                // A zero-width column 1 collapses the control column. The control then moves to
                // row 1, column 0, spanning both columns under the caption.
                row.ColumnDefinitions[1].Width = stacked ? new GridLength(0) : GridLength.Auto;
                Grid.SetColumnSpan(caption, stacked ? 2 : 1);
                caption.Margin = stacked ? new Thickness(0, 0, 0, 10) : new Thickness(0, 0, 16, 0);
                Grid.SetRow(control, stacked ? 1 : 0);
                Grid.SetColumn(control, stacked ? 0 : 1);
                Grid.SetColumnSpan(control, stacked ? 2 : 1);
                control.HorizontalAlignment = stacked ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            };
            // An automation name already set by the caller is kept. Only unnamed controls get the
            // row title.
            if (string.IsNullOrWhiteSpace(AutomationProperties.GetName(control))) AutomationProperties.SetName(control, title);
            parent.Children.Add(row);
            return row;
        }
        private TextBlock ManagementDescription(string text, Thickness margin)
        {
            var description = T(text, 13, "#566369", FontWeights.Normal, margin);
            // A fixed 20 px line height keeps wrapped descriptions evenly spaced regardless of
            // font metrics.
            description.LineHeight = 20;
            return description;
        }
        private Button ManagementAction(string label, Action click, bool primary = false)
        {
            // The wrapping template lets long localized labels break onto several lines within the
            // MinWidth/MinHeight box instead of being clipped.
            var button = new LocalizedButton { Content = label, ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, MinWidth = 78, Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(8, 0, 0, 0) };
            if (primary) { button.Background = BrushOf("#2448F5"); button.Foreground = BrushOf("#FFFFFF"); button.BorderBrush = BrushOf("#2448F5"); }
            // A null callback yields a button with no click handler, whose behaviour is left to
            // the caller.
            if (click != null) button.Click += (s, e) => click();
            return button;
        }
        private static DataTemplate ActionTextTemplate()
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            // A Binding with no path binds to the data context. Inside a ContentPresenter that is
            // the button's Content, so the label string becomes the text.
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
            text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            text.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            return new DataTemplate { VisualTree = text };
        }
        // A larger reading size, without enlarging fixed button boxes.
        internal static void ApplyManagementReadingStyles(ResourceDictionary resources)
        {
            Type[] targets = { typeof(TextBox), typeof(PasswordBox), typeof(ComboBox), typeof(ComboBoxItem) };
            foreach (var target in targets)
            {
                // The new style is based on any style already stored under the type key, so
                // earlier setters still apply. When none exists, BasedOn is null.
                var style = new Style(target, resources[target] as Style);
                style.Setters.Add(new Setter(Control.FontSizeProperty, 14.0));
                // Combo box items get only the larger font. The 38 px minimum height applies to
                // the boxes themselves.
                if (target != typeof(ComboBoxItem)) style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 38.0));
                // Storing the style under the type key replaces the implicit style for every
                // control of that type within these resources.
                resources[target] = style;
            }
            UiL.AddStyles(resources);
        }

        // ---- Membership stubs and recovery notice ------------------------
        private void InitializeMembership(MembershipClient supplied)
        {
        }
        private void AttachMembershipActivation(Window window)
        {
        }
        private Task RestoreMembershipAsync() => Task.FromResult<object>(null);
        private Task CheckMembershipAsync() => Task.FromResult<object>(null);
        private Task RecoverMembershipAfterNetworkAsync() => Task.FromResult<object>(null);
        private Task RefreshMembershipOnActivationAsync() => Task.FromResult<object>(null);
        private void ApplyMembershipState() => RefreshMembershipStatusNotice();
        private void OpenAccount() => OpenPlan();
        private FrameworkElement BuildMembershipStatusNotice()
        {
            // This compact strip reports profile-recovery status only.
            var panel = new LocalizedStackPanel();
            // The title and detail start empty. RefreshMembershipStatusNotice fills them and sets
            // visibility, as called just below.
            membershipStatusTitle = T("", 11, "#252827", FontWeights.SemiBold);
            membershipStatusDetail = T("", 10, "#647070", FontWeights.Normal, new Thickness(0, 4, 0, 5));
            membershipStatusRetry = SmallAction("확인", async () => await RecheckMembershipFromNoticeAsync());
            panel.Children.Add(membershipStatusTitle);
            panel.Children.Add(membershipStatusDetail);
            panel.Children.Add(membershipStatusRetry);
            membershipStatusNotice = new LocalizedBorder
            {
                Child = panel,
                BorderBrush = BrushOf("#D6D9D7"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(9),
                Margin = new Thickness(0, 0, 0, 9),
                Visibility = Visibility.Collapsed
            };
            // Setting the automation name here labels the strip for screen readers even while its
            // title text is empty.
            AutomationProperties.SetName(membershipStatusNotice, "일부 기록 복구 안내");
            RefreshMembershipStatusNotice();
            return membershipStatusNotice;
        }
        private void RefreshMembershipStatusNotice()
        {
            // Before BuildMembershipStatusNotice has run, the strip fields do not exist, so there
            // is nothing to update.
            if (membershipStatusNotice == null) return;
            // Demo mode never reads the data directory, so the notice stays hidden. The boolean
            // asks for the English text when the language is "en".
            string recovery = demo ? null : WidgetDataProfile.ReadRecoveryNoticeFrom(SettingsStore.DataDirectory, L.Language == "en");
            profileRecoveryNoticeVisible = !string.IsNullOrEmpty(recovery);
            membershipStatusTitle.Text = profileRecoveryNoticeVisible ? "일부 기록 복구 안내" : "";
            // A stored acknowledge error takes precedence over the recovery text, so the failure
            // message stays visible in the same place.
            membershipStatusDetail.Text = profileRecoveryNoticeVisible ? (profileRecoveryNoticeError ?? recovery) : "";
            membershipStatusRetry.Content = "확인";
            membershipStatusNotice.Visibility = profileRecoveryNoticeVisible ? Visibility.Visible : Visibility.Collapsed;
        }
        private Task RecheckMembershipFromNoticeAsync()
        {
            // When exiting or in demo mode, this does nothing and returns an already completed
            // task.
            if (exiting || demo) return Task.FromResult<object>(null);
            if (profileRecoveryNoticeVisible)
            {
                // On success, any earlier error is cleared. Any exception from acknowledging is
                // reduced to a permissions message instead of propagating.
                try { WidgetDataProfile.AcknowledgeRecoveryNoticeAt(SettingsStore.DataDirectory); profileRecoveryNoticeError = null; }
                catch { profileRecoveryNoticeError = "복구 안내를 닫지 못했습니다. 설정 폴더의 파일 권한을 확인한 뒤 다시 시도해 주세요."; }
                // Re-reading the notice afterwards means the strip hides only if the read now
                // returns nothing.
                RefreshMembershipStatusNotice();
            }
            return Task.FromResult<object>(null);
        }
        /// <summary>
        /// Only the exact language code "en" selects English. Every other value, including null,
        /// selects Korean.
        /// </summary>
        private static string OnboardingText(string korean, string english) { return L.Language == "en" ? english : korean; }

        private void InitializeOnboarding()
        {
            // Computed once at startup. Demo mode never offers the guide automatically.
            initialOnboardingPending = !demo && OnboardingStore.ShouldOffer(SettingsStore.DataDirectory);
            // The guide is attempted each time the loaded window becomes visible.
            // ShowInitialOnboarding itself ensures it opens at most once.
            IsVisibleChanged += (s, e) => { if (IsLoaded && IsVisible) ShowInitialOnboarding(); };
            // The timer runs only while the guide is open: started in OpenOnboarding and stopped
            // on close or StopOnboarding.
            onboardingTimer.Interval = TimeSpan.FromMilliseconds(700);
            onboardingTimer.Tick += (s, e) => RefreshOnboardingProgress();
        }
        private void ShowInitialOnboarding()
        {
            // The window must be visible and non-transparent, and ShowActivated must be true. A
            // window shown without activation does not pop the guide.
            if (!initialOnboardingPending || demo || exiting || !IsVisible || Opacity <= 0 || !ShowActivated) return;
            // Clearing the flag before dispatching stops a second visibility change from queueing
            // another open.
            initialOnboardingPending = false;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (!exiting && IsVisible && Opacity > 0 && ShowActivated) { OpenOnboarding(); return; }
                // If the window hid, faded, or began exiting before the background callback ran,
                // the flag is restored so a later visibility change retries.
                initialOnboardingPending = true;
            }));
        }
        private void OpenOnboarding()
        {
            if (exiting) return;
            // Only one guide window exists at a time. A second request just brings the open one
            // forward.
            if (onboardingWindow != null) { onboardingWindow.Activate(); return; }
            var dialog = CreateOnboardingDialog();
            onboardingTimer.Start();
            dialog.Show();
        }

        private Window CreateOnboardingDialog()
        {
            // Opening the guide in any way also cancels the pending automatic offer.
            initialOnboardingPending = false;
            // Demo mode uses fresh, unsaved state. Otherwise the stored progress is loaded,
            // including any previously chosen service.
            onboardingState = demo ? new OnboardingState() : OnboardingStore.Load(SettingsStore.DataDirectory);
            onboardingState.Shown = true;
            // Shown is saved as soon as the dialog is created, so the guide counts as offered even
            // if the window is closed right away.
            PersistOnboarding();
            onboardingStep = 0;
            // Clearing the detection text makes step 2 show its "checking" message until new
            // detection results arrive.
            onboardingDetection = null;
            Window dialog = CreateManagementDialog(OnboardingText("연결 시작 도우미", "Connection guide"), 620, 690, 390);
            onboardingWindow = dialog;
            BuildOnboardingShell();
            // Nulling the fields on close lets RenderOnboarding's null check and OpenOnboarding's
            // single-instance check see the guide as closed. The generation increment marks work
            // begun before the close as belonging to an older generation.
            dialog.Closed += (s, e) =>
            {
                onboardingProbeGeneration++; onboardingTimer.Stop();
                onboardingWindow = null; onboardingBody = null; onboardingActions = null;
                onboardingFeedback = null; onboardingFinish = null;
            };
            RenderOnboarding();
            return dialog;
        }

        private void BuildOnboardingShell()
        {
            // Records the language the shell was built in.
            onboardingLanguage = L.Language;
            onboardingWindow.Title = "Evvatra · " + OnboardingText("연결 시작 도우미", "Connection guide");
            // The out parameter hands back the panel that RenderOnboarding fills with the bottom
            // buttons.
            onboardingBody = ManagementBody(onboardingWindow,
                OnboardingText("첫 서비스를 연결해 보세요", "Connect your first service"),
                OnboardingText("Evvatra 로그인 없이 모든 기능을 무료로 이용합니다. 연결할 AI 서비스를 선택해 주세요.", "Use every feature free without a Evvatra account. Choose an AI service to connect."),
                out onboardingActions);
        }
        private void StopOnboarding()
        {
            // Closing the window also runs its Closed handler, which increments the generation and
            // stops the timer a second time.
            onboardingProbeGeneration++; onboardingTimer.Stop();
            if (onboardingWindow != null) onboardingWindow.Close();
        }
        private void PersistOnboarding()
        {
            // Demo state is never written.
            if (demo) return;
            // Only I/O and access errors are absorbed. They set a flag that RenderOnboarding turns
            // into a visible note, and any other exception propagates.
            try { OnboardingStore.Save(SettingsStore.DataDirectory, onboardingState); onboardingStorageFailed = false; }
            catch (System.IO.IOException) { onboardingStorageFailed = true; }
            catch (UnauthorizedAccessException) { onboardingStorageFailed = true; }
        }

        private void RenderOnboarding()
        {
            // After the dialog closes the body is null, so late renders (for example from the
            // timer) do nothing.
            if (onboardingBody == null) return;
            // Each render rebuilds everything. Resetting the feedback and finish references stops
            // code from updating controls that are no longer shown.
            onboardingBody.Children.Clear(); onboardingActions.Children.Clear();
            onboardingFeedback = null; onboardingFinish = null;
            // Step 0 and step 1 get their own headings. Any other value, in practice 2, shows the
            // third-step heading.
            string step = onboardingStep == 0 ? OnboardingText("1 / 3  서비스 선택", "1 / 3  Choose a service") :
                onboardingStep == 1 ? OnboardingText("2 / 3  연결 준비", "2 / 3  Prepare connection") :
                OnboardingText("3 / 3  첫 사용량 확인", "3 / 3  Verify your first reading");
            onboardingBody.Children.Add(ConnectionText(step, 12, "#647070", FontWeights.SemiBold, new Thickness(0, 0, 0, 16)));
            if (onboardingStep == 0) BuildOnboardingChoices();
            else if (onboardingStep == 1) BuildOnboardingPreparation();
            else BuildOnboardingVerification();
            if (onboardingStorageFailed)
                onboardingBody.Children.Add(ConnectionText(OnboardingText("도우미 진행 상태를 저장하지 못했습니다. 연결 기능은 계속 사용할 수 있습니다.", "Guide progress could not be saved. You can still connect a service."), 11, "#647070", FontWeights.Normal, new Thickness(0, 12, 0, 0)));
            onboardingActions.Children.Add(ManagementAction(OnboardingText("나중에", "Later"), () => { if (onboardingWindow != null) onboardingWindow.Close(); }));
            // Back always increments the generation before rendering. Returning from step 2 to
            // step 1 restarts discovery, while returning to step 0 does not.
            if (onboardingStep > 0) onboardingActions.Children.Add(ManagementAction(OnboardingText("이전", "Back"), () => { onboardingStep--; onboardingProbeGeneration++; RenderOnboarding(); if (onboardingStep == 1) StartOnboardingDiscovery(); }));
            // Next moves from step 0 to step 1, renders, then starts discovery, so the feedback
            // text block exists before discovery begins.
            if (onboardingStep == 0) onboardingActions.Children.Add(ManagementAction(OnboardingText("다음", "Next"), () => { onboardingStep = 1; RenderOnboarding(); StartOnboardingDiscovery(); }));
            if (onboardingStep == 2)
            {
                // The finish button closes the guide and then reveals the widget. It starts
                // collapsed, and whether it appears is left to UpdateOnboardingFeedback.
                onboardingFinish = ManagementAction(OnboardingText("위젯에서 보기", "Show widget"), () => { if (onboardingWindow != null) onboardingWindow.Close(); Reveal(); });
                onboardingFinish.Visibility = Visibility.Collapsed; onboardingActions.Children.Add(onboardingFinish); UpdateOnboardingFeedback();
            }
        }

        private void BuildOnboardingChoices()
        {
            onboardingBody.Children.Add(ConnectionText(OnboardingText("사용 중인 서비스를 하나 골라 주세요.", "Choose a service you already use."), 15, "#252827", FontWeights.SemiBold, new Thickness(0, 0, 0, 12)));
            // The list is borderless with a transparent background and stretches its items.
            // Horizontal scrolling is disabled below so the rows wrap instead of scrolling
            // sideways.
            var choices = new ListBox { Background = System.Windows.Media.Brushes.Transparent, Foreground = Fore, BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch, Resources = ServiceNavigationResources() };
            AutomationProperties.SetName(choices, OnboardingText("처음 연결할 서비스", "First service to connect"));
            ScrollViewer.SetHorizontalScrollBarVisibility(choices, ScrollBarVisibility.Disabled);
            // One row per entry in OnboardingStore.ServiceIds: an 18 px icon in a 26 px column,
            // the name, and the connection kind.
            foreach (var id in OnboardingStore.ServiceIds)
            {
                var row = new Grid(); row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) }); row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(new Image { Source = ServiceIcons.Get(id), Width = 18, Height = 18 });
                var name = ConnectionText(OnboardingName(id), 14, "#252827", FontWeights.SemiBold, new Thickness(5, 2, 8, 2)); Grid.SetColumn(name, 1); row.Children.Add(name);
                var kind = ConnectionText(OnboardingMode(id), 10, "#647070", FontWeights.Normal, new Thickness(0, 2, 0, 2)); Grid.SetColumn(kind, 2); row.Children.Add(kind);
                // Below 360 px the kind label moves under the name (row 1, column 1), so long
                // localized labels keep their width.
                row.SizeChanged += (s, e) => { bool stack = e.NewSize.Width < 360; Grid.SetColumn(kind, stack ? 1 : 2); Grid.SetRow(kind, stack ? 1 : 0); kind.Margin = new Thickness(stack ? 5 : 0, stack ? 1 : 2, 0, 2); };
                // Preselecting the stored service restores the earlier choice when the guide is
                // reopened or re-rendered.
                var item = new ListBoxItem { Content = row, Tag = id, Padding = new Thickness(9) }; item.IsSelected = onboardingState.ServiceId == id;
                AutomationProperties.SetName(item, OnboardingName(id) + " · " + OnboardingMode(id));
                choices.Items.Add(item);
            }
            // Only selection changes raised by the list itself count, and a cleared selection is
            // ignored. A new choice resets Completed and is saved immediately.
            choices.SelectionChanged += (s, e) => { if (!ReferenceEquals(e.OriginalSource, choices) || choices.SelectedItem == null) return; onboardingState.ServiceId = (string)((ListBoxItem)choices.SelectedItem).Tag; onboardingState.Completed = false; PersistOnboarding(); };
            onboardingBody.Children.Add(choices);
            onboardingBody.Children.Add(ConnectionText(OnboardingText("선택만으로 기존 서비스가 바뀌지 않습니다. 연결 확인이나 기록 저장에 성공한 뒤 전환됩니다.", "Choosing here keeps your current service. It switches only after a successful connection check or manual save."), 11, "#647070", FontWeights.Normal, new Thickness(0, 12, 0, 0)));
        }
        /// <summary>
        /// One id gets a guide-specific web label. All other ids use the shared usage service name.
        /// </summary>
        private string OnboardingName(string id) { return id == "higgsfield" ? OnboardingText("Higgsfield 웹", "Higgsfield web") : UsageServiceName(id); }
        private string OnboardingMode(string id)
        {
            // Two ids show an API key mode, three show manual entry, and one shows code receipt
            // plus manual. Every other id, including unknown ones, falls to browser sign-in.
            if (id == "eleven" || id == "openai") return OnboardingText("API 키", "API key");
            if (id == "gemini" || id == "cursor" || id == "higgsfield-api") return OnboardingText("수동 기록", "Manual entry");
            if (id == "claude") return OnboardingText("코드 수신 · 수동", "Code receipt / manual");
            return OnboardingText("브라우저 로그인", "Browser sign-in");
        }
        private void BuildOnboardingPreparation()
        {
            // The id comes from saved state. A null or unrecognized id falls through to the
            // manual-reading text below.
            string id = onboardingState.ServiceId;
            onboardingBody.Children.Add(ConnectionText(OnboardingName(id), 20, "#252827", FontWeights.SemiBold, new Thickness(0, 0, 0, 14)));
            // Detection text, once set, replaces the "checking this PC" message. The field is kept
            // so re-rendering step 2 shows the latest result.
            onboardingFeedback = ConnectionText(onboardingDetection ?? OnboardingText("이 PC의 연결 준비 상태를 확인하고 있습니다…", "Checking this PC for connection setup…"), 12, "#647070", FontWeights.Normal, new Thickness(0, 0, 0, 18));
            onboardingBody.Children.Add(onboardingFeedback);
            string detail;
            // Several ids have their own instructions. Every other id gets the manual-reading
            // text.
            if (id == "codex") detail = OnboardingText("Codex 앱 또는 CLI를 설치하고 로그인하세요. 연결 화면에서 ‘연결 확인’을 누르면 기존 로그인을 확인합니다. 로그인이 필요하면 ‘브라우저로 로그인’을 이용하세요. WSL 사용자는 연결 환경에서 배포판을 선택하세요.", "Install and sign in to the Codex app or CLI. Choose ‘Check connection’ in service settings to use your existing sign-in, or ‘Sign in with browser’ if needed. For WSL, choose your distribution in connection settings.");
            else if (id == "claude") detail = OnboardingText("Claude Pro·Max: Claude Code에서 로그인한 뒤 ‘Claude Code 연결’을 누르세요. 다음 응답을 받은 후 ‘수신 확인’으로 한도를 확인합니다. Free·API 키·웹 사용자는 수동 기록을 이용하세요. 설치만으로 잔량 조회가 완료되지는 않습니다.", "Claude Pro/Max: sign in to Claude Code, then choose ‘Connect Claude Code’. After its next response, check the received quota. Free, API-key and web users can enter readings manually. Installation alone does not verify usage.");
            else if (id == "eleven") detail = OnboardingText("ElevenLabs에서 API 키를 만들고 ‘사용자 → 읽기’ 권한을 켜세요. 연결 화면에 키를 입력하고 ‘연결 확인 후 저장’을 누릅니다. 조회에 성공한 키만 이 PC에 암호화 저장합니다.", "Create an ElevenLabs API key with User → Read permission. Enter it in service settings and choose ‘Verify and save’. Only successfully verified keys are encrypted and saved on this PC.");
            else if (id == "openai") detail = OnboardingText("OpenAI 조직 소유자가 발급한 Admin API 키가 필요합니다. 일반 API 키와 ChatGPT 개인 구독은 이 연결에서 조회하지 않습니다. 월 API 비용을 표시하며, 예산은 선택 사항입니다.", "Use an Admin API key from your OpenAI organization owner. This connection cannot read a personal ChatGPT subscription or use a regular API key. It shows monthly API cost; a budget is optional.");
            else if (id == "higgsfield") detail = OnboardingText("연결 화면에서 ‘힉스필드 로그인’을 누르고 브라우저에서 로그인·CLI 접근을 승인하세요. 작업 공간이 여러 개면 사용할 공간을 선택한 뒤 잔량을 확인합니다. 이 창을 닫아도 로그인 대기는 유지됩니다.", "Select ‘Sign in to Higgsfield’ in connection settings, then sign in and approve CLI access in your browser. If you have multiple workspaces, choose one and verify its balance. Closing this guide keeps the pending sign-in running.");
            else detail = OnboardingText("이 서비스는 자동 조회하지 않습니다. 사용량 페이지에서 직접 확인한 값을 연결 화면에 입력하고 저장하세요. 위젯에는 수동 기록과 확인 시각이 표시됩니다. API 키는 필요하지 않습니다.", "This service uses manual readings. Check its usage page, then enter and save the value in service settings. The widget labels it as manual and shows when you checked it. No API key is needed.");
            onboardingBody.Children.Add(ConnectionText(detail, 14, "#252827", FontWeights.Normal, new Thickness(0, 0, 0, 18)));
            onboardingBody.Children.Add(ManagementAction(OnboardingText("연결 화면 열기", "Open connection settings"), OpenOnboardingConnection));
        }
        private void OpenOnboardingConnection()
        {
            // Order matters here. The generation is incremented first, the step is set to 2, and
            // Completed is cleared and saved before rendering. The step 3 view is therefore built
            // before the connection screen opens, and progress is refreshed at once instead of
            // waiting for the next 700 ms tick.
            onboardingProbeGeneration++; onboardingStep = 2; onboardingState.Completed = false; PersistOnboarding(); RenderOnboarding(); OpenServices(onboardingState.ServiceId); RefreshOnboardingProgress();
        }
    }
}
