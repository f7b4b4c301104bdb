/*
 * Renders the Claude provider card and builds the AI services management dialog. RenderClaude
 * reads the latest Claude Code usage and picks one state: manual record, query error, waiting,
 * quota unavailable or received. It hands received data to RenderClaudeRecord, while RenderManual
 * fills any ProviderView from a user-entered record. OpenServices either re-focuses the open
 * dialog or builds it and hands its controls to a ServicesDialogState. The remaining helpers map a
 * service id to mode and status text, and check or save the Claude status line settings, clearing
 * cached Claude state after a save that changes something.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows.Data;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using System.Windows.Shell;

namespace UsageWidget {
public partial class WidgetWindow : LocalizedWindow {
  /// <summary>
  /// The order matters: read, possibly discard, track a quota-less arrival, let a manual record
  /// win, then fall through the empty, quota-unavailable and received states.
  /// </summary>
  private void RenderClaude() {
    // An inactive service returns here and leaves claudeView exactly as it was.
    if (!IsServiceActive("claude")) return;
    // In demo mode or when Claude is not configured, nothing is read and result stays null. A read
    // exception is kept as friendly text for the waiting state instead of propagating.
    ClaudeUsageResult result = null;string claudeReadError = null;
    if (!demo && claudeConfigured)
      try { result = ClaudeUsageService.ReadLatest(settings.ClaudeWslDistribution, settings.ClaudeWindowsConfigDirectory); }
      catch (Exception error) { claudeReadError = Friendly(error); }
    // When claudeQueryRejectsReceipt is set, a successfully read result is thrown away, so the
    // card falls to the manual or no-result paths.
    if (claudeQueryRejectsReceipt) result = null;
    // Data arrived but has neither quota rows nor expired windows. The source, timestamp and
    // journal are remembered, and ForgetAutomaticUsageService runs only when one of the three
    // differs from the last such arrival. The journal is compared by reference and is null without
    // pro features, so toggling them also counts as a change.
    if (result != null && !result.HasQuotaData && !result.HasExpiredWindows) {
      string source = ClaudeUsageSource();
      UsageJournal journal = ProFeaturesAvailable ? usageJournal : null;
      if (claudeUnavailableSource != source
          || claudeUnavailableAt != result.ObservedAt
          || !ReferenceEquals(claudeUnavailableJournal, journal)) ForgetAutomaticUsageService("claude");
      claudeUnavailableSource = source;claudeUnavailableAt = result.ObservedAt;claudeUnavailableJournal = journal;
    }
    ManualUsageRecord manual = extras.ClaudeManual;
    // A manual record needs both a percent and a time. It wins when there is no automatic result,
    // when no automatic row has a percent, or when it is at least as new: manual at 10:05 against
    // automatic at 10:00, or both at 10:00, shows the manual record.
    if (manual.RemainingPercent.HasValue && manual.ObservedAt.HasValue && (result == null || (!result.Snapshot.Rows.Any(row => row.RemainingPercent.HasValue) || manual.ObservedAt.Value >= result.ObservedAt))) {
      RenderManual(claudeView, manual, "Claude 사용량 페이지를 확인하고 기록하세요."); return;
    }
    // No automatic result: a pending query error takes over the card as a "cli" source with
    // snapshot and receipt cleared, and ApplyClaudeQueryError sets the error before Render.
    if (result == null) {
      if (claudeQueryError != null) {
        claudeView.Source = "cli";claudeView.Snapshot = null;claudeView.LastSuccess = null;
        claudeView.ReceiptState = ProviderReceiptState.None;claudeView.ReceiptObservedAt = null;claudeView.ReceiptMessage = null;
        ApplyClaudeQueryError();Render(claudeView, false);return;
      }
      // Without a query error the card shows the waiting state. Any read error goes into both the
      // receipt message and the badge tooltip.
      claudeView.Source = "code";
      claudeView.Snapshot = null; claudeView.LastSuccess = null;claudeView.Error = null;claudeView.Issue = null;
      claudeView.ReceiptState = ProviderReceiptState.Waiting;claudeView.ReceiptObservedAt = null;
      claudeView.ReceiptMessage = claudeReadError;
      EmptyExtra(claudeView, "연결 대기", "Claude Code를 연결하거나 사용량을 수동 기록하세요.");
      if (!string.IsNullOrEmpty(claudeReadError)) claudeView.Badge.ToolTip = claudeReadError;
      return;
    }
    // Quota-less data still stamps ReceiptObservedAt with the arrival time, so the card shows when
    // data last came even without limits.
    if (!result.HasQuotaData && !result.HasExpiredWindows) {
      claudeView.Source = "code";claudeView.Snapshot = null;claudeView.LastSuccess = null;
      claudeView.Error = null;claudeView.Issue = null;
      claudeView.ReceiptState = ProviderReceiptState.QuotaUnavailable;claudeView.ReceiptObservedAt = result.ObservedAt;
      claudeView.ReceiptMessage = "Claude Code 데이터는 도착했지만 구독 한도는 없습니다. 연결 · 설정에서 지원 범위와 수동 기록을 확인하세요.";
      EmptyExtra(claudeView, "수신됨 · 한도 미제공", "Claude Code 데이터는 도착했지만 구독 한도는 없습니다. 연결 · 설정에서 지원 범위와 수동 기록을 확인하세요.");
      return;
    }
    RenderClaudeRecord(result);
  }

  /// <summary>
  /// Clearing the unavailable-tracking fields means the next quota-less arrival always counts as
  /// new and forgets the automatic service again.
  /// </summary>
  private void RenderClaudeRecord(ClaudeUsageResult result) {
    claudeUnavailableAt = null;claudeUnavailableSource = null;claudeUnavailableJournal = null;
    claudeView.Source = result.IsDirectQuery ? "cli" : "code";
    // ApplyClaudeQueryError runs after Error and Issue are reset, so whatever it applies is not
    // overwritten by that reset.
    claudeView.Snapshot = result.Snapshot;claudeView.LastSuccess = result.ObservedAt;claudeView.Error = null; claudeView.Issue = null;ApplyClaudeQueryError();
    // Expired windows mean the data is known but its windows have passed, shown as ResetWaiting
    // rather than Received.
    claudeView.ReceiptState = result.HasExpiredWindows ? ProviderReceiptState.ResetWaiting : ProviderReceiptState.Received;
    claudeView.ReceiptObservedAt = result.ObservedAt;claudeView.ReceiptMessage = null;
    // Usage is observed only when Claude is configured and no query error is pending, so a card
    // kept for a disconnected setup records nothing.
    if (claudeConfigured && claudeQueryError == null) ObserveUsage(claudeView, ClaudeUsageSource());
    Render(claudeView, false);
    // The presentation is derived after Render from the filled view and the current time. The
    // badge, and the lines added below, are placed after Render so Render's own output does not
    // replace them.
    UsagePresentationState presentation = UsagePresentation.Describe(claudeView, DateTimeOffset.Now);
    bool stale = presentation.Stale;
    claudeView.Badge.Text = !claudeConfigured ? "연결 해제" : presentation.Label;
    // The badge stays visible whenever Claude is disconnected, even if the presentation raises no
    // warning.
    claudeView.Badge.Visibility = !claudeConfigured || presentation.Warning ? Visibility.Visible : Visibility.Collapsed;
    claudeView.Body.Opacity = 1;
    // The footer timestamp reads as "last checked" for a direct query and "last received"
    // otherwise, in local MM/dd HH:mm.
    claudeView.Body.Children.Add(T((result.IsDirectQuery ? "마지막 확인 " : "마지막 수신 ") + result.ObservedAt.ToLocalTime().ToString("MM/dd HH:mm"), 10, "#647070", FontWeights.Normal, new Thickness(0, 5, 0, 0)));
    // The disconnected note takes precedence over the stale hint; the two never show together.
    if (!claudeConfigured) {
      claudeView.Body.Children.Add(T("연결 해제 · 마지막 수신 기록입니다.", 11, "#91501F", FontWeights.Normal));
    } else if (stale) {
      claudeView.Body.Children.Add(T(result.IsDirectQuery ? "새로고침하여 현재 잔여량을 확인하세요." : "Claude Code에서 새 응답 후 갱신됩니다.", 10, "#91501F", FontWeights.Normal));
    }
  }

  /// <summary>
  /// Turns any provider card into a manual card with no receipt state. The empty argument is the
  /// hint shown when there is no usable record.
  /// </summary>
  private void RenderManual(ProviderView view, ManualUsageRecord record, string empty) {
    view.Source = "manual";view.Error = null; view.Issue = null;view.Busy = false;view.Body.Opacity = 1;
    view.ReceiptState = ProviderReceiptState.None;view.ReceiptObservedAt = null;view.ReceiptMessage = null;
    // A record lacking either the percent or the observation time counts as missing and gives the
    // empty "manual check" state.
    if (record == null || !record.RemainingPercent.HasValue || !record.ObservedAt.HasValue) {
      view.Snapshot = null;view.LastSuccess = null;EmptyExtra(view, "수동 확인", empty);return;
    }
    view.LastSuccess = record.ObservedAt;
    view.Snapshot = new UsageSnapshot { Plan = "수동", Note = "사용자가 입력한 기록 · 자동 조회 값이 아닙니다." };
    // The snapshot holds one row carrying the record's label, percent and reset time, with the
    // full local date in its detail.
    view.Snapshot.Rows.Add(new UsageRow { Label = record.Label, RemainingPercent = record.RemainingPercent, ResetsAt = record.ResetsAt, Detail = "수동 기록: " + record.ObservedAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") });
    // Demo cards are not fed into usage observation.
    if (!demo) ObserveUsage(view, "manual");
    Render(view, false);
    // The reset time counts as passed when it is at or before now. A record resetting at 09:00
    // viewed at 09:00 shows the overdue badge.
    bool past = record.ResetsAt.HasValue && record.ResetsAt.Value <= DateTimeOffset.Now;
    view.Badge.Text = past ? "수동 · 기한 경과" : "수동";
    view.Body.Opacity = 1;
    view.Body.Children.Add(T("기록 " + record.ObservedAt.Value.ToLocalTime().ToString("MM/dd HH:mm") + " · 자동 갱신 안 됨", 10, "#647070", FontWeights.Normal, new Thickness(0, 5, 0, 0)));
  }

  /// <summary>
  /// Only one services dialog exists at a time. A second call reselects and activates it, and an
  /// unknown id gives IndexOf -1, clamped to 0, so "codex" is selected.
  /// </summary>
  private void OpenServices(string initialId) {
    // ids and the names and shortNames below are parallel arrays; their order must
    // match item for item.
    string[] ids = new[] { "codex", "eleven", "openai", "claude", "gemini", "cursor", "higgsfield", "higgsfield-api" };
    if (servicesWindow != null) {
      servicesSelector.SelectedIndex = Math.Max(0, Array.IndexOf(ids, initialId));
      RefreshConnectionEditor(ids[servicesSelector.SelectedIndex]);servicesWindow.Activate(); return;
    }
    var window = CreateManagementDialog("AI 서비스", 780, 740, 720);
    servicesWindow = window;
    var root = new DockPanel { Margin = new Thickness(24) };
    var header = new LocalizedStackPanel { Margin = new Thickness(0, 0, 0, 18) };
    DockPanel.SetDock(header, Dock.Top);
    root.Children.Add(header);header.Children.Add(ConnectionText("EVVATRA", 10, "#647070", FontWeights.SemiBold, new Thickness(0, 0, 0, 8)));
    header.Children.Add(ConnectionText("AI 서비스", 23, "#252827", FontWeights.SemiBold));
    header.Children.Add(ConnectionText("연결 상태를 확인하고 위젯에 표시할 서비스를 관리하세요.", 12, "#647070", FontWeights.Normal, new Thickness(0, 7, 0, 0)));
    // The only footer action closes the dialog, which in turn raises the Closed handler attached
    // below.
    var foot = ManagementAction("닫기", delegate { window.Close(); });foot.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;var footer = new LocalizedBorder { Child = foot, BorderBrush = BrushOf("#C8CECF"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 14, 0, 0), Margin = new Thickness(0, 16, 0, 0) };
    DockPanel.SetDock(footer, Dock.Bottom);
    root.Children.Add(footer);
    var columns = new Grid();
    // The left column holds the service list at a fixed width; the detail pane takes the rest.
    columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(206) });
    columns.ColumnDefinitions.Add(new ColumnDefinition());
    root.Children.Add(columns);
    // The list is kept in servicesSelector so the reopen path above can change its selection.
    window.Content = root;var selector = new ListBox { Background = Brushes.Transparent, Foreground = Fore, BorderThickness = new Thickness(0), Padding = new Thickness(0), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };selector.Resources = ServiceNavigationResources();servicesSelector = selector;ScrollViewer.SetHorizontalScrollBarVisibility(selector, ScrollBarVisibility.Disabled);ScrollViewer.SetVerticalScrollBarVisibility(selector, ScrollBarVisibility.Auto);columns.Children.Add(selector);
    string[] names = { "Codex", "ElevenLabs", "OpenAI API", "Claude 개인 구독", "Gemini API", "Cursor 개인 구독", "Higgsfield 웹 크레딧", "Higgsfield API · 수동 잔액" };
    string[] shortNames = { "Codex", "ElevenLabs", "OpenAI API", "Claude", "Gemini API", "Cursor", "Higgsfield 웹", "Higgsfield API" };
    var statuses = new Dictionary<string, TextBlock>();
    var details = new Dictionary<string, TextBlock>();
    // Each row shows an icon and short name, plus a status line kept in statuses. The full name
    // and a wrapping detail block (kept in details, shown as the tooltip) are bound to the
    // automation name and item status, so assistive tools see later text updates.
    for (int index = 0; index < ids.Length; index++) {
      string id = ids[index];
      var row = new LocalizedStackPanel();
      var line = new Grid();
      line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
      line.ColumnDefinitions.Add(new ColumnDefinition());
      line.Children.Add(new System.Windows.Controls.Image { Source = ServiceIcons.Get(id), Width = 16, Height = 16, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0) });
      TextBlock name = ConnectionText(shortNames[index], 14, "#252827", FontWeights.SemiBold, new Thickness(8, 0, 0, 0));name.TextWrapping = TextWrapping.NoWrap;name.TextTrimming = TextTrimming.CharacterEllipsis;Grid.SetColumn(name, 1);line.Children.Add(name);
      row.Children.Add(line);
      TextBlock status = ConnectionText("", 10, "#647070", FontWeights.Normal, new Thickness(26, 2, 0, 0));
      status.TextWrapping = TextWrapping.NoWrap;
      status.TextTrimming = TextTrimming.CharacterEllipsis;
      row.Children.Add(status);
      statuses[id] = status;
      var item = new ListBoxItem { Content = row, Tag = id, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };TextBlock listName = ConnectionText(names[index], 12, "#252827", FontWeights.Normal);TextBlock listStatus = new LocalizedTextBlock { FontSize = 13, LineHeight = 20, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, TextWrapping = TextWrapping.Wrap, MaxWidth = 320 };details[id] = listStatus;item.ToolTip = listStatus;BindingOperations.SetBinding(item, AutomationProperties.NameProperty, new Binding("Text") { Source = listName });BindingOperations.SetBinding(item, AutomationProperties.ItemStatusProperty, new Binding("Text") { Source = listStatus });
      selector.Items.Add(item);
    }
    AutomationProperties.SetName(selector, L.Text("관리할 AI 서비스"));
    var detail = new DockPanel { Margin = new Thickness(20, 0, 0, 0) };
    Grid.SetColumn(detail, 1);columns.Children.Add(detail);
    var selectedHeader = new LocalizedStackPanel();
    DockPanel.SetDock(selectedHeader, Dock.Top);
    detail.Children.Add(selectedHeader);TextBlock selectedTitle = ConnectionText("", 18, "#252827", FontWeights.SemiBold);
    selectedHeader.Children.Add(selectedTitle);
    TextBlock selectedMode = ConnectionText("", 11, "#647070", FontWeights.Normal, new Thickness(0, 4, 0, 12));
    selectedHeader.Children.Add(selectedMode);
    // The plan controls get a lambda rather than an id, so they read the selection current at the
    // time they use it.
    BuildServicePlanControls(selectedHeader, () => ids[selector.SelectedIndex]);
    var body = new LocalizedStackPanel();var editorScroll = new ScrollViewer { Content = body, Padding = new Thickness(0, 0, 7, 0), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };detail.Children.Add(editorScroll);
    var editors = new Dictionary<string, StackPanel>();
    var orderPanels = new Dictionary<string, Expander>();
    LocalizedComboBox compactSelector = null;
    // The dialog's controls go into one ServicesDialogState, whose handlers build or reuse the
    // selected service's editor (SelectionChanged), keep the list and the compact choice in step,
    // adapt the layout and detach the editors when the dialog closes.
    var state = new ServicesDialogState { ids = ids, dialog = window, root = root, columns = columns, selector = selector, names = names, statuses = statuses, details = details, detailRoot = detail, selectedTitle = selectedTitle, selectedMode = selectedMode, body = body, editorScroll = editorScroll, editors = editors, orderPanels = orderPanels, owner = this };
    // refreshServiceNavigation lets code outside the dialog refresh the list statuses through the
    // state object.
    state.adaptLayout = state.AdaptLayout;
    refreshServiceNavigation = state.RefreshStatuses;
    // The handler is attached before SelectedIndex is set. Moving the new list from -1 to a real
    // index raises SelectionChanged, which builds the first editor.
    selector.SelectionChanged += state.SelectionChanged;
    selector.SelectedIndex = Math.Max(0, Array.IndexOf(ids, initialId));
    selector.SizeChanged += state.SelectorSizeChanged;
    compactSelector = new LocalizedComboBox { FontSize = 14, MinHeight = 38, Margin = new Thickness(0, 0, 0, 12), ItemTemplate = ServiceIcons.ChoiceTemplate(), Visibility = Visibility.Collapsed };
    // Items follow ids order, so compact index i and list index i name the same service.
    foreach (string id in ids) compactSelector.Items.Add(new ServiceChoice(id, names[Array.IndexOf(ids, id)]));
    // The compact choice is synced before its handler is attached, so this initial sync does not
    // trigger CompactSelectionChanged.
    compactSelector.SelectedIndex = selector.SelectedIndex;
    AutomationProperties.SetName(compactSelector, "관리할 AI 서비스");
    selectedHeader.Children.Insert(0, compactSelector);
    state.compactSelector = compactSelector;
    compactSelector.SelectionChanged += state.CompactSelectionChanged;
    // This second list handler is attached only once the compact selector exists, since it keeps
    // the two in step.
    selector.SelectionChanged += state.SelectorSelectionChanged;
    root.SizeChanged += state.RootSizeChanged;
    window.Closed += state.DialogClosed;
    window.Show();
  }

  /// <summary>
  /// Demo mode reports every service as connected. Codex checks its login, ElevenLabs needs a
  /// non-blank key, and every other id asks IsExtraReady.
  /// </summary>
  private bool ServiceHasSavedConnection(string id) {
    if (demo) return true;
    if (id == "codex") return HasCodexConnection(); if (id == "eleven") return !string.IsNullOrWhiteSpace(secret);
    return IsExtraReady(id);
  }

  private string ServiceConnectionMode(string id) {
    // Gemini, Cursor and the Higgsfield API are manual only; Claude combines code receipt with
    // manual records; Higgsfield web syncs a subscription; all others are queried automatically.
    if (id == "gemini" || id == "cursor" || id == "higgsfield-api") return "수동 기록"; if (id == "claude") return "코드 수신 · 수동 기록"; if (id == "higgsfield") return "웹 구독 동기화"; return "자동 조회";
  }

  /// <summary>
  /// Checks run in order: demo, then any issue or error, then missing connection, then manual-only
  /// services. Unconfigured Claude joins the manual group, then a past success means connected.
  /// Configured Claude with no success yet reads as waiting for receipt.
  /// </summary>
  private string ServiceConnectionStatus(string id) {
    if (demo) return "예시 데이터";var record = ViewFor(id);if (record.Issue != null || !string.IsNullOrEmpty(record.Error)) return "연결 확인 필요";
    if (!ServiceHasSavedConnection(id)) return id == "gemini" || id == "cursor" || id == "higgsfield-api" ? "기록 없음" : "연결 전";
    if (id == "gemini" || id == "cursor" || id == "higgsfield-api" || (id == "claude" && !claudeConfigured)) return "기록 있음";
    if (record.LastSuccess.HasValue) return "연결됨"; return id == "codex" ? "로그인 발견" : (id == "claude" ? "수신 대기" : (id == "higgsfield" ? "로그인 저장됨" : "키 저장됨"));
  }

  /// <summary>
  /// Later triggers win for the same property, so the keyboard-focus border overrides the selected
  /// border while the selected background stays.
  /// </summary>
  private static ResourceDictionary ServiceNavigationResources() {
    return WidgetPalette.ParseResources(@"
                <ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
                    <Style TargetType='ListBoxItem'>
                        <Setter Property='Padding' Value='9,6'/><Setter Property='Margin' Value='0,0,4,2'/>
                        <Setter Property='Background' Value='Transparent'/><Setter Property='BorderBrush' Value='Transparent'/>
                        <Setter Property='HorizontalContentAlignment' Value='Stretch'/>
                        <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ListBoxItem'>
                            <Border x:Name='Surface' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='4' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Stretch'/></Border>
                            <ControlTemplate.Triggers>
                                <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Surface' Property='Background' Value='#F2F3EF'/></Trigger>
                                <Trigger Property='IsSelected' Value='True'><Setter TargetName='Surface' Property='Background' Value='#E9EDFF'/><Setter TargetName='Surface' Property='BorderBrush' Value='#C8CECF'/></Trigger>
                                <Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='Surface' Property='BorderBrush' Value='#2448F5'/></Trigger>
                            </ControlTemplate.Triggers>
                        </ControlTemplate></Setter.Value></Setter>
                    </Style>
                </ResourceDictionary>");
  }

  private bool IsSavedClaudeConfigured() {
    // The running assembly's location is passed as the executable path the status line checks use.
    return IsClaudeConfigured(Assembly.GetExecutingAssembly().Location, settings.ClaudeWslDistribution, settings.ClaudeWindowsConfigDirectory, settings.ClaudeUseExistingStatusLine);
  }

  /// <summary>
  /// Configured means this widget's status line is installed, or the user chose to keep an existing
  /// custom status line and one is present.
  /// </summary>
  private static bool IsClaudeConfigured(string exe, string distribution, string configDirectory, bool useExisting) {
    return ClaudeUsageService.IsStatusLineInstalled(exe, distribution, configDirectory) || (useExisting && ClaudeUsageService.HasCustomStatusLine(exe, distribution, configDirectory));
  }

  /// <summary>
  /// WSL distributions compare ordinally, and a matching non-empty distribution is enough. With no
  /// distribution, both Windows config directories are resolved and compared ignoring case, and a
  /// resolve failure counts as a different target.
  /// </summary>
  private bool IsSavedClaudeTarget(string distribution, string configDirectory) {
    if (!string.Equals(distribution, settings.ClaudeWslDistribution, StringComparison.Ordinal)) return false;
    if (!string.IsNullOrEmpty(distribution)) return true;
    try { return string.Equals(ClaudeUsageService.ResolveWindowsConfigDirectory(configDirectory), ClaudeUsageService.ResolveWindowsConfigDirectory(settings.ClaudeWindowsConfigDirectory), StringComparison.OrdinalIgnoreCase); }
    catch (InvalidOperationException) { return false; }
  }

  /// <summary>
  /// A Windows target with a given directory or a known source id is stored in resolved form. An
  /// unchanged setting returns before saving, so cached Claude state survives.
  /// </summary>
  private void SaveClaudeEnvironment(string distribution, string configDirectory, bool useExisting) {
    string previous = settings.ClaudeWslDistribution, previousConfig = settings.ClaudeWindowsConfigDirectory;
    bool previousUseExisting = settings.ClaudeUseExistingStatusLine;
    if (string.IsNullOrEmpty(distribution) && (!string.IsNullOrWhiteSpace(configDirectory) || !string.IsNullOrEmpty(ClaudeUsageService.GetWindowsSourceId(configDirectory)))) {
        configDirectory = ClaudeUsageService.ResolveWindowsConfigDirectory(configDirectory);
    }
    if (previous == distribution && previousConfig == configDirectory && previousUseExisting == useExisting) return;
    settings.ClaudeWslDistribution = distribution;settings.ClaudeWindowsConfigDirectory = configDirectory;settings.ClaudeUseExistingStatusLine = useExisting;
    // A failed save restores all three previous settings before rethrowing, so memory never holds
    // values the store rejected.
    try { SettingsStore.Save(settings); } catch { settings.ClaudeWslDistribution = previous;settings.ClaudeWindowsConfigDirectory = previousConfig;settings.ClaudeUseExistingStatusLine = previousUseExisting;throw; }
    // After a change is saved, recorded Claude usage, the pending query error, the rejection flag
    // and the card's data and receipt state are all cleared, so nothing from the old target
    // carries over.
    ForgetUsageService("claude");claudeQueryError = null; claudeQueryRejectsReceipt = false; claudeView.Snapshot = null; claudeView.LastSuccess = null;
    claudeView.Error = null; claudeView.Issue = null; claudeView.ReceiptState = ProviderReceiptState.None; claudeView.ReceiptObservedAt = null;
    claudeView.ReceiptMessage = null;
  }
}
}
