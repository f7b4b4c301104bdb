using System;
using System.Collections.Generic;

namespace UsageWidget
{
    /// <summary>
    /// The widget's own preferences, kept in settings.json by SettingsStore. Geometry values are
    /// double.NaN until a position or size has been stored; the window then places itself.
    /// </summary>
    public sealed class WidgetSettings
    {
        public string Language = "ko";
        public string Theme = "dark";

        public string CodexPath = string.Empty;
        public string CodexWslDistribution = string.Empty;
        public string ClaudeWslDistribution = string.Empty;
        public string ClaudeWindowsConfigDirectory = string.Empty;
        public bool ClaudeUseExistingStatusLine;

        public double Left = double.NaN, Top = double.NaN, Width = double.NaN, Height = double.NaN;
        public double CompactLeft = double.NaN, CompactTop = double.NaN, CompactWidth = double.NaN;
        // Compact width follows the content until the user resizes the compact bar.
        public bool CompactAutoWidth = true;
        public int LayoutVersion = 1;

        public bool CompactView;
        public bool FitContentHeight = true;
        public bool AnimationsEnabled = true;
        public bool AlwaysOnTop = true;
        public bool StartWithWindows;
        public bool AutoUpdateEnabled = true;
        // One of 60, 120, 300 or 600 seconds.
        public int RefreshSeconds = 120;

        // Every service id once, in display order.
        public string[] ServiceOrder = (string[])ServicePlan.ServiceIds.Clone();
        public string[] CollapsedServices = new string[0];

        public double DashboardLeft = double.NaN, DashboardTop = double.NaN, DashboardWidth = double.NaN, DashboardHeight = double.NaN;
        public bool DashboardSidebarCollapsed;
        public string[] DashboardFavorites = new string[0];
        // Service id to the label of the usage row the dashboard overview shows for it.
        public Dictionary<string, string> DashboardPreferredMetrics = new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
