/*
 * Compares how much of one service's metric was observed being used in the last N days against the
 * N days before that. It does this from history points or, when given, pre-aggregated buckets. It
 * also sorts the rows of a provider view into usable, low, unknown and soon-resetting counts, and
 * lays usable rows' reset times onto a seven-day timeline. IsUsableRow is the shared gate: Assess
 * and Project both rely on it, so changing it shifts counts in both. CompareKnownBasis narrows the
 * history to the current connection's span and then delegates to Compare, which holds the window,
 * interval and coverage rules.
 */
using System;
using System.Linq;

namespace UsageWidget {
internal static class DashboardHistoryInsights {
	/// <summary>
	/// Keeps only points at or after now minus basis.CollectionHours, or after observed.Since when
	/// buckets are given, so totals from an earlier connection are never mixed in. Without a
	/// service or label it defers to Compare, which returns its own selection message.
	/// </summary>
	internal static DashboardHistoryComparison CompareKnownBasis(System.Collections.Generic.IEnumerable<UsageHistoryPoint> observations, string service, string label, string source, UsageAnalysis basis, DateTimeOffset now, int days, double gapMinutes, UsageObservedHistory observed = null) {
		if (string.IsNullOrEmpty(service) || string.IsNullOrEmpty(label)) return Compare(observations, service, label, now, days, gapMinutes);
		if (source == "manual") return new DashboardHistoryComparison { DurationHours = Math.Max(1, days) * 24, Reason = "수동 기록은 관측 소모량을 계산하지 않습니다." };
		// The upper bound on CollectionHours keeps now.AddHours below from going past
		// DateTimeOffset.MinValue and throwing.
		if (basis == null || basis.Source != source || basis.CollectionHours <= 0 || double.IsNaN(basis.CollectionHours) || double.IsInfinity(basis.CollectionHours) || basis.CollectionHours > (now - DateTimeOffset.MinValue).TotalHours)
			return new DashboardHistoryComparison { DurationHours = Math.Max(1, days) * 24, Reason = "현재 연결 기준의 기록이 쌓이면 비교합니다. 이전 연결 기록은 합산하지 않습니다." };
		var first = now.AddHours(-basis.CollectionHours);
		if (observed != null) {
			// Bucket history must begin inside the current basis span (1 ms tolerance) and not in
			// the future; otherwise the request is refused rather than merging another
			// connection's buckets.
			if (observed.Source != source || observed.Since < first.AddMilliseconds(-1) || observed.Since > now) return new DashboardHistoryComparison { DurationHours = Math.Max(1, days) * 24, Reason = "현재 연결 기준의 기록이 쌓이면 비교합니다. 이전 연결 기록은 합산하지 않습니다." };
			first = observed.Since;
		}
		var all = (observations ?? Enumerable.Empty<UsageHistoryPoint>()).Where(point => point != null).ToList();
		var series = all.Where(point => point.ServiceId == service && point.Label == label && point.ObservedAt <= now).OrderBy(point => point.ObservedAt);
		var latest = series.LastOrDefault();
		if (latest != null && latest.Source != source) return new DashboardHistoryComparison { DurationHours = Math.Max(1, days) * 24, Reason = "현재 연결 기준의 기록이 쌓이면 비교합니다. 이전 연결 기록은 합산하지 않습니다." };
		// Any point for this metric older than the cutoff means earlier history existed and is
		// being dropped, which is reported through BasisChanged.
		bool sourceChanged = all.Any(point => point.ServiceId == service && point.Label == label && point.ObservedAt < first.AddMilliseconds(-1));
		var result = Compare(all.Where(point => point.ObservedAt >= first.AddMilliseconds(-1)), service, label, now, days, gapMinutes, observed);
		if (sourceChanged) {
			result.BasisChanged = true;
			// A Unit means Compare got past its unit checks. For 30-day ranges, Compare's own
			// reason text is kept.
			if (result.Unit != null && !result.Comparable && days != 30) result.Reason = "현재 연결 기준 이후의 기록만 사용합니다. 이전 기간 비교 자료가 부족합니다.";
		}
		return result;
	}

