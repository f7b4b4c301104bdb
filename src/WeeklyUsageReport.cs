/*
 * Builds a week-over-week usage comparison from recorded history. It sums observed consumption
 * buckets into the last seven complete local days and the seven days before them, then decides
 * whether the two weeks can be compared. Build fixes both week windows in the chosen time zone and
 * calls Summarize once for each distinct ServiceId and Label pair. Summarize keeps only the points
 * and buckets that belong to the current connection basis, tallies per-day evidence into each
 * period, and FinishPeriod turns those tallies into counts and a peak day. Every item carries a
 * Reason message, whether or not a difference was computed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.IO.Pipes;
using Microsoft.Win32;
using System.Windows.Interop;
using System.Security.Principal;
using System.Windows.Automation.Peers;
namespace UsageWidget {
    /// <summary>
    /// Input for one service and label. Points may hold other series' points, because Summarize
    /// keeps only those whose ServiceId and Label match.
    /// </summary>
    sealed class WeeklyUsageSeries {
        internal string ServiceId;
        internal string Label;
        internal string Source;
        internal UsageAnalysis Basis;
        internal UsageObservedHistory Observed;
        internal IEnumerable<UsageHistoryPoint> Points;
    }

    /// <summary>
    /// CurrentEnd is local midnight starting today, so today's partial day never enters either
    /// week.
    /// </summary>
    sealed class WeeklyUsageReport {
        internal DateTimeOffset CurrentStart, CurrentEnd, PreviousStart;
        internal DateTime LocalStart, LocalEndExclusive;
        internal int LowThresholdPercent;
        internal readonly List<WeeklyUsageItem> Items = new List<WeeklyUsageItem>();
    }

    sealed class WeeklyUsageItem {
        internal string ServiceId, Label, Source, Unit, Reason;
        internal bool Comparable, BasisChanged;
        internal double? DifferencePercent;
        internal readonly WeeklyUsagePeriod Current = new WeeklyUsagePeriod();
        internal readonly WeeklyUsagePeriod Previous = new WeeklyUsagePeriod();
    }

    sealed class WeeklyUsagePeriod {
        internal double Consumption;
        internal double CoveredHours;
        /// <summary>
        /// PointCount and IntervalCount are incremented directly during summarizing. The day counts
        /// stay zero until FinishPeriod copies them from the sets below.
        /// </summary>
        internal int PointCount, ObservedDays, IntervalCount, ConsumptionDays, LowDays, LowSampleDays, UnassignedDayBuckets;
        internal DateTime? PeakDay;
        internal double? PeakConsumption;
        /// <summary>
        /// Depends on IntervalCount rather than Consumption, so a week whose accepted buckets all
        /// report zero consumption still counts as having consumption.
        /// </summary>
        internal bool HasConsumption { get { return IntervalCount > 0; } }
        internal bool LowDaysAvailable { get { return LowSampleDays > 0; } }
        internal readonly HashSet<DateTime> ObservedDates = new HashSet<DateTime>();
        internal readonly HashSet<DateTime> LowSampleDates = new HashSet<DateTime>();
        internal readonly HashSet<DateTime> LowDates = new HashSet<DateTime>();
        internal readonly Dictionary<DateTime, double> DailyConsumption = new Dictionary<DateTime, double>();
    }

    static class WeeklyUsageSummary {
        internal static WeeklyUsageReport Build(IEnumerable<WeeklyUsageSeries> series,
            DateTimeOffset now, TimeZoneInfo zone = null, int lowThresholdPercent = 20) {
            zone = zone ?? TimeZoneInfo.Local;
            var localToday = TimeZoneInfo.ConvertTime(now, zone).Date;
            // If local today is day D, the current week runs from midnight of D-7 up to midnight
            // of D, and the previous week from D-14 up to D-7. A daylight-saving change inside a
            // week makes it 167 or 169 hours instead of 168. The threshold is clamped to the range
            // 1 to 100.
            var report = new WeeklyUsageReport {
                LocalStart = localToday.AddDays(-7),
                LocalEndExclusive = localToday,
                CurrentStart = DayStart(localToday.AddDays(-7), zone),
                CurrentEnd = DayStart(localToday, zone),
                PreviousStart = DayStart(localToday.AddDays(-14), zone),
                LowThresholdPercent = Math.Max(1, Math.Min(100, lowThresholdPercent))
            };
            // The newline separator keeps pairs such as "a"+"bc" and "ab"+"c" distinct. For
            // duplicate pairs, only the first series is summarized.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (WeeklyUsageSeries raw in series ?? Enumerable.Empty<WeeklyUsageSeries>()) {
                if (raw == null || string.IsNullOrEmpty(raw.ServiceId) || string.IsNullOrEmpty(raw.Label)) continue;
                if (!keys.Add(raw.ServiceId + "\n" + raw.Label)) continue;
                report.Items.Add(Summarize(raw, report, now, zone));
            }
            return report;
        }

        static WeeklyUsageItem Summarize(WeeklyUsageSeries input, WeeklyUsageReport report,
            DateTimeOffset now, TimeZoneInfo zone) {
            WeeklyUsageItem item = new WeeklyUsageItem {
                ServiceId = input.ServiceId, Label = input.Label, Source = input.Source
            };
            if (input.Source == "manual") {
                item.Reason = "수동 기록은 주간 관측 소모량을 계산하지 않습니다.";
                return item;
            }
            if (!UsageSourceIdentity.IsValid(input.Source)) {
                item.Reason = "자료 부족 · 자동 조회 출처를 확인할 수 없습니다."; return item;
            }
            UsageAnalysis basis = input.Basis;
            // The upper bound on CollectionHours keeps now.AddHours below from stepping before
            // DateTimeOffset.MinValue, where it would throw.
            if (basis == null || basis.Source != input.Source
                || !Finite(basis.CollectionHours) || basis.CollectionHours <= 0 || basis.CollectionHours > (now - DateTimeOffset.MinValue).TotalHours) {
                item.Reason = "자료 부족 · 현재 연결 기준의 기록이 쌓이면 요약합니다.";
                return item;
            }

            DateTimeOffset since = now.AddHours(-basis.CollectionHours);
            UsageObservedHistory observed = input.Observed;
            if (observed != null) {
                // Observed.Since may sit up to one millisecond before the basis start and may not
                // be after now. When accepted, it replaces the start of the collection window.
                if (observed.Source != input.Source || observed.Since < since.AddMilliseconds(-1)
                    || observed.Since > now) {
                    item.Reason = "자료 부족 · 현재 연결 기준의 기록이 쌓이면 요약합니다.";
                    return item;
                }
                since = observed.Since;
            }
            // Points later than now are dropped, and the rest are sorted ascending so the last one
            // is the latest reading.
            List<UsageHistoryPoint> points = (input.Points ?? Enumerable.Empty<UsageHistoryPoint>())
                .Where(point => point != null && point.ServiceId == input.ServiceId
                    && point.Label == input.Label && point.ObservedAt <= now)
                .OrderBy(point => point.ObservedAt).ToList();
            // Any matching point older than the window means earlier history came from a different
            // basis. The same one-millisecond tolerance is applied here.
            item.BasisChanged = points.Any(point => point.ObservedAt < since.AddMilliseconds(-1));
            points = points.Where(point => point.ObservedAt >= since.AddMilliseconds(-1)).ToList();
            UsageHistoryPoint current = points.LastOrDefault();
            if (current != null && current.Source != input.Source) {
                item.Reason = "자료 부족 · 현재 연결 기준의 기록이 쌓이면 요약합니다."; return item;
            }
            if (current != null && !ValidPoint(current)) {
                item.Reason = "자료 부족 · 비교할 수치 기록이 아직 없습니다."; return item;
            }
            if (current != null) {
                // Walks backward from the latest point, which always matches itself, so i + 1
                // stays in range. The first earlier point whose Source, Limit or unit differs
                // marks a basis change, and only the points after it are kept. Example: units USD,
                // %p, %p give i = 0, so the last two points remain and since moves to the second
                // one.
                for (int i = points.Count - 1; i >= 0; i--) {
                    if (points[i].Source != current.Source || points[i].Limit != current.Limit
                        || NumericUnit(points[i]) != NumericUnit(current)) {
                        since = points[i + 1].ObservedAt;
                        points = points.Skip(i + 1).ToList();
                        item.BasisChanged = true;
                        break;
                    }
                }
            }
            // Prefers the observed history's unit when it is one of the accepted units, otherwise
            // uses the latest point's unit.
            item.Unit = (observed != null && ValidUnit(observed.Unit)) ? observed.Unit
                : current == null ? null : NumericUnit(current);
            if (!ValidUnit(item.Unit)) {
                item.Reason = "자료 부족 · 비교할 수치 기록이 아직 없습니다."; return item;
            }
            if (current != null && NumericUnit(current) != item.Unit) {
                item.Reason = "자료 부족 · 단위가 바뀐 기록은 합산하지 않습니다."; return item;
            }

            // A timestamp shared by two or more points cannot be ordered, so every point at that
            // instant is skipped, not just the duplicates.
            var sameInstant = new HashSet<DateTimeOffset>(points.GroupBy(point => point.ObservedAt)
                .Where(group => group.Count() > 1).Select(group => group.Key));

            foreach (UsageHistoryPoint point in points) {
                if (sameInstant.Contains(point.ObservedAt) || !ValidPoint(point) || NumericUnit(point) != item.Unit) continue;
                // Periods are half-open on the point's instant. Points outside both weeks are
                // ignored.
                WeeklyUsagePeriod period = PointPeriod(point.ObservedAt, report, item);
                if (period == null) continue;
                DateTime localDay = TimeZoneInfo.ConvertTime(point.ObservedAt, zone).Date;
                period.PointCount++; period.ObservedDates.Add(localDay);
                // A day counts toward LowSampleDates when any point on it yields a remaining
                // percentage, and toward LowDates when any such reading is at or below the
                // threshold.
                double? remaining = RemainingPercent(point);
                if (remaining.HasValue) {
                    period.LowSampleDates.Add(localDay);
                    if (remaining.Value <= report.LowThresholdPercent) {
                        period.LowDates.Add(localDay);
                    }
                }
            }

            if (observed != null && observed.Unit == item.Unit) {
                // The sort by Start, then End, is required by the sweep in OverlappingBuckets.
                List<UsageObservedBucket> buckets = (observed.Buckets ?? new List<UsageObservedBucket>())
                    .Where(bucket => bucket != null && ValidBucket(bucket, since, now))
                    .OrderBy(bucket => bucket.Start).ThenBy(bucket => bucket.End).ToList();
                bool[] overlaps = OverlappingBuckets(buckets);
                for (int i = 0; i < buckets.Count; i++) {
                    UsageObservedBucket bucket = buckets[i];
                    // Every bucket in an overlapping group is dropped, so overlapped time
                    // contributes no consumption at all.
                    if (overlaps[i]) continue;
                    // A bucket that straddles the boundary between the weeks, or falls outside
                    // them, matches neither week and is skipped.
                    WeeklyUsagePeriod period = IntervalPeriod(bucket.Start, bucket.End, report, item);
                    if (period == null) continue;
                    // If a sum would stop being finite or the interval count would overflow, all
                    // bucket data already added is cleared for both weeks. Point-based day counts
                    // are kept.
                    if (!Finite(period.Consumption + bucket.Consumption) || !Finite(period.CoveredHours + bucket.Hours) || period.IntervalCount > int.MaxValue - bucket.Intervals) {
                        item.Reason = "자료 부족 · 수치 범위를 확인할 수 없습니다.";
                        return WithoutConsumption(item);
                    }
                    period.Consumption += bucket.Consumption;
                    period.CoveredHours += bucket.Hours;
                    period.IntervalCount += bucket.Intervals;
                    DateTimeOffset startLocal = TimeZoneInfo.ConvertTime(bucket.Start, zone);
                    DateTime startDay = startLocal.Date;
                    // One tick is subtracted so a bucket ending exactly at local midnight belongs
                    // to the earlier day. For example, 23:00 to 00:00 is a single-day bucket.
                    DateTime endDay = TimeZoneInfo.ConvertTime(bucket.End.AddTicks(-1), zone).Date;
                    if (startDay == endDay) {
                        double old;
                        period.DailyConsumption.TryGetValue(startDay, out old);
                        period.DailyConsumption[startDay] = old + bucket.Consumption;
                    } else {
                        // A bucket crossing local midnight still adds to the week totals, but not
                        // to any day in DailyConsumption.
                        period.UnassignedDayBuckets++;
                    }
                }
            }

            FinishPeriod(item.Current);
            FinishPeriod(item.Previous);
            // These hours come from the DayStart boundaries, so daylight-saving days change the
            // totals used for the coverage checks below.
            double currentHours = (report.CurrentEnd - report.CurrentStart).TotalHours;
            double previousHours = (report.CurrentStart - report.PreviousStart).TotalHours;
            if (!item.Current.HasConsumption) {
                item.Reason = item.Current.PointCount == 0
                    ? "자료 부족 · 완료된 최근 7일의 관측 기록이 없습니다."
                    : "자료 부족 · 잔량 기록은 있지만 계산 가능한 관측 구간이 없습니다.";
                return item;
            }
            // For a 168-hour week, each week needs at least 42 covered hours and three intervals.
            // The tiny epsilon absorbs floating-point error at the boundary.
            if (item.Current.IntervalCount < 3 || item.Previous.IntervalCount < 3
                || item.Current.CoveredHours + 0.000001 < currentHours * 0.25
                || item.Previous.CoveredHours + 0.000001 < previousHours * 0.25) {
                item.Reason = "비교 자료 부족 · 두 주 모두 25% 이상 관측하고 유효 구간이 3개 이상이면 비교합니다.";
                return item;
            }
            double lowerCoverage = Math.Min(item.Current.CoveredHours, item.Previous.CoveredHours);
            double higherCoverage = Math.Max(item.Current.CoveredHours, item.Previous.CoveredHours);
            // Example: 40 and 50 covered hours give a ratio of 0.80, which passes; 39.9 and 50
            // give 0.798, which fails.
            if (higherCoverage <= 0 || lowerCoverage / higherCoverage < 0.80) {
                item.Reason = "관측 시간의 차이가 커서 주간 증감률을 비교하지 않습니다.";
                return item;
            }
            item.Comparable = true;
            // Example: 120 against 100 gives 20. When the previous week's consumption is zero, the
            // item stays comparable but DifferencePercent remains null.
            if (item.Previous.Consumption > 0) {
                double diff = (item.Current.Consumption / item.Previous.Consumption - 1) * 100;
                if (Finite(diff)) item.DifferencePercent = diff;
                else item.Comparable = false;
            }
            item.Reason = item.Comparable ? "전체 사용량이 아닌 기록된 구간 기준입니다."
                : "자료 부족 · 수치 범위를 확인할 수 없습니다.";
            return item;
        }

        /// <summary>
        /// Zero-consumption days are not eligible as the peak, so a week with no positive days has
        /// no PeakDay. Days within a relative tolerance of 1e-12 of the maximum count as ties, and
        /// the earliest of them wins.
        /// </summary>
        static void FinishPeriod(WeeklyUsagePeriod period) {
            period.ObservedDays = period.ObservedDates.Count;
            period.LowSampleDays = period.LowSampleDates.Count;
            period.LowDays = period.LowDates.Count;
            period.ConsumptionDays = period.DailyConsumption.Count;
            List<KeyValuePair<DateTime, double>> positive = period.DailyConsumption
                .Where(pair => pair.Value > 0).ToList();
            if (positive.Count > 0) {
                double maximum = positive.Max(pair => pair.Value);
                double tolerance = maximum * 0.000000000001;
                KeyValuePair<DateTime, double> peak = positive
                    .Where(pair => maximum - pair.Value <= tolerance)
                    .OrderBy(pair => pair.Key).First();
                period.PeakDay = peak.Key;
                period.PeakConsumption = peak.Value;
            }
        }

        /// <summary>
        /// Clears only the bucket-derived data, then recomputes the counts. PointCount and the
        /// observed and low date sets are left as they were.
        /// </summary>
        static WeeklyUsageItem WithoutConsumption(WeeklyUsageItem item) {
            foreach (WeeklyUsagePeriod period in new[] { item.Current, item.Previous }) {
                period.Consumption = period.CoveredHours = 0;
                period.IntervalCount = 0;
                period.DailyConsumption.Clear();
                period.UnassignedDayBuckets = 0;
                FinishPeriod(period);
            }
            return item;
        }

        static WeeklyUsagePeriod PointPeriod(DateTimeOffset at, WeeklyUsageReport report,
            WeeklyUsageItem item) {
            if (at >= report.CurrentStart && at < report.CurrentEnd) return item.Current;
            if (at >= report.PreviousStart && at < report.CurrentStart) return item.Previous;
            return null;
        }

        static WeeklyUsagePeriod IntervalPeriod(DateTimeOffset start, DateTimeOffset end,
            WeeklyUsageReport report, WeeklyUsageItem item) {
            // The end bound is inclusive because bucket End is exclusive, so a bucket ending
            // exactly at CurrentEnd still belongs to the current week.
            if (start >= report.CurrentStart && end <= report.CurrentEnd) return item.Current;
            if (start >= report.PreviousStart && end <= report.CurrentStart) return item.Previous;
            return null;
        }

        /// <summary>
        /// Single pass over the sorted buckets. Each group extends while the next Start is before
        /// the group's largest End, so buckets that only touch end to start do not overlap.
        /// Example: 0–2, 1–3 and 4–5 flag the first two.
        /// </summary>
        static bool[] OverlappingBuckets(List<UsageObservedBucket> buckets) {
            var flags = new bool[buckets.Count];
            for (int start = 0; start < buckets.Count;) {
                int end = start + 1;
                DateTimeOffset maximumEnd = buckets[start].End;
                while (end < buckets.Count && buckets[end].Start < maximumEnd) {
                    if (buckets[end].End > maximumEnd) maximumEnd = buckets[end].End;
                    end++;
                }
                if (end - start > 1) for (int i = start; i < end; i++) flags[i] = true;
                start = end;
            }
            return flags;
        }

        /// <summary>
        /// The last condition caps Hours by the number of intervals times the largest allowed gap.
        /// Example: 10 intervals with a 30-minute gap allow at most 5 hours.
        /// </summary>
        static bool ValidBucket(UsageObservedBucket bucket, DateTimeOffset since, DateTimeOffset now) {
            return bucket.Start >= since && bucket.End > bucket.Start && bucket.End <= now
                && bucket.Intervals > 0 && bucket.Intervals <= 10000000
                && Finite(bucket.Consumption) && bucket.Consumption >= 0
                && Finite(bucket.Hours) && bucket.Hours > 0
                && bucket.Hours <= (bucket.End - bucket.Start).TotalHours + 0.000001
                && Finite(bucket.MaximumGapMinutes) && bucket.MaximumGapMinutes > 0
                && bucket.MaximumGapMinutes <= 30
                && bucket.Hours * 60 <= bucket.Intervals * bucket.MaximumGapMinutes + 0.000001;
        }

        static bool ValidPoint(UsageHistoryPoint point) {
            return point.Source != "manual" && UsageSourceIdentity.IsValid(point.Source)
                && UsageHistoryChart.MetricValue(point).HasValue
                && (!point.ResetsAt.HasValue || point.ResetsAt.Value > point.ObservedAt)
                && (!point.Limit.HasValue || (Finite(point.Limit.Value) && point.Limit.Value >= 0));
        }

        /// <summary>
        /// An explicit percentage is used first. Otherwise the value is Remaining / Limit × 100,
        /// but only when Limit is positive and Remaining does not exceed it. Example: 15 of 60
        /// gives 25.
        /// </summary>
        static double? RemainingPercent(UsageHistoryPoint point) {
            if (point.RemainingPercent.HasValue) return point.RemainingPercent;
            if (point.Remaining.HasValue && point.Limit.HasValue && point.Limit > 0
                && point.Remaining <= point.Limit) {
                double value = point.Remaining.Value / point.Limit.Value * 100;
                if (Finite(value)) return value;
            }
            return null;
        }

        /// <summary>
        /// Maps "%" to "%p" so percentage metrics are summed as percentage points and compared with
        /// the other accepted units under one name.
        /// </summary>
        static string NumericUnit(UsageHistoryPoint point) {
            string unit = UsageHistoryChart.MetricUnit(point);
            return unit == "%" ? "%p" : unit;
        }

        static bool ValidUnit(string value) {
            return value == "%p" || value == "USD" || value == "크레딧";
        }

        static bool Finite(double value) {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// A nonexistent local midnight, as in a spring-forward gap, is advanced minute by minute
        /// to the first valid time. For an ambiguous midnight the larger offset is used, which
        /// selects the earlier of the two UTC instants.
        /// </summary>
        static DateTimeOffset DayStart(DateTime date, TimeZoneInfo zone) {
            date = DateTime.SpecifyKind(date, DateTimeKind.Unspecified);
            while (zone.IsInvalidTime(date)) date = date.AddMinutes(1);
            TimeSpan offset = zone.IsAmbiguousTime(date)
                ? zone.GetAmbiguousTimeOffsets(date).Max()
                : zone.GetUtcOffset(date);
            return new DateTimeOffset(date, offset);
        }
    }

    /// <summary>
    /// Carries a Reason code and an English text alongside the base exception message.
    /// </summary>
    public sealed class ProfileInitializationException : InvalidOperationException {
        public string Reason { get; private set; }
        public string EnglishMessage { get; private set; }
        internal ProfileInitializationException(string reason, string message, string englishMessage)
                : base(message) { Reason = reason; EnglishMessage = englishMessage; }
    }
}
