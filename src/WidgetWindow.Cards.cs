/*
 * Builds the collapsible usage card for each provider and keeps it redrawn, and also runs the tray
 * menu, the footer status line and language switching. CreateCard wires a header button, badge,
 * chevron, summary, body and time text into a ProviderView, then calls Render once so the new card
 * shows its starting state. Render clears and rebuilds the body from the view's Snapshot, Error
 * and busy state. It passes a per-row key to UsageNumber, UsageMeter and PruneUsageVisuals so that
 * visuals for rows that disappear get dropped. MakeTray keeps each menu item's source text in Tag
 * so UpdateTrayLanguage can translate again from it later. Tray callbacks are posted to the WPF
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace UsageWidget
{
    public partial class WidgetWindow : LocalizedWindow
    {
        /// <summary>
        /// The header is a three-column grid: a star column for the icon and title, an auto column
        /// for the badge, and a fixed 12-pixel column for the chevron. The grid becomes the content
        /// of one button, so a click anywhere in the header toggles the fold.
        /// </summary>
        private Border CreateCard(string title, string id, ProviderView view)
        {
            // Id must be set before Render runs, because Render compares view.Id when it decides
            // whether the card is still waiting for its first read.
            view.Id = id;
            var panel = new LocalizedStackPanel();
            var head = new LocalizedGrid();
            head.ColumnDefinitions.Add(new ColumnDefinition());
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            var titleRow = new LocalizedGrid();
            // The 25-pixel column fits the 17-pixel icon plus its 8-pixel right margin.
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition());
            var icon = new System.Windows.Controls.Image
            {
                Source = ServiceIcons.Get(id),
                Width = 17,
                Height = 17,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            titleRow.Children.Add(icon);
            var name = T(title, 14, "#252827", FontWeights.SemiBold);
            name.VerticalAlignment = VerticalAlignment.Center;
            name.TextWrapping = TextWrapping.NoWrap;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(name, 1);
            titleRow.Children.Add(name);
            head.Children.Add(titleRow);
            var header = new LocalizedButton
            {
                Content = head,
                Style = (Style)Resources["WidgetServiceToggle"],
                Tag = title
            };
            view.FoldButton = header;
            AttachKeyboardStatusTooltip(header);
            System.Windows.Automation.AutomationProperties.SetName(header, title + " 접기 / 펼치기");
            // The lambda captures this card's id, so each header toggles only its own provider.
            header.Click += (s, e) => ToggleProvider(id);
            // This placeholder text is replaced almost at once, because Render at the end of this
            // method rewrites the badge.
            view.Badge = T("확인 중", 9, "#647070", FontWeights.Normal);
            view.Badge.VerticalAlignment = VerticalAlignment.Center;
            view.Badge.MaxWidth = 110;
            view.Badge.TextAlignment = TextAlignment.Right;
            view.Badge.TextWrapping = TextWrapping.NoWrap;
            view.Badge.TextTrimming = TextTrimming.CharacterEllipsis;
            view.Badge.Margin = new Thickness(10, 0, 10, 0);
            Grid.SetColumn(view.Badge, 1);
            head.Children.Add(view.Badge);
            // The path draws a right-pointing arrow. The 90-degree rotation about its centre
            // (origin .5, .5) makes it point down.
            view.Chevron = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 4 2 L 8 6 L 4 10"),
                Width = 12,
                Height = 12,
                StrokeThickness = 1.4,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(.5, .5),
                RenderTransform = new System.Windows.Media.RotateTransform(90),
                IsHitTestVisible = false
            };
            // The stroke is bound to the header button's Foreground, so the chevron always uses
            // the same colour the button style gives its text.
            view.Chevron.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new Binding("Foreground") { Source = header });
            Grid.SetColumn(view.Chevron, 2);
            head.Children.Add(view.Chevron);
            panel.Children.Add(header);
            view.Summary = T("", 12, "#475256", FontWeights.Medium, new Thickness(0, 5, 0, 0));
            panel.Children.Add(view.Summary);
            view.Body = new LocalizedStackPanel { Margin = new Thickness(0, 4, 0, 0) };
            panel.Children.Add(view.Body);
            view.Time = T("", 9, "#647070", FontWeights.Normal);
            // Render fills this text on every pass, but nothing here makes it visible.
            view.Time.Visibility = Visibility.Collapsed;
            panel.Children.Add(view.Time);
            // The isCodex flag comes from an exact match on the title, not on the id.
            Render(view, title == "Codex");
            // In WPF a Transparent background, unlike a null one, lets the whole border area
            // receive mouse hits.
            return new LocalizedBorder { Background = System.Windows.Media.Brushes.Transparent, Child = panel };
        }

        /// <summary>
        /// Clears and rebuilds a card's body from the view's current state. It first sets the badge
        /// and the shared freshness text, then takes one of two paths: without a snapshot it shows
        /// a placeholder and a message, and with a snapshot it shows one block per row, an optional
        /// status line, and a stale-value notice.
        /// </summary>
        private void Render(ProviderView view, bool isCodex)
        {
            // This is true only while there is no snapshot and a read is expected: always when
            // isCodex is set, and for the eleven and openai ids only when their key field is
            // non-blank. It is computed before the Body null check, so it stays current even for a
            // view without a body.
            view.AwaitingInitialRead = view.Snapshot == null && (isCodex || (view.Id == "eleven" && !string.IsNullOrWhiteSpace(secret)) || (view.Id == "openai" && !string.IsNullOrWhiteSpace(openAiKey)));
            RefreshDashboardIfOpen();
            if (view.Body == null) return;
            view.Body.Children.Clear();
            // An error combined with an existing snapshot means the last good values are still
            // drawn, with a failure notice added below them.
            bool staleWithValue = !string.IsNullOrEmpty(view.Error) && view.Snapshot != null;
            bool hasError = !string.IsNullOrEmpty(view.Error);
            var presentation = UsagePresentation.Describe(view, DateTimeOffset.Now);
            bool busy = UsagePresentation.ShowBusy(view);
            // The badge text follows a priority order: busy, then stale, then error, then no
            // snapshot (the presentation label), then the plan upper-cased or the connected
            // default. For example, an error with a snapshot reads "이전 값" and not "연결 확인".
            view.Badge.Text = busy ? "갱신 중"
                : staleWithValue ? "이전 값"
                : hasError ? "연결 확인"
                : view.Snapshot == null ? presentation.Label
                : (view.Snapshot.Plan ?? "연결됨").ToUpperInvariant();
            // For a healthy snapshot without a warning and without the manual source, the badge is
            // collapsed, so the plan text set above is not shown.
            bool badgeVisible = busy || hasError || view.Snapshot == null || presentation.Warning
                || UsageFreshness.Source(view) == "manual";
            // A warning label replaces the plan text only when the card is otherwise healthy.
            if (!busy && !hasError && view.Snapshot != null && presentation.Warning)
                view.Badge.Text = presentation.Label;
            view.Badge.Visibility = badgeVisible ? Visibility.Visible : Visibility.Collapsed;
            view.Badge.Foreground = BrushOf(hasError ? "#91501F" : "#647070");
            // One freshness string feeds the badge tooltip, the body tooltip, the time text and
            // the header details. Demo mode wins over the last-success time, and the snapshot note
            // and the error are added on new lines.
            string freshness = demo ? "예시 데이터 · 실제 API 호출 없음"
                : view.LastSuccess.HasValue ? "마지막 확인: " + view.LastSuccess.Value.ToLocalTime().ToString("MM/dd HH:mm:ss")
                : "아직 확인된 사용량이 없습니다.";
            if (view.Snapshot != null && !string.IsNullOrWhiteSpace(view.Snapshot.Note))
                freshness += "\n" + view.Snapshot.Note;
            if (hasError) freshness += "\n" + view.Error;
            view.Badge.ToolTip = freshness;
            view.Body.ToolTip = freshness;
            view.Time.Text = freshness;
            UpdateProviderHeaderDetails(view, freshness);
            UpdateProviderFold(view, false);
            if (view.Snapshot == null)
            {
                // Pruning with an empty key set removes every keyed visual this view held, because
                // no rows are drawn.
                PruneUsageVisuals(view, new HashSet<string>());
                view.Body.Children.Add(T("—", 24, "#647070", FontWeights.Medium));
                // The error wins over the presentation message. That message is shown while busy
                // or awaiting the first read, and the key-setup hint is shown otherwise.
                string emptyMessage = hasError ? view.Error
                    : view.Busy || view.AwaitingInitialRead ? presentation.Message
                    : "설정에서 API 키를 연결해 주세요.";
                var message = T(emptyMessage, 13, hasError ? "#91501F" : "#566369", FontWeights.Normal, new Thickness(0, 5, 0, 0));
                message.LineHeight = 20;
                message.ToolTip = emptyMessage;
                view.Body.Children.Add(message);
                if (hasError)
                {
                    AddRetryStatus(view);
                    AddConnectionHelp(view);
                }
                return;
            }
            var activeUsageKeys = new HashSet<string>();
            for (int i = 0; i < view.Snapshot.Rows.Count; i++)
            {
                var row = view.Snapshot.Rows[i];
                // The first block gets no top margin, and each later block is pushed down by 8.
                var block = new LocalizedStackPanel { Margin = new Thickness(0, i == 0 ? 0 : 8, 0, 0) };
                var top = new LocalizedGrid();
                top.ColumnDefinitions.Add(new ColumnDefinition());
                top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                string label = row.Label ?? "사용 한도";
                // Labels are normalised in sequence. For example, with isCodex set, "Codex · 주간"
                // loses its prefix and becomes "주간 구독 잔여량". The two credit labels are renamed
                // whatever the provider.
                if (label.StartsWith("Codex · ")) label = label.Substring("Codex · ".Length);
                if (label == "구독 크레딧" || label == "기본 제공 크레딧") label = "구독 잔여량";
                if (isCodex && label == "주간") label = "주간 구독 잔여량";
                else if (isCodex && label == "주간 한도") label = "주간 구독 잔여량";
                if (isCodex && label == "5시간") label = "5시간 구독 잔여량";
                else if (isCodex && label == "5시간 한도") label = "5시간 구독 잔여량";
                if (isCodex && label == "추가 크레딧") label = "추가 크레딧 잔액";
                // Unlimited is detected only by that word appearing in Detail. It is used solely
                // to suppress the no-information line below.
                bool unlimited = !string.IsNullOrWhiteSpace(row.Detail) && row.Detail.Contains("무제한");
                var name = T(label, 13, "#566369", FontWeights.Normal, new Thickness(0, 0, 10, 0));
                // For manual data outside demo mode, the raw row label replaces the normalised one
                // and is handed to UiL.Raw.
                if (!demo && UsageFreshness.Source(view) == "manual") {
                    name.Text = row.Label ?? "";
                    UiL.Raw(name);
                }
                name.VerticalAlignment = VerticalAlignment.Center;
                top.Children.Add(name);
                string value = UsageValue(row);
                string usageKey = (row.Label ?? "") + "\u001F" + i.ToString(CultureInfo.InvariantCulture);
                activeUsageKeys.Add(usageKey);
                // Percentage rows get a larger number: 21 in compact view and 24 otherwise. All
                // other rows use 18.
                var count = UsageNumber(view, usageKey, value, row.RemainingPercent.HasValue ? (settings.CompactView ? 21 : 24) : 18);
                Grid.SetColumn(count, 1);
                top.Children.Add(count);
                block.Children.Add(top);
                // A meter appears only for percentage rows outside compact view. Otherwise
                // HideUsageMeter receives the key and the optional percentage.
                if (row.RemainingPercent.HasValue && !settings.CompactView)
                    block.Children.Add(UsageMeter(view, usageKey, row.RemainingPercent.Value));
                else
                    HideUsageMeter(view, usageKey, row.RemainingPercent);
                // A display subtitle takes precedence over the remaining-over-limit credit line,
                // and compact view shows neither.
                if (!settings.CompactView && !string.IsNullOrWhiteSpace(row.DisplaySubtitle))
                    block.Children.Add(T(row.DisplaySubtitle, 13, "#566369", FontWeights.Normal, new Thickness(0, 4, 0, 0)));
                else if (!settings.CompactView && row.Remaining.HasValue && row.Limit.HasValue)
                    block.Children.Add(T(row.Remaining.Value.ToString("N0") + " / " + row.Limit.Value.ToString("N0") + " 크레딧", 13, "#566369", FontWeights.Normal, new Thickness(0, 4, 0, 0)));
                if (row.ResetsAt.HasValue)
                {
                    // The countdown prefix is stripped, and the "after" suffix is added only for a
                    // future reset. A past reset keeps ResetText's elapsed message unchanged.
                    var resetLabel = ResetText(row.ResetsAt.Value).Replace("초기화까지 ", "")
                        + (row.ResetsAt.Value > DateTimeOffset.Now ? " 후 초기화" : "");
                    var reset = T(resetLabel, 13, "#566369", FontWeights.Normal, new Thickness(0, 5, 0, 0));
                    reset.LineHeight = 20;
                    reset.ToolTip = "초기화 예정: " + row.ResetsAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm zzz");
                    block.Children.Add(reset);
                }
                if (!settings.CompactView)
                {
                    var usageInsight = BuildInlineUsageInsight(view, row, DateTimeOffset.Now);
                    if (usageInsight != null) block.Children.Add(usageInsight);
                }
                // The no-information line appears only when the row has no percentage, no
                // remaining amount, no unlimited marker and no display value.
                if (!row.RemainingPercent.HasValue && !row.Remaining.HasValue && !unlimited && string.IsNullOrEmpty(row.DisplayValue)) block.Children.Add(T("정보 없음", 10, "#647070", FontWeights.Normal, new Thickness(0, 2, 0, 0)));
                if (!string.IsNullOrWhiteSpace(row.Detail))
                {
                    top.ToolTip = freshness + "\n" + row.Detail;
                    if (row.Detail.Contains("초과"))
                    {
                        // The overage text is whatever follows the last '·'. If Detail has no '·',
                        // LastIndexOf returns -1, so the whole Detail is used.
                        string overage = row.Detail.Substring(row.Detail.LastIndexOf('·') + 1).Trim();
                        block.Children.Add(T(overage, 10, "#91501F", FontWeights.Normal, new Thickness(0, 3, 0, 0)));
                    }
                }
                view.Body.Children.Add(block);
            }
            // Runs after the loop, so only the keys of rows drawn in this pass survive.
            PruneUsageVisuals(view, activeUsageKeys);
            string note = view.Snapshot.Note ?? "";
            // Known note phrases map to a short status line. The subscription-status case copies
            // the note from that marker to its end.
            string status = note.Contains("지출 한도 도달") ? "지출 한도 도달"
                : note.Contains("포함 사용량 이용 제한 상태") ? "구독 제공량 이용 제한 · 크레딧 잔액은 별도"
                : note.Contains("구독 상태:") ? note.Substring(note.IndexOf("구독 상태:")) : null;
            if (status != null) view.Body.Children.Add(T(status, 13, "#91501F", FontWeights.Medium, new Thickness(0, 8, 0, 0)));
            // The stale notice shows a headline with the relative time of the last success, then
            // the full error, then the same retry and help elements used in the no-snapshot path.
            if (staleWithValue)
            {
                var stale = T("갱신 실패 · " + (view.LastSuccess.HasValue
                    ? "마지막 확인 " + UsageFreshness.Stamp(view.LastSuccess.Value, DateTimeOffset.Now)
                    : "이전 값"), 13,
                    "#91501F", FontWeights.SemiBold, new Thickness(0, 9, 0, 0));
                stale.ToolTip = view.Error;
                view.Body.Children.Add(stale);
                var reason = T(view.Error, 13, "#91501F", FontWeights.Normal, new Thickness(0, 5, 0, 0));
                reason.LineHeight = 20;
                reason.ToolTip = view.Error;
                view.Body.Children.Add(reason);
                AddRetryStatus(view);
                AddConnectionHelp(view);
            }
        }

        /// <summary>
        /// Builds a countdown text. Days are paired with the leftover hours (0–23), and hours with
        /// the leftover minutes. For example, 1 day 3 hours 20 minutes gives "1일 3시간", and 90
        /// seconds rounds up to "2분". Any non-positive difference gives the elapsed message.
        /// </summary>
        internal static string ResetText(DateTimeOffset reset)
        {
            var diff = reset - DateTimeOffset.Now;
            if (diff.TotalSeconds <= 0) return "초기화 시각 경과 · 다음 조회 대기";
            if (diff.TotalDays >= 1) return "초기화까지 " + (int)diff.TotalDays + "일 " + diff.Hours + "시간";
            if (diff.TotalHours >= 1) return "초기화까지 " + (int)diff.TotalHours + "시간 " + diff.Minutes + "분";
            return "초기화까지 " + Math.Max(1, (int)Math.Ceiling(diff.TotalMinutes)) + "분";
        }

        private Task RefreshAsync()
        {
            return StartRefreshAsync(true);
        }

        /// <summary>
        /// Timeouts and cancelled tasks get a fixed message. Any other message longer than 220
        /// characters is replaced by a generic hint so the card layout stays short.
        /// </summary>
        private static string Friendly(Exception ex)
        {
            if (ex is TaskCanceledException || ex is TimeoutException) return "응답 시간이 초과되었습니다. 잠시 후 다시 시도합니다.";
            string message = ex.Message ?? "연결을 확인해 주세요.";
            return message.Length > 220 ? "조회하지 못했습니다. 설정과 인터넷 연결을 확인해 주세요." : message;
        }

        /// <summary>
        /// Collects the active problem flags into one line joined with " · ", which is empty when
        /// nothing is wrong. Demo mode replaces that line entirely. Afterwards it updates the
        /// refresh indicator and the compact bar.
        /// </summary>
        private void UpdateFooter()
        {
            RefreshDashboardIfOpen();
            if (footer == null) return;
            var issues = new List<string>();
            if (ActivePresentationViews().Any(v => !string.IsNullOrEmpty(v.Error))) issues.Add("일부 갱신 실패");
            if (loginPending) issues.Add("Codex 로그인 대기");
            if (higgsfieldOperation != null) issues.Add("Higgsfield 연결 확인 중");
            if (!string.IsNullOrEmpty(planStorageError)) issues.Add("선택 저장 확인");
            if (!string.IsNullOrEmpty(usageTrackingError)) issues.Add("이력 저장 확인");
            footer.Text = demo ? "예시 데이터 · 실제 API 호출 없음" : string.Join(" · ", issues);
            footer.Foreground = BrushOf("#647070");
            footer.ToolTip = StatusTooltip();
            UpdateRefreshIndicator();
            RefreshCompactBar();
        }

        /// <summary>
        /// Creates the tray icon and its menu. Each menu callback runs on the WinForms side and is
        /// posted with BeginInvoke, so window actions run on the WPF dispatcher. Most entries
        /// reveal the widget before opening their dialog.
        /// </summary>
        private void MakeTray()
        {
            trayIcon = AppIcon.CreateTrayIcon();
            tray = new System.Windows.Forms.NotifyIcon { Text = "Evvatra · AI 사용량", Icon = trayIcon, Visible = true };
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("위젯 열기", null, (s, e) => Dispatcher.BeginInvoke(new Action(Reveal)));
            menu.Items.Add("대시보드 열기", null, (s, e) => Dispatcher.BeginInvoke(new Action(OpenDashboard)));
            menu.Items.Add("새로고침", null, (s, e) => Dispatcher.BeginInvoke(new Action(async () => await RefreshAsync())));
            menu.Items.Add("사용 이력", null, (s, e) => Dispatcher.BeginInvoke(new Action(() => { Reveal(); OpenUsageHistory(); })));
            menu.Items.Add("주간 요약", null, (s, e) => Dispatcher.BeginInvoke(new Action(() => { Reveal(); OpenWeeklySummary(); })));
            menu.Items.Add("알림 · 이력 설정", null, (s, e) => Dispatcher.BeginInvoke(new Action(() => { Reveal(); OpenNotificationSettings(); })));
            menu.Items.Add("무료 이용 안내", null, (s, e) => Dispatcher.BeginInvoke(new Action(() => { Reveal(); OpenPlan(); })));
            menu.Items.Add("후원하기 ↗", null, (s, e) => Dispatcher.BeginInvoke(new Action(OpenSponsorship)));
            menu.Items.Add("위젯 설정", null, (s, e) => Dispatcher.BeginInvoke(new Action(() => { Reveal(); OpenSettings(); })));
            menu.Items.Add("서비스 연결 · 관리", null, (s, e) => Dispatcher.BeginInvoke(new Action(() => { Reveal(); OpenServices(CurrentServiceSelection()); })));
            menu.Items.Add("연결 시작 도우미", null, (s, e) => Dispatcher.BeginInvoke(new Action(() => { Reveal(); OpenOnboarding(); })));
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add("종료", null, Exit_Click);
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => Dispatcher.BeginInvoke(new Action(Reveal));
            // A balloon click is ignored once exiting is set, so no window is reopened during
            // shutdown.
            tray.BalloonTipClicked += (s, e) => Dispatcher.BeginInvoke(new Action(() => { if (!exiting) { Reveal(); OpenRecentUsageNotices(); } }));
            // Each item's Tag keeps its source text as the translation key. This must run after
            // all items are added and before UpdateTrayLanguage, which overwrites Text. The
            // separator's Tag is its text as well.
            foreach (System.Windows.Forms.ToolStripItem item in menu.Items) item.Tag = item.Text;
            UpdateTrayLanguage();
        }

        private void UpdateTrayLanguage()
        {
            if (tray == null) return;
            tray.Text = L.Text("Evvatra · AI 사용량");
            if (tray.ContextMenuStrip != null)
                foreach (System.Windows.Forms.ToolStripItem item in tray.ContextMenuStrip.Items)
                    item.Text = L.Text(item.Tag as string ?? item.Text);
        }

        /// <summary>
        /// Sets the language first, so the relabel, height fit, footer and history refresh that
        /// follow all read the new language.
        /// </summary>
        private void ApplyLanguage(string language)
        {
            L.Language = language;
            UiL.Refresh();
            UpdateTrayLanguage();
            RequestFitHeight();
            UpdateFooter();
            RefreshUsageHistoryIfOpen();
        }

        /// <summary>
        /// Show alone leaves a minimized window minimized, so the state is reset to Normal before
        /// Activate brings it to the front.
        /// </summary>
        public void Reveal()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>
        /// The failure text stays in the footer only until the next UpdateFooter call replaces it.
        /// </summary>
        private void TrySaveSettings()
        {
            // An unwritable profile must not interrupt setup or explanation. The value remains
            // in memory for this session and the user can continue connecting services.
            try { SettingsStore.Save(settings); }
            catch { if (footer != null) footer.Text = "설정 저장 실패 · 폴더 쓰기 권한을 확인해 주세요"; }
        }
    }
}
