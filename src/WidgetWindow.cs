using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Web.Script.Serialization;

namespace UsageWidget {
public partial class WidgetWindow : LocalizedWindow {
	const string ElevenKeysUrl = "https://elevenlabs.io/app/developers/api-keys";
	const string OpenAiKeysUrl = "https://platform.openai.com/settings/organization/admin-keys";
	const string CodexGuideUrl = "https://developers.openai.com/codex/cli/";
	const string ClaudeGuideUrl = "https://code.claude.com/docs/en/setup";
	const double DashboardSidebarWidth = 218;
	const string ClaudeQuotaUnavailable = "Claude Code 데이터는 도착했지만 5시간·주간 한도는 포함되지 않았습니다. 이 한도는 Claude Pro·Max에서 제공됩니다. Free·API 키 사용자는 아래 수동 기록을 이용하세요. 첫 응답 전에도 한도가 없을 수 있습니다.";
	const string HiggsfieldCliGuide = "https://github.com/higgsfield-ai/cli#install";
	internal const double CompactWidgetHeight = 44;
	const string WidgetWebsite = "https://widget-maker.example/";
	[DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
	static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int size);
	private bool HasServiceConnectionWork {
		// True while any login, refresh or service connection is running. Updates are not applied
		// during this time.
		get { return refreshing || claudeConnectionBusy || loginPending || codexLoginOperation != null || higgsfieldOperation != null || serviceConnectionWork.Count > 0; }
	}
	readonly System.Threading.CancellationTokenSource updateLifetime = new System.Threading.CancellationTokenSource();
	bool updateBusy, updateInitialized;
	DateTime nextUpdateCheckUtc;
	AutoUpdateAttempt updateAttempt;
	PreparedUpdate preparedUpdate;
	string updateStatus;
	TextBlock updateStatusText;
	Button updateCheckButton, updateInstallButton;
	void InitializeAutoUpdates() {
		// Runs once per window and never in demo mode.
		if (demo || updateInitialized) return;
		updateInitialized = true;
		updateAttempt = AutoUpdateAttempt.Load();
		// The first automatic check waits 30 seconds after startup.
		nextUpdateCheckUtc = DateTime.UtcNow.AddSeconds(30);
		// Cleanup of old stages runs off the UI thread. Failures are ignored because they must not
		// block startup.
		System.Threading.Tasks.Task.Run(delegate {
			try { AutoUpdateInstaller.CleanupOldStages(); }
			catch { }
		});
		try {
			var last = AutoUpdateInstaller.ReadLastResult();
			// An unsuccessful result with the code "installation-complete" means the install
			// finished but the new version's startup is not yet confirmed. ConfirmUpdateStartup
			// later replaces this exact text.
			if (last != null && !last.Success && last.Code == "installation-complete") SetUpdateStatus("업데이트 설치를 마쳤습니다. 새 버전의 시작 상태를 확인하고 있습니다.");
			else if (last != null && !last.Success) SetUpdateStatus("지난 업데이트를 완료하지 못했습니다. 현재 버전을 계속 사용하며, 새 버전 확인에서 다시 시도할 수 있습니다.");
		} catch { }
	}
	void StopAutoUpdates() { updateLifetime.Cancel(); }
	/// <summary>
	/// Only replaces the pending-confirmation message, so any newer status set since startup is
	/// left alone.
	/// </summary>
	internal void ConfirmUpdateStartup() { if (updateStatus == "업데이트 설치를 마쳤습니다. 새 버전의 시작 상태를 확인하고 있습니다.") SetUpdateStatus("업데이트를 완료했습니다."); }
	string PreparedUpdateStatus() {
		return settings.AutoUpdateEnabled
			? "업데이트가 준비되었습니다. 관리 화면을 닫으면 자동으로 설치하고 다시 시작합니다."
			: "업데이트가 준비되었습니다. 지금 설치하고 다시 시작을 눌러 적용해 주세요.";
	}
	async Task PollAutoUpdateAsync() {
		if (demo || updateBusy) return;
		var now = DateTime.UtcNow;
		if (now < nextUpdateCheckUtc) return;
		// The next poll time is moved four hours ahead before awaiting, so a slow or failing check
		// is not retried on every tick.
		nextUpdateCheckUtc = now.AddHours(4);
		await CheckForUpdateAsync(false);
	}
	void SetUpdateStatus(string message) {
		updateStatus = message;
		RefreshDashboardIfOpen();
		if (updateStatusText != null) updateStatusText.Text = message;
		if (updateCheckButton != null) updateCheckButton.IsEnabled = !updateBusy && !exiting;
		if (updateInstallButton != null) {
			// The install button is shown only while a prepared update exists.
			updateInstallButton.Visibility = preparedUpdate == null ? Visibility.Collapsed : Visibility.Visible;
			updateInstallButton.IsEnabled = !updateBusy && !exiting;
		}
	}
	async Task CheckForUpdateAsync(bool manual) {
		// updateBusy is set before the first await, so a manual check and a poll cannot run at
		// once.
		if (updateBusy) return;
		updateBusy = true;
		SetUpdateStatus(manual ? "GitHub Releases에서 업데이트를 확인하는 중입니다." : "업데이트를 자동 확인하는 중입니다.");
		try {
			// The beta token is handed to UpdateSecrets and then cleared from there. If protecting
			// it fails, the token is blanked in settings and the exception reaches the outer catch
			// as a check failure.
			if (!string.IsNullOrWhiteSpace(settings.UpdateBetaToken)) try { await UpdateSecrets.ProtectBetaAsync(settings.UpdateBetaToken); UpdateSecrets.ClearBeta(); } catch (Exception) { settings.UpdateBetaToken = ""; throw; }
			var release = await UpdateInstaller.CheckAsync(settings.UpdateChannel);
			if (release == null) { SetUpdateStatus("현재 버전이 최신 버전입니다."); return; }
			try {
				preparedUpdate = await UpdateInstaller.DownloadAndVerifyAsync(release, updateLifetime.Token);
				AutoUpdateInstaller.ValidateStaged(preparedUpdate);
				if (settings.AutoUpdateEnabled) {
					if (!UpdateCanRestart(manual)) {
						// Records the verified archive and release identity with
						// WaitingForSafeRestart set, so a later apply accepts this attempt instead
						// of rejecting it as unconfirmed.
						AutoUpdateAttempt.Save(new AutoUpdateAttempt { AttemptId = Process.GetCurrentProcess().Id + ":" + DateTimeOffset.UtcNow.ToString("O"), Version = preparedUpdate.ReleaseVersion, ArchiveSha256 = preparedUpdate.ArchiveSha256, ReleaseIdentitySha256 = preparedUpdate.ReleaseIdentitySha256, TargetDirectory = AppDomain.CurrentDomain.BaseDirectory, WaitingForSafeRestart = true });
						SetUpdateStatus("확인된 업데이트가 안전한 시점에 자동으로 적용됩니다.");
						return;
					}
					// Reached only when auto-update is on and a restart is safe right now.
					await ApplyPreparedUpdateAsync(manual);
					return;
				}
				// Skipped after shutdown has cancelled the lifetime, so a closing window does not
				// announce an update it will not install.
				if (!updateLifetime.IsCancellationRequested) SetUpdateStatus(PreparedUpdateStatus());
			} catch (OperationCanceledException) {
				// preparedUpdate is kept here, unlike the general failure path below.
				SetUpdateStatus("업데이트 준비를 중단했습니다. 완성된 신뢰 박스는 재시작 후 검증합니다.");
			} catch (Exception exception) {
				// A failed validation or apply removes the staged files best-effort, and the
				// prepared update is dropped so the install button collapses.
				if (preparedUpdate != null) { try { AutoUpdateInstaller.CancelStaged(preparedUpdate); } catch { } }
				preparedUpdate = null;
				SetUpdateStatus("업데이트 준비 실패: " + LogRedaction.Message(exception.Message));
			}
		} catch (Exception exception) {
			SetUpdateStatus("업데이트 확인 실패: " + LogRedaction.Message(exception.Message));
		} finally {
			updateBusy = false;
			// Re-applies the current message after clearing updateBusy, so the check and install
			// buttons become enabled again.
			SetUpdateStatus(updateStatus);
		}
	}
	bool UpdateCanRestart(bool manual) {
		// Restarting is allowed only when no refresh, login, service connection or shutdown is
		// under way, so none of that work is cut off by the restart callback.
		if (exiting || refreshing || HasServiceConnectionWork || claudeConnectionBusy || loginPending || codexLoginOperation != null || higgsfieldOperation != null) return false;
		// Any open owned window blocks the restart. The release window is tolerated only on a
		// manual check, where the user opened it to ask for this update.
		foreach (Window owned in OwnedWindows) if (!manual || owned != releaseWindow) return false;
		return true;
	}
	async Task ApplyPreparedUpdateAsync(bool manual) {
		// Refuses to apply while an earlier recorded attempt is still pending verification and is
		// not one that was deferred for a safe restart, so the same version is never installed
		// twice in a row.
		if (updateAttempt != null && !updateAttempt.WaitingForSafeRestart) throw new InvalidOperationException("이전 업데이트 시도 결과가 아직 확인되지 않았습니다. 같은 버전을 반복 적용하지 않습니다.");
		// The callback cancels pending update work before closing, so nothing resumes against a
		// process that is shutting down.
		await AutoUpdateInstaller.ApplyAsync(preparedUpdate, Process.GetCurrentProcess().Id, delegate { updateLifetime.Cancel(); Close(); System.Windows.Application.Current.Shutdown(); });
	}
			async Task ReadClaude() {
		if (refreshing) return;
		if (!claudeConfigured) {
			claudeView.NoData = true;
			// RenderToken only signals a change, so wrapping on overflow is harmless.
			claudeView.RenderToken = unchecked(claudeView.RenderToken + 1);
			return;
		}
		var reading = new ClaudeQuotaReading { Snapshot = null, Error = null };
		TimeSpan? refreshedDelay = null;
		try {
			// Waits up to 5 seconds for a catch-up read, unless an attempt within the last 5
			// seconds was suppressed, in which case waiting would only delay the same outcome.
			if (settings.RefreshAllOnLogin && !claudeQuota.RecentAttemptWasSuppressed(DateTimeOffset.UtcNow, TimeSpan.FromSeconds(5))) {
				await claudeQuota.AwaitCatchUpAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(true);
			}
			reading = await claudeQuota.ReadWithClaudeCodeAsync(DateTimeOffset.UtcNow);
			refreshedDelay = reading.RefreshDelay;
		} catch (Exception exception) {
			AppendError(exception);
			// The error reading still carries the suppression time, so the empty-source notice can
			// be shown after a failure.
			reading = new ClaudeQuotaReading { Snapshot = null, Error = exception, SuppressionNoticeUntil = claudeQuota.SuppressedUntil };
		}
		var gate = claudeQuota.SuppressedUntil;
		// The event gate only ever moves later. An earlier suppression time never shortens a gate
		// already in place.
		if (gate > claudeView.EventGateUntil) claudeView.EventGateUntil = gate;
		claudeQueryError = reading.Error;
		claudeQueryRejectsReceipt = reading.RejectsReceipt;
		// A reading without an error but without limits switches to the session-record fallback.
		// Any other outcome clears it.
		SetClaudeUnavailable(reading.MissingLimits && reading.Error == null ? "Claude 세션 기록" : null);
		if (claudeUnavailableJournal != null) {
			// A local-log fallback gate is sent to that fallback coordinator when the
			// observation is recorded; do not copy it into the primary Claude gate.
		} else if (reading.SuppressionNoticeUntil != null) {
			claudeView.SourceEmptyNoticeUntil = reading.SuppressionNoticeUntil.Value;
		}
		// Taken before Refresh runs, so SuccessfulReadAt and the event gate reflect when the read
		// finished, not when it was applied.
		DateTimeOffset readingTime = DateTimeOffset.UtcNow;
		// Apply under Refresh's suspension so an in-flight catch-up cannot first join this read and then merge a stale result over it.
		await Refresh(() => {
			claudeView.DataSourceUnavailable = false;
			if (claudeQueryError != null) ApplyClaudeQueryError();
			else if (reading.Snapshot != null) claudeView.ApplyClaude(reading.Snapshot);
			else if (reading.UnchangedGate != null) claudeView.ReadingGateUntil = reading.UnchangedGate.Value;
			else if (claudeUnavailableSource == null) {
				claudeView.SuccessfulReadAt = readingTime;
				// A clean read clears a stale empty-source notice, but one set by this reading's
				// suppression stays.
				if (reading.SuppressionNoticeUntil == null) claudeView.SourceEmptyNoticeUntil = null;
				// For example, a RefreshDelay of 60 s read at 12:00:00 gates events until
				// 12:01:00.
				if (reading.RefreshDelay != null) claudeView.EventGateUntil = readingTime + reading.RefreshDelay.Value;
				else if (claudeQuota.SuppressedUntil <= readingTime) claudeView.EventGateUntil = null;
				claudeView.NoData = true;
			}
			claudeView.RenderToken = unchecked(claudeView.RenderToken + 1);
		}, manualClaudeRead: true);
		// The next refresh is scheduled only after the reading has been applied, and only when the
		// service supplied a delay.
		if (refreshedDelay != null) SetNextRefresh(DateTimeOffset.UtcNow + refreshedDelay.Value);
	}
	void ApplyClaudeQueryError() {
		if (claudeQueryError == null) return;
		var failure = claudeQueryError as ConnectionException;
		// Issue is set only for ConnectionException failures and is null for any other exception.
		claudeView.Error = Friendly(claudeQueryError);
		claudeView.Issue = failure == null ? null : failure.Issue;
	}
	readonly ClaudeQuotaService claudeQuota;
	Exception claudeQueryError;
	bool claudeQueryRejectsReceipt;
	Grid compactBarRoot;
	StackPanel compactServiceStrip, compactControls;
	Grid compactControlGroup;
	Button compactRefreshButton, compactRestoreButton, compactOverflowButton, compactEmptyButton;
	readonly Dictionary<string, CompactServiceCell> compactCells = new Dictionary<string, CompactServiceCell>();
	readonly List<string> compactOverflowIds = new List<string>();
	bool arrangingCompact;
	private double CompactPreferredWidth {
		get { return compactPreferredWidth; }
	}
	double compactPreferredWidth;
	string compactWidthContentKey;
	Task<List<WslDistribution>> wslDiscovery;
	readonly Dictionary<string, Action> connectionStateRefreshers = new Dictionary<string, Action>();
	readonly Dictionary<string, DashboardAnalysisCard> dashboardAnalysisCards = new Dictionary<string, DashboardAnalysisCard>();
	ComboBox dashboardHistoryService, dashboardHistoryMetric, dashboardHistoryRange;
	StackPanel dashboardHistoryContent;
	StackPanel dashboardHistoryPageRoot;
	TextBlock dashboardHistoryStatus;
	Button dashboardHistoryExport;
	string dashboardHistoryServiceId, dashboardHistoryMetricKey;
	int dashboardHistoryDays;
	bool dashboardHistoryUpdating;
	bool dashboardHistoryAnalysisOnly;
	bool dashboardHistoryRefreshPending;
	UsageHistoryChart dashboardHistoryChart;
	TextBlock dashboardHistoryChartCaption;
	TextBlock dashboardHistoryChartRange;
	TextBlock dashboardHistoryRecordsCaption;
	StackPanel dashboardHistoryRecords;
	string dashboardHistoryRecordsKey;
	List<UsageHistoryPoint> dashboardHistoryFiltered;
	readonly Dictionary<string, bool> dashboardHistoryDisclosureStates = new Dictionary<string, bool>();
	DashboardHistoryInsightCard dashboardHistoryInsights;
	ComboBox dashboardPreferenceMetric;
	bool dashboardPreferenceRefreshPending;
	readonly Dictionary<string, DashboardPreferenceFeedback> dashboardPreferenceFeedback = new Dictionary<string, DashboardPreferenceFeedback>();
	Window dashboardWindow;
	string dashboardPage = "overview", dashboardSelectedService;
	Grid dashboardRoot;
	StackPanel dashboardNavigation;
	ContentControl dashboardContent;
	ScrollViewer dashboardScroll;
	TextBlock dashboardBreadcrumb, dashboardUpdate, dashboardPlanLabel;
	Button dashboardRefresh;
	DispatcherOperation dashboardRefreshOperation;
	string dashboardSignature;
	string dashboardLanguage;
	string dashboardNavigationKey;
	bool dashboardCollapsed;
	string dashboardFilter = "전체";
	bool dashboardFavoritesOnly;
	string dashboardReturnPage;
	string dashboardReturnFocus;
	double dashboardReturnOffset;
	UniformGrid dashboardOverviewGrid, dashboardSummaryGrid;