	/// <summary>
	/// Windows are inclusive: current is [now−D, now] and previous is [now−2D, now−D], with D =
	/// max(1, days)·24 hours. For example, days = 7 gives D = 168, so points back to now−336h are
	/// read.
	/// </summary>
	internal static DashboardHistoryComparison Compare(System.Collections.Generic.IEnumerable<UsageHistoryPoint> observations, string service, string label, DateTimeOffset now, int days, double gapMinutes, UsageObservedHistory observed = null) {
		var result = new DashboardHistoryComparison { DurationHours = Math.Max(1, days) * 24 };
		if (string.IsNullOrEmpty(service) || string.IsNullOrEmpty(label)) {
			result.Reason = "서비스와 항목을 하나 선택하면 기간별 관측 소모량을 비교합니다.";
			return result;
		}
		var currentStart = now.AddHours(-result.DurationHours);
		var previousStart = currentStart.AddHours(-result.DurationHours);
		var provided = observations ?? Enumerable.Empty<UsageHistoryPoint>();
		// Sorted ascending, because the basis walk, the interval pairing and CountPoints' Latest
		// all depend on time order.
		var available = provided.Where(point => point != null && point.ServiceId == service && point.Label == label && point.ObservedAt <= now && point.ObservedAt >= previousStart).OrderBy(point => point.ObservedAt).ToList();
		if (available.Count == 0) { result.Reason = "비교할 관측 기록이 아직 없습니다."; return result; }
		// The newest point decides which source the whole comparison belongs to.
		var comparisonSource = available[available.Count - 1];
		if (comparisonSource.Source == "manual") { result.Reason = "수동 기록은 관측 소모량을 계산하지 않습니다."; return result; }
		if (!UsageSourceIdentity.IsValid(comparisonSource.Source)) { result.Reason = "기록의 출처를 확인할 수 없어 비교하지 않습니다."; return result; }
		var numeric = available.Where(point => UsageHistoryChart.MetricValue(point).HasValue).ToList();
		// Two or more distinct units among numeric points aborts, since their differences can't be
		// summed.
		if (numeric.Select(UsageHistoryChart.MetricUnit).Distinct().Count() > 1) { result.Reason = "단위가 바뀐 기록은 합산하거나 비교하지 않습니다."; return result; }
		var metric = numeric.LastOrDefault();
		if (metric == null) { result.Reason = "비교할 수치 기록이 아직 없습니다."; return result; }
		result.Unit = UsageHistoryChart.MetricUnit(metric) == "%" ? "%p" : UsageHistoryChart.MetricUnit(metric);
		var start = 0;
		// Walks back from the newest point until Source or Limit differs, and keeps only the run
		// after that point. For example, sources A,A,B,B give start = 2 and mark BasisChanged.
		for (int index = available.Count - 1; index >= 0; index--) {
			if (available[index].Source == comparisonSource.Source && available[index].Limit == comparisonSource.Limit) continue;
			start = index + 1;
			result.BasisChanged = true;
			break;
		}
		var points = available.Skip(start).ToList();
		// Timestamps shared by two or more points are ambiguous, so every point at such a time is
		// left out of both counting and intervals.
		var duplicates = new System.Collections.Generic.HashSet<DateTimeOffset>(points.GroupBy(point => point.ObservedAt).Where(group => group.Count() > 1).Select(group => group.Key));
		// Because both ranges are inclusive, a point exactly at currentStart is counted in both
		// periods.
		CountPoints(result.Current, points, currentStart, now, duplicates); CountPoints(result.Previous, points, previousStart, currentStart, duplicates);
		// Point-pair intervals are used only when no bucket history is supplied; buckets replace
		// them rather than adding to them.
		for (int index = 1; observed == null && index < points.Count; index++) {
			var before = points[index - 1]; var after = points[index];
			if (!ValidInterval(before, after, gapMinutes, duplicates)) continue;
			// An interval belongs to current only if it starts at or after currentStart, and to
			// previous only if it lies wholly inside it. Intervals that straddle the boundary or
			// start before previousStart are dropped.
			var period = before.ObservedAt >= currentStart ? result.Current : after.ObservedAt <= currentStart && before.ObservedAt >= previousStart ? result.Previous : null;
			if (period == null) continue;
			// Consumption is the drop in remaining value; ValidInterval ensures it is not
			// negative. For example, 80 then 72 adds 8.
			var consumption = UsageHistoryChart.MetricValue(before).Value - UsageHistoryChart.MetricValue(after).Value;
			// On overflow, a fresh result is returned so partial totals are not exposed.
			if (double.IsInfinity(period.Consumption + consumption)) return new DashboardHistoryComparison { DurationHours = result.DurationHours, Reason = "수치 범위를 확인할 수 없어 비교하지 않습니다." };
			period.Consumption += consumption; period.CoveredHours += (after.ObservedAt - before.ObservedAt).TotalHours; period.IntervalCount++;
		}
		if (observed != null && observed.Source == comparisonSource.Source && observed.Unit == result.Unit) {
			var lastEnd = DateTimeOffset.MinValue;
			foreach (var bucket in (observed.Buckets ?? new System.Collections.Generic.List<UsageObservedBucket>()).Where(item => item != null).OrderBy(item => item.Start)) {
				// Skips buckets that overlap an accepted one, start before Since, are empty or
				// inverted, end in the future, or have no intervals. Also skips buckets whose
				// hours are non-finite or exceed their span (1e-6 tolerance), whose consumption is
				// negative or non-finite, or whose largest gap exceeds max(30, gapMinutes).
				if (bucket.Start < lastEnd || bucket.Start < observed.Since || bucket.End <= bucket.Start || bucket.End > now || bucket.Intervals < 1 || bucket.Hours <= 0 || double.IsNaN(bucket.Hours) || double.IsInfinity(bucket.Hours) || bucket.Hours > (bucket.End - bucket.Start).TotalHours + 0.000001 || bucket.Consumption < 0 || double.IsNaN(bucket.Consumption) || double.IsInfinity(bucket.Consumption) || bucket.MaximumGapMinutes <= 0 || double.IsNaN(bucket.MaximumGapMinutes) || bucket.MaximumGapMinutes > Math.Max(30, gapMinutes)) continue;
				// Only accepted buckets move lastEnd, so a rejected bucket does not block the ones
				// after it.
				lastEnd = bucket.End;
				var period = bucket.Start >= currentStart ? result.Current : bucket.End <= currentStart && bucket.Start >= previousStart ? result.Previous : null;
				if (period == null) continue;
				var next = period.Consumption + bucket.Consumption;
				if (double.IsInfinity(next)) return new DashboardHistoryComparison { DurationHours = result.DurationHours, Reason = "수치 범위를 확인할 수 없어 비교하지 않습니다." };
				period.Consumption = next; period.CoveredHours += bucket.Hours; period.IntervalCount += bucket.Intervals;
			}
		}
		// Each period needs at least a quarter of the window observed and three intervals. For
		// example, days = 7 requires 42 hours in each period.
		var required = result.DurationHours * 0.25;
		if (result.Current.IntervalCount < 3 || result.Previous.IntervalCount < 3 || result.Current.CoveredHours + 0.000001 < required || result.Previous.CoveredHours + 0.000001 < required) {
			result.Reason = days == 30 ? "30일 비교에는 이전 30일 기록도 필요합니다. 현재 보관 범위에서는 비교 자료가 부족합니다." : result.BasisChanged ? "출처 또는 한도가 바뀐 이후의 기록만 사용합니다. 이전 기간 비교 자료가 부족합니다." : "두 기간 모두 25% 이상 관측하고 유효 구간이 3개 이상 쌓이면 비교합니다.";
			return result;
		}
		// Both values are at least required (> 0) here, so the division is defined. For example,
		// 40h against 60h gives 0.67 and is rejected.
		var coverageBalance = Math.Min(result.Current.CoveredHours, result.Previous.CoveredHours) / Math.Max(result.Current.CoveredHours, result.Previous.CoveredHours);
		if (coverageBalance < 0.8) { result.Reason = "관측 시간의 차이가 커서 증감률을 비교하지 않습니다."; return result; }
		result.Comparable = true;
		// With zero previous consumption the result stays Comparable, but DifferencePercent is
		// left unset.
		if (result.Previous.Consumption > 0) {
			// For example, current 30 against previous 20 gives (1.5 − 1)·100 = 50.
			var percent = (result.Current.Consumption / result.Previous.Consumption - 1) * 100;
			if (double.IsInfinity(percent) || double.IsNaN(percent)) { result.Comparable = false; result.Reason = "수치 범위를 확인할 수 없어 비교하지 않습니다."; return result; }
			result.DifferencePercent = percent;
		}
		result.Reason = result.BasisChanged ? "출처 또는 한도가 바뀐 이후의 기록만 비교합니다." : "전체 사용량이 아닌 기록된 구간 기준입니다.";
		return result;
	}

