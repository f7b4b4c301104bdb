/*
 * Drives the Codex connection editor's login and test buttons, and reads current usage for each
 * service id. ConnectCodex and TestCodex follow the same path. They check guards, reserve the
 * service connection and wait for any running refresh of that service. Next they fetch a snapshot,
 * save the chosen path and WSL distribution with an in-memory rollback if saving fails, and
 * publish the snapshot to codexView. Their shared state lives on the owner window: settings,
 * codexView, the connection reservation and the login cancellation source. IsCodexAvailableAsync
 * keeps a five-minute availability cache.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Shapes;
using FormsClipboard = System.Windows.Forms.Clipboard;
using Forms = System.Windows.Forms;
using DataObject = System.Windows.DataObject;
using DataFormats = System.Windows.DataFormats;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Button = System.Windows.Controls.Button;
using Brushes = System.Windows.Media.Brushes;
using Path = System.IO.Path;
using MouseButtons = System.Windows.Forms.MouseButtons;

namespace UsageWidget
{
    public partial class WidgetWindow : LocalizedWindow
    {
        // ConnectCodex and TestCodex belong to the Codex editor CodexSetup (WidgetWindow.ApiKeyCodexSetup.cs).
        sealed partial class CodexSetup
        {
        /// <summary>
        /// The guards run in order: connection allowed, demo mode, no pending operation, Codex
        /// installed, valid executable. Only after all of them pass does it reserve the connection
        /// and lock the editor's controls. The finally block undoes every change made from the
        /// reservation onward, so any new early exit placed after the reservation must stay inside
        /// the try.
        /// </summary>
        public async void ConnectCodex(ConnectionFeedback feedback, Action updateState, Func<bool> installed, Action<string, bool> setPath, Action clearRecovery, Action updateActions, Button login, Button cancel, Button check, Button browse, TextBox path, ConnectionEnvironmentPicker environment, Action rememberResult)
        {
            if (!owner.RequireServiceConnection("codex", feedback)) return;
            if (owner.demo) { owner.Feedback(feedback, "미리보기", "실제 로그인 페이지는 열지 않습니다.", false); return; }
            if (owner.IsServiceConnectionPending("codex")) { owner.Feedback(feedback, "조회 진행 중", "현재 조회 또는 로그인이 끝난 뒤 다시 눌러 주세요.", false); return; }
            string chosenPath = path.Text.Trim(); string chosenDistribution = environment.Distribution;
            if (!installed()) { updateState(); return; }
            // The executable check applies only when no WSL distribution is chosen and a path was
            // typed; an empty path means automatic search. For example, "C:\tools\codex.cmd" fails
            // the extension check even if the file exists.
            if (chosenDistribution.Length == 0 && chosenPath.Length > 0 && (!File.Exists(chosenPath) || !string.Equals(Path.GetExtension(chosenPath), ".exe", StringComparison.OrdinalIgnoreCase)))
            { owner.Feedback(feedback, "실행 파일을 확인해 주세요", "존재하는 codex.exe를 선택하거나 경로를 비워 자동 검색하세요.", true); return; }
            IDisposable connectionReservation;
            // A failed reservation returns without any feedback and without touching the controls.
            if (!owner.TryReserveServiceConnection("codex", out connectionReservation)) return;
            // Cancelling either this source, which is stored on the owner, or
            // ServiceConnectionsToken ends both the refresh wait and the login.
            CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(owner.ServiceConnectionsToken);
            owner.codexLoginOperation = operation; operationFeedback = true;
            owner.clearCodexBrowserRecovery = clearRecovery;
            login.IsEnabled = false; check.IsEnabled = false; path.IsEnabled = false; browse.IsEnabled = false; environment.SetEnabled(false); owner.loginPending = true; cancel.Visibility = System.Windows.Visibility.Visible;
            owner.Feedback(feedback, "로그인 준비 중", "Codex를 실행하고 로그인 주소를 준비합니다. 브라우저가 열릴 때까지 잠시 기다려 주세요.", false);
            owner.UpdateFooter();
            bool persisted = false;
            string oldPath = null; string oldDistribution = null;
            try
            {
                await owner.WaitForServiceRefreshAsync("codex", operation.Token);
                // This is rechecked after each await because the service connection can change
                // while the call is suspended.
                owner.ThrowIfServiceConnectionChanged("codex", connectionReservation);
                UsageSnapshot loginSnapshot = await owner.codex.LoginAsync(chosenPath, chosenDistribution, status => SetCodexProgress(feedback, status, operation), operation.Token);
                // Returning here skips saving; the finally block still restores the controls and
                // releases the reservation.
                if (operation.IsCancellationRequested || owner.exiting) return;
                owner.ThrowIfServiceConnectionChanged("codex", connectionReservation);
                // The old values are kept so a failed Save can restore the in-memory settings
                // before rethrowing.
                oldPath = owner.settings.CodexPath; oldDistribution = owner.settings.CodexWslDistribution;
                owner.settings.CodexPath = chosenPath; owner.settings.CodexWslDistribution = chosenDistribution;
                // persisted is set before Save, so a Save failure reaches the catch as "lookup
                // succeeded, saving failed" rather than as a login error.
                persisted = true;
                try { SettingsStore.Save(owner.settings); }
                catch
                {
                    owner.settings.CodexPath = oldPath;
                    owner.settings.CodexWslDistribution = oldDistribution;
                    throw;
                }
                // The selection is committed only after Save succeeds, so a rollback never leaves
                // a committed but unsaved choice.
                owner.CommitVerifiedServiceSelection("codex");
                owner.codexView.Snapshot = loginSnapshot;
                owner.codexView.LastSuccess = DateTimeOffset.Now; owner.codexView.Error = null; owner.codexView.Issue = null; owner.RefreshSucceeded(owner.codexView); owner.ForgetUsageService("codex"); owner.ObserveUsage(owner.codexView, owner.CodexUsageSource());
                owner.Feedback(feedback, "로그인 완료", "Codex 사용량을 확인했습니다. 이후에는 자동 갱신됩니다.", false);
            }
            catch (OperationCanceledException)
            {
                // No messages are shown while the app is exiting, because the window is going
                // away.
                if (!owner.exiting) owner.Feedback(feedback, "로그인 취소됨", "새 로그인 대기를 종료했습니다. 기존 위젯 설정과 이력은 유지됩니다.", false);
            }
            catch (Exception ex)
            {
                if (!owner.exiting)
                {
                    // The cases are checked in this order: save failure, then timeout with the
                    // exception's own message, then a diagnostic built from the exception.
                    if (persisted) owner.Feedback(feedback, "조회 성공 · 설정 저장 실패", "위젯을 다시 실행한 뒤 연결을 확인해 주세요.", true);
                    else if (ex is TimeoutException) owner.Feedback(feedback, "로그인 대기 시간 초과", ex.Message, true);
                    else owner.FeedbackIssue(feedback, "codex", ex);
                }
            }
            finally
            {
                // The owner fields are cleared only if they still refer to this call's objects, so
                // a later login's recovery callback and cancellation source are left alone.
                clearRecovery();
                if (ReferenceEquals(owner.clearCodexBrowserRecovery, clearRecovery)) owner.clearCodexBrowserRecovery = null;
                if (ReferenceEquals(owner.codexLoginOperation, operation)) owner.codexLoginOperation = null;
                rememberResult(); operation.Dispose();
                // Releasing the reservation here lets the next login, test or refresh for Codex
                // proceed.
                connectionReservation.Dispose(); owner.loginPending = false;
                login.IsEnabled = true; check.IsEnabled = true; path.IsEnabled = true; browse.IsEnabled = true; environment.SetEnabled(true); cancel.Visibility = System.Windows.Visibility.Collapsed;
                // nextRefresh is set to the earliest possible time; rendering is skipped during
                // exit.
                updateActions(); owner.nextRefresh = DateTimeOffset.MinValue; if (!owner.exiting) { owner.Render(owner.codexView, true); owner.UpdateServiceVisibility(); owner.UpdateFooter(); }
            }
        }

        /// <summary>
        /// Like ConnectCodex, but it reads usage with the chosen settings instead of logging in. It
        /// creates no cancellation source of its own and shows no cancel button, so only
        /// ServiceConnectionsToken or exiting can stop the wait.
        /// </summary>
        public async void TestCodex(ConnectionFeedback feedback, Action updateState, Func<bool> installed, Action<string, bool> setPath, Action updateActions, Button check, Button login, Button browse, TextBox path, ConnectionEnvironmentPicker environment, Action rememberResult)
        {
            if (!owner.RequireServiceConnection("codex", feedback)) return;
            if (owner.IsServiceConnectionPending("codex")) { owner.Feedback(feedback, "조회 진행 중", "현재 조회 또는 로그인이 끝난 뒤 다시 눌러 주세요.", false); return; }
            if (owner.demo) { owner.Feedback(feedback, "미리보기", "실제 연결과 설정은 변경하지 않았습니다.", false); return; }
            string chosenPath = path.Text.Trim(); string chosenDistribution = environment.Distribution;
            if (!installed()) { updateState(); return; }
            if (chosenDistribution.Length == 0 && chosenPath.Length > 0 && (!File.Exists(chosenPath) || !string.Equals(Path.GetExtension(chosenPath), ".exe", StringComparison.OrdinalIgnoreCase)))
            { owner.Feedback(feedback, "실행 파일을 확인해 주세요", "‘고급 설정’에서 존재하는 codex.exe를 선택하거나 경로를 비워 자동 검색하세요.", true); return; }
            IDisposable connectionReservation;
            if (!owner.TryReserveServiceConnection("codex", out connectionReservation)) return;
            operationFeedback = true;
            check.IsEnabled = false; login.IsEnabled = false; path.IsEnabled = false; browse.IsEnabled = false; environment.SetEnabled(false); owner.Feedback(feedback, "연결 확인 중…", "Codex 로그인과 사용량을 확인합니다.", false);
            bool persisted = false;
            try
            {
                await owner.WaitForServiceRefreshAsync("codex", owner.ServiceConnectionsToken);
                owner.ThrowIfServiceConnectionChanged("codex", connectionReservation);
                // ReadAsync receives no token, so once started it runs to completion even if
                // connections are cancelled.
                UsageSnapshot verifiedSnapshot = await owner.codex.ReadAsync(chosenPath, chosenDistribution);
                if (owner.exiting) return;
                owner.ThrowIfServiceConnectionChanged("codex", connectionReservation);
                // The old values are captured for the same rollback as in ConnectCodex.
                string oldPath = owner.settings.CodexPath; string oldDistribution = owner.settings.CodexWslDistribution;
                owner.settings.CodexPath = chosenPath; owner.settings.CodexWslDistribution = chosenDistribution;
                persisted = true;
                try { SettingsStore.Save(owner.settings); }
                catch
                {
                    owner.settings.CodexPath = oldPath;
                    owner.settings.CodexWslDistribution = oldDistribution;
                    throw;
                }
                owner.CommitVerifiedServiceSelection("codex");
                owner.codexView.Snapshot = verifiedSnapshot;
                owner.codexView.LastSuccess = DateTimeOffset.Now; owner.codexView.Error = null; owner.codexView.Issue = null; owner.RefreshSucceeded(owner.codexView); owner.ForgetUsageService("codex"); owner.ObserveUsage(owner.codexView, owner.CodexUsageSource());
                owner.Feedback(feedback, "연결 완료", "사용량을 확인했습니다. 이후에는 위젯에서 자동 갱신합니다.", false);
            }
            catch (Exception ex)
            {
                if (owner.exiting) return;
                if (persisted) owner.Feedback(feedback, "조회 성공 · 설정 저장 실패", "위젯을 다시 실행한 뒤 연결을 확인해 주세요.", true);
                else
                {
                    owner.FeedbackIssue(feedback, "codex", ex);
                    // The view is marked failed only when the tested path and distribution equal
                    // the saved ones. Testing a different, unsaved path that fails leaves the
                    // widget's current state untouched.
                    if (chosenPath == owner.settings.CodexPath && chosenDistribution == owner.settings.CodexWslDistribution)
                    {
                        // Error takes the diagnostic's title, so the view's error text matches the
                        // issue shown in the editor.
                        owner.RefreshFailed(owner.codexView, ex); owner.codexView.Issue = ConnectionDiagnostics.For("codex", ex); owner.codexView.Error = owner.codexView.Issue.Title;
                    }
                }
            }
            finally { rememberResult(); connectionReservation.Dispose(); check.IsEnabled = true; login.IsEnabled = true; path.IsEnabled = true; browse.IsEnabled = true; environment.SetEnabled(true); updateActions(); if (!owner.exiting) { owner.Render(owner.codexView, true); owner.UpdateFooter(); } }
        }
        }

        /// <summary>
        /// The caller must already hold the reservation for id; otherwise this throws
        /// InvalidOperationException. It polls every 50 ms until the service's view is missing or
        /// not busy. Cancellation of either token, or exiting, ends the wait with an
        /// OperationCanceledException (Task.Delay throws a TaskCanceledException, which derives
        /// from it).
        /// </summary>
        private async Task WaitForServiceRefreshAsync(string id, System.Threading.CancellationToken cancellationToken)
        {
            if (!IsServiceConnectionPending(id)) throw new InvalidOperationException("Service connection must be reserved before waiting.");
            using (CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, ServiceConnectionsToken))
            {
                while (true)
                {
                    wait.Token.ThrowIfCancellationRequested();
                    if (exiting) throw new OperationCanceledException();
                    ProviderView view = ViewFor(id);
                    if (view == null || !view.Busy) return;
                    await Task.Delay(50, wait.Token);
                }
            }
        }

        /// <summary>
        /// An existing connection counts as available at once. Automatic checks reuse a cached
        /// result for five minutes, while manual checks always search again. Only
        /// ConnectionException from FindExecutable counts as unavailable; other exceptions
        /// propagate to the caller.
        /// </summary>
        private async Task<bool> IsCodexAvailableAsync(bool manual)
        {
            if (HasCodexConnection()) return true;
            if (!manual && HasCurrentCodexCandidate(DateTimeOffset.UtcNow)) return codexCandidateAvailable;
            string path = settings.CodexPath; string distribution = settings.CodexWslDistribution;
            bool available = await Task.Run(() =>
            {
                // The search runs on the thread pool so file system probing does not block the UI
                // thread.
                try { return !string.IsNullOrEmpty(CodexService.FindExecutable(path)); }
                catch (ConnectionException) { return false; }
            });
            // Path and distribution are stored with the result. The distribution is recorded but
            // is not passed to the search.
            codexCandidatePath = path; codexCandidateDistribution = distribution; codexCandidateAvailable = available;
            codexCandidateExpires = DateTimeOffset.UtcNow.AddMinutes(5);
            return available;
        }

        /// <summary>
        /// Returns the snapshot for a service id, with null meaning no data. Codex, ElevenLabs and
        /// OpenAI read live values. Higgsfield web returns null when not connected rather than
        /// falling back to a manual record.
        /// </summary>
        private async Task<UsageSnapshot> ReadUsageAsync(string id)
        {
            if (id == "codex") return await codex.ReadAsync(settings.CodexPath, settings.CodexWslDistribution);
            if (id == "eleven") return await eleven.ReadAsync(secret);
            if (id == "openai") return await openAi.ReadAsync(openAiKey, extras.OpenAiMonthlyBudgetUsd);
            if (id == "higgsfield")
            {
                if (!higgsfieldSettings.WebConnected) return null;
                return await higgsfield.ReadWebAsync(higgsfieldSettings.CliPath, higgsfieldSettings.WorkspaceId, higgsfieldLifetime.Token);
            }
            // The Higgsfield API reading needs both a recorded balance and an observed time;
            // otherwise it returns null.
            if (id == "higgsfield-api") return higgsfieldSettings.ApiBalanceUsd.HasValue && higgsfieldSettings.ApiObservedAt.HasValue ? HiggsfieldUsageService.ReadApiManual(higgsfieldSettings) : null;
            if (id == "claude" && IsSavedClaudeConfigured())
            {
                try
                {
                    ClaudeUsageResult latest = ClaudeUsageService.ReadLatest(settings.ClaudeWslDistribution, settings.ClaudeWindowsConfigDirectory);
                    // The latest Claude reading is used only if it has quota data, has no expired
                    // windows, was observed at most 30 minutes ago, and has at least one row with
                    // a percentage. For example, a reading observed 31 minutes ago falls through
                    // to the manual record.
                    if (latest.HasQuotaData && !latest.HasExpiredWindows && DateTimeOffset.Now - latest.ObservedAt <= TimeSpan.FromMinutes(30) && latest.Snapshot.Rows.Any(row => row.RemainingPercent.HasValue))
                        return latest.Snapshot;
                }
                catch { }
            }
            ManualUsageRecord record = GetManual(id);
            // A manual record needs both an observation time and a percentage. With either
            // missing, the service has no snapshot.
            if (!record.ObservedAt.HasValue || !record.RemainingPercent.HasValue) return null;
            // The manual record becomes a single-row snapshot with a fixed plan label.
            return new UsageSnapshot
            {
                Plan = "수동",
                Rows = new List<UsageRow> { new UsageRow { Label = record.Label, RemainingPercent = record.RemainingPercent, ResetsAt = record.ResetsAt } }
            };
        }

    }
}
