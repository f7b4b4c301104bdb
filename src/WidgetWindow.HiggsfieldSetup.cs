/*
 * Connects the widget to Higgsfield web credits through a CLI, and probes this PC's setup during
 * onboarding. Each Higgsfield operation in HiggsfieldSetup follows the same path: guard checks,
 * input validation, a service connection reservation, a linked cancellation source stored in
 * owner.higgsfieldOperation, then an awaited call on owner.higgsfield. A finally block releases
 * all of these and redraws. Listing workspaces fills a combo box, and choosing one re-runs the
 * core connect without a browser sign-in. The onboarding probe copies settings into a plain
 * object, runs it on the thread pool, and uses a generation counter to drop stale results.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using WinForms = System.Windows.Forms;

namespace UsageWidget
{
    public partial class WidgetWindow : LocalizedWindow
    {
        // The Higgsfield sign-in and workspace operations belong to HiggsfieldSetup (WidgetWindow.SetupHandlers.cs).
        sealed partial class HiggsfieldSetup
        {
        /// <summary>
        /// With authenticate true this starts a browser sign-in through LoginConnectionAsync;
        /// otherwise ReadWebConnectionAsync reads the existing session. The three guards return
        /// early with feedback and change no state.
        /// </summary>
        public async Task ConnectHiggsfieldCore(bool authenticate)
        {
            if (!owner.RequireServiceConnection("higgsfield", feedback)) return;
            if (owner.demo) { owner.Feedback(feedback, "미리보기", "실제 로그인을 시작하거나 계정을 조회하지 않았습니다.", false); return; }
            if (owner.IsServiceConnectionPending("higgsfield") || owner.higgsfieldOperation != null) { owner.Feedback(feedback, "조회 진행 중", "진행 중인 조회가 끝난 뒤 다시 눌러 주세요.", false); return; }

            string cli = path.Text.Trim(), workspaceId = workspace.Text.Trim();
            Guid parsedWorkspace = Guid.Empty;
            // An empty workspace ID is allowed and passed through. Otherwise it must parse in the
            // hyphenated "D" form, so "{…}" braces or a 32-digit string without hyphens are
            // rejected, and Guid.Empty is refused as well.
            if (workspaceId.Length != 0 && (!Guid.TryParseExact(workspaceId, "D", out parsedWorkspace) || parsedWorkspace == Guid.Empty)) { owner.Feedback(feedback, "워크스페이스 ID 확인", "공식 CLI의 workspace list에 표시된 UUID 형식 ID를 입력하거나 비워 두세요.", true); return; }
            // An empty CLI path is passed through unchanged. A non-empty one must name an existing
            // file whose extension matches ".exe" case-insensitively, so "tool.EXE" passes.
            if (cli.Length != 0 && (!File.Exists(cli) || !string.Equals(System.IO.Path.GetExtension(cli), ".exe", StringComparison.OrdinalIgnoreCase))) { owner.Feedback(feedback, "실행 파일 확인", "존재하는 .exe를 선택하거나 경로를 비워 자동 검색하세요.", true); return; }
            // If the reservation fails this returns silently. Past this point the reservation is
            // owned by this call and is disposed in finally.
            if (!owner.TryReserveServiceConnection("higgsfield", out IDisposable connectionReservation)) return;
            // The linked token cancels when either the Higgsfield lifetime or the shared
            // service-connections token cancels. Setting higgsfieldOperation here makes the
            // in-progress guards of the other methods refuse to start.
            CancellationTokenSource canceler = CancellationTokenSource.CreateLinkedTokenSource(owner.higgsfieldLifetime.Token, owner.ServiceConnectionsToken); owner.higgsfieldOperation = canceler; operationFeedback = true;
            operationBusy(true); owner.Feedback(feedback, authenticate ? "브라우저 로그인 대기" : "연결 확인 중", authenticate ? "브라우저에서 힉스필드 계정으로 로그인하세요. 최대 3분 동안 기다립니다. 작업 공간이 여러 개면 위젯에서 선택할 수 있습니다.\n이 창을 닫아도 로그인 대기는 계속됩니다." : "공식 CLI로 현재 웹 구독 크레딧을 확인합니다.", false); owner.UpdateFooter();
            try
            {
                // Waits for any running refresh of the same service first. The reservation is
                // checked before and after the CLI call, so a connection change during either
                // await stops the attempt before any settings are written.
                await owner.WaitForServiceRefreshAsync("higgsfield", canceler.Token);
                owner.ThrowIfServiceConnectionChanged("higgsfield", connectionReservation);
                HiggsfieldWebConnection connection = authenticate
                    ? await owner.higgsfield.LoginConnectionAsync(cli, workspaceId, canceler.Token)
                    : await owner.higgsfield.ReadWebConnectionAsync(cli, workspaceId, canceler.Token);
                // A cancel or app exit that arrives after the CLI call has returned ends the
                // attempt here without feedback; finally still cleans up.
                if (canceler.IsCancellationRequested || owner.exiting) return;
                owner.ThrowIfServiceConnectionChanged("higgsfield", connectionReservation);
                HiggsfieldSettings updated = owner.CopyHiggsfieldSettings();
                updated.WebConnected = true; updated.CliPath = cli; updated.WorkspaceId = connection.WorkspaceId;
                owner.SaveHiggsfieldSettings(updated);
                workspaceSelectionPending = false;
                workspace.Text = connection.WorkspaceId ?? "";
                owner.CommitVerifiedServiceSelection("higgsfield");
                owner.ForgetUsageService("higgsfield");
                // The fresh snapshot replaces any earlier error or issue before RefreshSucceeded
                // and ObserveUsage see the view.
                owner.higgsfieldView.Snapshot = connection.Snapshot; owner.higgsfieldView.LastSuccess = DateTimeOffset.Now; owner.higgsfieldView.Error = null; owner.higgsfieldView.Issue = null;
                owner.RefreshSucceeded(owner.higgsfieldView); owner.ObserveUsage(owner.higgsfieldView, "cli");
                owner.Feedback(feedback, "연결 완료", "웹 구독 크레딧을 확인했습니다. 선택한 서비스는 위젯에서 자동으로 갱신합니다.", false);
            }
            catch (OperationCanceledException)
            { if (!owner.exiting) owner.Feedback(feedback, "연결 취소됨", "로그인이 완료되지 않았다면 다시 시도하세요. 기존 위젯 연결 설정은 유지했습니다.", false); }
            catch (InvalidOperationException ex) when (!owner.exiting && ex.Message.IndexOf("서버 연결이 변경", StringComparison.Ordinal) >= 0)
            { }
            catch (HiggsfieldWorkspaceSelectionRequiredException selection) when (!owner.exiting && !canceler.IsCancellationRequested)
            { showWorkspaces(selection.Workspaces); owner.Feedback(feedback, authenticate ? "로그인 완료 · 작업 공간 선택" : "작업 공간 선택 필요", "연결할 작업 공간을 선택한 뒤 ‘선택한 작업 공간 연결’을 누르세요. 브라우저에 다시 로그인할 필요는 없습니다.", false); }
            catch (Exception ex) { if (!owner.exiting) owner.Feedback(feedback, "연결하지 못했습니다", WidgetWindow.Friendly(ex), true); }
            finally
            {
                // The field is cleared only if it still holds this call's source. It is cleared
                // before canceler is disposed, so the guards never see a disposed source.
                if (ReferenceEquals(owner.higgsfieldOperation, canceler)) owner.higgsfieldOperation = null;
                rememberResult(); canceler.Dispose(); connectionReservation.Dispose(); operationBusy(false);
                if (!owner.exiting) { owner.RenderHiggsfield(); owner.UpdateServiceVisibility(); owner.UpdateFooter(); }
            }
        }
        /// <summary>
        /// An async void entry point for UI handlers. The Task-returning core stays awaitable for
        /// ConnectSelectedWorkspace.
        /// </summary>
        public async void Connect(bool authenticate)
        {
            await ConnectHiggsfieldCore(authenticate);
        }

        /// <summary>
        /// Lists workspaces for the account that is already signed in, without starting a browser
        /// sign-in. Earlier choices are cleared and the panel is hidden before the query, so a
        /// failure leaves no stale list on screen.
        /// </summary>
        public async Task ListHiggsfieldWorkspaces()
        {
            if (!owner.RequireServiceConnection("higgsfield", feedback)) return;
            if (owner.demo) { owner.Feedback(feedback, "미리보기", "실제 로그인을 시작하거나 계정을 조회하지 않았습니다.", false); return; }
            if (owner.IsServiceConnectionPending("higgsfield") || owner.higgsfieldOperation != null) { owner.Feedback(feedback, "조회 진행 중", "진행 중인 조회가 끝난 뒤 다시 눌러 주세요.", false); return; }

            string cli = path.Text.Trim();
            if (cli.Length != 0 && (!File.Exists(cli) || !string.Equals(System.IO.Path.GetExtension(cli), ".exe", StringComparison.OrdinalIgnoreCase))) { owner.Feedback(feedback, "실행 파일 확인", "존재하는 .exe를 선택하거나 경로를 비워 자동 검색하세요.", true); return; }
            if (!owner.TryReserveServiceConnection("higgsfield", out IDisposable connectionReservation)) return;
            CancellationTokenSource canceler = CancellationTokenSource.CreateLinkedTokenSource(owner.higgsfieldLifetime.Token, owner.ServiceConnectionsToken);
            owner.higgsfieldOperation = canceler; operationFeedback = true; operationBusy(true); workspaceChoices.Items.Clear(); workspacePanel.Visibility = Visibility.Collapsed;
            owner.Feedback(feedback, "작업 공간 조회 중", "로그인된 계정의 작업 공간 목록을 확인합니다. 브라우저 로그인은 시작하지 않습니다.", false); owner.UpdateFooter();
            try
            {
                await owner.WaitForServiceRefreshAsync("higgsfield", canceler.Token);
                owner.ThrowIfServiceConnectionChanged("higgsfield", connectionReservation);
                ReadOnlyCollection<HiggsfieldWorkspace> choices = await owner.higgsfield.ListWorkspacesAsync(cli, canceler.Token);
                if (canceler.IsCancellationRequested || owner.exiting) return;
                owner.ThrowIfServiceConnectionChanged("higgsfield", connectionReservation);
                // An empty list raises an InvalidOperationException whose message lacks the
                // connection-change fragment. The silent filter therefore skips it, and the
                // general catch shows it as an error.
                if (choices.Count == 0) throw new InvalidOperationException("Higgsfield 계정에서 조회할 작업 공간을 찾지 못했습니다. 로그인한 계정을 확인하거나 Higgsfield 지원팀에 문의해 주세요.");
                showWorkspaces(choices);
                owner.Feedback(feedback, "작업 공간 선택", "연결할 작업 공간을 선택한 뒤 ‘선택한 작업 공간 연결’을 누르세요. 브라우저에 다시 로그인할 필요는 없습니다.", false);
            }
            catch (OperationCanceledException) { if (!owner.exiting) owner.Feedback(feedback, "연결 취소됨", "로그인이 완료되지 않았다면 다시 시도하세요. 기존 위젯 연결 설정은 유지했습니다.", false); }
            catch (InvalidOperationException ex) when (!owner.exiting && ex.Message.IndexOf("서버 연결이 변경", StringComparison.Ordinal) >= 0)
            { }
            catch (Exception ex) { if (!owner.exiting) owner.Feedback(feedback, "작업 공간을 불러오지 못했습니다", WidgetWindow.Friendly(ex), true); }
            finally
            {
                if (ReferenceEquals(owner.higgsfieldOperation, canceler)) owner.higgsfieldOperation = null;
                rememberResult(); canceler.Dispose(); connectionReservation.Dispose(); operationBusy(false);
                if (!owner.exiting) { owner.RenderHiggsfield(); owner.UpdateServiceVisibility(); owner.UpdateFooter(); }
            }
        }

        /// <summary>
        /// Connects only when the selected combo item's Tag equals the typed workspace ID, ignoring
        /// case, so the list choice and the text field agree. It then calls the core with
        /// authenticate false, which repeats the guards.
        /// </summary>
        public async void ConnectSelectedWorkspace()
        {
            if (!owner.RequireServiceConnection("higgsfield", feedback)) return;
            if (owner.demo) { owner.Feedback(feedback, "미리보기", "실제 로그인을 시작하거나 계정을 조회하지 않았습니다.", false); return; }
            if (owner.IsServiceConnectionPending("higgsfield") || owner.higgsfieldOperation != null) { owner.Feedback(feedback, "조회 진행 중", "진행 중인 조회가 끝난 뒤 다시 눌러 주세요.", false); return; }
            if (!(workspaceChoices.SelectedItem is ComboBoxItem selected) || !string.Equals(selected.Tag as string, workspace.Text.Trim(), StringComparison.OrdinalIgnoreCase))
            { owner.Feedback(feedback, "작업 공간 선택 필요", "연결할 작업 공간을 목록에서 선택하세요.", true); return; }
            await ConnectHiggsfieldCore(false);
        }
        }

        /// <summary>
        /// An async void wrapper so the notice can start the recheck from a UI event.
        /// </summary>
        private async void RecheckMembershipFromNotice()
        {
            await RecheckMembershipFromNoticeAsync();
        }

        /// <summary>
        /// Holds plain copies of the settings so Run can execute off the UI thread. Checks apply in
        /// priority order: saved, then wsl for codex or claude with a distribution set, then Codex
        /// found, then Claude folder. Any exception yields "setup". For example, claude with no
        /// distribution returns "configuration" if the folder exists and "claude" if it does not.
        /// </summary>
        private sealed class OnboardingDetectionInput { public string id, codexPath, distribution, claudeDirectory; public bool saved; public string Run() { try { if (saved) return "saved"; if (!string.IsNullOrEmpty(distribution) && (id == "codex" || id == "claude")) return "wsl"; if (id == "codex") { CodexService.FindExecutable(codexPath); return "installed"; } if (id == "claude") return System.IO.Directory.Exists(ClaudeUsageService.ResolveWindowsConfigDirectory(claudeDirectory)) ? "configuration" : "claude"; return "setup"; } catch { return "setup"; } } }

        private async void RefreshOnboardingDetection()
        {
            // Each probe takes a new generation number. Only the latest probe may write its result
            // after the await.
            int generation = ++onboardingProbeGeneration;
            // For any service other than codex the Claude WSL distribution is copied, but Run
            // reads the distribution only for codex and claude.
            OnboardingDetectionInput input = new OnboardingDetectionInput { id = onboardingState.ServiceId, codexPath = settings.CodexPath, distribution = onboardingState.ServiceId == "codex" ? settings.CodexWslDistribution : settings.ClaudeWslDistribution, claudeDirectory = settings.ClaudeWindowsConfigDirectory, saved = ServiceHasSavedConnection(onboardingState.ServiceId) };
            onboardingDetection = OnboardingText("이 PC의 연결 준비 상태를 확인하고 있습니다…", "Checking this PC for connection setup…");
            if (onboardingFeedback != null) onboardingFeedback.Text = onboardingDetection;
            // The file-system checks run on the thread pool so the onboarding window stays
            // responsive.
            string found = await Task.Run(new Func<string>(input.Run));
            // Drop the result if the window closed, the app is exiting, a newer probe started, the
            // user left the preparation step, or the service changed while the probe ran.
            if (exiting || onboardingWindow == null || generation != onboardingProbeGeneration || onboardingStep != 1 || onboardingState.ServiceId != input.id) return;
            // "claude" and "setup" both reach the final branch, so a missing Claude folder shows
            // the generic preparation text.
            onboardingDetection = found == "saved" ? OnboardingText("저장된 연결 정보가 있습니다. 연결 화면에서 실제 조회를 확인해 주세요.", "Saved connection information was found. Verify a real reading in connection settings.") : found == "installed" ? OnboardingText("Codex 설치를 찾았습니다. 다음으로 로그인과 사용량을 확인합니다.", "A Codex installation was found. Next, verify sign-in and usage.") : found == "configuration" ? OnboardingText("Claude 설정 폴더를 찾았습니다. 구독·로그인과 수신 상태는 연결 화면에서 확인합니다.", "A Claude configuration folder was found. Check subscription, sign-in and receipt status in connection settings.") : found == "wsl" ? OnboardingText("저장된 WSL 환경이 있습니다. 연결 화면에서 배포판을 확인해 주세요.", "A saved WSL environment was found. Check the distribution in connection settings.") : OnboardingText("아래 안내에 따라 연결을 준비해 주세요. 설치 여부만으로 연결 완료로 표시하지 않습니다.", "Follow the steps below to prepare a connection. An installation alone is not a verified connection.");
            if (onboardingFeedback != null) onboardingFeedback.Text = onboardingDetection;
        }
    }
}