	/// <summary>
	/// Latest ends up as the newest counted point only because points arrive sorted ascending.
	/// </summary>
	static void CountPoints(DashboardObservedPeriod period, System.Collections.Generic.List<UsageHistoryPoint> points, DateTimeOffset start, DateTimeOffset end, System.Collections.Generic.HashSet<DateTimeOffset> duplicates) {
		foreach (var point in points.Where(item => item.ObservedAt >= start && item.ObservedAt <= end && ValidPoint(item) && !duplicates.Contains(item.ObservedAt))) {
			period.PointCount++; period.Latest = point.ObservedAt;
		}
	}

	/// <summary>
	/// A point qualifies when it has a metric value, is not manual, has a valid source, has a reset
	/// time (if any) later than its observation, and has a limit (if any) that is finite and
	/// non-negative.
	/// </summary>
	static bool ValidPoint(UsageHistoryPoint point) { return UsageHistoryChart.MetricValue(point).HasValue && point.Source != "manual" && UsageSourceIdentity.IsValid(point.Source) && (!point.ResetsAt.HasValue || point.ResetsAt.Value > point.ObservedAt) && (!point.Limit.HasValue || (!double.IsNaN(point.Limit.Value) && !double.IsInfinity(point.Limit.Value) && point.Limit.Value >= 0)); }
	/// <summary>
	/// A pair qualifies when both points are valid and unduplicated, UsageHistoryChart.Connects
	/// accepts them, they are at most max(30, gapMinutes) minutes apart, and the value did not
	/// rise. A rise is treated as a reset and skipped.
	/// </summary>
	static bool ValidInterval(UsageHistoryPoint before, UsageHistoryPoint after, double gapMinutes, System.Collections.Generic.HashSet<DateTimeOffset> duplicates) { return ValidPoint(before) && ValidPoint(after) && !duplicates.Contains(before.ObservedAt) && !duplicates.Contains(after.ObservedAt) && UsageHistoryChart.Connects(before, after, gapMinutes) && (after.ObservedAt - before.ObservedAt).TotalMinutes <= Math.Max(30, gapMinutes) && UsageHistoryChart.MetricValue(after).Value <= UsageHistoryChart.MetricValue(before).Value; }
}
/// <summary>
/// Filled only by Assess; a missing view or empty row set yields UnknownCount = 1 and the default
/// label.
/// </summary>
internal sealed class DashboardAssessmentState {
	internal int LowCount, UnknownCount, UsableCount, ResetCount;
	internal DateTimeOffset? NextReset;
	internal string StatusLabel;
	internal bool Stale;
	internal bool HasLow { get { return LowCount > 0; } }
	internal bool HasUnknown { get { return UnknownCount > 0; } }
}
internal static class DashboardAssessment {
	internal static DashboardAssessmentState Assess(ProviderView view, UsageTrackingOptions options, DateTimeOffset now) {
		var result = new DashboardAssessmentState { StatusLabel = "확인 불가" };
		if (view == null) { result.UnknownCount = 1; return result; }
		var presentation = UsagePresentation.Describe(view, now);
		result.StatusLabel = presentation.Label;
		// Null rows are dropped before counting, so they are not counted as unknown.
		var rows = (view.Snapshot == null || view.Snapshot.Rows == null ? new UsageRow[0] : view.Snapshot.Rows.Where(row => row != null).ToArray());
		if (rows.Length == 0) { result.UnknownCount = 1; return result; }
		options = options ?? new UsageTrackingOptions();
		foreach (var row in rows) {
			if (!IsUsableRow(view, row, now)) {
				result.UnknownCount++;
				// Stale is set only for rows that still show a numeric balance but failed through
				// an error, an expired reset or stale observation.
				if (HasNumericBalance(row) && IsStaleRow(view, row, now)) result.Stale = true;
				continue;
			}
			result.UsableCount++;
			if (IsLowRow(view, row, options, now)) result.LowCount++;
			// IsUsableRow already rejects past resets, so NextReset is the earliest future reset
			// and ResetCount counts those within 24 hours.
			if (row.ResetsAt.HasValue && row.ResetsAt.Value > now) {
				if (!result.NextReset.HasValue || row.ResetsAt.Value < result.NextReset.Value) result.NextReset = row.ResetsAt;
				if (row.ResetsAt.Value <= now.AddHours(24)) result.ResetCount++;
			}
		}
		// When unknown rows exist, the described label is replaced unless the presentation already
		// warns or the view is manual.
		if (result.HasUnknown && !presentation.Warning && UsageFreshness.Source(view) != "manual") result.StatusLabel = result.Stale ? "이전 값" : "확인 불가";
		return result;
	}

