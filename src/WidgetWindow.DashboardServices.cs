/*
 * Builds the dashboard's service pages and manages the extra-service cards in the widget's
 * provider list. The dashboard builders assemble cards from shared helpers. A service card or
 * detail page gets a header with action buttons, then a status block from DashboardProviderStatus,
 * then one DashboardUsageRow per UsageRow in the view's snapshot. The extra-service methods load
 * saved settings, add cards with usage-page and connect or manual-record links, and decide
 * visibility from whether each service is ready through a key, a saved configuration or a manual
 * record. RefreshLocalExtras renders those cards and ends in UpdateServiceVisibility, which also
 * refreshes an open dashboard, the layout and the service navigation.
 */
namespace UsageWidget {
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

public partial class WidgetWindow : LocalizedWindow {
    /// <summary>
    /// Placeholder shown when no service is connected, and also the fallback when a detail page's
    /// id has no view. Its single action opens service management preselected with
    /// CurrentServiceSelection.
    /// </summary>
    private FrameworkElement BuildDashboardEmpty() {
        StackPanel panel = new StackPanel { Margin = new Thickness(0, 20, 0, 20) };
        panel.Children.Add(DashboardText("첫 서비스를 연결해 보세요", 20, "#252827", FontWeights.SemiBold));
        panel.Children.Add(DashboardText("연결된 서비스가 여기에 표시됩니다. 로그인이나 API 키가 없는 서비스는 숨겨집니다.", 12, "#647070", FontWeights.Normal, new Thickness(0, 12, 0, 18)));
        Button action = DashboardAction("서비스 연결 · 관리", () => OpenServices(CurrentServiceSelection()), true);
        action.HorizontalAlignment = HorizontalAlignment.Left;
        action.Margin = new Thickness(0);
        panel.Children.Add(action);
        return DashboardCard(panel);
    }

    // A compact current-state card that opens the service detail directly.
    private FrameworkElement BuildDashboardServiceCard(ProviderView view) {
        StackPanel body = new StackPanel();
        DockPanel header = new DockPanel { LastChildFill = true };
        // The id is copied into a local so the click handler captures the id as it was when the
        // card was built, not a later read through the view.
        String valueActionId = view.Id;
        Button valueAction = DashboardAction("자세히 보기", () => OpenDashboardService(valueActionId), false);
        AutomationProperties.SetAutomationId(valueAction, "dashboard-detail:" + view.Id);
        // Right-docked children stack from the right edge in the order they are added, so the
        // detail button sits outermost with connect to its left. The title, added last, fills what
        // remains because LastChildFill is true.
        DockPanel.SetDock(valueAction, Dock.Right);
        header.Children.Add(valueAction);
        String connectActionId = view.Id;
        // The connect button's label depends on the view: an empty Error gives the
        // connect-and-settings label, and any error text gives the check-connection label.
        Button connect = DashboardAction(String.IsNullOrEmpty(view.Error) ? "연결 · 설정" : "연결 확인", () => OpenServices(connectActionId), false);
        AutomationProperties.SetAutomationId(connect, "dashboard-connect:" + view.Id);
        DockPanel.SetDock(connect, Dock.Right);
        header.Children.Add(connect);
        StackPanel title = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(new Image { Source = ServiceIcons.Get(view.Id), Width = 23, Height = 23, Margin = new Thickness(0, 0, 10, 0) });
        title.Children.Add(DashboardText(UsageServiceName(view.Id), 17, "#252827", FontWeights.SemiBold));
        header.Children.Add(title);
        body.Children.Add(header);
        body.Children.Add(DashboardProviderStatus(view));
        // With no snapshot the card shows only the header and status block. Rows is enumerated as
        // Object, so any entry that is not a UsageRow is skipped.
        if (view.Snapshot != null) {
            foreach (Object raw in view.Snapshot.Rows) {
                UsageRow row = raw as UsageRow;
                if (row == null) continue;
                body.Children.Add(DashboardUsageRow(view, row, false));
            }
        }
        Border card = DashboardCard(body);
        // This sets the automation Name, while the buttons above get automation Ids.
        AutomationProperties.SetName(card, "dashboard-service:" + view.Id);
        return card;
    }

