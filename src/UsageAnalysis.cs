/*
 * Turns a provider view into a short label, a message and warning and stale flags for display,
 * checks the string identifiers that name where usage data came from, and declares plain data
 * holders for options, history, notices and analysis results. Describe tests conditions in a fixed
 * order and returns on the first match: error, first read pending, manual source, Claude Code
 * receipt, elapsed reset, stale observation, then normal data. Most of its results pass through
 * WithRestrictions, which adds any restriction note found in the snapshot. Source identifiers are
 * either fixed words or a prefix followed by 64 lowercase hex characters, the length of a SHA-256
 * digest written as hex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace UsageWidget
{
    /// <summary>
    /// Mutable result filled in by Describe; Warning and Stale start false, so paths that never set
    /// them report a neutral state.
    /// </summary>
    internal sealed class UsagePresentationState
    {
        internal string Label;
        internal string Message;
        internal bool Warning;
        internal bool Stale;
        internal DateTimeOffset? ObservedAt;
    }

    internal static class UsagePresentation
    {
        /// <summary>
        /// Returns true only while a refresh runs and either it is not a background refresh or no
        /// non-null row exists; for example, a background poll over a snapshot holding one row
        /// returns false so the shown values stay.
        /// </summary>
        internal static bool ShowBusy(ProviderView view)
        {
            if (view == null || !view.Busy) return false;
            // An automatic poll may continue while already-received data is shown.
            // It is not the waiting state, which exists only before first data.
            return !view.BackgroundRefresh ||
                   view.Snapshot == null ||
                   view.Snapshot.Rows == null ||
                   !view.Snapshot.Rows.Any(row => row != null);
        }

        /// <summary>
        /// Unlike ShowBusy, this reads view members without a null check, so view must not be null;
        /// the initial label and message cover a view with no snapshot that is neither busy nor
        /// awaiting its first read.
        /// </summary>
        internal static UsagePresentationState Describe(ProviderView view, DateTimeOffset now)
        {
            string source = UsageFreshness.Source(view);
            var state = new UsagePresentationState
            {
                Label = "연결 전",
                Message = "아직 확인된 사용량이 없습니다." ,
                ObservedAt = UsageFreshness.ObservedAt(view)
            };
            // An error outranks every other state; Stale is set only when an earlier snapshot
            // exists to fall back on.
            if (!string.IsNullOrEmpty(view.Error))
            {
                state.Label = view.Snapshot == null ? "연결 확인" : "이전 값";
                state.Message = view.Issue != null && !string.IsNullOrEmpty(view.Issue.Message)
                    ? view.Issue.Message : view.Error;
                state.Warning = true;
                state.Stale = view.Snapshot != null;
                return state;
            }
            if (view.Snapshot == null && (view.Busy || view.AwaitingInitialRead))
            {
                state.Label = view.Busy ? "갱신 중" : "조회 대기";
                state.Message = view.Busy
                    ? "사용량을 조회하고 있습니다." : "첫 사용량 조회를 기다리고 있습니다.";
                return state;
            }
            // Null rows are ignored, so a snapshot whose rows are all null counts as having no
            // data in every later branch.
            bool hasData = view.Snapshot != null && view.Snapshot.Rows != null &&
                           view.Snapshot.Rows.Any(row => row != null);
            // A reset counts as elapsed when any row's reset time is at or before now, so a reset
            // time exactly equal to now already counts.
            bool resetElapsed = hasData && view.Snapshot.Rows.Any(row =>
                row != null && row.ResetsAt.HasValue && row.ResetsAt.Value <= now);
            // For the claude provider on the cli source, a ResetWaiting receipt forces the
            // elapsed-reset path even when no row's reset time has passed.
            if (view.Id == "claude" && source == "cli" &&
                view.ReceiptState == ProviderReceiptState.ResetWaiting)
            {
                resetElapsed = true;
            }
            // note is never null, so WithRestrictions can call Contains on it directly.
            string note = view.Snapshot == null ? "" : view.Snapshot.Note ?? "";
            // Manual entries get no automatic refresh, so an elapsed reset time is their only
            // warning, and they return without the restriction note.
            if (source == "manual")
            {
                state.Label = resetElapsed ? "수동 · 기한 경과" : hasData ? "수동" : "수동 확인";
                state.Message = resetElapsed
                    ? "수동으로 기록한 초기화 예정 시각이 지났습니다. 사용량을 확인하고 다시 기록하세요."
                    : "수동 기록 · 자동 갱신 안 됨";
                state.Warning = state.Stale = resetElapsed;
                return state;
            }
            // Claude Code data follows the receipt state in this order: quota unavailable, then
            // waiting or no data, then reset-waiting or stale.
            if (view.Id == "claude" && UsageFreshness.IsCode(view))
            {
                if (view.ReceiptState == ProviderReceiptState.QuotaUnavailable)
                {
                    state.Label = "수신됨 · 한도 미제공";
                    state.Message = string.IsNullOrEmpty(view.ReceiptMessage)
                        ? "Claude Code 데이터는 도착했지만 구독 한도는 없습니다. 연결 · 설정에서 지원 범위와 수동 기록을 확인하세요."
                        : view.ReceiptMessage;
                    state.Warning = true;
                    return WithRestrictions(state, note);
                }
                if (view.ReceiptState == ProviderReceiptState.Waiting || !hasData)
                {
                    state.Label = "연결 대기";
                    state.Message = string.IsNullOrEmpty(view.ReceiptMessage)
                        ? "Claude Code를 연결하거나 사용량을 수동 기록하세요."
                        : view.ReceiptMessage;
                    state.Warning = true;
                    return WithRestrictions(state, note);
                }
                // A row whose label contains the waiting marker text also counts as waiting, even
                // when the receipt state and reset times do not say so.
                bool waiting = view.ReceiptState == ProviderReceiptState.ResetWaiting ||
                    resetElapsed ||
                    view.Snapshot.Rows.Any(row => row != null && (row.Label ?? "").Contains("수신 대기"));
                // A reset wait takes the label over staleness, but both set Warning and Stale.
                bool stale = UsageFreshness.IsObservationStale(view, now);
                state.Label = waiting ? "초기화 후 수신 대기"
                    : stale ? "이전 수신" : "CODE 연결";
                state.Message = waiting || stale
                    ? "Claude Code에서 새 응답 후 갱신됩니다." : "";
                state.Warning = state.Stale = waiting || stale;
                return WithRestrictions(state, note);
            }
            if (resetElapsed)
            {
                state.Label = "초기화 확인 필요";
                state.Message = "초기화 예정 시각이 지났습니다. 새로고침하여 실제 잔량을 확인하세요.";
                state.Warning = state.Stale = true;
                return WithRestrictions(state, note);
            }
            // This runs only after the elapsed-reset check, so a passed reset time takes priority
            // over plain age.
            if (hasData && UsageFreshness.IsObservationStale(view, now))
            {
                state.Label = "이전 값";
                state.Message = "최근 조회값이 아닙니다. 새로고침하여 실제 잔량을 확인하세요.";
                state.Warning = state.Stale = true;
                return WithRestrictions(state, note);
            }
            // With fresh data the plan name is shown, or a generic connected label when Plan is
            // null, unless ShowBusy reports a visible refresh.
            if (hasData)
            {
                state.Label = ShowBusy(view) ? "갱신 중" : view.Snapshot.Plan ?? "연결됨";
                state.Message = "";
            }
            return WithRestrictions(state, note);
        }

        /// <summary>
        /// Acts only when the note mentions a usage restriction or a reached spending limit. The
        /// label changes only if no warning was set earlier, so error, stale or reset labels are
        /// kept. An empty message becomes the note alone; otherwise the note follows the message
        /// after a newline.
        /// </summary>
        private static UsagePresentationState WithRestrictions(
            UsagePresentationState state, string note)
        {
            if (note.Contains("이용 제한") || note.Contains("지출 한도 도달"))
            {
                if (!state.Warning) state.Label = "이용 제한";
                state.Message = string.IsNullOrEmpty(state.Message)
                    ? note : state.Message + "\n" + note;
                state.Warning = true;
            }
            return state;
        }
    }

    internal static class UsageSourceIdentity
    {
        /// <summary>
        /// An empty distribution returns kind unchanged. Otherwise the name is hashed with SHA-256
        /// and appended as 64 lowercase hex characters, so the identifier has a fixed length and
        /// holds no raw name. Names over 256 characters, or with surrounding whitespace or control
        /// characters, throw before hashing.
        /// </summary>
        internal static string ForWsl(string kind, string distribution)
        {
            if (kind != "api" && kind != "code") throw new ArgumentException(
                "Unknown usage source.", "kind");
            if (string.IsNullOrEmpty(distribution)) return kind;
            if (distribution.Length > 256 || distribution != distribution.Trim() ||
                distribution.Any(char.IsControl))
            {
                throw new ArgumentException("Invalid WSL distribution.", "distribution");
            }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(distribution));
                return kind + ":wsl:" + BitConverter.ToString(digest)
                    .Replace("-", "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// Accepts only the two WSL prefixes followed by exactly 64 lowercase hex digits, the form
        /// ForWsl produces; uppercase hex fails.
        /// </summary>
        internal static bool IsWsl(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            string prefix = value.StartsWith("api:wsl:", StringComparison.Ordinal)
                ? "api:wsl:"
                : value.StartsWith("code:wsl:", StringComparison.Ordinal) ? "code:wsl:" : null;
            return prefix != null && value.Length == prefix.Length + 64 &&
                   value.Skip(prefix.Length).All(c => ('0' <= c && c <= '9') ||
                                                       ('a' <= c && c <= 'f'));
        }
        /// <summary>
        /// The fixed words are compared exactly, so any difference in case or surrounding
        /// whitespace makes a value invalid.
        /// </summary>
        internal static bool IsValid(string value)
        {
            return value == "api" || value == "code" || value == "cli" || value == "manual" ||
                   IsWsl(value) || IsWindowsConfig(value);
        }
        /// <summary>
        /// Applies the same 64-digit lowercase hex check as IsWsl to the code:win: prefix; null
        /// returns false.
        /// </summary>
        internal static bool IsWindowsConfig(string value)
        {
            return value != null && value.StartsWith("code:win:", StringComparison.Ordinal) &&
                   value.Length == "code:win:".Length + 64 &&
                   value.Skip("code:win:".Length).All(c => ('0' <= c && c <= '9') ||
                                                            ('a' <= c && c <= 'f'));
        }
    }

    public sealed class UsageTrackingOptions
    {
        public bool LowEnabled = true;
        public bool ResetEnabled = true;
        public bool HistoryEnabled = true;
        public bool ForecastEnabled = true;
        public int LowThresholdPercent = 20;
        /// <summary>
        /// By default the critical threshold sits below the low threshold, 10 against 20 percent.
        /// </summary>
        public int CriticalThresholdPercent = 10;
        /// <summary>
        /// Nullable thresholds; a null value stands for no threshold, unlike the percent
        /// thresholds which are always set.
        /// </summary>
        public double? HiggsfieldCreditsThreshold = 20;
        public double? HiggsfieldApiUsdThreshold = 5;
    }

    public sealed class UsageHistoryPoint
    {
        public string ServiceId, Label, Source, DisplayValue;
        public DateTimeOffset ObservedAt;
        /// <summary>
        /// These values are nullable, so a point can record any subset of percent, remaining amount
        /// and limit.
        /// </summary>
        public double? RemainingPercent, Remaining, Limit;
        public DateTimeOffset? ResetsAt;
        public int ResolutionMinutes;
    }

    public sealed class UsageNotice
    {
        public string Kind, ServiceId, Label, Message;
        public DateTimeOffset CreatedAt;
        /// <summary>
        /// Nullable, unlike CreatedAt, so a notice need not carry a scheduled time.
        /// </summary>
        public DateTimeOffset? ScheduledAt;
        internal string Source;
    }

    public sealed class UsageAnalysis
    {
        public string ServiceId, Label, Source, Unit, Status;
        public double? AveragePerDay, TrendPerDay, RecommendedPerDay;
        public int SampleDays, ForecastSampleDays, RiskLevel;
        /// <summary>
        /// These minimums start at 3 sample days and 12, 4 and 72 hours unless a caller overwrites
        /// them.
        /// </summary>
        public int RequiredSampleDays = 3;
        public double RequiredObservedHours = 12.0;
        public double RequiredDailyHours = 4.0;
        public double RequiredCollectionHours = 72.0;
        public double ObservedHours;
        public double ForecastObservedHours;
        public double TodayObservedHours, TodayConsumed, CollectionHours;
        public DateTimeOffset? PredictedEmptyAt, EarliestEmptyAt, LatestEmptyAt, ResetAt;
        public bool BeforeReset, TodaySpike;
    }

    internal sealed class UsageObservedBucket
    {
        internal DateTimeOffset Start, End;
        internal double Consumption, Hours, MaximumGapMinutes;
        internal int Intervals;
    }

    internal sealed class UsageObservedHistory
    {
        internal string Source, Unit;
        internal DateTimeOffset Since;
        /// <summary>
        /// Has no initializer, so Buckets stays null until it is assigned.
        /// </summary>
        internal List<UsageObservedBucket> Buckets;
    }
}