	internal static bool IsUsableRow(ProviderView view, UsageRow row, DateTimeOffset now) {
		// A row is usable only with a finite balance (percent in 0–100 or a non-negative amount),
		// no view error, no expired reset, no waiting label and a fresh observation.
		if (view == null || row == null || !string.IsNullOrEmpty(view.Error) || !HasNumericBalance(row)
			|| row.ResetsAt.HasValue && row.ResetsAt.Value <= now || (row.Label ?? "").Contains("수신 대기") || UsageFreshness.IsObservationStale(view, now))
			return false;
		// Views that UsageFreshness.IsCode accepts must also have a receipt state other than
		// waiting or quota-unavailable, and an observed time.
		if (UsageFreshness.IsCode(view)) {
			var observed = UsageFreshness.ObservedAt(view);
			if (view.ReceiptState == ProviderReceiptState.Waiting
				|| view.ReceiptState == ProviderReceiptState.QuotaUnavailable || !observed.HasValue) return false;
		}
		return true;
	}

	internal static bool IsLowRow(ProviderView view, UsageRow row, UsageTrackingOptions options, DateTimeOffset now) {
		if (!IsUsableRow(view, row, now)) return false;
		options = options ?? new UsageTrackingOptions();
		// A valid percent takes precedence over an amount. The threshold is clamped to 1–99, so an
		// option of 0 acts as 1 and 150 acts as 99.
		if (ValidPercent(row.RemainingPercent)) return row.RemainingPercent.Value <= Math.Max(1, Math.Min(99, options.LowThresholdPercent));
		// Amount thresholds exist only for these two view ids; other views without a valid percent
		// are never low.
		var threshold = view.Id == "higgsfield" ? options.HiggsfieldCreditsThreshold : view.Id == "higgsfield-api" ? options.HiggsfieldApiUsdThreshold : (double?)null;
		return ValidAmount(threshold) && ValidAmount(row.Remaining) && row.Remaining.Value <= threshold.Value;
	}

