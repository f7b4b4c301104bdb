/*
 * Runs the widget's self-update cycle and its Claude usage refresh, and fills a Windows/WSL
 * environment selector. Updates happen in two stages that share window fields: CheckForUpdateAsync
 * downloads a package into preparedUpdate, then ApplyPreparedUpdateAsync saves state, launches the
 * update and closes the window. updateBusy stops the two stages from overlapping, and exiting
 * blocks new work once shutdown begins. PerformDailyMaintenanceAsync applies an update that is
 * already prepared before anything else, and checks again only after nextUpdateCheckUtc has
 * passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shell;
using System.Windows.Threading;

namespace UsageWidget
{
    public partial class WidgetWindow : LocalizedWindow
    {
        public async Task PerformDailyMaintenanceAsync()
        {
            // Any one of these conditions turns the pass into a no-op, so maintenance never
            // downloads when automatic updates are off or cannot be installed.
            if (demo || exiting || updateBusy || !settings.AutoUpdateEnabled || !AutoUpdateInstaller.CanAutoInstall()) return;
            // A downloaded update that has not been applied takes priority, and no new check is
            // made in this pass.
            if (preparedUpdate != null) { await ApplyPreparedUpdateAsync(false); return; }
            if (DateTime.UtcNow >= nextUpdateCheckUtc) await CheckForUpdateAsync(false);
        }

        public async Task CheckForUpdateAsync(bool manual)
        {
            if (demo) { SetUpdateStatus("미리보기에서는 배포 서버에 연결하지 않습니다."); return; }
            if (exiting || updateBusy) { return; }
            if (preparedUpdate != null) { SetUpdateStatus(PreparedUpdateStatus()); return; }
            updateBusy = true;
            // This is set before the network call, so a check that fails or is cancelled still
            // delays the next automatic check by six hours; a check at 09:00 UTC defers the next
            // one to 15:00.
            nextUpdateCheckUtc = DateTime.UtcNow.AddHours(6);
            SetUpdateStatus("새 버전을 확인하고 있습니다…");
            try
            {
                using (AutoUpdateClient client = new AutoUpdateClient())
                {
                    // The running assembly version is sent so that a null manifest means there is
                    // no newer release.
                    AutoUpdateManifest manifest = await client.CheckAsync(Assembly.GetExecutingAssembly().GetName().Version, updateLifetime.Token);
                    if (manifest == null) { SetUpdateStatus("최신 버전을 사용 중입니다."); return; }
                    if (!AutoUpdateInstaller.CanAutoInstall()) { SetUpdateStatus("새 버전이 있습니다. 자동 설치를 사용하려면 Evvatra-Setup.exe로 한 번 설치해 주세요."); return; }
                    // Automatic checks skip a version whose last install attempt is still cooling
                    // down, while a manual check ignores the cooldown.
                    if (!manual && updateAttempt.IsCoolingDown(manifest.VersionText, DateTime.UtcNow)) { SetUpdateStatus("지난 업데이트를 완료하지 못했습니다. 현재 버전을 계속 사용하며, 새 버전 확인에서 다시 시도할 수 있습니다."); return; }
                    // Manual checks still download when auto-update is off; automatic checks
                    // return without downloading.
                    if (!manual && !settings.AutoUpdateEnabled) { return; }
                    SetUpdateStatus("새 버전을 다운로드하고 검증하고 있습니다…");
                    // The package is kept in preparedUpdate so a later maintenance pass or a
                    // manual apply can install it without downloading it again.
                    preparedUpdate = await client.DownloadAsync(manifest, updateLifetime.Token);
                    SetUpdateStatus(PreparedUpdateStatus());
                }
            }
            catch (OperationCanceledException) { if (!exiting) SetUpdateStatus("업데이트를 확인하지 못했습니다. 인터넷 연결을 확인한 뒤 다시 시도해 주세요."); }
            catch { SetUpdateStatus("업데이트를 확인하지 못했습니다. 인터넷 연결을 확인한 뒤 다시 시도해 주세요."); }
            finally { updateBusy = false; SetUpdateStatus(updateStatus); }
            // This line is reached only after the try finishes or an exception is caught, and
            // after finally has cleared updateBusy, which ApplyPreparedUpdateAsync requires. Early
            // returns inside the try skip it.
            if (!manual && settings.AutoUpdateEnabled && !exiting) await ApplyPreparedUpdateAsync(false);
        }

        public async Task ApplyPreparedUpdateAsync(bool manual)
        {
            if (preparedUpdate == null || updateBusy || demo || !AutoUpdateInstaller.CanAutoInstall()) return;
            // Automatic applies respect both the setting and the per-version cooldown; manual
            // applies bypass both.
            if (!manual && (!settings.AutoUpdateEnabled || updateAttempt.IsCoolingDown(preparedUpdate.Manifest.VersionText, DateTime.UtcNow))) return;
            // When a restart is not allowed right now, the update stays prepared and is applied on
            // a later pass.
            if (!UpdateCanRestart(manual)) { SetUpdateStatus("업데이트가 준비되었습니다. 연결 작업을 마치고 다른 관리 화면을 닫아 주세요."); return; }
            // From here the window is frozen: exiting keeps other paths from starting work, and
            // the timer and input are disabled so nothing changes while state is saved.
            updateBusy = true;
            exiting = true;
            timer.Stop();
            IsEnabled = false;
            if (releaseWindow != null) releaseWindow.IsEnabled = false;
            SetUpdateStatus("업데이트를 설치한 뒤 자동으로 다시 시작합니다…");
            bool launched = false;
            try
            {
                // When tracking has fallen back to memory, unsaved history or notices would be
                // lost by restarting, so the apply is aborted through the catch path.
                if (usageTrackingMemoryFallback && usageJournal != null && (usageJournal.GetHistory().Count > 0 || usageJournal.GetRecentNotices().Count > 0))
                    throw new IOException("History must be saved before updating.");
                await FlushUsageTrackingAsync();
                CaptureWidgetGeometry();
                SettingsStore.Save(settings);
                // The attempt is written to disk before launch so the cooldown checks above can
                // see it.
                updateAttempt = new AutoUpdateAttempt { Version = preparedUpdate.Manifest.VersionText, AttemptUtc = DateTime.UtcNow };
                updateAttempt.Save();
                // The launch runs off the UI thread, and the window closes only if it returns
                // without throwing; shutdownFlushed is set because state was already saved above.
                await Task.Run(new Action(LaunchPreparedUpdate));
                launched = true;
                shutdownFlushed = true;
                Close();
            }
            catch
            {
                // A failed launch records the attempt in memory only, so the cooldown checks in
                // this process still see it.
                updateAttempt = new AutoUpdateAttempt { Version = preparedUpdate.Manifest.VersionText, AttemptUtc = DateTime.UtcNow };
                SetUpdateStatus("업데이트를 시작하지 못했습니다. 현재 버전과 기록을 유지합니다. 저장 공간을 확인한 뒤 다시 시도해 주세요.");
            }
            finally
            {
                // This undoes every freeze step whenever the window is not closing for the update,
                // including after the history IOException.
                if (!launched)
                {
                    exiting = false;
                    updateBusy = false;
                    IsEnabled = true;
                    if (releaseWindow != null) releaseWindow.IsEnabled = true;
                    timer.Start();
                    SetUpdateStatus(updateStatus);
                }
            }
        }

        /// <summary>
        /// The settings and the owner are captured before awaiting; if the target changes or
        /// ownership moves during the read, the result is ignored.
        /// </summary>
        internal async Task RefreshClaudeAsync()
        {
            string distribution = settings.ClaudeWslDistribution;
            string windowsDirectory = settings.ClaudeWindowsConfigDirectory;
            string owner = ServiceReadingOwner;
            claudeView.Busy = true;
            RenderClaude();
            try
            {
                ClaudeUsageResult reading = await claudeQuota.ReadAsync(distribution, windowsDirectory, ServiceConnectionsToken);
                if (CanApplyServiceReading("claude", owner) && IsSavedClaudeTarget(distribution, windowsDirectory))
                {
                    string source = string.IsNullOrEmpty(distribution) ? ClaudeUsageService.GetWindowsSourceId(windowsDirectory) : ClaudeUsageService.GetSourceId(distribution);
                    string fingerprint = reading.AccountFingerprint;
                    // A false result from CaptureJson becomes an exception, so it is reported
                    // through the same failure path as a read error.
                    if (!ClaudeUsageService.CaptureJson(reading.QuotaJson, reading.ObservedAt, source, fingerprint))
                        throw new InvalidOperationException("Claude 사용량 기록이 사용 중입니다. 잠시 후 다시 조회해 주세요.");
                    claudeQueryError = null; claudeQueryRejectsReceipt = false;
                    RefreshSucceeded(claudeView);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (CanApplyServiceReading("claude", owner) && IsSavedClaudeTarget(distribution, windowsDirectory))
                {
                    // Authentication, account and unavailable failures mark the reading as
                    // rejected and forget the automatically chosen service; other failures only
                    // record the error.
                    claudeQueryError = ex; string kind = ex.Data["ClaudeQuotaKind"] as string; claudeQueryRejectsReceipt = kind == "authentication" || kind == "account" || kind == "unavailable";
                    if (claudeQueryRejectsReceipt) ForgetAutomaticUsageService("claude");
                    RefreshFailed(claudeView, ex);
                }
            }
            finally
            {
                claudeView.Busy = false;
                // Rendering is skipped once shutdown has begun.
                if (!exiting)
                {
                    RenderClaude();
                    RefreshConnectionEditor("claude");
                }
            }
        }

        private async void OnCompactRefreshClick(object sender, RoutedEventArgs e)
        {
            CloseCompactTip(compactRefreshButton);
            // When the button shows this glyph, a click opens the refresh details instead of
            // refreshing.
            if (string.Equals(compactRefreshButton.Content as string, "\uE7BA", StringComparison.Ordinal)) { ShowRefreshDetails(compactRefreshButton); return; }
            if (demo) return;
            await RefreshAsync();
        }

        private sealed partial class EnvironmentPickerContext
        {
            public ConnectionEnvironmentPicker picker;
            /// <summary>
            /// DiscoverAsync and OnChoiceChanged call these delegates instead of the methods
            /// directly, so what runs depends on what the creator assigns.
            /// </summary>
            public Action<string> populate;
            public Action describe;
            public Func<bool, Task> discover;
            public bool started;
            public WidgetWindow owner;
            public string service;

            public void OnPickerSizeChanged(object s, SizeChangedEventArgs e)
            {
                // Below 350 units wide, the reload button moves under the choices (column 0, row
                // 1) with a top margin; otherwise it sits to the right with a left margin.
                bool narrow = e.NewSize.Width < 350;
                Grid.SetColumn(picker.Reload, narrow ? 0 : 1); Grid.SetRow(picker.Reload, narrow ? 1 : 0); picker.Reload.HorizontalAlignment = HorizontalAlignment.Left;
                picker.Reload.Margin = narrow ? new Thickness(0, 8, 0, 0) : new Thickness(8, 0, 0, 0);
            }

            public void PopulateChoices(string target)
            {
                picker.Choices.Items.Clear();
                picker.Choices.Items.Add(new LocalizedComboBoxItem { Content = "Windows", Tag = "" });
                var names = picker.Distributions.Select(delegate (WslDistribution item) { return item.Name; }).ToList();
                // A saved distribution that discovery no longer reports is kept so the selection
                // survives; a saved A with only B found lists Windows, B and A.
                if (!string.IsNullOrEmpty(target) && !names.Contains(target, StringComparer.Ordinal)) names.Add(target);
                foreach (string name in names) picker.Choices.Items.Add(new LocalizedComboBoxItem { Content = "WSL · " + name, Tag = name });
                // First would throw if nothing matched, but the Windows entry (empty tag) and the
                // added target make a match certain; a null target selects Windows.
                picker.Choices.SelectedItem = picker.Choices.Items.Cast<ComboBoxItem>().First(delegate (ComboBoxItem item) { return (string)item.Tag == (target ?? ""); });
            }

            public void DescribeSelection()
            {
                if (string.IsNullOrEmpty(picker.Distribution))
                {
                    picker.Hint.Text = "Windows에 설치된 프로그램과 로그인 정보를 사용합니다.";
                    return;
                }
                WslDistribution item = picker.SelectedProbe;
                if (item == null)
                    picker.Hint.Text = "저장된 WSL 환경입니다. 다시 검색하거나 연결을 확인하세요.";
                else if (!string.IsNullOrEmpty(item.Error))
                    picker.Hint.Text = "배포판을 확인하지 못했습니다. WSL에서 배포판을 한 번 실행한 뒤 다시 검색하세요.";
                else if (string.IsNullOrEmpty(service == "codex" ? item.CodexPath : item.ClaudePath))
                    picker.Hint.Text = "선택한 배포판에 프로그램을 설치한 뒤 다시 검색하세요.";
                else
                    picker.Hint.Text = "프로그램을 찾았습니다. 선택한 배포판의 기본 사용자로 연결합니다.";
            }

            public void OnChoiceChanged(object s, SelectionChangedEventArgs e)
            {
                if (picker.Choices.SelectedItem == null) return;
                describe();
                if (picker.Changed != null) picker.Changed();
            }

            public async Task DiscoverAsync(bool force)
            {
                // The Loading flag makes overlapping discovery calls return at once.
                if (owner.demo || picker.Loading) return;
                picker.Loading = true;
                picker.Reload.IsEnabled = false;
                picker.Hint.Text = "WSL 배포판 검색 중… 잠시 기다려 주세요.";
                try
                {
                    // The discovery task is cached on the window, so all pickers share one WSL
                    // scan unless force starts a new one.
                    if (force || owner.wslDiscovery == null)
                    {
                        owner.wslDiscovery = WslRuntime.DiscoverAsync();
                    }
                    List<WslDistribution> distributions = await owner.wslDiscovery;
                    // Controls are left untouched if the window began closing while discovery ran.
                    if (owner.exiting) return;
                    // The current choice is captured before the list is replaced so populate can
                    // select it again.
                    string target = picker.Distribution;
                    picker.Distributions = distributions;
                    populate(target);
                    describe();
                    if (distributions.Count == 0 && target.Length == 0)
                        picker.Hint.Text = "사용 가능한 WSL 배포판이 없습니다. Windows 연결을 사용할 수 있습니다.";
                    if (picker.Changed != null) picker.Changed();
                }
                catch
                {
                    // WSL is optional. Keep detection failure local to this
                    // selector so Windows connections remain usable.
                    picker.Hint.Text = "WSL을 검색하지 못했습니다. 배포판 실행 상태를 확인하고 다시 검색하세요.";
                }
                finally
                {
                    picker.Loading = false;
                    // Reload becomes available again only if the picker itself is enabled.
                    picker.Reload.IsEnabled = picker.Enabled;
                }
            }
        }
    }
}
