/*
 * Keeps hand-entered usage records for the claude, gemini and Cursor services, builds the editor
 * where a user types them, and validates and persists them. The editor's Save and Clear buttons
 * both go through SaveManual, which writes the record into `extras`, stores it unless `demo` is
 * set, puts the old record back if storing throws, and then commits or forgets the service
 * selection before refreshing the extras display. ShowExtraDemo fills the views and records with
 * sample values, and the Higgsfield helpers copy, store and render that service's web-credit and
 * manually recorded API balance views.
 */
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
        /// <summary>
        /// Any id other than "claude" or "gemini" falls through to the Cursor record, so an
        /// unexpected id reads and writes the Cursor slot.
        /// </summary>
        private ManualUsageRecord GetManual(string id)
        {
            if (id == "claude") return extras.ClaudeManual;
            if (id == "gemini") return extras.GeminiManual;
            return extras.CursorManual;
        }

        /// <summary>
        /// Uses the same id mapping as GetManual; the two must stay matched because SaveManual
        /// pairs them to restore the previous record on a failed store.
        /// </summary>
        private void SetManual(string id, ManualUsageRecord record)
        {
            if (id == "claude") extras.ClaudeManual = record;
            else if (id == "gemini") extras.GeminiManual = record;
            else extras.CursorManual = record;
        }

        /// <summary>
        /// The Save and Clear handlers capture the text boxes and the message block, so they read
        /// whatever the user has typed at click time and report results under the buttons.
        /// </summary>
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
            // Formats with the invariant culture and at most one decimal, e.g. 76.5 shows as
            // "76.5" and 65 as "65", which matches the invariant parse in the Save handler.
            var percent = new LocalizedTextBox { Text = record.RemainingPercent.HasValue ? record.RemainingPercent.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) : "" };
            AutomationProperties.SetName(percent, id + " 남은 비율");
            body.Children.Add(percent);
            body.Children.Add(ConnectionText("초기화 시각 (선택 · PC 현지 시간)", 14, "#647070", FontWeights.Normal, new Thickness(0, 12, 0, 5)));
            // The reset time is shown in PC local time and in the exact pattern the Save handler
            // parses, so an unchanged field saves back to the same instant.
            var reset = new LocalizedTextBox { Text = record.ResetsAt.HasValue ? record.ResetsAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "" };
            AutomationProperties.SetName(reset, id + " 초기화 시각");
            body.Children.Add(reset);
            body.Children.Add(ConnectionText("형식: yyyy-MM-dd HH:mm · 비우면 초기화 시각을 표시하지 않습니다.", 10, "#647070", FontWeights.Normal, new Thickness(0, 4, 0, 12)));
            var message = ConnectionText(record.ObservedAt.HasValue ? "마지막 기록 " + record.ObservedAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "아직 기록이 없습니다.", 10, "#647070", FontWeights.Normal, new Thickness(0, 9, 0, 0));
            var actions = new WrapPanel();
            var save = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "지금 확인한 값으로 저장", Margin = new Thickness(0, 0, 8, 8) };
            var clear = new LocalizedButton { ContentTemplate = ActionTextTemplate(), FontSize = 14, MinHeight = 38, Content = "기록 비우기", Margin = new Thickness(0, 0, 0, 8) };
            // Checks run in order: percent, then label, then reset time; the first failure's
            // exception text is shown in the message through Friendly and nothing is saved.
            save.Click += (_, __) => {
                try
                {
                    double remaining;
                    // Only a decimal point is allowed, so a sign or thousands separator fails to
                    // parse; the bounds are inclusive, so 0 and 100 are accepted.
                    if (!double.TryParse(percent.Text.Trim(), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out remaining) || remaining < 0 || remaining > 100)
                        throw new InvalidOperationException("남은 비율을 0~100 사이로 입력하세요.");
                    if (string.IsNullOrWhiteSpace(label.Text)) throw new InvalidOperationException("어떤 한도인지 기준 이름을 입력하세요.");
                    DateTimeOffset? resetAt = null;
                    if (!string.IsNullOrWhiteSpace(reset.Text))
                    {
                        DateTime parsed;
                        // Local times skipped or repeated by a daylight-saving change are
                        // rejected, because only then does GetUtcOffset below give a single
                        // correct offset.
                        if (!DateTime.TryParseExact(reset.Text.Trim(), "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed)
                            || TimeZoneInfo.Local.IsInvalidTime(parsed) || TimeZoneInfo.Local.IsAmbiguousTime(parsed))
                            throw new InvalidOperationException("초기화 시각을 yyyy-MM-dd HH:mm 형식의 유효한 현지 시간으로 입력하세요.");
                        // Pins the entered wall-clock time to the local offset, e.g. 18:30 on a PC
                        // at +09:00 becomes 18:30+09:00.
                        resetAt = new DateTimeOffset(parsed, TimeZoneInfo.Local.GetUtcOffset(parsed));
                    }
                    // Setting ObservedAt marks this as a filled record; SaveManual uses its
                    // presence to choose between saving and clearing.
                    var next = new ManualUsageRecord { Label = label.Text.Trim(), RemainingPercent = remaining, ResetsAt = resetAt, ObservedAt = DateTimeOffset.Now };
                    SaveManual(id, next);
                    message.Text = "기록했습니다 · " + next.ObservedAt.Value.ToLocalTime().ToString("MM/dd HH:mm");
                }
                catch (Exception ex) { message.Text = Friendly(ex); }
            };
            clear.Click += (_, __) => {
                // An empty record has no ObservedAt, so SaveManual skips validation and forgets
                // the service; the fields are cleared only after that succeeds.
                try { SaveManual(id, new ManualUsageRecord()); label.Text = ""; percent.Text = ""; reset.Text = ""; message.Text = "기록을 비웠습니다."; }
                catch (Exception ex) { message.Text = Friendly(ex); }
            };
            actions.Children.Add(save); actions.Children.Add(clear); body.Children.Add(actions); body.Children.Add(message);
        }

        private void SaveManual(string id, ManualUsageRecord next)
        {
            // A pending lookup or login blocks only filled records; clearing is still allowed.
            if (next.ObservedAt.HasValue && IsServiceConnectionPending(id)) throw new InvalidOperationException("조회 또는 로그인을 마친 뒤 전환해 주세요.");
            // Repeats the editor's checks and adds NaN and infinity, so a caller that skips the
            // editor cannot store an out-of-range value.
            if (next.ObservedAt.HasValue && (string.IsNullOrWhiteSpace(next.Label) || !next.RemainingPercent.HasValue || double.IsNaN(next.RemainingPercent.Value) || double.IsInfinity(next.RemainingPercent.Value) || next.RemainingPercent < 0 || next.RemainingPercent > 100))
                throw new InvalidOperationException("남은 비율을 0~100 사이로 입력하세요.");
            // The previous record is kept so a store failure restores the in-memory state before
            // the exception is rethrown to the handler.
            var previous = GetManual(id);
            SetManual(id, next);
            try { if (!demo) ExtraSettingsStore.Save(extras); }
            catch { SetManual(id, previous); throw; }
            // Exactly one of this line and the next runs, chosen by whether the record is filled.
            if (next.ObservedAt.HasValue) CommitVerifiedServiceSelection(id);
            if (!next.ObservedAt.HasValue) ForgetUsageService(id);
            // Clearing claude in demo mode also returns claudeView from the received state set by
            // ShowExtraDemo to a waiting state with no snapshot.
            if (demo && id == "claude" && !next.ObservedAt.HasValue)
            { claudeView.Snapshot = null; claudeView.LastSuccess = null; claudeView.Source = "code"; claudeView.ReceiptState = ProviderReceiptState.Waiting; claudeView.ReceiptObservedAt = null; claudeView.ReceiptMessage = null; }
            RefreshLocalExtras();
        }

        /// <summary>
        /// Sample data is written straight into the view fields, `extras` and `higgsfieldSettings`
        /// without calling either store; `showingExtraDemo` records that demo content is on screen.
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
            // Reset times are offsets from `now`, so the sample rows count down from 2 hours and 3
            // days.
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

        /// <summary>
        /// Calls Cancel only when an operation object is present.
        /// </summary>
        private void CancelHiggsfieldOperation()
        {
            if (higgsfieldOperation != null) higgsfieldOperation.Cancel();
        }

        /// <summary>
        /// Copies each field so a caller can edit the copy and commit it through
        /// SaveHiggsfieldSettings without changing the live settings first.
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

        /// <summary>
        /// The store runs before the assignment, so if it throws, `higgsfieldSettings` keeps its
        /// old value.
        /// </summary>
        private void SaveHiggsfieldSettings(HiggsfieldSettings value)
        {
            if (!demo) HiggsfieldSettingsStore.Save(value);
            higgsfieldSettings = value;
        }

        private void RenderHiggsfield()
        {
            // Returns when the body is not yet built; with neither a snapshot nor an error, a
            // placeholder is shown whose text depends on Busy.
            if (higgsfieldView.Body == null) return;
            if (higgsfieldView.Snapshot == null && String.IsNullOrEmpty(higgsfieldView.Error))
            {
                EmptyExtra(higgsfieldView, higgsfieldView.Busy ? "조회 중" : "로그인 연결", higgsfieldView.Busy ? "웹 구독 크레딧을 확인하고 있습니다." : "힉스필드 로그인 후 웹 구독 크레딧을 자동 조회합니다.");
                return;
            }
            Render(higgsfieldView, false);
            // The credit note is added after Render and only when real data is shown, not for an
            // error-only view.
            if (higgsfieldView.Snapshot != null)
                higgsfieldView.Body.Children.Add(T("웹 구독 크레딧 · API 달러 잔액은 별도", 10, "#647070", System.Windows.FontWeights.Normal, new System.Windows.Thickness(0, 5, 0, 0)));
        }

        private void RenderHiggsfieldApi()
        {
            // A snapshot is built only when both the balance and its observation time are present;
            // otherwise the manual-entry placeholder is shown.
            if (higgsfieldApiView.Body == null || !IsServiceActive("higgsfield-api")) return;
            higgsfieldApiView.Snapshot = (higgsfieldSettings.ApiBalanceUsd.HasValue && higgsfieldSettings.ApiObservedAt.HasValue) ? HiggsfieldUsageService.ReadApiManual(higgsfieldSettings) : null;
            higgsfieldApiView.LastSuccess = higgsfieldSettings.ApiObservedAt;
            higgsfieldApiView.Error = null;
            higgsfieldApiView.Busy = false;
            if (higgsfieldApiView.Snapshot == null)
            {
                EmptyExtra(higgsfieldApiView, "수동 기록", "API 콘솔에서 확인한 달러 잔액을 기록하세요. 자동 조회는 지원 준비 중입니다.");
                return;
            }
            // ObserveUsage is skipped in demo mode, so sample balances are not recorded as
            // observations.
            if (!demo) ObserveUsage(higgsfieldApiView, "manual");
            Render(higgsfieldApiView, false);
            higgsfieldApiView.Badge.Text = "수동 기록";
            // LastSuccess has a value here because a snapshot exists only when ApiObservedAt is
            // set, and LastSuccess is copied from it.
            higgsfieldApiView.Body.Children.Add(T("기록 " + higgsfieldApiView.LastSuccess.Value.ToLocalTime().ToString("MM/dd HH:mm") + " · 자동 갱신 안 됨", 10, "#647070", System.Windows.FontWeights.Normal, new System.Windows.Thickness(0, 5, 0, 0)));
        }
    }
}
