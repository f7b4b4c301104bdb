using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace UsageWidget
{
    /// <summary>
    /// The widget's footer warning: it shows itself only while it has text, and tells its owner
    /// through WarningChanged whenever the text, and with it the visibility, changes.
    /// </summary>
    internal sealed class WidgetWarningTextBlock : LocalizedTextBlock
    {
        internal Action WarningChanged;

        internal WidgetWarningTextBlock()
        {
            DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(WidgetWarningTextBlock)).AddValueChanged(this, delegate
            {
                Visibility = string.IsNullOrEmpty(Text) ? Visibility.Collapsed : Visibility.Visible;
                if (WarningChanged != null) WarningChanged();
            });
        }
    }
}
