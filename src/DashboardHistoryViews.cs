/*
 * Data holders for comparing a current and a previous observed period, with the comparison's unit,
 * reason and comparability flags kept on the pair.
 */
using System;
using System.Media;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace UsageWidget {
internal sealed class DashboardObservedPeriod {
    internal double Consumption;
    internal double CoveredHours;
    internal int PointCount;
    internal int IntervalCount;
    internal DateTimeOffset? Latest;
    /// <summary>
    /// Keyed to IntervalCount rather than Consumption, so intervals that sum to zero still count.
    /// </summary>
    internal bool HasConsumption { get { return IntervalCount > 0; } }
}

internal sealed class DashboardHistoryComparison {
    internal readonly DashboardObservedPeriod Current = new DashboardObservedPeriod();
    internal readonly DashboardObservedPeriod Previous = new DashboardObservedPeriod();
    internal string Unit, Reason;
    internal bool Comparable, BasisChanged;
    internal double? DifferencePercent;
    internal double DurationHours;
}
}
