/*
 * Holds the controls and state of a distribution chooser: a combo box whose items carry a name in
 * their Tag, a reload button, and the Distributions list matched against the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace UsageWidget {
internal sealed class ConnectionEnvironmentPicker {
    internal readonly StackPanel Root = new LocalizedStackPanel();
    internal readonly ComboBox Choices = new LocalizedComboBox();
    internal readonly Button Reload = new LocalizedButton { Content = "다시 검색", FontSize = 14, MinHeight = 38, Margin = new Thickness(8, 0, 0, 0) };
    internal TextBlock Hint;
    internal List<WslDistribution> Distributions = new List<WslDistribution>();
    internal Action Changed;
    internal bool Enabled = true, Loading;
    /// <summary>
    /// Returns "" when nothing is selected or the Tag is not a string.
    /// </summary>
    internal string Distribution { get { var selected = Choices.SelectedItem as ComboBoxItem; return selected == null ? "" : selected.Tag as string ?? ""; } }
    /// <summary>
    /// Uses an ordinal, case-sensitive name match and returns null when no entry matches.
    /// </summary>
    internal WslDistribution SelectedProbe { get { return Distributions.FirstOrDefault(item => string.Equals(item.Name, Distribution, StringComparison.Ordinal)); } }
    /// <summary>
    /// Reload stays disabled while Loading even when enabling, and Loading itself is not changed
    /// here.
    /// </summary>
    internal void SetEnabled(bool value) { Enabled = value; Choices.IsEnabled = value; Reload.IsEnabled = value && !Loading; }
}
}
