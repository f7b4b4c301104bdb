using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace UsageWidget
{
    public partial class WidgetWindow : LocalizedWindow
    {
        private void BuildClaudeSettings(StackPanel body)
        {
            var summary = new LocalizedStackPanel();
            summary.Children.Add(ConnectionText("자동 잔량 연동 · Claude Pro·Max", 14, "#252827", FontWeights.SemiBold));
            summary.Children.Add(ConnectionText("Claude Free는 자동 잔량 연동을 지원하지 않습니다. Free·API 키·웹 사용자는 아래 수동 기록을 이용해 주세요.", 11, "#566369", FontWeights.Normal, new Thickness(0, 5, 0, 0)));
            body.Children.Add(new LocalizedBorder { Child = summary, Background = BrushOf("#F2F3EF"), CornerRadius = new CornerRadius(6), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 10) });
            ConnectionSteps(body, "Claude Code 연결 · API 키 불필요", new[]
            {
                "Claude Code에서 Pro 또는 Max 계정으로 로그인하세요.",
                "‘Claude Code 연결’을 눌러 선택한 환경을 연결하세요.",
                "Claude Code 2.1.304 이상은 대화 없이 ‘잔여량 조회’와 위젯 새로고침으로 확인할 수 있습니다."
            });
            var claudeEnvironment = AddConnectionEnvironment(body, "claude", settings.ClaudeWslDistribution);
            var actions = new WrapPanel();
            var connect = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "Claude Code 연결", Margin = new Thickness(0, 0, 8, 8) };
            var check = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "잔여량 조회", Margin = new Thickness(0, 0, 0, 8) };
            var disconnect = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "위젯 연결 해제", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
            actions.Children.Add(connect); actions.Children.Add(check); body.Children.Add(actions);
            var feedback = MakeConnectionFeedback(body);
            string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;

            var advanced = new LocalizedStackPanel();
            advanced.Children.Add(ConnectionText("Windows Claude 설정 폴더", 14, "#647070", FontWeights.SemiBold));
            var configDirectory = new LocalizedTextBox { Text = settings.ClaudeWindowsConfigDirectory, MaxLength = 32767 };
            AutomationProperties.SetName(configDirectory, "Windows Claude 설정 폴더");
            advanced.Children.Add(configDirectory);
            advanced.Children.Add(ConnectionText("비워 두면 CLAUDE_CONFIG_DIR 또는 기본 .claude 폴더를 사용합니다. 설정할 폴더 안의 settings.json을 변경합니다.", 11, "#647070", FontWeights.Normal, new Thickness(0, 6, 0, 6)));
            var browseDirectory = SmallAction("설정 폴더 찾기", () =>
            {
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dialog.Description = "Claude settings.json이 있는 폴더를 선택합니다.";
                    dialog.ShowNewFolderButton = false;
                    string current = configDirectory.Text.Trim();
                    if (Directory.Exists(current)) dialog.SelectedPath = current;
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        configDirectory.Text = dialog.SelectedPath;
                }
            });
            advanced.Children.Add(browseDirectory);
            var existing = new LocalizedCheckBox { Content = "기존 상태 표시줄에서 수신", IsChecked = settings.ClaudeUseExistingStatusLine, Margin = new Thickness(0, 12, 0, 8) };
            advanced.Children.Add(existing);
            advanced.Children.Add(ConnectionText("기존 상태 표시줄을 유지하려면 체크한 뒤 ‘잔여량 조회’를 누르세요. 아래 명령으로 같은 JSON 입력을 전달하면 기존 응답 수신도 함께 사용할 수 있습니다.", 11, "#647070", FontWeights.Normal, null));
            var copyCommand = SmallAction("수신 명령 복사", () => System.Windows.Clipboard.SetDataObject(exe, true));
            advanced.Children.Add(copyCommand);
            Details(body, "고급 연결 · 설정 폴더 · 기존 상태 표시줄", advanced);

            Action update = null;
            Func<bool> canStart = null;
            update = delegate
            {
                string target;
                bool empty;
                // If the folder text cannot be normalized, compatibility is still updated with a
                // fixed placeholder target instead of failing. The real error is reported when
                // Connect is pressed.
                try { (empty, target) = ClaudeConnection.NormalizeConfigDirectory(configDirectory.Text); }
                catch { empty = false; target = "you@your-distro"; }
                claudeEnvironment.SetCompatibility(empty, target);
                // All advanced controls are locked while a Claude connection or read is pending,
                // so the folder cannot change mid-setup.
                configDirectory.IsEnabled = existing.IsEnabled = browseDirectory.IsEnabled = copyCommand.IsEnabled = canStart();
            };
            // Assigned after update is defined but before the first update() call below, which
            // needs it.
            canStart = () => !IsServiceConnectionPending("claude");
            claudeEnvironment.Changed = update;
            configDirectory.TextChanged += (_, __) => update();
            // The folder is locked while receiving from the existing status line and is re-enabled
            // on uncheck. A later update() call re-enables it from the pending state alone,
            // whatever the checkbox says.
            existing.Checked += (_, __) => { configDirectory.IsEnabled = false; browseDirectory.IsEnabled = false; };
            existing.Unchecked += (_, __) => { configDirectory.IsEnabled = true; browseDirectory.IsEnabled = true; };
            // Registered so other code can re-run this state refresh when the pending state
            // changes.
            connectionStateRefreshers["claude"] = update;
            update();
            connect.Click += async (_, __) =>
            {
                string directory;
                // The folder is normalized again at click time, because the box may have changed
                // since the last update.
                try { (_, directory) = ClaudeConnection.NormalizeConfigDirectory(configDirectory.Text); }
                catch (Exception ex) { ShowConnectionError("Claude Code", ex.Message, feedback, new[] { "폴더 확인" }); return; }
                await RunServiceSetup("claude", "Claude Code 연결", "Claude Code가 실행되면 같은 환경을 선택해 주세요.", feedback, exe, claudeEnvironment.Environment, existing.IsChecked == true, directory);
            };
            check.Click += async (_, __) =>
            {
                // The selection is saved before reading. A save failure aborts the read so it
                // never runs against unsaved settings.
                try { SaveExternalDataUrlSelection("claude"); UpdateEnabledState(); }
                catch (Exception ex) { ShowConnectionError("Claude Code", ex.Message, feedback, new[] { "설정을 저장한 뒤 다시 조회해 주세요." }); return; }
                await RunProviderRead("claude", "Claude Code", feedback, disconnect);
            };

            var help = new WrapPanel();
            help.Children.Add(SmallAction("설치 · 로그인 안내 ↗", () => OpenOfficialPage(ClaudeGuideUrl)));
            help.Children.Add(SmallAction("기존 상태 표시줄 연결 ↗", () => OpenOfficialPage("https://code.claude.com/docs/en/statusline")));
            body.Children.Add(help);

            var diagnostics = new LocalizedStackPanel();
            diagnostics.Children.Add(ConnectionText("• 데이터 수신과 구독 한도 제공 여부는 다릅니다. 한도 미제공만으로 계정의 요금제를 판단하지 않습니다.\n• 프로젝트 설정이 상태 표시줄을 덮어쓰거나 실행을 막고 있는지 확인하세요.\n• Free·API 키·웹 전용 사용자는 수동 기록을 이용할 수 있습니다.", 11, "#647070", FontWeights.Normal));
            diagnostics.Children.Add(ConnectionText("WSL은 배포판 기본 사용자의 ~/.claude/settings.json에 연결합니다. Windows 프로그램 실행(interop)이 허용되어 있어야 합니다. WSL의 별도 설정 폴더는 지원하지 않습니다.", 11, "#647070", FontWeights.Normal, new Thickness(0, 8, 0, 0)));
            diagnostics.Children.Add(ConnectionText("실행 확인 성공은 Claude의 실제 데이터 수신이나 백신 허용을 보장하지 않습니다. 차단 팝업이 보이면 보안 프로그램의 진단 로그를 확인하세요. 보호 기능을 끄거나 예외를 등록하지 마세요.", 11, "#647070", FontWeights.Normal, new Thickness(0, 8, 0, 0)));
            // Disconnect reuses the setup path with no executable and an empty environment.
            disconnect.Click += async (_, __) => await RunServiceSetup("claude", "Claude Code", "", feedback, null, "");
            diagnostics.Children.Add(disconnect);
            Details(body, "연결 문제 해결 · 연결 해제", diagnostics);
        }

        /// <summary>
        /// Any id other than "claude" or "gemini" maps to the Cursor record, so an unknown id
        /// silently reads or writes Cursor's slot.
        /// </summary>
        private ManualUsageRecord GetManual(string id)
        {
            if (id == "claude") return extras.ClaudeManual;
            if (id == "gemini") return extras.GeminiManual;
            return extras.CursorManual;
        }

        private void SetManual(string id, ManualUsageRecord record)
        {
            if (id == "claude") extras.ClaudeManual = record;
            else if (id == "gemini") extras.GeminiManual = record;
            else extras.CursorManual = record;
        }

        private void BuildManualEditor(StackPanel body, string id)
        {
            var record = GetManual(id);
            body.Children.Add(ConnectionText("수동 기록", 14, "#252827", FontWeights.SemiBold, new Thickness(0, 15, 0, 6)));
            body.Children.Add(ConnectionText("기록한 값과 시각이 표시되며 자동으로 최신화되지 않습니다.", 10, "#647070", FontWeights.Normal, new Thickness(0, 0, 0, 12)));
            body.Children.Add(ConnectionText("기준 이름", 14, "#647070", FontWeights.Normal, new Thickness(0, 0, 0, 5)));
            var label = new LocalizedTextBox { Text = record.Label, MaxLength = 80 };
            AutomationProperties.SetName(label, id + " 기록 기준 이름");
            body.Children.Add(label);
            body.Children.Add(ConnectionText(id == "gemini" ? "예: 사용 중인 모델명 / 일일 요청 한도" : "예: 5시간 한도 / 주간 한도 / 월 포함량", 10, "#647070", FontWeights.Normal, new Thickness(0, 4, 0, 10)));
            body.Children.Add(ConnectionText("남은 비율 (%)", 14, "#647070", FontWeights.Normal, new Thickness(0, 0, 0, 5)));
            // Formatted with the invariant culture to match the invariant parse on save. For
            // example, 65.25 is shown as "65.3".
            var percent = new LocalizedTextBox { Text = record.RemainingPercent.HasValue ? record.RemainingPercent.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) : "" };
            AutomationProperties.SetName(percent, id + " 남은 비율");
            body.Children.Add(percent);
            body.Children.Add(ConnectionText("초기화 시각 (선택 · PC 현지 시간)", 14, "#647070", FontWeights.Normal, new Thickness(0, 12, 0, 5)));
            // Shown in local time as "yyyy-MM-dd HH:mm", the same format the save handler parses
            // back.
            var reset = new LocalizedTextBox { Text = record.ResetsAt.HasValue ? record.ResetsAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "" };
            AutomationProperties.SetName(reset, id + " 초기화 시각");
            body.Children.Add(reset);
            body.Children.Add(ConnectionText("형식: yyyy-MM-dd HH:mm · 비우면 초기화 시각을 표시하지 않습니다.", 10, "#647070", FontWeights.Normal, new Thickness(0, 4, 0, 12)));
            var message = ConnectionText(record.ObservedAt.HasValue ? "마지막 기록 " + record.ObservedAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "아직 기록이 없습니다.", 10, "#647070", FontWeights.Normal, new Thickness(0, 9, 0, 0));
            var actions = new WrapPanel();
            var save = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "지금 확인한 값으로 저장", Margin = new Thickness(0, 0, 8, 8) };
            var clear = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "기록 비우기", Margin = new Thickness(0, 0, 0, 8) };
            save.Click += (_, __) => {
                try
                {
                    double remaining;
                    // AllowDecimalPoint alone rejects signs, thousands separators and exponents,
                    // so "-5" and "1e2" fail here rather than at the range check.
                    if (!double.TryParse(percent.Text.Trim(), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out remaining) || remaining < 0 || remaining > 100)
                        throw new InvalidOperationException("남은 비율을 0~100 사이로 입력하세요.");
                    if (string.IsNullOrWhiteSpace(label.Text)) throw new InvalidOperationException("어떤 한도인지 기준 이름을 입력하세요.");
                    DateTimeOffset? resetAt = null;
                    if (!string.IsNullOrWhiteSpace(reset.Text))
                    {
                        DateTime parsed;
                        // Local times that fall in a daylight-saving gap don't exist, and times in
                        // the overlap repeat, so both are rejected instead of guessing an offset.
                        if (!DateTime.TryParseExact(reset.Text.Trim(), "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed)
                            || TimeZoneInfo.Local.IsInvalidTime(parsed) || TimeZoneInfo.Local.IsAmbiguousTime(parsed))
                            throw new InvalidOperationException("초기화 시각을 yyyy-MM-dd HH:mm 형식의 유효한 현지 시간으로 입력하세요.");
                        // The offset is taken for that specific date, so a reset time past a DST
                        // change keeps its correct UTC instant.
                        resetAt = new DateTimeOffset(parsed, TimeZoneInfo.Local.GetUtcOffset(parsed));
                    }
                    var next = new ManualUsageRecord { Label = label.Text.Trim(), RemainingPercent = remaining, ResetsAt = resetAt, ObservedAt = DateTimeOffset.Now };
                    SaveManual(id, next);
                    message.Text = "기록했습니다 · " + next.ObservedAt.Value.ToLocalTime().ToString("MM/dd HH:mm");
                }
                catch (Exception ex) { message.Text = Friendly(ex); }
            };
            clear.Click += (_, __) => {
                try { SaveManual(id, new ManualUsageRecord()); label.Text = ""; percent.Text = ""; reset.Text = ""; message.Text = "기록을 비웠습니다."; }
                catch (Exception ex) { message.Text = Friendly(ex); }
            };
            actions.Children.Add(save); actions.Children.Add(clear); body.Children.Add(actions); body.Children.Add(message);
        }

        /// <summary>
        /// ObservedAt marks a real record. A record without it is a clear and skips validation and
        /// the pending check.
        /// </summary>
        private void SaveManual(string id, ManualUsageRecord next)
        {
            if (next.ObservedAt.HasValue && IsServiceConnectionPending(id)) throw new InvalidOperationException("조회 또는 로그인을 마친 뒤 전환해 주세요.");
            // This validation is repeated because callers other than the editor can pass records,
            // and NaN or infinity would pass the editor-side check only by luck.
            if (next.ObservedAt.HasValue && (string.IsNullOrWhiteSpace(next.Label) || !next.RemainingPercent.HasValue || double.IsNaN(next.RemainingPercent.Value) || double.IsInfinity(next.RemainingPercent.Value) || next.RemainingPercent < 0 || next.RemainingPercent > 100))
                throw new InvalidOperationException("남은 비율을 0~100 사이로 입력하세요.");
            var previous = GetManual(id);
            // The in-memory record is set before persisting and restored if the save throws, so
            // memory never shows a value that was not stored.
            SetManual(id, next);
            // Demo mode never writes to disk.
            try { if (!demo) ExtraSettingsStore.Save(extras); }
            catch { SetManual(id, previous); throw; }
            if (next.ObservedAt.HasValue) CommitVerifiedServiceSelection(id);
            if (!next.ObservedAt.HasValue) ForgetUsageService(id);
            // Clearing the demo Claude record resets its view to the waiting state, so the sample
            // snapshot does not linger.
            if (demo && id == "claude" && !next.ObservedAt.HasValue)
            { claudeView.Snapshot = null; claudeView.LastSuccess = null; claudeView.Source = "code"; claudeView.ReceiptState = ProviderReceiptState.Waiting; claudeView.ReceiptObservedAt = null; claudeView.ReceiptMessage = null; }
            RefreshLocalExtras();
        }

        /// <summary>
        /// Fills every view with sample data in memory only. The Higgsfield settings are mutated
        /// directly, not through the store.
        /// </summary>
        private void ShowExtraDemo()
        {
            showingExtraDemo = true;
            var now = DateTimeOffset.Now;
            openAiView.Snapshot = new UsageSnapshot
            {
                Plan = "예산 기준",
                Note = "예시 · 실제 선불 잔액이 아님",
                Rows = new List<UsageRow> { new UsageRow { Label = "설정 예산 잔여", DisplayValue = "$38.25", DisplaySubtitle = "이번 달 비용 $11.75 · 설정 예산 $50.00", RemainingPercent = 76.5 } }
            };
            claudeView.Snapshot = new UsageSnapshot { Plan = "CODE 예시", Rows = new List<UsageRow> {
                new UsageRow { Label = "5시간 한도", RemainingPercent = 65, ResetsAt = now.AddHours(2) },
                new UsageRow { Label = "주간 한도", RemainingPercent = 82, ResetsAt = now.AddDays(3) } } };
            claudeView.Source = "code"; claudeView.LastSuccess = now; claudeView.Error = null; claudeView.Issue = null;
            claudeView.ReceiptState = ProviderReceiptState.Received; claudeView.ReceiptObservedAt = now; claudeView.ReceiptMessage = null;
            extras.GeminiManual = new ManualUsageRecord { Label = "모델별 일일 요청 (예시)", RemainingPercent = 70, ObservedAt = now };
            extras.CursorManual = new ManualUsageRecord { Label = "월 포함량 (예시)", RemainingPercent = 48, ObservedAt = now };
            higgsfieldView.Snapshot = new UsageSnapshot { Plan = "웹 구독 예시", Rows = new List<UsageRow> { new UsageRow { Label = "남은 크레딧", Remaining = 120, DisplayValue = "120", DisplaySubtitle = "웹 구독 크레딧 · 예시" } } };
            higgsfieldView.LastSuccess = now;
            higgsfieldSettings.ApiBalanceUsd = 12.5;
            higgsfieldSettings.ApiObservedAt = now;
            RefreshLocalExtras();
        }

        private void CancelHiggsfieldOperation()
        {
            if (higgsfieldOperation != null) higgsfieldOperation.Cancel();
        }

        /// <summary>
        /// A field-by-field copy is handed to the background read, so later edits to the live
        /// settings don't affect a read in flight.
        /// </summary>
        private HiggsfieldSettings CopyHiggsfieldSettings()
        {
            return new HiggsfieldSettings
            {
                WebConnected = higgsfieldSettings.WebConnected,
                CliPath = higgsfieldSettings.CliPath,
                WorkspaceId = higgsfieldSettings.WorkspaceId,
                ApiBalanceUsd = higgsfieldSettings.ApiBalanceUsd,
                ApiObservedAt = higgsfieldSettings.ApiObservedAt
            };
        }

        private void SaveHiggsfieldSettings(HiggsfieldSettings value)
        {
            // The field is replaced only after a successful save, so a failed write keeps the old
            // settings.
            if (!demo) HiggsfieldSettingsStore.Save(value);
            higgsfieldSettings = value;
        }

        /// <summary>
        /// Reads the video service's web credits. Demo mode only simulates and never touches the
        /// network or the saved settings. A new call cancels any read in flight, but it returns at
        /// once if the view is still busy, so a rapid second refresh only cancels the first and
        /// starts nothing.
        /// </summary>
        private async Task ReadHiggsfield()
        {
            if (demo)
            {
                higgsfieldView.Snapshot = new HiggsfieldUsageService().Simulate(higgsfieldSettings, extras);
                higgsfieldView.LastSuccess = DateTimeOffset.Now;
                higgsfieldView.Error = null;
                await ObserveProviderAsync("higgsfield", false, null, "웹 구독 연결 예시 — 실제 크레딧 수신 확정이 아님");
                RenderHiggsfield();
                return;
            }
            // Cancelling first makes an older read's continuation see IsCancellationRequested and
            // leave the view alone, so a stale result never overwrites newer state.
            if (higgsfieldOperation != null) higgsfieldOperation.Cancel();
            if (higgsfieldView.Busy) return;
            higgsfieldOperation = new CancellationTokenSource();
            // Captured locally because the field can be replaced or nulled by a later call. Every
            // later check must use this instance, not the field.
            var operation = higgsfieldOperation;
            higgsfieldView.Busy = true;
            RenderHiggsfield();
            bool success = false;
            try
            {
                var result = await higgsfield.GetWebAsync(CopyHiggsfieldSettings(), operation.Token);
                // A cancelled read must not write the snapshot, even if it completed successfully.
                if (operation.IsCancellationRequested) return;
                higgsfieldView.Snapshot = result.Snapshot;
                // A null snapshot keeps the previous success time, so "last updated" only advances
                // when credits were actually read.
                higgsfieldView.LastSuccess = result.Snapshot == null ? higgsfieldView.LastSuccess : DateTimeOffset.Now;
                higgsfieldView.Error = null;
                await ObserveProviderAsync("higgsfield", false, null, null);
                success = result.Snapshot != null;
            }
            catch when (operation.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                if (operation.IsCancellationRequested) return;
                higgsfieldView.Error = HiggsfieldErrorMessage(ex);
                string reason = DiagnosticSanitizer.Sanitize(higgsfieldView.Error, 260);
                string error = ex.Message + " " + (ex.InnerException == null ? "" : ex.InnerException.Message);
                // The diagnostic code is chosen by substring match on the exception text and the
                // inner exception's text, checked in this order, so a message containing both
                // "Login required" and "403" is classed as LoginRequired. Changing message wording
                // elsewhere silently changes the classification.
                ProviderDiagnosticCode code =
                    error.IndexOf("Login required", StringComparison.OrdinalIgnoreCase) >= 0 ? ProviderDiagnosticCode.LoginRequired :
                    error.IndexOf("cookies", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    error.IndexOf("필요", StringComparison.OrdinalIgnoreCase) >= 0 ? ProviderDiagnosticCode.OptionalFieldMissing :
                    error.IndexOf("influence", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    error.IndexOf("잔액 API", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    error.IndexOf("403", StringComparison.OrdinalIgnoreCase) >= 0 ? ProviderDiagnosticCode.SubscriptionUnavailable :
                    ProviderDiagnosticCode.RequestFailed;
                await ObserveProviderAsync("higgsfield", false, code, reason);
            }
            finally
            {
                // A cancelled read leaves Busy alone, because the read that cancelled it may
                // already own the busy state.
                if (!operation.IsCancellationRequested) higgsfieldView.Busy = false;
                // Only the read that still owns the field disposes and clears it. A superseded
                // read must not dispose the newer token source.
                if (higgsfieldOperation == operation) { operation.Dispose(); higgsfieldOperation = null; }
                // Re-rendering and the foreground jump happen only for a read that was not
                // superseded and only while the service is active.
                if (IsServiceActive("higgsfield") && !operation.IsCancellationRequested)
                {
                    RenderHiggsfield();
                    RefreshLocalExtras();
                    if (success && settings.StayOpenAfterUpdate) BringToForeground();
                }
            }
        }

        private void RenderHiggsfield()
        {
            if (higgsfieldView.Body == null) return;
            // Nothing to show yet. The placeholder text depends on whether a read is running.
            if (higgsfieldView.Snapshot == null && String.IsNullOrEmpty(higgsfieldView.Error))
            {
                EmptyExtra(higgsfieldView, higgsfieldView.Busy ? "조회 중" : "로그인 연결", higgsfieldView.Busy ? "웹 구독 크레딧을 확인하고 있습니다." : "힉스필드 로그인 후 웹 구독 크레딧을 자동 조회합니다.");
                return;
            }
            Render(higgsfieldView, false);
            if (higgsfieldView.Snapshot != null)
                higgsfieldView.Body.Children.Add(T("웹 구독 크레딧 · API 달러 잔액은 별도", 10, "#647070", System.Windows.FontWeights.Normal, new System.Windows.Thickness(0, 5, 0, 0)));
        }

        private void RenderHiggsfieldApi()
        {
            if (higgsfieldApiView.Body == null || !IsServiceActive("higgsfield-api")) return;
            // A snapshot is built only when both a balance and its observation time exist. A
            // balance alone is treated as no record.
            higgsfieldApiView.Snapshot = (higgsfieldSettings.ApiBalanceUsd.HasValue && higgsfieldSettings.ApiObservedAt.HasValue) ? HiggsfieldUsageService.ReadApiManual(higgsfieldSettings) : null;
            higgsfieldApiView.LastSuccess = higgsfieldSettings.ApiObservedAt;
            higgsfieldApiView.Error = null;
            higgsfieldApiView.Busy = false;
            if (higgsfieldApiView.Snapshot == null)
            {
                EmptyExtra(higgsfieldApiView, "수동 기록", "API 콘솔에서 확인한 달러 잔액을 기록하세요. 자동 조회는 지원 준비 중입니다.");
                return;
            }
            // Demo mode does not record usage observations.
            if (!demo) ObserveUsage(higgsfieldApiView, "manual");
            Render(higgsfieldApiView, false);
            higgsfieldApiView.Badge.Text = "수동 기록";
            // LastSuccess is non-null here because the snapshot exists only when ApiObservedAt has
            // a value.
            higgsfieldApiView.Body.Children.Add(T("기록 " + higgsfieldApiView.LastSuccess.Value.ToLocalTime().ToString("MM/dd HH:mm") + " · 자동 갱신 안 됨", 10, "#647070", System.Windows.FontWeights.Normal, new System.Windows.Thickness(0, 5, 0, 0)));
        }
    }
}