	internal static bool IsStaleRow(ProviderView view, UsageRow row, DateTimeOffset now) {
		return view != null && row != null && (
			!string.IsNullOrEmpty(view.Error) || (row.ResetsAt.HasValue && row.ResetsAt.Value <= now) || UsageFreshness.IsObservationStale(view, now));
	}

	static bool HasNumericBalance(UsageRow row) { return ValidPercent(row.RemainingPercent) || ValidAmount(row.Remaining); }
	static bool ValidPercent(double? value) { return ValidAmount(value) && value.Value <= 100; }
	static bool ValidAmount(double? value) { return value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) && value.Value >= 0; }
}
internal sealed class DashboardResetItem {
	internal string ServiceId, Metric, DisplayValue;
	internal double? RemainingPercent;
	internal double? Remaining;
	internal DateTimeOffset ResetsAt, LocalReset;
	internal bool Manual;
	internal int RowIndex;
}
internal sealed class DashboardResetSchedule {
	internal DateTime LocalToday;
	internal DateTimeOffset LocalStart, LocalEnd;
	/// <summary>Snapshot rows that cannot be judged reliably.</summary>
	internal int UnavailableRows;
	/// <summary>Usable rows without reset times.</summary>
	internal int MissingScheduleRows;
	/// <summary>Usable rows after the seven-day timeline window.</summary>
	internal int LaterRows;
	internal int ServiceCount;
	internal readonly System.Collections.Generic.List<DashboardResetItem> Items = new System.Collections.Generic.List<DashboardResetItem>();
}
internal static class DashboardResetTimeline {
	/// <summary>
	/// The window ends at now plus seven days, inclusive. Local times are only for display; bounds
	/// and sorting use the offsets themselves.
	/// </summary>
	internal static DashboardResetSchedule Project(System.Collections.Generic.IEnumerable<ProviderView> views, DateTimeOffset now, TimeZoneInfo zone) {
		zone = zone ?? TimeZoneInfo.Local;
		var result = new DashboardResetSchedule();
		result.LocalStart = TimeZoneInfo.ConvertTime(now, zone); result.LocalToday = result.LocalStart.Date;
		var end = now.AddDays(7); result.LocalEnd = TimeZoneInfo.ConvertTime(end, zone);
		foreach (var view in views ?? Enumerable.Empty<ProviderView>()) {
			if (view == null) continue;
			result.ServiceCount++;
			var rows = view.Snapshot == null || view.Snapshot.Rows == null ? new System.Collections.Generic.List<UsageRow>() : view.Snapshot.Rows;
			// A view with no rows counts as one unavailable row, so it still shows up in the
			// totals.
			if (rows.Count == 0) { result.UnavailableRows++; continue; }
			for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++) {
				var row = rows[rowIndex];
				if (!DashboardAssessment.IsUsableRow(view, row, now)) { result.UnavailableRows++; continue; }
				if (!row.ResetsAt.HasValue) { result.MissingScheduleRows++; continue; }
				var local = TimeZoneInfo.ConvertTime(row.ResetsAt.Value, zone);
				if (row.ResetsAt.Value > end) { result.LaterRows++; continue; }
				result.Items.Add(new DashboardResetItem { ServiceId = view.Id, Metric = row.Label, DisplayValue = row.DisplayValue, RemainingPercent = row.RemainingPercent, Remaining = row.Remaining, ResetsAt = row.ResetsAt.Value, LocalReset = local, RowIndex = rowIndex, Manual = UsageFreshness.Source(view) == "manual" });
			}
		}
		// Sorts by reset instant, then ordinal service id, then row order, so rows from the same
		// view keep their snapshot order.
		result.Items.Sort(delegate(DashboardResetItem left, DashboardResetItem right) { var time = left.ResetsAt.CompareTo(right.ResetsAt); return time != 0 ? time : StringComparer.Ordinal.Compare(left.ServiceId, right.ServiceId) == 0 ? left.RowIndex.CompareTo(right.RowIndex) : StringComparer.Ordinal.Compare(left.ServiceId, right.ServiceId); });
		return result;
	}
}
public sealed class ManualUsageRecord {
	public double? RemainingPercent;
	public DateTimeOffset? ResetsAt;
	public DateTimeOffset? ObservedAt;
	/// <summary>
	/// Starts empty rather than null, so readers need no null check.
	/// </summary>
	public string Label = string.Empty;
}
public sealed class ExtraSettings {
	public double? OpenAiMonthlyBudgetUsd;
	/// <summary>
	/// Every provider is shown unless turned off.
	/// </summary>
	public bool ShowOpenAi = true, ShowClaude = true, ShowGemini = true, ShowCursor = true;
	public ManualUsageRecord ClaudeManual = new ManualUsageRecord();
	public ManualUsageRecord GeminiManual = new ManualUsageRecord();
	public ManualUsageRecord CursorManual = new ManualUsageRecord();
}
}