	ExtraSettings extras;
	string openAiKey;
	readonly OpenAiUsageService openAi;
	readonly ProviderView openAiView;
	readonly ProviderView claudeView;
	readonly ProviderView geminiView;
	readonly ProviderView cursorView;
	readonly Dictionary<string, FrameworkElement> extraCards = new Dictionary<string, FrameworkElement>();
	Window servicesWindow;
	Selector servicesSelector;
	Action refreshServiceNavigation;
	bool showingExtraDemo;
	bool claudeConfigured;
	string claudeUnavailableSource;
	DateTimeOffset? claudeUnavailableAt;
	UsageJournal claudeUnavailableJournal;
	bool claudeConnectionBusy;
	HiggsfieldSettings higgsfieldSettings;
	readonly HiggsfieldUsageService higgsfield;
	readonly ProviderView higgsfieldView;
	readonly ProviderView higgsfieldApiView;
	readonly CancellationTokenSource higgsfieldLifetime = new CancellationTokenSource();
	CancellationTokenSource higgsfieldOperation;
	Border membershipStatusNotice;
	TextBlock membershipStatusTitle, membershipStatusDetail;
	Button membershipStatusRetry;
	bool profileRecoveryNoticeVisible;
	string profileRecoveryNoticeError;
	bool initialOnboardingPending;
	Window onboardingWindow;
	OnboardingState onboardingState;
	StackPanel onboardingBody, onboardingActions;
	readonly DispatcherTimer onboardingTimer;
	int onboardingStep, onboardingProbeGeneration;
	string onboardingDetection, onboardingLanguage;
	TextBlock onboardingFeedback;
	Button onboardingFinish;
	bool onboardingStorageFailed;