    private FrameworkElement DashboardProviderStatus(ProviderView view) {
        // One timestamp feeds both the presentation state and the assessment, so staleness is
        // judged against the same instant in both.
        DateTimeOffset now = DateTimeOffset.Now; UsagePresentationState state = UsagePresentation.Describe(view, now);
        // When there is no usage journal, default tracking options are used for the assessment.
        DashboardAssessmentState assessment = DashboardAssessment.Assess(view, usageJournal == null ? new UsageTrackingOptions() : usageJournal.Options, now);
        StackPanel block = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        string source = UsageFreshness.Source(view);
        // Only the exact source "manual" or "code" gets its own label. Every other source,
        // including any "code:"-prefixed one, is labelled as automatic lookup here.
        string updateKind = source == "manual" ? "수동 기록" : source == "code" ? "Claude Code 수신" : "자동 조회";
        string observed = state.ObservedAt.HasValue ? state.ObservedAt.Value.ToLocalTime().ToString("MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "—";
        // Precedence: busy wins, then unknown items, then the plain state label. With HasUnknown
        // and UsableCount 2 the partial "some items need checking" label is shown; with HasUnknown
        // and UsableCount 0 the assessment's own StatusLabel is used.
        string statusLabel = UsagePresentation.ShowBusy(view) ? "갱신 중" : assessment.HasUnknown ? assessment.UsableCount > 0 ? "일부 항목 확인 필요" : assessment.StatusLabel : state.Label;
        bool warning = state.Warning || assessment.HasUnknown;
        // The status and update-kind parts go through L.Text. The observed time is a fixed MM/dd
        // HH:mm local stamp, or a dash when there is none.
        string line = L.Text(statusLabel) + " · " + L.Text(updateKind) + " · " + observed;
        TextBlock status = DashboardText(line, 11, warning ? "#252827" : "#647070", warning ? FontWeights.SemiBold : FontWeights.Normal);
        UiL.Raw(status);
        block.Children.Add(status);
        String message = state.Message;
        // A fallback hint is chosen only when the state has no message and some item is unknown.
        // Unlike the label above, this check treats both "code" and "code:"-prefixed sources as
        // the Claude Code case.
        if (String.IsNullOrEmpty(message) && assessment.HasUnknown) {
            message = source == "manual" ? "서비스에서 잔량을 확인하고 수동 기록을 갱신하세요." : source == "code" || source.StartsWith("code:", StringComparison.Ordinal) ? "Claude Code에서 새 응답 후 갱신됩니다." : "새로고침으로 최신 잔량을 확인하세요. 문제가 계속되면 연결 · 설정을 확인하세요.";
        }
        if (!String.IsNullOrEmpty(message))
            block.Children.Add(DashboardText(message, 14, "#475256", FontWeights.Normal, new Thickness(0, 10, 0, 0)));
        return block;
    }

    /// <summary>
    /// Renders one usage row as label, large value, optional bar, subtitle or credits, reset time
    /// and, when detailed is true, the row's Detail text.
    /// </summary>
    private FrameworkElement DashboardUsageRow(ProviderView view, UsageRow row, bool detailed) {
        StackPanel block = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        Grid header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A null row label falls back to the generic usage-limit text.
        TextBlock label = DashboardText(row.Label ?? "사용 한도", 14, "#647070", FontWeights.Normal, new Thickness(0, 0, 14, 0));
        if (!demo && UsageFreshness.Source(view) == "manual") UiL.Raw(label);
        label.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(label);
        TextBlock value = DashboardText(CompactUsageSummary.ValueText(row), 32, "#252827", FontWeights.SemiBold);
        Grid.SetColumn(value, 1);
        header.Children.Add(value);
        block.Children.Add(header);
        // Rows that fail the usability check at the current time keep their value, shown at half
        // opacity, with a note not to treat it as the current balance.
        bool usableRow = DashboardAssessment.IsUsableRow(view, row, DateTimeOffset.Now);
        if (!usableRow) {
            value.Opacity = 0.5;
            block.Children.Add(DashboardText("이전 값 또는 확인 불가 · 현재 잔량으로 판단하지 마세요.", 11, "#475256", FontWeights.Normal, new Thickness(0, 5, 0, 0)));
        }
        // The bar is drawn only for a percent that ValidPercent accepts.
        if (CompactUsageSummary.ValidPercent(row.RemainingPercent)) {
            Grid indicator = new Grid();
            indicator.Height = 5;
            indicator.Margin = new Thickness(0, 10, 0, 0);
            indicator.Background = BrushOf("#C8CECF");
            // The two star columns split the width by remaining versus used. For 30 the columns
            // are 30* and 70*, and the Border, which sits in column 0 by default, fills 30% of the
            // track.
            indicator.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(row.RemainingPercent.Value, GridUnitType.Star) });
            indicator.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100 - row.RemainingPercent.Value, GridUnitType.Star) });
            indicator.Children.Add(new Border { Background = Fore });
            // An unusable row also dims its bar, to 0.35 opacity.
            indicator.Opacity = usableRow ? 1 : 0.35;
            block.Children.Add(indicator);
        }
        // A subtitle takes priority. Otherwise, when both counts exist, remaining and limit are
        // shown with group separators and no decimals, e.g. 1234 and 5000 as "1,234 / 5,000"
        // followed by the credits word.
        if (!String.IsNullOrWhiteSpace(row.DisplaySubtitle)) {
            block.Children.Add(DashboardText(row.DisplaySubtitle, 11, "#647070", FontWeights.Normal, new Thickness(0, 7, 0, 0)));
        } else if (row.Remaining.HasValue && row.Limit.HasValue) {
            block.Children.Add(DashboardText(row.Remaining.Value.ToString("N0") + " / " + row.Limit.Value.ToString("N0") + " " + L.Text("크레딧"), 11, "#647070", FontWeights.Normal, new Thickness(0, 7, 0, 0)));
        }
        if (row.ResetsAt.HasValue) {
            // The reset time is shown as a local MM/dd HH:mm stamp. If that time is now or already
            // past, a needs-check suffix is appended because the shown values may predate the
            // reset.
            String reset = L.Text("초기화 예정") + " · " + row.ResetsAt.Value.ToLocalTime().ToString("MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            if (row.ResetsAt.Value <= DateTimeOffset.Now) reset += " · " + L.Text("확인 필요");
            block.Children.Add(DashboardText(reset, 11, "#647070", FontWeights.Normal, new Thickness(0, 8, 0, 0)));
        }
        if (detailed && !String.IsNullOrWhiteSpace(row.Detail))
            block.Children.Add(DashboardText(row.Detail, 14, "#475256", FontWeights.Normal, new Thickness(0, 12, 0, 0)));
        return block;
    }

    /// <summary>
    /// Full detail page for one service id. When DashboardViews has no view with that id, the empty
    /// placeholder is returned instead.
    /// </summary>
    private FrameworkElement BuildDashboardServiceDetail(string id) {
        ProviderView view = DashboardViews().FirstOrDefault(v => v.Id == id);
        if (view == null) return BuildDashboardEmpty();
        StackPanel panel = new StackPanel();
        panel.Children.Add(DashboardPageHeader(UsageServiceName(id), "잔량 · 초기화 · 연결 상태"));
        WrapPanel actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 16) };
        Button backButton = DashboardAction(DashboardReturnLabel(), ReturnFromDashboardService, false);
        AutomationProperties.SetAutomationId(backButton, "dashboard-back:services");
        actions.Children.Add(backButton);
        // Local copy captured by the three button lambdas below, fixing the id at build time.
        String detailId = id;
        Button connect = DashboardAction("연결 · 설정", () => OpenServices(detailId), false);
        AutomationProperties.SetAutomationId(connect, "dashboard-connect:" + id);
        actions.Children.Add(connect);
        // The history service is set before navigating, so the history page opens scoped to this
        // service. The analysis button follows the same order.
        Button history = DashboardAction("사용 이력", () => { SetDashboardHistoryService(detailId); NavigateDashboard("history"); }, false);
        AutomationProperties.SetAutomationId(history, "dashboard-history:" + id);
        actions.Children.Add(history);
        Button analysis = DashboardAction("잔량 분석", () => { SetDashboardHistoryService(detailId); NavigateDashboard("analysis"); }, false);
        AutomationProperties.SetAutomationId(analysis, "dashboard-analysis:" + id);
        actions.Children.Add(analysis);
        panel.Children.Add(actions);
        // Per-service preference controls are placed between the action bar and the status card.
        panel.Children.Add(BuildDashboardPreferencesControls(view));
        StackPanel body = new StackPanel();
        body.Children.Add(DashboardProviderStatus(view));
        // Detail rows are rendered with detailed set to true, and the snapshot's Note is appended
        // only when it has text.
        if (view.Snapshot != null) {
            foreach (Object raw in view.Snapshot.Rows) {
                UsageRow row = raw as UsageRow;
                if (row == null) continue;
                body.Children.Add(DashboardUsageRow(view, row, true));
            }
            if (!String.IsNullOrWhiteSpace(view.Snapshot.Note))
                body.Children.Add(DashboardText(view.Snapshot.Note, 14, "#647070", FontWeights.Normal, new Thickness(0, 20, 0, 0)));
        }
        panel.Children.Add(DashboardCard(body));
        return panel;
    }

    /// <summary>
    /// Static page: a history header and a note that every feature is free without signing in. It
    /// has no controls and no condition.
    /// </summary>
    private FrameworkElement BuildDashboardProGate() {
        StackPanel panel = new StackPanel();
        panel.Children.Add(DashboardPageHeader("사용 이력", "사용량 기록과 서비스 연결 정보는 이 PC에서 관리합니다."));
        panel.Children.Add(DashboardText("Evvatra 로그인 없이 모든 기능을 무료로 이용합니다.", 14, "#647070"));
        return panel;
    }

    /// <summary>
    /// Each settings row opens its own dialog through the Action passed in. A closing note says
    /// records and connection data are kept on this PC.
    /// </summary>
    private FrameworkElement BuildDashboardSettings() {
        StackPanel panel = new StackPanel();
        panel.Children.Add(DashboardPageHeader("설정", "연결과 표시 방법을 관리하세요."));
        panel.Children.Add(DashboardSettingsRow("무료 이용 안내", "Evvatra 로그인 없이 모든 기능을 무료로 이용합니다.", OpenPlan));
        panel.Children.Add(DashboardSettingsRow("위젯 설정", "언어 · 표시 · 시작 프로그램", OpenSettings));
        panel.Children.Add(DashboardSettingsRow("알림 · 이력 설정", "잔량 부족 · 초기화 · 사용 이력", OpenNotificationSettings));
        panel.Children.Add(DashboardSettingsRow("버전 · 설치 · 업데이트", "업데이트와 설치 상태를 확인하세요.", OpenReleaseInfo));
        panel.Children.Add(DashboardText("사용량 기록과 서비스 연결 정보는 이 PC에서 관리합니다.", 11, "#647070"));
        return panel;
    }

    private FrameworkElement DashboardSettingsRow(string title, string desc, Action action) {
        DockPanel row = new DockPanel();
        Button go = DashboardAction("열기", action, false);
        DockPanel.SetDock(go, Dock.Right);
        row.Children.Add(go);
        // The automation id is built from the row's title text, so changing a title changes the
        // id.
        AutomationProperties.SetAutomationId(go, "dashboard-settings:" + title);
        StackPanel text = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        text.Children.Add(DashboardText(title, 16, "#252827", FontWeights.SemiBold));
        text.Children.Add(DashboardText(desc, 14, "#647070", FontWeights.Normal, new Thickness(0, 8, 0, 0)));
        row.Children.Add(text);
        return DashboardCard(row);
    }

    /// <summary>
    /// In demo mode settings start from fresh defaults, and the OpenAI key and Claude configuration
    /// are not read, so those two fields keep whatever values they already held.
    /// </summary>
    private void LoadExtraServices() { extras = demo ? new ExtraSettings() : ExtraSettingsStore.Load(); higgsfieldSettings = demo ? new HiggsfieldSettings() : HiggsfieldSettingsStore.Load(); if (!demo) { openAiKey = ExtraSettingsStore.LoadOpenAiKey(); claudeConfigured = IsSavedClaudeConfigured(); } }
    /// <summary>
    /// Adds the six extra cards in a fixed order, then RefreshLocalExtras renders them and updates
    /// visibility.
    /// </summary>
    private void AddExtraCards(StackPanel providers) {
        AddExtraCard(providers, "openai", "OpenAI API", openAiView);
        AddExtraCard(providers, "claude", "Claude", claudeView);
        AddExtraCard(providers, "gemini", "Gemini API", geminiView);
        AddExtraCard(providers, "cursor", "Cursor", cursorView);
        AddExtraCard(providers, "higgsfield", "Higgsfield 웹", higgsfieldView);
        AddExtraCard(providers, "higgsfield-api", "Higgsfield API", higgsfieldApiView);
    RefreshLocalExtras(); }
    /// <summary>
    /// Registers the action row in serviceActions and the card in extraCards. The keys of
    /// extraCards later drive the readiness check and the visibility loop.
    /// </summary>
    private void AddExtraCard(StackPanel providers, string id, string name, ProviderView view) {
        StackPanel card = AddProviderCard(providers, id, name, view);
        LocalizedStackPanel row = new LocalizedStackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        row.Children.Add(SmallAction("사용량 페이지 ↗", () => OpenUsagePage(id)));
    // openai, claude and higgsfield get the connect-and-settings label; gemini, cursor and
    // higgsfield-api get the manual-record label. Both labels open the same services view for the
    // id.
    row.Children.Add(SmallAction(id == "openai" || id == "claude" || id == "higgsfield" ? "연결 · 설정" : "수동 기록", () => OpenServices(id)));
        card.Children.Add(row);
        serviceActions[id] = row; extraCards[id] = card;
    }
    private Button SmallAction(string title, Action action) {
        // Transparent, borderless button styled like a text link. Clicking it simply invokes the
        // given action.
        LocalizedButton button = new LocalizedButton { Content = title, ContentTemplate = ActionTextTemplate(), FontSize = 13, MinHeight = 32, Padding = new Thickness(0,6,0,6), Background = Brushes.Transparent, Foreground = BrushOf("#2448F5"), BorderThickness = new Thickness(0), Margin = new Thickness(0,0,14,0) };
        button.Click += delegate { action(); }; return button;
    }

    /// <summary>
    /// Maps each of the six extra-service ids to its usage page. Any other id throws
    /// ArgumentException.
    /// </summary>
    private static string UsageUrl(string id) {
        switch (id) {
            case "openai": return "https://platform.openai.com/usage";
            case "claude": return "https://claude.ai/settings/usage";
            case "gemini": return "https://aistudio.google.com/usage";
            case "cursor": return "https://cursor.com/settings";
            case "higgsfield": return "https://higgsfield.ai";
            case "higgsfield-api": return "https://open.higgsfield.ai";
            default: throw new ArgumentException("Unknown service");
        }
    }
    private void OpenUsagePage(string id) { OpenOfficialPage(UsageUrl(id)); }
    /// <summary>
    /// Shell execution hands the URL to the default browser. Any failure is swallowed, and a
    /// message goes to the footer only if it exists.
    /// </summary>
    private void OpenOfficialPage(string url) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { if (footer != null) footer.Text = "브라우저를 열지 못했습니다."; } }

    /// <summary>
    /// Outside demo mode every extra counts as shown. In demo mode both higgsfield ids are always
    /// shown, three ids use their own flags, and any other id falls through to ShowCursor.
    /// </summary>
    private bool IsExtraShown(string id) { if (!demo) return true; if (id == "higgsfield" || id == "higgsfield-api") return true; return id == "openai" ? extras.ShowOpenAi : id == "claude" ? extras.ShowClaude : id == "gemini" ? extras.ShowGemini : extras.ShowCursor; }
    /// <summary>
    /// A manual record counts only when it has both a remaining percent and an observation time.
    /// </summary>
    private static bool HasManualUsage(ManualUsageRecord record) { return record != null && record.RemainingPercent.HasValue && record.ObservedAt.HasValue; }
    /// <summary>
    /// Demo mode treats every service as ready. Otherwise each id has its own test: a non-blank
    /// key, a saved config or a valid manual record, the web-connected flag, or an API balance
    /// together with its observation time. Unknown ids are never ready.
    /// </summary>
    private bool IsExtraReady(string id) {
        if (demo) return true;
        if (id == "openai") return !String.IsNullOrWhiteSpace(openAiKey);
        if (id == "claude") return claudeConfigured || HasManualUsage(extras.ClaudeManual);
        if (id == "gemini") return HasManualUsage(extras.GeminiManual);
        if (id == "cursor") return HasManualUsage(extras.CursorManual);
        if (id == "higgsfield") return higgsfieldSettings.WebConnected;
        if (id == "higgsfield-api") return higgsfieldSettings.ApiBalanceUsd.HasValue && higgsfieldSettings.ApiObservedAt.HasValue;
        return false;
    }
    private void UpdateServiceVisibility() {
        RefreshDashboardIfOpen();
        // Plan filtering applies only outside demo mode and when pro features are available.
        bool pro = !demo && ProFeaturesAvailable;
        bool anyConnected = HasCodexConnection() || !String.IsNullOrWhiteSpace(secret) || extraCards.Keys.Any(IsExtraReady);
        // A service must be active. Then it is shown when plan filtering is off, or when nothing
        // at all is connected and the plan includes it, or when that service itself is connected.
        // Example: filtering on, an OpenAI key set and Cursor with no manual record makes
        // anyConnected true, so Cursor is hidden.
        Func<string,bool> shown = delegate(string id) { return IsServiceActive(id) && (!pro || (!anyConnected && servicePlan.IsActive(id)) || (id == "codex" ? HasCodexConnection() : id == "eleven" ? !String.IsNullOrWhiteSpace(secret) : IsExtraReady(id))); };
        StackPanel codexCard;
        if (serviceCards.TryGetValue("codex", out codexCard)) codexCard.Visibility = shown("codex") ? Visibility.Visible : Visibility.Collapsed;
        if (elevenCard != null) elevenCard.Visibility = shown("eleven") ? Visibility.Visible : Visibility.Collapsed;
        // Extra cards are additionally filtered by IsExtraShown, but only in demo mode.
        foreach (KeyValuePair<string, FrameworkElement> kv in extraCards) kv.Value.Visibility = shown(kv.Key) && (!demo || IsExtraShown(kv.Key)) ? Visibility.Visible : Visibility.Collapsed;
        ApplyServiceLayout();
        if (refreshServiceNavigation != null) refreshServiceNavigation();
    }
    /// <summary>
    /// Only the four flagged ids are stored. The higgsfield ids, or any other id, are ignored.
    /// </summary>
    private void SetExtraShown(string id, bool shown) { if (id == "openai") extras.ShowOpenAi = shown; else if (id == "claude") extras.ShowClaude = shown; else if (id == "gemini") extras.ShowGemini = shown; else if (id == "cursor") extras.ShowCursor = shown; }

    /// <summary>
    /// Does nothing until the card body exists. Otherwise the badge, the tooltips and the header
    /// detail all show the message, and the body is cleared and left with just the message line.
    /// </summary>
    private void EmptyExtra(ProviderView view, string badge, string message) {
        if (view.Body == null) return;
        view.Badge.Text = badge; view.Badge.Foreground = BrushOf("#647070");
        view.Badge.ToolTip = message; view.Badge.Visibility = Visibility.Visible;
        UpdateProviderHeaderDetails(view, message);
        view.Body.ToolTip = message;
        view.Body.Children.Clear(); PruneUsageVisuals(view, new HashSet<string>());
        view.Body.Children.Add(T(message, 11, "#647070"));
        UpdateProviderFold(view, false);
    }
    /// <summary>
    /// The normal render runs first. With no snapshot it is then replaced: by a not-connected state
    /// when no key is set outside preview, or by a preview note when the extra demo is showing.
    /// </summary>
    void RenderOpenAi() { if (openAiView.Body == null) return; Render(openAiView, false);
        if (openAiView.Snapshot == null && String.IsNullOrWhiteSpace(openAiKey) && !showingExtraDemo) { EmptyExtra(openAiView, "연결 전", "Admin API 키 연결 후 월 사용 금액을 표시합니다."); return; }
        if (openAiView.Snapshot == null && showingExtraDemo) EmptyExtra(openAiView, "미리보기", "실제 API를 호출하지 않습니다. 정식 실행에서 연결하세요."); }
    private void RefreshLocalExtras() {
        RenderHiggsfield();
        RenderHiggsfieldApi();
        // The preview branch renders every extra without the active or shown checks. Claude uses
        // its manual record only when it has an observation time. Visibility is updated before
        // returning early.
        if (showingExtraDemo) { RenderOpenAi(); if (extras.ClaudeManual.ObservedAt.HasValue) RenderManual(claudeView, extras.ClaudeManual, "Claude 사용량을 수동 기록하세요."); else Render(claudeView, false); RenderManual(geminiView, extras.GeminiManual, "AI Studio에서 모델별 한도를 확인하고 기록하세요."); RenderManual(cursorView, extras.CursorManual, "개인 구독 사용량 페이지를 확인하고 기록하세요."); UpdateServiceVisibility(); return; }
        RenderOpenAi();
        // Outside demo mode, Claude's saved configuration is re-read just before rendering, so the
        // card reflects changes made since loading. Gemini and Cursor render only when active and
        // shown.
        if (IsServiceActive("claude") && IsExtraShown("claude")) { if (!demo) claudeConfigured = IsSavedClaudeConfigured(); RenderClaude(); }
        if (IsServiceActive("gemini") && IsExtraShown("gemini")) RenderManual(geminiView, extras.GeminiManual, "AI Studio에서 모델별 한도를 확인하고 기록하세요.");
        if (IsServiceActive("cursor") && IsExtraShown("cursor")) RenderManual(cursorView, extras.CursorManual, "개인 구독 사용량 페이지를 확인하고 기록하세요.");
        UpdateServiceVisibility();
    }
}
}
