using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace UsageWidget {
    /// <summary>
    /// One service on the compact bar: its button and the parts FitCompactCell shrinks, the
    /// summary it shows and its natural width from the last measure.
    /// </summary>
    internal sealed class CompactServiceCell {
        internal string Id;
        internal Button Button;
        internal Image Icon;
        internal TextBlock Value, Metric, Reset, Warning;
        internal Border ResetChip;
        internal CompactUsageSummary Summary;
        internal double Width;
    }

    /// <summary>
    /// The analysis page's card for one metric; it is kept by metric key and updated in place.
    /// </summary>
    internal sealed class DashboardAnalysisCard {
        internal Border Card;
        internal TextBlock Identity, Conclusion, Basis, Description, Support;
        internal TextBlock Average, AverageUnit, Recommended, RecommendedUnit, Reset, ResetUnit;
        internal Expander Disclosure;
    }

    /// <summary>
    /// The history page's comparison of the selected period with the one before it.
    /// </summary>
    internal sealed class DashboardHistoryInsightCard {
        internal Border Card;
        internal Grid Metrics;
        internal TextBlock Current, Previous, CurrentCoverage, PreviousCoverage, CurrentRange, PreviousRange;
        internal TextBlock Comparison, Quality, Reason, Methodology;
        internal Expander Disclosure;
    }

    /// <summary>
    /// Feedback after a dashboard preference change; without an expiry it stays until replaced.
    /// </summary>
    internal sealed class DashboardPreferenceFeedback {
        internal string Message;
        internal DateTimeOffset? ExpiresAt;
    }

    /// <summary>
    /// A card's fold: the body and the one-line summary animate against each other. Version
    /// rises with every start and finish, so a completion from a superseded fold is ignored.
    /// </summary>
    internal sealed class ProviderFoldMotion {
        internal FoldPart Body, Summary;
        internal bool Collapsed, Running;
        internal int Version;
    }

    /// <summary>
    /// One folding element with the margin and clipping it rests at, taken when the card is first
    /// folded, and the height clock of its running animation.
    /// </summary>
    internal sealed class FoldPart {
        internal readonly FrameworkElement Element;
        internal readonly Thickness Margin;
        internal readonly bool ClipToBounds;
        internal AnimationClock Clock;

        internal FoldPart(FrameworkElement element) {
            Element = element;
            Margin = element.Margin;
            ClipToBounds = element.ClipToBounds;
        }
    }

    public partial class WidgetWindow : LocalizedWindow {
        /// <summary>
        /// One service metric on the weekly page, kept by service and label and updated in place.
        /// </summary>
        sealed class WeeklySummaryCard {
            internal Border Root;
            internal TextBlock Identity, Consumption, Coverage, Comparison, Detail, Low, Peak;
        }
    }
}
