/*
 * Holds the widget window's automatic-update flow and the shared state the rest of the window
 * reads. InitializeAutoUpdates runs once per window: it loads the saved attempt, schedules the
 * first check thirty seconds later, clears old install stages in the background, and reports how
 * the previous install ended. PollAutoUpdateAsync is safe to call often, because it only checks
 * once the scheduled time has passed and then pushes the next check four hours ahead.
 * SetUpdateStatus is the one place that stores the status message and syncs the update controls.
 * UpdateCanRestart allows a restart only when no refresh, login, connection work or blocking owned
 * window is active.
 */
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
	/// <summary>
	/// Shown when usage data arrives without the five-hour and weekly limits, pointing users
	/// without those limits to manual records.
	/// </summary>
	const string ClaudeQuotaUnavailable = "Claude Code 데이터는 도착했지만 5시간·주간 한도는 포함되지 않았습니다. 이 한도는 Claude Pro·Max에서 제공됩니다. Free·API 키 사용자는 아래 수동 기록을 이용하세요. 첫 응답 전에도 한도가 없을 수 있습니다.";
	const string HiggsfieldCliGuide = "https://github.com/higgsfield-ai/cli#install";
	/// <summary>
	/// Height of the compact bar in WPF device-independent units.
	/// </summary>
	internal const double CompactWidgetHeight = 44;
	const string WidgetWebsite = "https://widget-maker.example/";
	/// <summary>
	/// Win32 DWM entry point. It returns an HRESULT, and size is the byte size of value, which is 4
	/// for an int.
	/// </summary>
	[DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
	static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int size);
	/// <summary>
	/// StopAutoUpdates cancels this once. A CancellationTokenSource cannot be reset, so its token
	/// stays cancelled for the rest of the window's life.
	/// </summary>
	readonly System.Threading.CancellationTokenSource updateLifetime = new System.Threading.CancellationTokenSource();
	/// <summary>
	/// updateBusy disables both update buttons and makes polling return at once. updateInitialized
	/// makes InitializeAutoUpdates run only once.
	/// </summary>
	bool updateBusy, updateInitialized;
	/// <summary>
	/// Kept in UTC so that local time-zone or daylight changes do not move the schedule.
	/// </summary>
	DateTime nextUpdateCheckUtc;
	AutoUpdateAttempt updateAttempt;
	PreparedUpdate preparedUpdate;
	string updateStatus;
	TextBlock updateStatusText;
	Button updateCheckButton, updateInstallButton;
	void InitializeAutoUpdates() {
		// Demo windows never check for updates, and a second call does nothing.
		if (demo || updateInitialized) return;
		updateInitialized = true;
		updateAttempt = AutoUpdateAttempt.Load();
		// Delays the first check so it does not compete with startup. PollAutoUpdateAsync returns
		// early until this time has passed.
		nextUpdateCheckUtc = DateTime.UtcNow.AddSeconds(30);
		// Runs cleanup off the UI thread and drops its errors, so a failed cleanup cannot block
		// startup.
		System.Threading.Tasks.Task.Run(delegate {
			try { AutoUpdateInstaller.CleanupOldStages(); }
			catch { }
		});
		try {
			// A failed result with code "installation-complete" means the installer finished but
			// the new version has not yet confirmed startup. Any other failed result gets the
			// retry message. A null or successful result leaves the status unchanged, and read
			// errors are ignored.
			var last = AutoUpdateInstaller.ReadLastResult();
			if (last != null && !last.Success && last.Code == "installation-complete") SetUpdateStatus("업데이트 설치를 마쳤습니다. 새 버전의 시작 상태를 확인하고 있습니다.");
			else if (last != null && !last.Success) SetUpdateStatus("지난 업데이트를 완료하지 못했습니다. 현재 버전을 계속 사용하며, 새 버전 확인에서 다시 시도할 수 있습니다.");
		} catch { }
	}
	/// <summary>
	/// Only cancels the shared token, and changes no update fields.
	/// </summary>
	void StopAutoUpdates() { updateLifetime.Cancel(); }
	/// <summary>
	/// Matches the exact message set in InitializeAutoUpdates, so the two strings must stay
	/// identical or the confirmation never replaces it.
	/// </summary>
	internal void ConfirmUpdateStartup() { if (updateStatus == "업데이트 설치를 마쳤습니다. 새 버전의 시작 상태를 확인하고 있습니다.") SetUpdateStatus("업데이트를 완료했습니다."); }
	/// <summary>
	/// With automatic updates on, the prepared update installs when the dashboard closes. Otherwise
	/// the user is told to press the install button.
	/// </summary>
	string PreparedUpdateStatus() {
		return settings.AutoUpdateEnabled
			? "업데이트가 준비되었습니다. 관리 화면을 닫으면 자동으로 설치하고 다시 시작합니다."
			: "업데이트가 준비되었습니다. 지금 설치하고 다시 시작을 눌러 적용해 주세요.";
	}
	async Task PollAutoUpdateAsync() {
		// Returns at once in demo mode or while a check is still running.
		if (demo || updateBusy) return;
		var now = DateTime.UtcNow;
		if (now < nextUpdateCheckUtc) return;
		// Moves the schedule forward before awaiting, so polls during the check return early. A
		// check started at 10:00 sets the next one for 14:00, whether it succeeds or fails.
		nextUpdateCheckUtc = now.AddHours(4);
		await CheckForUpdateAsync(false);
	}
	/// <summary>
	/// Each control is null-checked, so a status set while the controls do not exist is kept in
	/// updateStatus only.
	/// </summary>
	void SetUpdateStatus(string message) {
		updateStatus = message;
		// The dashboard is refreshed after the field is set, so any rebuilt view reads the new
		// message.
		RefreshDashboardIfOpen();
		if (updateStatusText != null) updateStatusText.Text = message;
		if (updateCheckButton != null) updateCheckButton.IsEnabled = !updateBusy && !exiting;
		if (updateInstallButton != null) {
			// The install button shows only while a prepared update exists. Both buttons are
			// disabled while busy or exiting.
			updateInstallButton.Visibility = preparedUpdate == null ? Visibility.Collapsed : Visibility.Visible;
			updateInstallButton.IsEnabled = !updateBusy && !exiting;
		}
	}
	bool UpdateCanRestart(bool manual) {
		// Any refresh, pending login, service connection, Claude connection, Codex login or
		// Higgsfield operation in progress blocks the restart.
		if (exiting || refreshing || HasServiceConnectionWork || claudeConnectionBusy || loginPending || codexLoginOperation != null || higgsfieldOperation != null) return false;
		// In manual mode an open release window is allowed, and any other owned window blocks. In
		// automatic mode every owned window blocks. For example, a manual install with only the
		// release window open returns true.
		foreach (Window owned in OwnedWindows) if (!manual || owned != releaseWindow) return false;
		return true;
	}
	/// <summary>
	/// Copies the last Claude query failure into its view. Issue comes only from a
	/// ConnectionException and is cleared for any other exception.
	/// </summary>
	void ApplyClaudeQueryError() {
		if (claudeQueryError == null) return;
		var failure = claudeQueryError as ConnectionException;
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
	/// <summary>
	/// Compact bar cells keyed by string id.
	/// </summary>
	readonly Dictionary<string, CompactServiceCell> compactCells = new Dictionary<string, CompactServiceCell>();
	readonly List<string> compactOverflowIds = new List<string>();
	bool arrangingCompact;
	/// <summary>
	/// Read-only view of compactPreferredWidth, which is settable only inside the class.
	/// </summary>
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
	/// <summary>
	/// The dashboard history range starts at seven days.
	/// </summary>
	int dashboardHistoryDays = 7;
	bool dashboardHistoryUpdating;
	bool dashboardHistoryAnalysisOnly;
	bool dashboardHistoryRefreshPending;
	UsageHistoryChart dashboardHistoryChart;
	TextBlock dashboardHistoryChartCaption;
	TextBlock dashboardHistoryChartRange;
	TextBlock dashboardHistoryRecordsCaption;
	StackPanel dashboardHistoryRecords;
	string dashboardHistoryRecordsKey;
	List<UsageHistoryPoint> dashboardHistoryFiltered = new List<UsageHistoryPoint>();
	readonly Dictionary<string, bool> dashboardHistoryDisclosureStates = new Dictionary<string, bool>();
	DashboardHistoryInsightCard dashboardHistoryInsights;
	ComboBox dashboardPreferenceMetric;
	bool dashboardPreferenceRefreshPending;
	readonly Dictionary<string, DashboardPreferenceFeedback> dashboardPreferenceFeedback = new Dictionary<string, DashboardPreferenceFeedback>();
	Window dashboardWindow;
	/// <summary>
	/// The dashboard opens on the "overview" page with no service selected.
	/// </summary>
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
	/// <summary>
	/// The default dashboard filter "all" and favoritesOnly false start with no filtering.
	/// </summary>
	string dashboardFilter = "all";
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
	/// <summary>
	/// While this is non-null, UpdateCanRestart refuses to restart.
	/// </summary>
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
	/// <summary>
	/// Set once. When true it turns off auto-update initialization and polling.
	/// </summary>
	readonly bool demo;
	bool refreshing;
	/// <summary>
	/// Once true, it disables the update buttons and blocks restarts.
	/// </summary>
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
	/// <summary>
	/// A non-null value marks a Codex login in progress, and restarts are blocked until it is
	/// cleared.
	/// </summary>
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
	/// <summary>
	/// Weak references do not keep these insight panels alive, so a target may already be collected
	/// and must be checked before use.
	/// </summary>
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
	List<UsageHistoryPoint> historyFiltered = new List<UsageHistoryPoint>();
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
	/// <summary>
	/// While open, this window is the only owned window that does not block a manual update
	/// restart.
	/// </summary>
	Window releaseWindow;
}
}
