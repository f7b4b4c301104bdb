/*
 * Keeps a persistent journal of usage readings for a fixed list of service ids, and turns those
 * readings into alerts, sampled history and consumption forecasts. Observe is the main entry
 * point. It checks a snapshot's rows, updates per-row alert state (low, critical and empty flags
 * and reset deadlines), feeds per-row analysis state that builds daily consumption and two-hour
 * observed buckets, and appends history points at a display cadence. Analyze turns the daily
 * figures into a weighted trend and exhaustion window, and ObserveAnalysis reuses it to raise
 * forecast notices. One lock guards all state, and every mutating call ends in Save. Save either
 * writes the JSON file synchronously, rolling memory back if the write fails, or bumps a revision
 * that a debounced background writer persists. Load revalidates every stored record, and Prune
 * bounds the collections by age and count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace UsageWidget
{
    /// <summary>
    /// Every public and internal member takes the gate lock before touching state, and the private
    /// helpers assume the caller already holds it. The only code that runs outside the lock is the
    /// background writer's file I/O and the PersistenceChanged callbacks.
    /// </summary>
    public sealed class UsageJournal
    {
        /// <summary>
        /// Raised only on the background writer's thread, outside the lock, after each write
        /// attempt succeeds or fails. Exceptions thrown by handlers are swallowed.
        /// </summary>
        public event EventHandler PersistenceChanged;

        /// <summary>
        /// Guards every field below. The background writer holds it only while capturing a snapshot
        /// or committing its result, never during the write itself.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Full path of the journal file. It stays null in memory-only mode, because the
        /// constructor assigns it only when persisting.
        /// </summary>
        private readonly string path;
        private readonly bool memoryOnly;
        private readonly bool backgroundPersistence;
        private UsageTrackingOptions options = new UsageTrackingOptions();
        private readonly List<UsageHistoryPoint> history = new List<UsageHistoryPoint>();
        private readonly List<UsageNotice> recentNotices = new List<UsageNotice>();
        /// <summary>
        /// Row alert state keyed by service id, a newline, then the cleaned label. The same key
        /// format is used for analyses, which lets Observe pair the two.
        /// </summary>
        private readonly Dictionary<string, RowState> states = new Dictionary<string, RowState>(StringComparer.Ordinal);
        private readonly Dictionary<string, AnalysisState> analyses = new Dictionary<string, AnalysisState>(StringComparer.Ordinal);
        /// <summary>
        /// In background mode each Save increments revision. savedRevision records the revision
        /// captured by the last successful write, and the writer keeps looping while savedRevision
        /// is behind.
        /// </summary>
        private long revision;
        private long savedRevision;
        private bool writerRunning;
        private Task writerTask;
        /// <summary>
        /// Set to a user-facing message when a background write fails, and cleared by the next
        /// successful one. FlushAsync turns a non-empty value into an IOException.
        /// </summary>
        private string persistenceError;
        /// <summary>
        /// Starts at its default minimum value, so the first Prune always runs a compaction pass.
        /// After that, Prune compacts at most once every five minutes unless history grows past
        /// MaximumPoints.
        /// </summary>
        private DateTimeOffset nextCompaction;
        /// <summary>
        /// Snapshot of the state last known to be on disk. A failed synchronous Save restores
        /// memory from it, and the background writer replaces it after each successful write.
        /// </summary>
        private JournalBackup committed;
        /// <summary>
        /// Either null or 64 lowercase hex characters, as enforced by SetAnalysisOwner and Load.
        /// Changing it clears the analyses.
        /// </summary>
        private string analysisOwner;
        internal const int MaximumPoints = 20000;
        internal const int MaximumNotices = 100;
        /// <summary>
        /// A single cap on the sum of observed buckets across all analyses, not a per-row limit.
        /// PruneObserved merges buckets into coarser slots until the total fits.
        /// </summary>
        internal const int MaximumObservedBuckets = 8000;
        private const int MaximumBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Caps the rows read from one snapshot and also the total entries in states and analyses.
        /// Rows beyond the cap are skipped silently.
        /// </summary>
        private const int MaximumRows = 96;
        private static readonly string[] ServiceIds = { "codex", "eleven", "openai", "claude", "gemini", "cursor", "higgsfield", "higgsfield-api" };

        /// <summary>
        /// Forecast and comparison state for one row. Days holds per-local-day consumption for
        /// about the last eight days. ObservedBuckets holds consumption between close readings,
        /// grouped by two-hour UTC slot. IncludePrevious and ObservedContinue say whether the
        /// previous reading may be differenced against the next one. Clearing them breaks that
        /// continuity.
        /// </summary>
        private sealed class AnalysisState
        {
            public string ServiceId, Label, Source, Unit, Epoch, TimeZoneId, Plan, ObservedUnit;
            public DateTimeOffset? FirstObserved, LastObserved, ResetAt, ConfirmedReset, ForecastLastAlertAt, ObservedSince;
            public double? Remaining, Limit, ObservedValue;
            public bool Supported, IncludePrevious, ForecastAlerted, ResetEligible, ForecastRecovered, ObservedContinue;
            public int ForecastAlertedRisk;
            public List<AnalysisDay> Days = new List<AnalysisDay>();
            public List<UsageObservedBucket> ObservedBuckets = new List<UsageObservedBucket>();
        }

        private sealed class AnalysisDay
        {
            public DateTime Day;
            public double Consumed, Hours;
            public int Intervals;
            public bool Uncertain;
        }

        /// <summary>
        /// Alert bookkeeping for one row. The three Alerted flags stop the same threshold from
        /// being announced twice until a rise or a reset re-arms them. ResetConsumed marks that the
        /// current ResetAt deadline has already been processed.
        /// </summary>
        private sealed class RowState
        {
            public string ServiceId, Label, Source;
            public DateTimeOffset? LastObserved, LastSample, ResetAt;
            public bool LowAlerted, CriticalAlerted, EmptyAlerted, ResetEligible, ResetConsumed;
        }

        /// <summary>
        /// In-memory copy used for rollback and for writing. Options, notices, states and analyses
        /// are deep copies. History is a new list that holds the same point objects, which Compact
        /// never edits in place.
        /// </summary>
        private sealed class JournalBackup
        {
            public UsageTrackingOptions Options;
            public List<UsageHistoryPoint> History;
            public List<UsageNotice> Notices;
            public Dictionary<string, RowState> States;
            public string AnalysisOwner;
            public Dictionary<string, AnalysisState> Analyses;
        }

        /// <summary>
        /// The serialized file shape. Load accepts only Version 1 and drops every record that fails
        /// revalidation.
        /// </summary>
        public sealed class JournalDocument
        {
            public int Version;
            public UsageTrackingOptions Options;
            public List<PointDocument> Points;
            public List<StateDocument> States;
            public List<NoticeDocument> Notices;
            public string AnalysisOwner;
            public List<AnalysisStateDocument> Analyses;
        }

        public sealed class PointDocument
        {
            public string ServiceId, Label, Source, DisplayValue, ObservedAt, ResetsAt;
            public double? RemainingPercent, Remaining, Limit;
            public int ResolutionMinutes;
        }

        public sealed class StateDocument
        {
            public string ServiceId, Label, Source, LastObserved, LastSample, ResetAt;
            public bool LowAlerted, CriticalAlerted, EmptyAlerted, ResetEligible, ResetConsumed;
        }

        public sealed class NoticeDocument
        {
            public string Kind, ServiceId, Label, Message, CreatedAt, ScheduledAt;
        }

        public sealed class AnalysisStateDocument
        {
            public string ServiceId, Label, Source, Unit, Epoch, TimeZoneId, Plan, FirstObserved, LastObserved, ResetAt, ConfirmedReset, ForecastLastAlertAt, ObservedSince, ObservedUnit;
            public double? Remaining, Limit;
            public bool Supported, IncludePrevious, ForecastAlerted, ResetEligible, ForecastRecovered;
            public int ForecastPolicyVersion, ForecastAlertedRisk;
            public List<AnalysisDayDocument> Days;
            public List<ObservedBucketDocument> ObservedBuckets;
        }

        /// <summary>
        /// Single-letter fields keep the file small. s and e are the start and end UTC ticks, c is
        /// consumption, h is observed hours, g is the largest gap in minutes and n is the interval
        /// count, as mapped in AnalysisDocument.
        /// </summary>
        public sealed class ObservedBucketDocument
        {
            public long s, e;
            public double c, h, g;
            public int n;
        }

        public sealed class AnalysisDayDocument
        {
            public string Day;
            public double Consumed, Hours;
            public int Intervals;
            public bool Uncertain;
        }

        public UsageJournal(string directory, bool memoryOnly)
            : this(directory, memoryOnly, false)
        {
        }

        /// <summary>
        /// In memory-only mode nothing is read or written. Otherwise the journal loads from
        /// usage-journal.json in the given directory and snapshots that state as committed, so a
        /// failing first Save can roll back to it.
        /// </summary>
        public UsageJournal(string directory, bool memoryOnly, bool backgroundPersistence)
        {
            this.memoryOnly = memoryOnly;
            this.backgroundPersistence = backgroundPersistence;
            if (!memoryOnly)
            {
                // A blank directory throws at once. A missing directory or file is not an error
                // here, because Load treats it as an empty journal and SaveCore creates the
                // directory later.
                if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("저장 폴더가 필요합니다.", "directory");
                path = Path.Combine(Path.GetFullPath(directory), "usage-journal.json");
                Load();
                committed = Capture();
            }
        }

        /// <summary>
        /// Returns a clamped copy, so callers can never mutate the stored options.
        /// </summary>
        public UsageTrackingOptions Options { get { lock (gate) return CopyOptions(options); } }
        public string LastSaveError { get { lock (gate) return persistenceError; } }

        public List<UsageHistoryPoint> GetHistory()
        {
            lock (gate)
            {
                // Pruning happens on read, so entries older than 30 days or more than a minute in
                // the future never reach the caller. The prune result is not saved here; the next
                // mutating call persists it.
                Prune(DateTimeOffset.UtcNow);
                return history.Select(CopyPoint).ToList();
            }
        }

        public List<UsageNotice> GetRecentNotices()
        {
            lock (gate)
            {
                Prune(DateTimeOffset.UtcNow);
                // Sorted newest first. The internal list stays in insertion order, which is the
                // order RememberNotices trims from.
                return recentNotices.OrderByDescending(notice => notice.CreatedAt).Select(CopyNotice).ToList();
            }
        }

        public void ClearNotices()
        {
            lock (gate)
            {
                recentNotices.Clear();
                Save();
            }
        }

        /// <summary>
        /// Comparisons run against the current options before they are replaced, so each flag reset
        /// depends on what actually changed. A failed synchronous Save rolls the new options back
        /// and rethrows.
        /// </summary>
        public void SaveOptions(UsageTrackingOptions value)
        {
            if (value == null) throw new ArgumentNullException("value");
            lock (gate)
            {
                UsageTrackingOptions next = CopyOptions(value);
                // Turning history recording on or off breaks reading continuity. The next
                // observation then starts a fresh difference instead of measuring across the
                // period when recording was off.
                if (next.HistoryEnabled != options.HistoryEnabled)
                {
                    foreach (AnalysisState state in analyses.Values)
                    {
                        state.IncludePrevious = false;
                        state.ObservedContinue = false;
                    }
                }
                // A changed threshold re-arms only the low alert of the rows it governs.
                // Higgsfield rows react to their own amount thresholds, and all other rows react
                // to LowThresholdPercent. Example: raising LowThresholdPercent from 20 to 30 lets
                // a row at 25% alert again, without touching Higgsfield rows.
                foreach (RowState state in states.Values)
                {
                    bool isHiggsfield = state.ServiceId == "higgsfield" || state.ServiceId == "higgsfield-api";
                    bool higgsThresholdChanged =
                        (state.ServiceId == "higgsfield" && (next.HiggsfieldCreditsThreshold != options.HiggsfieldCreditsThreshold))
                        || (state.ServiceId == "higgsfield-api" && (next.HiggsfieldApiUsdThreshold != options.HiggsfieldApiUsdThreshold));
                    if ((!isHiggsfield && next.LowThresholdPercent != options.LowThresholdPercent) || higgsThresholdChanged)
                    {
                        state.LowAlerted = false;
                    }
                }
                // The critical threshold applies to every percent row, so changing it re-arms
                // CriticalAlerted everywhere.
                if (next.CriticalThresholdPercent != options.CriticalThresholdPercent)
                {
                    foreach (RowState state in states.Values) state.CriticalAlerted = false;
                }
                options = next;
                Save();
            }
        }

        /// <summary>
        /// Drops history points and all analysis state. Row alert flags, reset deadlines and recent
        /// notices are kept.
        /// </summary>
        public void ClearHistory()
        {
            lock (gate)
            {
                history.Clear();
                analyses.Clear();
                Save();
            }
        }

        public void ForgetService(string serviceId)
        {
            ForgetServiceCore(serviceId, false);
        }

        internal void ForgetAutomaticService(string serviceId)
        {
            ForgetServiceCore(serviceId, true);
        }

        /// <summary>
        /// With preserveManual set, entries whose source is "manual" survive. In that mode Save
        /// runs only when something was removed. A plain ForgetService always saves.
        /// </summary>
        private void ForgetServiceCore(string serviceId, bool preserveManual)
        {
            ValidateService(serviceId);
            lock (gate)
            {
                List<string> removedStates = states.Where(pair => pair.Value.ServiceId == serviceId && (!preserveManual || pair.Value.Source != "manual")).Select(pair => pair.Key).ToList();
                foreach (string key in removedStates) states.Remove(key);
                List<string> removedAnalyses = analyses.Where(pair => pair.Value.ServiceId == serviceId && (!preserveManual || pair.Value.Source != "manual")).Select(pair => pair.Key).ToList();
                foreach (string key in removedAnalyses) analyses.Remove(key);
                if (!preserveManual || removedStates.Count > 0 || removedAnalyses.Count > 0)
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Returns the notices raised by this snapshot, which are also added to recent notices. A
        /// null snapshot or null rows, and an observation time more than one minute ahead of now or
        /// more than five minutes behind it, return an empty list and change nothing.
        /// </summary>
        public List<UsageNotice> Observe(string serviceId, UsageSnapshot snapshot, DateTimeOffset observedAt, string source, DateTimeOffset now)
        {
            ValidateService(serviceId);
            if (!ValidSource(source)) throw new ArgumentException("알 수 없는 기록 출처입니다.", "source");
            var notices = new List<UsageNotice>();
            if (snapshot == null || snapshot.Rows == null) return notices;
            if (observedAt > now.AddMinutes(1) || observedAt < now.AddMinutes(-5)) return notices;
            lock (gate)
            {
                // Readings must move forward per service. If any row of this service has already
                // seen this time or a later one, the whole snapshot is ignored.
                if (states.Values.Any(state => state.ServiceId == serviceId && state.LastObserved.HasValue && observedAt <= state.LastObserved.Value)) return notices;
                bool changed = Prune(now);
                string planFingerprint = AnalysisPlanIdentity(snapshot.Plan);
                // Deadlines already passed for this source's rows are handled before any row is
                // updated. A reset that elapsed since the last refresh is therefore announced even
                // if its row is missing from this snapshot.
                foreach (RowState state in states.Values.Where(state => state.ServiceId == serviceId && state.Source == source))
                {
                    if (ConsumeDeadline(state, now, notices)) changed = true;
                }
                var seen = new HashSet<string>(StringComparer.Ordinal);
                // Labels are cleaned and truncated before keying, so two raw labels that clean to
                // the same text count as one row. The seen set keeps only the first such row.
                foreach (UsageRow row in snapshot.Rows.Take(MaximumRows))
                {
                    if (row == null) continue;
                    string label = CleanText(row.Label, 120);
                    if (String.IsNullOrEmpty(label)) continue;
                    string key = serviceId + "\n" + label;
                    if (!seen.Add(key)) continue;
                    RowState state;
                    bool created = !states.TryGetValue(key, out state);
                    if (created)
                    {
                        // A new row beyond the total cap gets no state. Its key is already in
                        // seen, but with no state entry it is simply not tracked.
                        if (states.Count >= MaximumRows) continue;
                        state = new RowState { ServiceId = serviceId, Label = label };
                        states.Add(key, state);
                    }
                    if (state.LastObserved.HasValue && observedAt <= state.LastObserved.Value) continue;
                    // When the data source switches (for example manual to a live source), the old
                    // reset deadline and alert flags are discarded, since they described the other
                    // source's figures.
                    bool sourceChanged = state.Source != null && state.Source != source;
                    if (sourceChanged)
                    {
                        state.ResetAt = null;
                        state.ResetEligible = false;
                        state.ResetConsumed = false;
                    }
                    if (ConsumeDeadline(state, now, notices)) changed = true;
                    DateTimeOffset? resetAt = row.ResetsAt;
                    // Reset times within 60 seconds of each other count as the same reset.
                    // Example: a stored 10:00:00 and a new 10:00:45 are not moved; 10:02:00 is
                    // moved and re-arms all alerts.
                    bool resetMoved = state.ResetAt.HasValue && resetAt.HasValue && Math.Abs((resetAt.Value - state.ResetAt.Value).TotalSeconds) > 60;
                    if (resetMoved || sourceChanged)
                    {
                        state.LowAlerted = state.CriticalAlerted = state.EmptyAlerted = false;
                    }
                    // A reset time is adopted when it is first seen or has moved. It is eligible
                    // for a reminder only if it still lies after both the observation and now. An
                    // unchanged reset keeps its stored value, and a row without a reset clears it.
                    if (resetAt.HasValue && (!state.ResetAt.HasValue || resetMoved))
                    {
                        state.ResetAt = resetAt;
                        state.ResetEligible = resetAt.Value > observedAt && resetAt.Value > now;
                        state.ResetConsumed = false;
                    }
                    else if (!resetAt.HasValue)
                    {
                        state.ResetAt = null;
                        state.ResetEligible = false;
                        state.ResetConsumed = false;
                    }
                    state.Source = source;
                    state.LastObserved = observedAt;
                    // Percent rows compare the percentage with LowThresholdPercent. Higgsfield
                    // rows without a percentage compare the remaining amount with their own
                    // configured threshold. Any other row without a percentage has no low amount
                    // and never raises a threshold notice.
                    double? percent = ValidPercent(row.RemainingPercent);
                    double? monetaryThreshold = serviceId == "higgsfield" ? options.HiggsfieldCreditsThreshold : (serviceId == "higgsfield-api" ? options.HiggsfieldApiUsdThreshold : (double?)null);
                    double? lowAmount = percent.HasValue ? percent : (monetaryThreshold.HasValue ? ValidAmount(row.Remaining) : (double?)null);
                    double lowThreshold = percent.HasValue ? options.LowThresholdPercent : (monetaryThreshold ?? 0);
                    // Hysteresis margin for re-arming. Percent rows use 5 points. Amount rows use
                    // the larger of 1 (0.5 for higgsfield-api) and a tenth of the threshold.
                    // Example: a 20% threshold re-arms above 25%, and a 100-credit threshold
                    // re-arms above 110.
                    double resetTolerance = percent.HasValue ? 5 : Math.Max(serviceId == "higgsfield-api" ? .5 : 1, lowThreshold * .1);
                    AnalysisState priorAnalysis;
                    // A changed plan fingerprint or limit means the figures describe a different
                    // allowance, so all three alerts are re-armed. A snapshot without a plan
                    // leaves the plan check out.
                    if (analyses.TryGetValue(key, out priorAnalysis)
                        && ((planFingerprint != null && priorAnalysis.Plan != planFingerprint)
                        || priorAnalysis.Limit != ValidAmount(row.Limit)))
                    {
                        state.LowAlerted = state.CriticalAlerted = state.EmptyAlerted = false;
                    }
                    if (lowAmount.HasValue)
                    {
                        if (lowAmount.Value > lowThreshold + resetTolerance) state.LowAlerted = state.CriticalAlerted = state.EmptyAlerted = false;
                        // Severity is empty at zero or below. Critical applies only to percent
                        // rows with a nonzero critical threshold. Otherwise it is low at or under
                        // the threshold, and null above it. Example with low 20 and critical 5: 4%
                        // is critical, 0% is empty, 15% is low.
                        string severity = lowAmount.Value <= 0 ? "empty" : percent.HasValue && options.CriticalThresholdPercent > 0 && lowAmount.Value <= options.CriticalThresholdPercent ? "critical" : lowAmount.Value <= lowThreshold ? "low" : null;
                        bool alerted = severity == "empty" ? state.EmptyAlerted : severity == "critical" ? state.CriticalAlerted : state.LowAlerted;
                        // No alert is raised after the row's reset time has passed. The flags are
                        // set cumulatively: an empty alert also marks critical and low, so a
                        // reading that rises from 0% to 3% stays quiet until it climbs past the
                        // re-arm margin.
                        if (options.LowEnabled && severity != null && !alerted
                            && (!resetAt.HasValue || resetAt.Value > now))
                        {
                            state.LowAlerted = true;
                            if (severity == "critical" || severity == "empty") state.CriticalAlerted = true;
                            if (severity == "empty") state.EmptyAlerted = true;
                            // Numbers are formatted with ko-KR conventions: one decimal for
                            // percentages, two fixed decimals for USD, and up to two decimals for
                            // credits. Manual sources get a suffix noting the value was entered by
                            // hand.
                            notices.Add(new UsageNotice
                            {
                                Kind = severity,
                                ServiceId = serviceId,
                                Label = label,
                                CreatedAt = now,
                                Source = source,
                                Message = label + " 잔량이 " + lowAmount.Value.ToString(percent.HasValue ? "0.#" : ((serviceId == "higgsfield-api") ? "0.00" : "0.##"), CultureInfo.GetCultureInfo("ko-KR")) + (percent.HasValue ? "%" : (serviceId == "higgsfield-api" ? " USD" : " 크레딧")) + "입니다." + (source == "manual" ? " 수동 입력값 기준입니다." : "")
                            });
                        }
                    }
                    // Analysis is updated for every accepted row, independent of the history
                    // sampling decision below.
                    ObserveAnalysis(serviceId, label, source, planFingerprint, row, observedAt, now, notices);
                    // A live service refresh is always a durable analysis event. Sampling is
                    // only a threshold for display cadence, so short polling intervals cannot
                    // starve reset/day-boundary analysis from otherwise genuine observations.
                    if (options.HistoryEnabled
                        && (created || resetMoved || sourceChanged || source == "manual" || !state.LastSample.HasValue || observedAt - state.LastSample.Value >= TimeSpan.FromMinutes(5)))
                    {
                        // A point is written only if the row has something to show. LastSample
                        // moves only when a point is actually added, so an empty row does not
                        // delay the next sample.
                        double? remaining = ValidAmount(row.Remaining);
                        double? limit = ValidAmount(row.Limit);
                        string display = CleanText(row.DisplayValue, 80);
                        if (percent.HasValue || remaining.HasValue || limit.HasValue || !String.IsNullOrEmpty(display))
                        {
                            history.Add(new UsageHistoryPoint
                            {
                                ServiceId = serviceId,
                                Label = label,
                                Source = source,
                                ObservedAt = observedAt,
                                RemainingPercent = percent,
                                Remaining = remaining,
                                Limit = limit,
                                ResetsAt = resetAt,
                                DisplayValue = display
                            });
                            state.LastSample = observedAt;
                        }
                    }
                    // Every accepted row changed at least LastObserved, so the journal must be
                    // saved.
                    changed = true;
                }
                // Rows of this service missing from the snapshot lose their alert state. Their
                // analysis survives, but its continuity is broken so the next reading is not
                // differenced against an old one.
                foreach (string key in states.Where(pair => pair.Value.ServiceId == serviceId && !seen.Contains(pair.Key)).Select(pair => pair.Key).ToList()) { states.Remove(key); changed = true; }
                foreach (KeyValuePair<string, AnalysisState> pair in analyses.Where(pair => pair.Value.ServiceId == serviceId && !seen.Contains(pair.Key)))
                {
                    pair.Value.IncludePrevious = false;
                    pair.Value.ObservedContinue = false;
                }
                if (RememberNotices(notices)) changed = true;
                if (Prune(now)) changed = true;
                if (changed) Save();
                return notices;
            }
        }

        /// <summary>
        /// Timer-driven check for reset deadlines that passed between refreshes. Only services in
        /// the active set are considered; a null set means none. Each deadline is handled once,
        /// because ConsumeDeadline marks it consumed.
        /// </summary>
        public List<UsageNotice> CheckResetReminders(DateTimeOffset now, IEnumerable<string> activeServiceIds)
        {
            var active = new HashSet<string>(activeServiceIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            var notices = new List<UsageNotice>();
            lock (gate)
            {
                bool changed = Prune(now);
                foreach (RowState state in states.Values)
                {
                    if (active.Contains(state.ServiceId) && ConsumeDeadline(state, now, notices)) changed = true;
                }
                if (RememberNotices(notices)) changed = true;
                if (changed) Save();
                return notices;
            }
        }

        public UsageAnalysis GetAnalysis(string serviceId, string label, string source, DateTimeOffset now)
        {
            ValidateService(serviceId);
            lock (gate)
            {
                // The label is cleaned the same way Observe cleans it, so lookups hit the same
                // key.
                return Analyze(serviceId, CleanText(label, 120), source, now);
            }
        }

        /// <summary>
        /// Returns null when history is off, the row has no analysis, the source differs, or
        /// observation has not started. Otherwise it returns copies of the buckets that ended
        /// within the last 30 days.
        /// </summary>
        internal UsageObservedHistory GetObservedHistory(string serviceId, string label, string source, DateTimeOffset now)
        {
            ValidateService(serviceId);
            lock (gate)
            {
                AnalysisState state;
                if (!options.HistoryEnabled || label == null || !analyses.TryGetValue(serviceId + "\n" + CleanText(label, 120), out state)
                    || state.Source != source || !state.ObservedSince.HasValue || state.ObservedSince.Value > now) return null;
                return new UsageObservedHistory {
                    Source = state.Source,
                    Unit = state.ObservedUnit,
                    Since = state.ObservedSince.Value,
                    Buckets = state.ObservedBuckets.Where(bucket => bucket.End >= now.AddDays(-30) && bucket.End <= now).Select(CopyObservedBucket).ToList()
                };
            }
        }

        /// <summary>
        /// Breaks reading continuity for every row, so the first reading after a pause starts a new
        /// difference instead of charging the whole pause as one interval. Saves only if some flag
        /// was actually set.
        /// </summary>
        public void PauseAnalysis()
        {
            lock (gate)
            {
                bool changed = false;
                foreach (AnalysisState state in analyses.Values)
                {
                    if (state.IncludePrevious || state.ObservedContinue) changed = true;
                    state.IncludePrevious = false;
                    state.ObservedContinue = false;
                }
                if (changed) Save();
            }
        }

        public void SetAnalysisOwner(string fingerprint)
        {
            // Requires exactly 64 lowercase hex characters; uppercase is rejected.
            if (fingerprint == null || fingerprint.Length != 64 || fingerprint.Any(c => !((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))))
                throw new ArgumentException("An opaque account fingerprint is required.", "fingerprint");
            lock (gate)
            {
                // Re-setting the same owner keeps all state. A different owner always clears the
                // analyses. Row alert state is cleared only when a previous owner existed, so the
                // first assignment keeps alerts gathered before it.
                if (analysisOwner == fingerprint) return;
                if (analysisOwner != null)
                {
                    states.Clear();
                }
                analysisOwner = fingerprint;
                analyses.Clear();
                Save();
            }
        }

        /// <summary>
        /// Works through a ladder of checks and returns at the first that fails, leaving the later
        /// fields unset. The order of the checks decides which status a caller sees. It reads state
        /// only and is called both from GetAnalysis and from ObserveAnalysis inside the same lock.
        /// </summary>
        private UsageAnalysis Analyze(string serviceId, string label, string source, DateTimeOffset now)
        {
            var result = new UsageAnalysis { ServiceId = serviceId, Label = label, Source = source, Status = "데이터 수집 중" };
            if (!options.HistoryEnabled) { result.Status = "이력 기록 꺼짐"; return result; }
            AnalysisState state;
            if (label == null || !analyses.TryGetValue(serviceId + "\n" + label, out state)
                || state.Source != source)
            {
                if (source == "manual")
                {
                    result.Status = "수동 기록";
                }
                else if (IsShortLimit(label)) result.Status = "짧은 한도";
                return result;
            }
            result.Unit = state.Unit;
            result.ResetAt = state.ResetAt;
            if (!state.Supported) { result.Status = "지원하지 않는 항목"; return result; }
            // An analysis recorded under another local time zone has day boundaries that no longer
            // match. It returns with the default collecting status and no figures until
            // ObserveAnalysis rebuilds it.
            if (state.TimeZoneId != TimeZoneInfo.Local.Id) return result;
            DateTime today = now.ToLocalTime().Date;
            // usable covers the last seven days plus today, without days marked uncertain. days
            // keeps only finished days with at least one observed hour. eligible further requires
            // result.RequiredDailyHours, and only eligible days drive the forecast.
            List<AnalysisDay> usable = state.Days.Where(day => day.Day >= today.AddDays(-7) && day.Day <= today && !day.Uncertain).ToList();
            List<AnalysisDay> days = usable.Where(day => day.Day < today && day.Hours >= 1).ToList();
            List<AnalysisDay> eligible = days.Where(day => day.Hours >= result.RequiredDailyHours).ToList();
            AnalysisDay current = usable.FirstOrDefault(day => day.Day == today);
            result.SampleDays = days.Count;
            result.ObservedHours = usable.Sum(day => day.Hours);
            result.ForecastSampleDays = eligible.Count;
            result.ForecastObservedHours = eligible.Sum(day => day.Hours);
            result.TodayObservedHours = current == null ? 0 : current.Hours;
            result.TodayConsumed = current == null ? 0 : current.Consumed;
            result.CollectionHours = state.FirstObserved.HasValue ? Math.Max(0, (now - state.FirstObserved.Value).TotalHours) : 0;
            // The plain average uses every finished day with at least an hour of data, so it can
            // be shown before the forecast itself qualifies.
            if (days.Count > 0) result.AveragePerDay = days.Sum(day => day.Consumed) / days.Count;
            if (source == "manual") { result.Status = "수동 기록"; return result; }
            if (IsShortLimit(label)) { result.Status = "짧은 한도"; return result; }
            if (!state.IncludePrevious) return result;
            // An analysis is stale when its last reading is in the future or older than the
            // allowed age: 30 minutes for sources named "code" or starting with "code:", and 10
            // minutes for the rest.
            if (!state.LastObserved.HasValue || state.LastObserved.Value > now || now - state.LastObserved.Value > TimeSpan.FromMinutes(source == "code" || source.StartsWith("code:", StringComparison.Ordinal) ? 30 : 10)) { result.Status = "오래된 기록"; return result; }
            // Once the reset time has passed, figures wait until a new reading confirms the new
            // allowance.
            if (state.ResetAt.HasValue && state.ResetAt.Value <= now) { result.Status = "초기화 확인 대기"; return result; }
            // The even spend that would just last until reset. Example: 30 remaining with 3 days
            // to reset gives 10 per day.
            if (state.ResetAt.HasValue && state.Remaining.HasValue) result.RecommendedPerDay = state.Remaining.Value / (state.ResetAt.Value - now).TotalDays;
            // If collection has not run long enough, the default collecting status is kept rather
            // than reporting too few records.
            if (!state.FirstObserved.HasValue || result.CollectionHours < result.RequiredCollectionHours) return result;
            if (eligible.Count < result.RequiredSampleDays || result.ForecastObservedHours < result.RequiredObservedHours) { result.Status = "기록 부족"; return result; }
            if (!state.ResetAt.HasValue) { result.Status = "초기화 시각 없음"; return result; }
            // Each eligible day within the last 7 is weighted by 8 minus its age in days, so
            // yesterday weighs 7 and a day 7 days ago weighs 1. For example, 10 consumed yesterday
            // and 4 consumed six days ago give weights 7 and 2, a trend of (70+8)/9 ≈ 8.67, and a
            // weighted deviation of about 2.5.
            double totalWeight = eligible.Sum(day => 8 - (today - day.Day).TotalDays);
            double trend = eligible.Sum(day => day.Consumed * (8 - (today - day.Day).TotalDays)) / totalWeight;
            // Weighted standard deviation around the weighted trend, using the same age weights as
            // the trend.
            double sd = Math.Sqrt(eligible.Sum(day => Math.Pow(day.Consumed - trend, 2) * (8 - (today - day.Day).TotalDays)) / totalWeight);
            // The band is trend minus one deviation for the slow case (never below zero) and trend
            // plus one deviation for the fast case.
            double optimisticRate = Math.Max(0, trend - sd);
            double pessimisticRate = trend + sd;
            // A heavy day so far replaces the trend once today has enough observed hours. Example:
            // trend 8.67 and 12 consumed today give a trend of 12, and the fast rate becomes at
            // least 12.
            result.TodaySpike = current != null && current.Hours >= result.RequiredDailyHours && current.Consumed > trend;
            if (result.TodaySpike) { trend = current.Consumed; pessimisticRate = Math.Max(pessimisticRate, trend); }
            result.TrendPerDay = trend;
            if (trend <= 0 || !state.Remaining.HasValue) { result.Status = "소비 변화 없음"; return result; }
            // The fast rate gives the earliest exhaustion time and the slow rate the latest. A
            // slow rate of zero yields no latest time.
            result.PredictedEmptyAt = ExhaustionAt(now, state.Remaining.Value, trend);
            result.EarliestEmptyAt = ExhaustionAt(now, state.Remaining.Value, pessimisticRate);
            result.LatestEmptyAt = ExhaustionAt(now, state.Remaining.Value, optimisticRate);
            // Risk 1 means only the earliest time falls before reset, and risk 2 means the latest
            // does too. Example: 20 remaining, trend 8.67, deviation 2.5 give about 1.79 and 3.24
            // days. With reset in 3 days that is risk 1; with reset in 4 days, risk 2.
            if (result.EarliestEmptyAt.HasValue && result.EarliestEmptyAt.Value < state.ResetAt.Value) result.RiskLevel = result.LatestEmptyAt.HasValue && result.LatestEmptyAt.Value < state.ResetAt.Value ? 2 : 1;
            // Risk 3 is risk 2 where even the latest exhaustion time lies within 24 hours.
            if (result.RiskLevel == 2 && result.LatestEmptyAt.Value <= now.AddHours(24)) result.RiskLevel = 3;
            result.BeforeReset = result.RiskLevel > 0;
            result.Status = "분석 가능";
            return result;
        }

        /// <summary>
        /// Returns null for a non-positive rate and for results that are not finite, negative, over
        /// 36500 days, or past the largest representable time. Example: 30 remaining at 10 per day
        /// gives now plus 3 days.
        /// </summary>
        private static DateTimeOffset? ExhaustionAt(DateTimeOffset now, double remaining, double perDay)
        {
            if (perDay <= 0) return null;
            double days = remaining / perDay;
            if (double.IsNaN(days) || double.IsInfinity(days) || days < 0 || days > 36500 || days > (DateTimeOffset.MaxValue - now).TotalDays) return null;
            return now.AddDays(days);
        }

        /// <summary>
        /// Updates one row's analysis from a reading: it rebuilds the state when the row's basis
        /// changes, confirms resets, records consumption since the previous reading, and then runs
        /// Analyze to decide on a forecast notice. Must be called under the lock with readings in
        /// increasing time order, as Observe guarantees.
        /// </summary>
        private void ObserveAnalysis(string serviceId, string label, string source, string plan, UsageRow row, DateTimeOffset at, DateTimeOffset now, List<UsageNotice> notices)
        {
            string key = serviceId + "\n" + label, unit;
            double? remaining = AnalysisValue(serviceId, row, out unit);
            double? limit = ValidAmount(row.Limit);
            AnalysisState state;
            bool existed = analyses.TryGetValue(key, out state);
            // A snapshot without a plan inherits the stored plan, so a missing plan field does not
            // wipe the collected data.
            if (plan == null && existed) plan = state.Plan;
            // A changed source, unit, limit, plan or local time zone makes the old days
            // incomparable. The state is replaced with a fresh epoch and start time, which
            // discards its days and buckets.
            if (!existed || state.Source != source || state.Unit != unit || state.Limit != limit || state.Plan != plan || state.TimeZoneId != TimeZoneInfo.Local.Id)
            {
                // The cap blocks only new rows; an existing row being rebuilt is always replaced
                // in place.
                if (!existed && analyses.Count >= MaximumRows) return;
                state = new AnalysisState { ServiceId = serviceId, Label = label, Source = source, Unit = unit, Epoch = Guid.NewGuid().ToString("N"), TimeZoneId = TimeZoneInfo.Local.Id, Plan = plan, Limit = limit, FirstObserved = at };
                analyses[key] = state;
                existed = false;
            }
            // Unlike Observe's check, a reset time that appears or disappears also counts as moved
            // here.
            bool resetMoved = state.ResetAt.HasValue != row.ResetsAt.HasValue || (state.ResetAt.HasValue && row.ResetsAt.HasValue && Math.Abs((state.ResetAt.Value - row.ResetsAt.Value).TotalSeconds) > 60);
            // The comparison must run before LastObserved, Remaining and ResetAt are overwritten
            // below, because it measures against the previous reading. A freshly rebuilt state has
            // no previous reading and records nothing.
            ObserveComparison(state, row, at);
            bool increased = remaining.HasValue && state.Remaining.HasValue && remaining.Value > state.Remaining.Value;
            if (existed && source != "manual" && remaining.HasValue)
            {
                if (increased)
                {
                    // A reset is confirmed only when the remaining amount rose, the reset time
                    // moved, the old reset was eligible and had passed by this reading, and the
                    // new reset still lies ahead. ConfirmedReset stops the same reset from being
                    // announced twice.
                    if (resetMoved && state.ResetAt.HasValue && state.ResetEligible && state.ResetAt.Value <= at && row.ResetsAt.HasValue && row.ResetsAt.Value > now)
                    {
                        if (state.ConfirmedReset != state.ResetAt)
                        {
                            state.ConfirmedReset = state.ResetAt;
                            if (options.ResetEnabled)
                            {
                                notices.Add(new UsageNotice { Kind = "reset-confirmed", ServiceId = serviceId, Label = label, Source = source, CreatedAt = now, ScheduledAt = state.ResetAt, Message = label + "의 초기화 후 새 잔량을 확인했습니다." });
                            }
                        }
                    }
                }
            }
            // A new reset cycle re-arms forecast alerts from scratch.
            if (resetMoved)
            {
                state.ForecastAlerted = false;
                state.ForecastAlertedRisk = 0;
                state.ForecastRecovered = false;
            }
            if (!existed || resetMoved)
            {
                // Eligibility is set only for a new state or a moved reset, so a later reading
                // with the same reset keeps the value set when the reset was first seen.
                state.ResetEligible = row.ResetsAt.HasValue && row.ResetsAt.Value > at && row.ResetsAt.Value > now;
            }
            if (options.HistoryEnabled)
            {
                if (existed && state.IncludePrevious && state.LastObserved.HasValue && state.Remaining.HasValue && remaining.HasValue)
                {
                    DateTimeOffset before = state.LastObserved.Value;
                    double gap = (at - before).TotalHours;
                    bool resetPassed = state.ResetAt.HasValue && state.ResetAt.Value > before && state.ResetAt.Value <= at;
                    // A reset, a moved reset or a rising balance makes the interval meaningless as
                    // consumption. Both ends' local days are marked uncertain and left out of the
                    // forecast.
                    if (resetMoved || resetPassed || increased)
                    {
                        MarkUncertainDay(state, before.ToLocalTime().Date);
                        MarkUncertainDay(state, at.ToLocalTime().Date);
                    }
                    else if (gap > 0 && gap <= 2 && (!row.ResetsAt.HasValue || row.ResetsAt.Value > at))
                    {
                        AddConsumption(state, before, at, state.Remaining.Value - remaining.Value);
                    }
                }
            }
            state.Supported = remaining.HasValue;
            state.LastObserved = at;
            state.Remaining = remaining;
            state.ResetAt = row.ResetsAt;
            // Continuity holds only when this reading has a value and history is on. Otherwise the
            // next reading has nothing to difference against.
            state.IncludePrevious = options.HistoryEnabled && remaining.HasValue;
            state.Days.RemoveAll(day => day.Day < now.ToLocalTime().Date.AddDays(-8) || day.Day > now.ToLocalTime().Date);
            // A refresh is also a forecast evaluation, not only an observation
            // sample. Otherwise a sparse service can remain unevaluated until
            // the next boundary even after all eligibility requirements are
            // already satisfied.
            if (options.HistoryEnabled && remaining.HasValue && remaining.Value > 0)
            {
                // Called with the state already updated to this reading, so the forecast reflects
                // it.
                UsageAnalysis analysis = Analyze(serviceId, label, source, now);
                bool forecastEligible = (analysis.Status == "분석 가능" && analysis.PredictedEmptyAt.HasValue)
                    || analysis.Status == "소비 변화 없음";
                // Once a risky forecast has dropped back to no risk, a later alert may repeat a
                // level that was already announced.
                if (forecastEligible && analysis.RiskLevel == 0 && state.ForecastAlertedRisk > 0)
                {
                    state.ForecastRecovered = true;
                }
                // Forecast notices for a row are at least six hours apart.
                bool forecastDue = !state.ForecastLastAlertAt.HasValue || now - state.ForecastLastAlertAt.Value >= TimeSpan.FromHours(6);
                // A notice needs a higher risk than last announced, or a recovery since then.
                // Example: after a risk 1 notice, risk 2 seven hours later alerts, but a steady
                // risk 1 stays quiet until it first recovers.
                if (forecastEligible && options.ForecastEnabled
                    && analysis.RiskLevel > 0
                    && forecastDue
                    && (analysis.RiskLevel > state.ForecastAlertedRisk || state.ForecastRecovered))
                {
                    state.ForecastAlerted = true;
                    state.ForecastAlertedRisk = analysis.RiskLevel;
                    state.ForecastLastAlertAt = now;
                    state.ForecastRecovered = false;
                    notices.Add(new UsageNotice { Kind = "forecast", ServiceId = serviceId, Label = label, Source = source, CreatedAt = now, ScheduledAt = analysis.PredictedEmptyAt, Message = label + (analysis.RiskLevel == 3 ? " 잔량이 하루 안에 소진될 것으로 예상됩니다." : (analysis.RiskLevel == 2 ? " 잔량이 초기화 전에 소진될 것으로 예상됩니다." : "의 사용 추세에 따라 초기화 전에 잔량이 부족해질 수 있습니다.")) });
                }
            }
        }

        /// <summary>
        /// Builds the observed-history series that is separate from daily analysis. The difference
        /// between two close readings is added to the bucket for the two-hour UTC slot of the
        /// earlier reading. Units are "%p", "USD" for openai and higgsfield-api, and otherwise
        /// "크레딧", the label checked again on load.
        /// </summary>
        private void ObserveComparison(AnalysisState state, UsageRow row, DateTimeOffset at)
        {
            if (!options.HistoryEnabled)
            {
                state.ObservedContinue = false;
                return;
            }
            double? percent = ValidPercent(row.RemainingPercent);
            double? amount = percent ?? ValidAmount(row.Remaining);
            string unit = amount == null ? null : percent != null ? "%p" : (state.ServiceId == "openai" || state.ServiceId == "higgsfield-api" ? "USD" : "크레딧");
            // A change of unit restarts the series, because old and new values cannot be summed.
            if (!state.ObservedSince.HasValue || (unit != null && state.ObservedUnit != null && unit != state.ObservedUnit))
            {
                state.ObservedSince = at;
                state.ObservedContinue = false;
                state.ObservedBuckets.Clear();
            }
            if (unit != null) state.ObservedUnit = unit;
            double gap = state.LastObserved.HasValue ? (at - state.LastObserved.Value).TotalHours : 0;
            // Only consecutive live readings at most 30 minutes apart, with the same reset that
            // has not passed and a non-increasing value, are credited. Example: 40 at 10:50 and 37
            // at 11:10 UTC add 3 to the 10:00–12:00 slot, over 1/3 hour.
            if (state.ObservedContinue && state.Source != "manual" && amount != null && state.ObservedValue != null && gap > 0 && gap <= .5
                && state.ResetAt == row.ResetsAt
                && (!row.ResetsAt.HasValue || row.ResetsAt.Value > at)
                && amount <= state.ObservedValue)
            {
                double delta = state.ObservedValue.Value - amount.Value;
                DateTimeOffset before = state.LastObserved.Value;
                long bucketStart = before.UtcTicks / TimeSpan.FromHours(2).Ticks;
                UsageObservedBucket bucket = state.ObservedBuckets.LastOrDefault();
                if (bucket == null || bucket.Start.UtcTicks / TimeSpan.FromHours(2).Ticks != bucketStart)
                {
                    bucket = new UsageObservedBucket { Start = before, End = at };
                    state.ObservedBuckets.Add(bucket);
                }
                // A delta that would make the total non-finite is dropped, along with its hours.
                if (ValidAmount(bucket.Consumption + delta).HasValue)
                {
                    bucket.Consumption += delta;
                    bucket.Hours += gap;
                    bucket.Intervals++;
                    bucket.End = at;
                    bucket.MaximumGapMinutes = Math.Max(bucket.MaximumGapMinutes, gap * 60);
                }
            }
            state.ObservedValue = amount;
            // Manual readings never chain, so a hand-entered value is never differenced against
            // the next one.
            state.ObservedContinue = amount != null && state.Source != "manual";
        }

        private static UsageObservedBucket CopyObservedBucket(UsageObservedBucket bucket)
        {
            return new UsageObservedBucket { Start = bucket.Start, End = bucket.End, Consumption = bucket.Consumption, Hours = bucket.Hours, MaximumGapMinutes = bucket.MaximumGapMinutes, Intervals = bucket.Intervals };
        }

        /// <summary>
        /// First drops buckets older than 30 days or ending more than a minute ahead. If all rows
        /// together still exceed MaximumObservedBuckets, every row is regrouped into 2-, 4-, 8-,
        /// 12- and then 24-hour UTC slots, stopping once the total fits. A merged group whose sum
        /// is not finite is dropped.
        /// </summary>
        private bool PruneObserved(DateTimeOffset now)
        {
            bool changed = false;
            foreach (AnalysisState state in analyses.Values)
                if (state.ObservedBuckets.RemoveAll(bucket => bucket.Start < now.AddDays(-30) || bucket.End > now.AddMinutes(1)) > 0) changed = true;
            if (analyses.Values.Sum(state => state.ObservedBuckets.Count) <= MaximumObservedBuckets) return changed;
            foreach (int hours in new[] { 2, 4, 8, 12, 24 })
            {
                long scaleTicks = TimeSpan.FromHours(hours).Ticks;
                foreach (AnalysisState state in analyses.Values)
                {
                    var merged = new List<UsageObservedBucket>();
                    foreach (var group in state.ObservedBuckets.GroupBy(bucket => bucket.Start.UtcTicks / scaleTicks))
                    {
                        List<UsageObservedBucket> members = group.OrderBy(bucket => bucket.Start).ToList();
                        double consumption = members.Sum(bucket => bucket.Consumption);
                        if (ValidAmount(consumption).HasValue)
                            merged.Add(new UsageObservedBucket { Start = members[0].Start, End = members.Max(bucket => bucket.End), Consumption = consumption, Hours = members.Sum(bucket => bucket.Hours), Intervals = members.Sum(bucket => bucket.Intervals), MaximumGapMinutes = members.Max(bucket => bucket.MaximumGapMinutes) });
                    }
                    state.ObservedBuckets = merged;
                    changed = true;
                }
                if (analyses.Values.Sum(state => state.ObservedBuckets.Count) <= MaximumObservedBuckets) break;
            }
            return changed;
        }

        internal static bool IsAnalysisCandidate(string serviceId, UsageRow row)
        {
            if (row == null) return false;
            string unit; return AnalysisValue(serviceId, row, out unit) != null;
        }

        internal static bool IsShortAnalysisLimit(string label) { return IsShortLimit(label); }

        /// <summary>
        /// Picks the figure used for forecasting and its unit. openai qualifies only for the row
        /// labelled "설정 예산 잔여" with a positive limit. higgsfield-api uses USD amounts. eleven,
        /// higgsfield and codex credit rows use credit amounts. Everything else falls back to a
        /// valid percentage, or null.
        /// </summary>
        private static double? AnalysisValue(string serviceId, UsageRow row, out string unit)
        {
            unit = null;
            double? remaining = ValidAmount(row.Remaining), percent = ValidPercent(row.RemainingPercent);
            if (serviceId == "openai")
            {
                if (row.Label == "설정 예산 잔여" && ValidAmount(row.Limit).GetValueOrDefault() > 0 && remaining != null)
                {
                    unit = "USD";
                    return remaining;
                }
                return null;
            }
            if (serviceId == "higgsfield-api" && remaining != null)
            {
                unit = "USD";
                return remaining;
            }
            if (serviceId == "eleven" || serviceId == "higgsfield" || (serviceId == "codex" && row.Label != null && row.Label.Contains("크레딧")))
            {
                if (remaining != null)
                {
                    unit = "credits";
                    return remaining;
                }
            }
            if (percent != null)
            {
                unit = "%p";
                return percent;
            }
            return null;
        }

        /// <summary>
        /// A label is short when it mentions a session or names a span under 24 hours, or under
        /// 1440 minutes for minute units. Example: "5h" and "90 min" are short, while "24 hours"
        /// and unmatched labels are not.
        /// </summary>
        private static bool IsShortLimit(string label)
        {
            string value = (label ?? "").ToLowerInvariant();
            if (value.Contains("세션") || value.Contains("session")) return true;
            var match = Regex.Match(value, @"(\d+(?:\.\d+)?)\s*(시간|hours?|h|분|minutes?|min|m)(?:\b|\s|$)");
            double amount;
            if (!match.Success || !Double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out amount)) return false;
            string unit = match.Groups[2].Value;
            return amount < (unit == "분" || unit.StartsWith("m", StringComparison.Ordinal) ? 1440 : 24);
        }

        /// <summary>
        /// Stores only a lowercase SHA-256 hex of the cleaned plan text, enough to detect a plan
        /// change. A blank plan gives null.
        /// </summary>
        private static string AnalysisPlanIdentity(string plan)
        {
            plan = CleanText(plan, 80);
            if (plan == null) return null;
            using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(plan))).Replace("-", "").ToLowerInvariant();
        }

        private static AnalysisDay DayFor(AnalysisState state, DateTime day)
        {
            AnalysisDay result = state.Days.FirstOrDefault(item => item.Day == day);
            if (result == null) { result = new AnalysisDay { Day = day }; state.Days.Add(result); }
            return result;
        }

        private static void MarkUncertainDay(AnalysisState state, DateTime day)
        {
            DayFor(state, day).Uncertain = true;
        }

        /// <summary>
        /// Splits an interval at local midnights and charges each day in proportion to its hours.
        /// Example: 6 consumed from 23:30 to 00:30 adds half an hour and 3 to each day. Each piece
        /// counts as one interval on its day.
        /// </summary>
        private static void AddConsumption(AnalysisState state, DateTimeOffset before, DateTimeOffset after, double consumed)
        {
            double total = (after - before).TotalHours;
            while (before < after)
            {
                DateTime local = before.ToLocalTime().Date.AddDays(1);
                while (TimeZoneInfo.Local.IsInvalidTime(local)) local = local.AddMinutes(1);
                DateTimeOffset next = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(local, TimeZoneInfo.Local), TimeSpan.Zero);
                if (next > after) next = after;
                double hours = (next - before).TotalHours;
                AnalysisDay day = DayFor(state, before.ToLocalTime().Date);
                day.Hours += hours;
                day.Consumed += consumed * hours / total;
                day.Intervals++;
                before = next;
            }
        }

        /// <summary>
        /// Each reset deadline is processed once: passing it sets ResetConsumed even when no notice
        /// is sent. A notice needs reset reminders enabled, an eligible reset and a deadline within
        /// the last 30 days. It is marked late when more than five minutes overdue.
        /// </summary>
        private bool ConsumeDeadline(RowState state, DateTimeOffset now, List<UsageNotice> notices)
        {
            if (!state.ResetAt.HasValue || state.ResetConsumed || state.ResetAt.Value > now) return false;
            state.ResetConsumed = true;
            if (options.ResetEnabled && state.ResetEligible && now - state.ResetAt.Value <= TimeSpan.FromDays(30))
            {
                bool late = now - state.ResetAt.Value > TimeSpan.FromMinutes(5);
                notices.Add(new UsageNotice { Kind = late ? "reset-late" : "reset", ServiceId = state.ServiceId, Label = state.Label, CreatedAt = now, ScheduledAt = state.ResetAt, Source = state.Source, Message = state.Label + "의 예정된 초기화 시각이 지났습니다. 새로고침하여 실제 잔량을 확인하세요." + (state.Source == "manual" ? " 수동 입력한 일정 기준입니다." : "") });
            }
            return true;
        }

        private bool Prune(DateTimeOffset now)
        {
            // Points more than a minute in the future are dropped as well as old ones, which
            // guards against clock changes.
            bool changed = history.RemoveAll(point => point.ObservedAt < now.AddDays(-30) || point.ObservedAt > now.AddMinutes(1)) > 0;
            if (PruneObserved(now)) changed = true;
            foreach (AnalysisState state in analyses.Values)
                if (state.Days.RemoveAll(day => day.Day < now.ToLocalTime().Date.AddDays(-8) || day.Day > now.ToLocalTime().Date) > 0) changed = true;
            foreach (string key in analyses.Where(pair => !pair.Value.LastObserved.HasValue || pair.Value.LastObserved < now.AddDays(-30)).Select(pair => pair.Key).ToList()) { analyses.Remove(key); changed = true; }
            if (recentNotices.RemoveAll(notice => notice.CreatedAt < now.AddDays(-30) || notice.CreatedAt > now.AddMinutes(1)) > 0) changed = true;
            // Older notices are trimmed from the front, in insertion order.
            if (recentNotices.Count > MaximumNotices) { recentNotices.RemoveRange(0, recentNotices.Count - MaximumNotices); changed = true; }
            // Compaction runs when five minutes have passed since the last one or when history is
            // over the cap.
            if (now < nextCompaction && history.Count <= MaximumPoints)
                return changed;
            // The last day keeps its detail: older points are thinned first, at hourly and then
            // coarser slots, and the recent day is thinned only if that is still not enough.
            var recent = history.Where(p => p.ObservedAt >= now.AddDays(-1)).ToList();
            var old = history.Where(p => p.ObservedAt < now.AddDays(-1)).ToList();
            var compacted = Compact(old, 60);
            foreach (int minutes in new[] { 120, 240, 480, 720, 1440 })
            {
                if (compacted.Count + recent.Count <= MaximumPoints) break;
                compacted = Compact(old, minutes);
            }
            foreach (int minutes in new[] { 10, 15, 30, 60, 120, 240, 480, 1440 })
            {
                if (compacted.Count + recent.Count <= MaximumPoints) break;
                recent = Compact(recent, minutes);
            }
            compacted.AddRange(recent);
            compacted.Sort((left, right) => left.ObservedAt.CompareTo(right.ObservedAt));
            // As a last resort, evenly spaced points are picked, always keeping the first and
            // last. Example: 25000 points map index i to i × 24999 / 19999.
            if (compacted.Count > MaximumPoints)
            {
                var bounded = new List<UsageHistoryPoint>(MaximumPoints);
                for (int i = 0; i < MaximumPoints; i++)
                {
                    bounded.Add(compacted[(int)((long)i * (compacted.Count - 1) / (MaximumPoints - 1))]);
                }
                compacted = bounded;
            }
            // The list is replaced only when compaction actually changed it, so a no-op pass does
            // not count as a change.
            if (compacted.Count != history.Count || !Enumerable.SequenceEqual(compacted, history)) { history.Clear(); history.AddRange(compacted); changed = true; }
            nextCompaction = now.AddMinutes(5);
            return changed;
        }

        private bool RememberNotices(List<UsageNotice> notices)
        {
            if (notices.Count == 0) return false;
            recentNotices.AddRange(notices.Select(CopyNotice));
            if (recentNotices.Count > MaximumNotices) recentNotices.RemoveRange(0, recentNotices.Count - MaximumNotices);
            return true;
        }

        /// <summary>
        /// Groups points by service, label and percent-or-amount kind. Within each run of one
        /// source, it keeps the run's first point plus the last point of each time slot. Example
        /// with 60 minutes: 10:05, 10:20 and 10:50 keep 10:05 and a copy of 10:50 marked with
        /// resolution 60.
        /// </summary>
        private static List<UsageHistoryPoint> Compact(List<UsageHistoryPoint> points, int minutes)
        {
            var result = new List<UsageHistoryPoint>();
            foreach (var source in points.GroupBy(p => p.ServiceId + "\n" + p.Label + "\n" + (p.RemainingPercent.HasValue ? "%" : "amount")))
            {
                var segments = new List<List<UsageHistoryPoint>>();
                foreach (var point in source.OrderBy(p => p.ObservedAt))
                {
                    // Never merge across, or mint occurrence identity for, a source
                    // change. Both endpoints are preserved; only genuine buckets from
                    // the same continuous source are thinned.
                    if (segments.Count == 0 || segments[segments.Count - 1][0].Source != point.Source)
                        segments.Add(new List<UsageHistoryPoint>());
                    segments[segments.Count - 1].Add(point);
                }
                foreach (var members in segments)
                {
                    UsageHistoryPoint first = members[0];
                    result.Add(first);
                    foreach (var bucket in members.GroupBy(p => p.ObservedAt.UtcTicks / TimeSpan.FromMinutes(minutes).Ticks))
                    {
                        UsageHistoryPoint representative = bucket.Last();
                        if (!ReferenceEquals(first, representative))
                        {
                            // A point that replaces others, or already stood for a slot, is copied
                            // before its resolution is raised, so shared point objects are never
                            // changed.
                            if (bucket.Count() > 1 || representative.ResolutionMinutes > 0)
                            {
                                representative = CopyPoint(representative);
                                representative.ResolutionMinutes = Math.Max(representative.ResolutionMinutes, minutes);
                            }
                            result.Add(representative);
                        }
                    }
                }
            }
            return result;
        }

        private static void ValidateService(string value)
        {
            if (!ServiceIds.Contains(value, StringComparer.Ordinal)) throw new ArgumentException("알 수 없는 서비스입니다.", "serviceId");
        }
        /// <summary>
        /// Clamps the low threshold to 1–99 and the critical threshold to between 0 and one below
        /// the low threshold. Example: low 20 with critical 30 gives critical 19. Invalid amount
        /// thresholds become null, which turns that alert off.
        /// </summary>
        private static UsageTrackingOptions CopyOptions(UsageTrackingOptions value)
        {
            int threshold = Math.Max(1, Math.Min(99, value.LowThresholdPercent));
            return new UsageTrackingOptions {
                LowEnabled = value.LowEnabled,
                ResetEnabled = value.ResetEnabled,
                HistoryEnabled = value.HistoryEnabled,
                ForecastEnabled = value.ForecastEnabled,
                LowThresholdPercent = threshold,
                CriticalThresholdPercent = Math.Max(0, Math.Min(threshold - 1, value.CriticalThresholdPercent)),
                HiggsfieldCreditsThreshold = ValidAmount(value.HiggsfieldCreditsThreshold),
                HiggsfieldApiUsdThreshold = ValidAmount(value.HiggsfieldApiUsdThreshold)
            };
        }
        private static UsageHistoryPoint CopyPoint(UsageHistoryPoint value)
        {
            return new UsageHistoryPoint
            {
                ServiceId = value.ServiceId,
                Label = value.Label,
                Source = value.Source,
                ObservedAt = value.ObservedAt,
                RemainingPercent = value.RemainingPercent,
                Remaining = value.Remaining,
                Limit = value.Limit,
                ResetsAt = value.ResetsAt,
                DisplayValue = value.DisplayValue,
                ResolutionMinutes = value.ResolutionMinutes
            };
        }

        private static UsageNotice CopyNotice(UsageNotice value)
        {
            return new UsageNotice { Kind = value.Kind, ServiceId = value.ServiceId, Label = value.Label, Message = value.Message, CreatedAt = value.CreatedAt, ScheduledAt = value.ScheduledAt, Source = value.Source };
        }

        /// <summary>
        /// Removes control characters, keeps at most maximum characters and then trims, so the
        /// result can be shorter than maximum. Blank input gives null.
        /// </summary>
        private static string CleanText(string value, int maximum)
        {
            if (String.IsNullOrWhiteSpace(value)) return null;
            string clean = new string(value.Where(c => !Char.IsControl(c)).Take(maximum).ToArray()).Trim();
            return clean.Length == 0 ? null : clean;
        }

        /// <summary>
        /// Zero is a valid amount; null, NaN, infinities and negatives are not.
        /// </summary>
        private static double? ValidAmount(double? value)
        {
            if (!value.HasValue || Double.IsNaN(value.Value) || Double.IsInfinity(value.Value) || value.Value < 0) return null;
            return value;
        }

        /// <summary>
        /// Accepts only 0 through 100.
        /// </summary>
        private static double? ValidPercent(double? value)
        {
            double? amount = ValidAmount(value);
            return amount == null || value.Value > 100 ? null : value;
        }
        private static string Stamp(DateTimeOffset? value)
        {
            if (!value.HasValue) return null;
            // The round-trip "o" format is exact, locale independent and DST
            // distinguishable when the local wall-clock time repeats in autumn.
            return value.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts only the round-trip format that Stamp writes; any other text, or null, becomes
        /// null.
        /// </summary>
        private static DateTimeOffset? ReadStamp(string value)
        {
            DateTimeOffset parsed;
            if (!DateTimeOffset.TryParseExact(value, "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) return null;
            return parsed;
        }

        /// <summary>
        /// The synchronous path writes before returning. On failure, memory is restored from
        /// committed, the last state known to be on disk, and the exception reaches the caller. The
        /// background path only records a new revision and makes sure a writer is running.
        /// </summary>
        private void Save()
        {
            if (memoryOnly) return;
            if (backgroundPersistence)
            {
                revision++;
                StartWriter();
                return;
            }
            JournalBackup backup = Capture();
            try { SaveCore(backup); committed = Capture(); } catch { Restore(committed); throw; }
        }

        /// <summary>
        /// Only one writer runs at a time. Each pass waits 250 ms to merge bursts of saves,
        /// captures a snapshot under the lock, and writes outside it. After a failure the writer
        /// stops; the next Save or FlushAsync starts a new one because revision is still ahead.
        /// </summary>
        private void StartWriter()
        {
            if (writerRunning || revision <= savedRevision) return;
            writerRunning = true;
            writerTask = Task.Run(async delegate
            {
                for (;;)
                {
                    await Task.Delay(250).ConfigureAwait(false);
                    JournalBackup snapshot;
                    long savingRevision;
                    lock (gate) { snapshot = Capture(); savingRevision = revision; }
                    try { SaveCore(snapshot); }
                    catch
                    {
                        lock (gate)
                        {
                            persistenceError = "사용 이력을 저장하지 못했습니다. 기존 파일과 이번 실행의 기록을 보관하고 다음 저장에서 재시도합니다. 저장 공간과 폴더 권한을 확인해 주세요.";
                            writerRunning = false;
                        }
                        RaisePersistenceChanged();
                        return;
                    }
                    bool more;
                    lock (gate)
                    {
                        committed = snapshot;
                        savedRevision = savingRevision;
                        persistenceError = null;
                        // Revisions recorded during the write keep the loop going. The writer
                        // stops only once it has caught up.
                        more = savedRevision < revision;
                        if (!more) writerRunning = false;
                    }
                    RaisePersistenceChanged();
                    if (!more) return;
                }
            });
        }

        private void RaisePersistenceChanged()
        {
            EventHandler handlers = PersistenceChanged;
            if (handlers != null) { try { handlers(this, EventArgs.Empty); } catch { } }
        }

        /// <summary>
        /// Completes once every recorded revision is on disk, starting a writer when needed. Throws
        /// IOException with the stored message if a write failed. Returns at once when not in
        /// background mode.
        /// </summary>
        public async Task FlushAsync()
        {
            if (memoryOnly || !backgroundPersistence) return;
            for (;;)
            {
                Task pending;
                lock (gate)
                {
                    if (savedRevision >= revision) return;
                    StartWriter();
                    pending = writerTask;
                }
                await pending.ConfigureAwait(false);
                lock (gate)
                {
                    if (!String.IsNullOrEmpty(persistenceError)) throw new IOException(persistenceError);
                    if (savedRevision >= revision) return;
                }
            }
        }

        /// <summary>
        /// Writes the current state to another file using the same temporary-file procedure. It
        /// does not change committed or revision, and it refuses the journal's own path, compared
        /// without regard to case.
        /// </summary>
        public void WriteRecoveryBackup(string destination)
        {
            if (String.IsNullOrWhiteSpace(destination)) throw new ArgumentException("백업 위치를 선택해 주세요.", "destination");
            destination = Path.GetFullPath(destination);
            if (!String.IsNullOrEmpty(path) && String.Equals(destination, path, StringComparison.OrdinalIgnoreCase))
                throw new IOException("기존 이력 파일과 다른 위치를 선택해 주세요.");
            JournalBackup snapshot;
            lock (gate) snapshot = Capture();
            SaveCore(snapshot, destination);
        }

        /// <summary>
        /// Called under the lock. Everything is copied except the history point objects, which are
        /// shared because Compact replaces rather than edits them.
        /// </summary>
        private JournalBackup Capture()
        {
            return new JournalBackup {
                Options = CopyOptions(options),
                History = history.ToList(),
                Notices = recentNotices.Select(CopyNotice).ToList(),
                States = states.ToDictionary(pair => pair.Key, pair => CopyState(pair.Value), StringComparer.Ordinal),
                AnalysisOwner = analysisOwner,
                Analyses = analyses.ToDictionary(pair => pair.Key, pair => CopyAnalysisState(pair.Value), StringComparer.Ordinal)
            };
        }

        private void Restore(JournalBackup backup)
        {
            options = CopyOptions(backup.Options);
            history.Clear(); history.AddRange(backup.History);
            recentNotices.Clear(); recentNotices.AddRange(backup.Notices.Select(CopyNotice));
            states.Clear(); foreach (var pair in backup.States) states.Add(pair.Key, CopyState(pair.Value));
            analyses.Clear(); analysisOwner = backup.AnalysisOwner; foreach (var pair in backup.Analyses) analyses.Add(pair.Key, CopyAnalysisState(pair.Value));
        }

        private static RowState CopyState(RowState state)
        {
            return new RowState
            {
                ServiceId = state.ServiceId,
                Label = state.Label,
                Source = state.Source,
                LastObserved = state.LastObserved,
                LastSample = state.LastSample,
                ResetAt = state.ResetAt,
                LowAlerted = state.LowAlerted,
                CriticalAlerted = state.CriticalAlerted,
                EmptyAlerted = state.EmptyAlerted,
                ResetEligible = state.ResetEligible,
                ResetConsumed = state.ResetConsumed
            };
        }

        private void SaveCore(JournalBackup snapshot)
        {
            SaveCore(snapshot, path);
        }

        /// <summary>
        /// Serializes the snapshot, refuses output over 16 MiB, and writes it to a uniquely named
        /// temporary file in the target directory, flushed through to disk. It then swaps the file
        /// into place, so the target is either the old or the new document.
        /// </summary>
        private void SaveCore(JournalBackup snapshot, string destination)
        {
            var document = new JournalDocument
            {
                Version = 1,
                Options = CopyOptions(snapshot.Options),
                Points = snapshot.History.Select(point => new PointDocument
                {
                    ServiceId = point.ServiceId,
                    Label = point.Label,
                    Source = point.Source,
                    DisplayValue = point.DisplayValue,
                    ObservedAt = Stamp(point.ObservedAt),
                    RemainingPercent = point.RemainingPercent,
                    Remaining = point.Remaining,
                    Limit = point.Limit,
                    ResetsAt = Stamp(point.ResetsAt),
                    ResolutionMinutes = point.ResolutionMinutes
                }).ToList(),
                States = snapshot.States.Values.Select(state => new StateDocument
                {
                    ServiceId = state.ServiceId,
                    Label = state.Label,
                    Source = state.Source,
                    LastObserved = Stamp(state.LastObserved),
                    LastSample = Stamp(state.LastSample),
                    ResetAt = Stamp(state.ResetAt),
                    LowAlerted = state.LowAlerted,
                    CriticalAlerted = state.CriticalAlerted,
                    EmptyAlerted = state.EmptyAlerted,
                    ResetEligible = state.ResetEligible,
                    ResetConsumed = state.ResetConsumed
                }).ToList(),
                AnalysisOwner = snapshot.AnalysisOwner,
                Analyses = snapshot.Analyses.Values.Select(AnalysisDocument).ToList(),
                Notices = snapshot.Notices.Select(notice => new NoticeDocument
                {
                    Kind = notice.Kind,
                    ServiceId = notice.ServiceId,
                    Label = notice.Label,
                    Message = notice.Message,
                    CreatedAt = Stamp(notice.CreatedAt),
                    ScheduledAt = Stamp(notice.ScheduledAt)
                }).ToList()
            };
            string json = new JavaScriptSerializer { MaxJsonLength = MaximumBytes, RecursionLimit = 32 }.Serialize(document);
            byte[] bytes = new UTF8Encoding(false).GetBytes(json);
            if (bytes.Length > MaximumBytes) throw new IOException("사용 이력 파일의 크기 제한을 초과했습니다.");
            string directory = Path.GetDirectoryName(destination);
            Directory.CreateDirectory(directory);
            string temp = Path.Combine(directory, ".usage-journal." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        // An existing target is replaced and a new one is moved into place. Only
                        // the three listed low-word error codes are retried, and only while the
                        // temporary file still exists. There are up to five attempts, with waits
                        // of 50, 100, 150 and 200 ms.
                        if (File.Exists(destination)) File.Replace(temp, destination, null);
                        else File.Move(temp, destination);
                        break;
                    }
                    catch (IOException error)
                    {
                        int code = error.HResult & 0xffff;
                        if (attempt >= 4 || (code != 32 && code != 33 && code != 1175 || !File.Exists(temp))) throw;
                        Thread.Sleep(50 * (attempt + 1));
                    }
                }
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// A missing file or directory, an oversized file, unparsable JSON or an unknown version
        /// all leave the journal empty without error. Other read errors propagate out of the
        /// constructor. Every record is revalidated; invalid ones are skipped one by one.
        /// </summary>
        private void Load()
        {
            string json;
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (stream.Length > MaximumBytes) return;
                    using (var reader = new StreamReader(stream, Encoding.UTF8, true)) json = reader.ReadToEnd();
                }
            }
            catch (FileNotFoundException) { return; }
            catch (DirectoryNotFoundException) { return; }
            JournalDocument document;
            try { document = new JavaScriptSerializer { MaxJsonLength = MaximumBytes, RecursionLimit = 32 }.Deserialize<JournalDocument>(json); }
            catch (ArgumentException) { return; }
            catch (InvalidOperationException) { return; }
            if (document == null || document.Version != 1) return;
            if (document.Options != null) options = CopyOptions(document.Options);
            // Up to 40000 points are read, and the Prune call at the end trims them to the normal
            // limits.
            foreach (PointDocument entry in (document.Points ?? new List<PointDocument>()).Take(40000))
            {
                if (entry == null || !ServiceIds.Contains(entry.ServiceId) || !ValidSource(entry.Source)) continue;
                DateTimeOffset? observed = ReadStamp(entry.ObservedAt);
                string label = CleanText(entry.Label, 120);
                if (!observed.HasValue || label == null) continue;
                history.Add(new UsageHistoryPoint
                {
                    ServiceId = entry.ServiceId,
                    Label = label,
                    Source = entry.Source,
                    ObservedAt = observed.Value,
                    RemainingPercent = ValidPercent(entry.RemainingPercent),
                    Remaining = ValidAmount(entry.Remaining),
                    Limit = ValidAmount(entry.Limit),
                    ResetsAt = ReadStamp(entry.ResetsAt),
                    DisplayValue = CleanText(entry.DisplayValue, 80),
                    ResolutionMinutes = Math.Max(0, Math.Min(1440, entry.ResolutionMinutes))
                });
            }
            foreach (StateDocument entry in (document.States ?? new List<StateDocument>()).Take(MaximumRows))
            {
                if (entry == null || !ServiceIds.Contains(entry.ServiceId) || !ValidSource(entry.Source)) continue;
                string label = CleanText(entry.Label, 120);
                DateTimeOffset? observed = ReadStamp(entry.LastObserved), reset = ReadStamp(entry.ResetAt);
                // States with a last observation more than a minute in the future are dropped,
                // since they would block every later snapshot for that service.
                if (label == null || !observed.HasValue || observed.Value > DateTimeOffset.UtcNow.AddMinutes(1)) continue;
                states[entry.ServiceId + "\n" + label] = new RowState
                {
                    ServiceId = entry.ServiceId,
                    Label = label,
                    Source = entry.Source,
                    LastObserved = observed,
                    LastSample = ReadStamp(entry.LastSample),
                    ResetAt = reset,
                    LowAlerted = entry.LowAlerted,
                    CriticalAlerted = entry.CriticalAlerted,
                    EmptyAlerted = entry.EmptyAlerted,
                    ResetConsumed = entry.ResetConsumed,
                    // A missing reset time, or one not after the last observation,
                    // cannot prove a reset still lies ahead.
                    ResetEligible = entry.ResetEligible && reset.HasValue && observed.Value < reset.Value
                };
            }
            foreach (NoticeDocument entry in (document.Notices ?? new List<NoticeDocument>()).Take(MaximumNotices))
            {
                if (entry == null || !ServiceIds.Contains(entry.ServiceId)) continue;
                // Only known notice kinds are restored. The message is cleaned to 400 characters
                // and must be non-blank.
                if (new[] { "low", "critical", "empty", "reset", "reset-late", "reset-confirmed", "forecast" }.Contains(entry.Kind))
                {
                    DateTimeOffset? created = ReadStamp(entry.CreatedAt);
                    string label = CleanText(entry.Label, 120), message = CleanText(entry.Message, 400);
                    if (!created.HasValue || label == null || message == null) continue;
                    recentNotices.Add(new UsageNotice { Kind = entry.Kind, ServiceId = entry.ServiceId, Label = label, Message = message, CreatedAt = created.Value, ScheduledAt = ReadStamp(entry.ScheduledAt) });
                }
            }
            analysisOwner = document.AnalysisOwner != null && document.AnalysisOwner.Length == 64 && document.AnalysisOwner.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')) ? document.AnalysisOwner : null;
            foreach (AnalysisStateDocument entry in (document.Analyses ?? new List<AnalysisStateDocument>()).Take(MaximumRows))
            {
                AnalysisState restored = RestoreAnalysisDocument(entry, DateTimeOffset.UtcNow);
                if (restored != null) analyses[restored.ServiceId + "\n" + restored.Label] = restored;
            }
            Prune(DateTimeOffset.UtcNow);
        }

        private static bool ValidSource(string value)
        {
            return UsageSourceIdentity.IsValid(value);
        }

        private static AnalysisState CopyAnalysisState(AnalysisState state)
        {
            return new AnalysisState
            {
                ServiceId = state.ServiceId,
                Label = state.Label,
                Source = state.Source,
                Unit = state.Unit,
                Epoch = state.Epoch,
                TimeZoneId = state.TimeZoneId,
                Plan = state.Plan,
                FirstObserved = state.FirstObserved,
                LastObserved = state.LastObserved,
                ResetAt = state.ResetAt,
                ConfirmedReset = state.ConfirmedReset,
                Remaining = state.Remaining,
                Limit = state.Limit,
                Supported = state.Supported,
                IncludePrevious = state.IncludePrevious,
                ForecastAlerted = state.ForecastAlerted,
                ResetEligible = state.ResetEligible,
                ForecastLastAlertAt = state.ForecastLastAlertAt,
                ForecastAlertedRisk = state.ForecastAlertedRisk,
                ForecastRecovered = state.ForecastRecovered,
                ObservedSince = state.ObservedSince,
                ObservedUnit = state.ObservedUnit,
                ObservedValue = state.ObservedValue,
                ObservedContinue = state.ObservedContinue,
                ObservedBuckets = state.ObservedBuckets.Select(CopyObservedBucket).ToList(),
                Days = state.Days.Select(day => new AnalysisDay { Day = day.Day, Consumed = day.Consumed, Hours = day.Hours, Intervals = day.Intervals, Uncertain = day.Uncertain }).ToList()
            };
        }

        /// <summary>
        /// Always written with ForecastPolicyVersion 2. ObservedValue and ObservedContinue are not
        /// written, so a restored row starts a new observed segment.
        /// </summary>
        private static AnalysisStateDocument AnalysisDocument(AnalysisState state)
        {
            return new AnalysisStateDocument
            {
                ServiceId = state.ServiceId,
                Label = state.Label,
                Source = state.Source,
                Unit = state.Unit,
                Epoch = state.Epoch,
                TimeZoneId = state.TimeZoneId,
                Plan = state.Plan,
                FirstObserved = Stamp(state.FirstObserved),
                LastObserved = Stamp(state.LastObserved),
                ResetAt = Stamp(state.ResetAt),
                ConfirmedReset = Stamp(state.ConfirmedReset),
                Remaining = state.Remaining,
                Limit = state.Limit,
                Supported = state.Supported,
                IncludePrevious = state.IncludePrevious,
                ForecastAlerted = state.ForecastAlerted,
                ResetEligible = state.ResetEligible,
                ForecastPolicyVersion = 2,
                ForecastLastAlertAt = Stamp(state.ForecastLastAlertAt),
                ForecastAlertedRisk = state.ForecastAlertedRisk,
                ForecastRecovered = state.ForecastRecovered,
                ObservedSince = Stamp(state.ObservedSince),
                ObservedUnit = state.ObservedUnit,
                ObservedBuckets = state.ObservedBuckets.Select(bucket => new ObservedBucketDocument { s = bucket.Start.UtcTicks, e = bucket.End.UtcTicks, c = bucket.Consumption, h = bucket.Hours, g = bucket.MaximumGapMinutes, n = bucket.Intervals }).ToList(),
                Days = state.Days.Select(day => new AnalysisDayDocument { Day = day.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Consumed = day.Consumed, Hours = day.Hours, Intervals = day.Intervals, Uncertain = day.Uncertain }).ToList()
            };
        }

        /// <summary>
        /// Returns null for an unknown service or source, a blank label or time zone, a malformed
        /// epoch, missing or inverted first and last times, a last time over a minute ahead or
        /// older than 30 days, or an unknown unit. Otherwise the nested data is filtered record by
        /// record.
        /// </summary>
        private static AnalysisState RestoreAnalysisDocument(AnalysisStateDocument entry, DateTimeOffset now)
        {
            if (entry == null || !ServiceIds.Contains(entry.ServiceId) || !ValidSource(entry.Source)) return null;
            string label = CleanText(entry.Label, 120), timeZoneId = CleanText(entry.TimeZoneId, 256);
            DateTimeOffset? first = ReadStamp(entry.FirstObserved), last = ReadStamp(entry.LastObserved);
            Guid ignored; if (label == null || timeZoneId == null || !Guid.TryParseExact(entry.Epoch, "N", out ignored) || !first.HasValue || !last.HasValue || first > last || last > now.AddMinutes(1) || last < now.AddDays(-30) || (entry.Unit != null && entry.Unit != "%p" && entry.Unit != "credits" && entry.Unit != "USD")) return null;
            var state = new AnalysisState
            {
                ServiceId = entry.ServiceId,
                Label = label,
                Source = entry.Source,
                Unit = entry.Unit,
                Epoch = entry.Epoch,
                TimeZoneId = timeZoneId,
                Plan = CleanText(entry.Plan, 80),
                FirstObserved = first,
                LastObserved = last,
                ResetAt = ReadStamp(entry.ResetAt),
                ConfirmedReset = ReadStamp(entry.ConfirmedReset),
                Remaining = ValidAmount(entry.Remaining),
                Limit = ValidAmount(entry.Limit),
                Supported = entry.Supported && ValidAmount(entry.Remaining) != null,
                IncludePrevious = entry.IncludePrevious && ValidAmount(entry.Remaining) != null,
                ForecastAlerted = entry.ForecastAlerted,
                ResetEligible = entry.ResetEligible,
            };
            // Files with an older forecast policy and an alert are treated as alerted at top risk
            // at the last observation time. No forecast notice follows until the risk first
            // recovers.
            bool upgradedForecastPolicy = entry.ForecastPolicyVersion < 2 && entry.ForecastAlerted;
            state.ForecastAlertedRisk = upgradedForecastPolicy ? 3 : Math.Max(0, Math.Min(3, entry.ForecastAlertedRisk));
            DateTimeOffset? restoredAlert = upgradedForecastPolicy ? last : ReadStamp(entry.ForecastLastAlertAt);
            // A stored alert time must lie between the first observation and a minute after now.
            // Otherwise it falls back to the last observation when an alert is active, or to null.
            state.ForecastLastAlertAt = restoredAlert.HasValue && restoredAlert >= first && restoredAlert <= now.AddMinutes(1) ? restoredAlert : (state.ForecastAlertedRisk > 0 ? last : null);
            state.ForecastRecovered = !upgradedForecastPolicy && entry.ForecastRecovered && state.ForecastAlertedRisk > 0;
            var days = new HashSet<DateTime>();
            // At most ten day records are read, each unique, within the last eight local days up
            // to today, with 0–26 hours, non-negative consumption and a bounded interval count.
            foreach (AnalysisDayDocument day in (entry.Days ?? new List<AnalysisDayDocument>()).Take(10))
            {
                DateTime parsed;
                if (day == null || !DateTime.TryParseExact(day.Day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) || parsed < now.ToLocalTime().Date.AddDays(-8) || parsed > now.ToLocalTime().Date || !days.Add(parsed) || ValidAmount(day.Hours) == null || day.Hours > 26 || ValidAmount(day.Consumed) == null || day.Intervals < 0 || day.Intervals > 1000000) continue;
                state.Days.Add(new AnalysisDay { Day = parsed, Consumed = day.Consumed, Hours = day.Hours, Intervals = day.Intervals, Uncertain = day.Uncertain });
            }
            DateTimeOffset? observedSince = ReadStamp(entry.ObservedSince);
            if (observedSince.HasValue && observedSince >= first && observedSince <= last && (entry.ObservedUnit == null || entry.ObservedUnit == "%p" || entry.ObservedUnit == "크레딧" || entry.ObservedUnit == "USD"))
            {
                state.ObservedSince = observedSince;
                state.ObservedUnit = entry.ObservedUnit;
                state.ObservedContinue = false;
                long previousEnd = 0;
                // Buckets are sorted by start so that overlaps can be rejected against the
                // previous accepted end.
                foreach (ObservedBucketDocument bucket in (entry.ObservedBuckets ?? new List<ObservedBucketDocument>()).Take(746).OrderBy(bucket => bucket == null ? 0 : bucket.s))
                {
                    // Each bucket must start no earlier than ObservedSince and 30 days ago, and
                    // must not overlap its predecessor. It must end after it starts, by no more
                    // than 27 hours, and no later than the last reading or now. Hours may not
                    // exceed the span (3.6e10 ticks per hour). The maximum gap must be above 0 and
                    // at most 30 minutes, and hours × 60 may not exceed gap × intervals.
                    if (bucket == null || bucket.s < observedSince.Value.UtcTicks || bucket.s < now.AddDays(-30).UtcTicks || bucket.s < previousEnd || bucket.e <= bucket.s || bucket.e > last.Value.UtcTicks || bucket.e > now.UtcTicks || bucket.e - bucket.s > TimeSpan.FromHours(27).Ticks || bucket.n < 1 || bucket.n > 1000000 || ValidAmount(bucket.c) == null || ValidAmount(bucket.h) == null || bucket.h <= 0 || bucket.h > (bucket.e - bucket.s) / 3.6e10 + .000001 || ValidAmount(bucket.g) == null || bucket.g <= 0 || bucket.g > 30 || bucket.h * 60 > bucket.g * bucket.n + .000001) continue;
                    state.ObservedBuckets.Add(new UsageObservedBucket { Start = new DateTimeOffset(bucket.s, TimeSpan.Zero), End = new DateTimeOffset(bucket.e, TimeSpan.Zero), Consumption = bucket.c, Hours = bucket.h, MaximumGapMinutes = bucket.g, Intervals = bucket.n });
                    previousEnd = bucket.e;
                }
            }
            return state;
        }
    }
}