	WidgetSettings settings;
	readonly CodexService codex;
	readonly ElevenLabsService eleven;
	readonly DispatcherTimer timer;
	System.Windows.Forms.NotifyIcon tray;
	System.Drawing.Icon trayIcon;
	readonly ProviderView codexView;
	readonly ProviderView elevenView;
	readonly bool demo;
	bool refreshing;
	bool exiting;
	bool loginPending;
	bool automaticRefreshInProgress;
	bool automaticRefreshPending;
	bool automaticRefreshQueued;
	bool shutdownFlushed;
	DateTimeOffset nextRefresh;
	Button refreshButton;
	TextBlock footer;
	string secret;
	Window settingsWindow;
	FrameworkElement elevenCard;
	CancellationTokenSource codexLoginOperation;
	Action clearCodexBrowserRecovery;
	readonly Dictionary<string, RetainedConnectionEditor> retainedConnectionEditors = new Dictionary<string, RetainedConnectionEditor>();
	readonly Dictionary<string, ServiceConnectionLease> serviceConnectionWork = new Dictionary<string, ServiceConnectionLease>();
	readonly CancellationTokenSource serviceConnectionsLifetime = new CancellationTokenSource();
	readonly string localReadingEpoch;
	ServicePlan servicePlan;
	string planStorageError;
	Window planWindow;
	Action refreshPlanControls;
	string codexCandidatePath;
	string codexCandidateDistribution;
	DateTimeOffset codexCandidateExpires;
	bool codexCandidateAvailable;
	StackPanel historyAnalysis;
	readonly Dictionary<string, WeakReference> inlineUsageInsights = new Dictionary<string, WeakReference>();
	readonly List<WeakReference> usageAnalysisPanels = new List<WeakReference>();
	Window historyWindow;
	Window notificationWindow;
	ComboBox historyService, historyMetric, historyRange;
	TextBlock historyInfo, historyCount, historyChartCaption;
	StackPanel historyRows;
	StackPanel recentNoticeRows;
	TextBlock recentNoticeCount;
	Expander recentNoticesExpander;
	UsageHistoryChart historyChart;
	Button historyExport;
	bool historyUpdating;
	List<UsageHistoryPoint> historyFiltered;
	UsageJournal usageJournal;
	UsageJournal persistentUsageJournal;
	string usageTrackingError;
	bool usageTrackingMemoryFallback;
	readonly Dictionary<string, DateTimeOffset> usageObservedAt = new Dictionary<string, DateTimeOffset>();
	readonly List<UsageNotice> pendingUsageNotices = new List<UsageNotice>();
	readonly DispatcherTimer noticeTimer;
	bool noticeTimerInitialized;
	StackPanel weeklyPageRoot, weeklyCardsRoot;
	TextBlock weeklyRange, weeklyComparisonRange, weeklyHighlights, weeklyCopyStatus, weeklyCollectingHint;
	Button weeklyCopy;
	string weeklyPageMode;
	readonly Dictionary<string, WeeklySummaryCard> weeklyCards = new Dictionary<string, WeeklySummaryCard>();
	HwndSource widgetGeometrySource;
	DispatcherOperation widgetGeometryRefresh;
	bool widgetGeometryMoving;
	bool widgetGeometryApplying;
	bool widgetGeometryDisposed;
	bool widgetGeometryRefreshRequested;
	bool widgetGeometryVerticalResize;
	bool widgetGeometryHorizontalResize;
	double widgetGeometryInitialHeight;
	double widgetGeometryInitialWidth;
	StackPanel providerStack;
	FrameworkElement normalWidgetRoot;
	FrameworkElement compactWidgetRoot;
	FrameworkElement widgetHeader;
	FrameworkElement widgetFooter;
	FrameworkElement widgetMembershipNotice;
	bool fitHeightQueued;
	readonly Dictionary<string, StackPanel> serviceCards = new Dictionary<string, StackPanel>();
	readonly Dictionary<string, Border> serviceDividers = new Dictionary<string, Border>();
	readonly Dictionary<string, FrameworkElement> serviceActions = new Dictionary<string, FrameworkElement>();
	readonly Dictionary<string, ProviderFoldMotion> providerFoldMotions = new Dictionary<string, ProviderFoldMotion>();
	ToolTip refreshStatusTooltip;
	bool refreshStatusKeyboardAttached;
	Popup refreshDetailsPopup;
	Window releaseWindow;
}
}
