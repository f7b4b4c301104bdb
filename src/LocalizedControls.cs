/*
 * Thin subclasses of WPF controls that each pass their own type and either a Content/Header
 * property or null to UiL.Register once per type, then pass each new instance and its WPF base
 * type to UiL.Track. A static helper wraps three MessageBox.Show overloads and runs text and
 * caption through L.Text first.
 */
using System.Windows;
using System.Windows.Controls;

namespace UsageWidget
{
    internal class LocalizedComboBoxItem : ComboBoxItem
    {
        /// <summary>
        /// The static constructor runs once, before the first instance is built, so each type is
        /// registered before its instance constructor calls Track.
        /// </summary>
        static LocalizedComboBoxItem() { UiL.Register(typeof(LocalizedComboBoxItem), ContentProperty); }
        /// <summary>
        /// Track receives the stock ComboBoxItem type, while Register received the derived type.
        /// </summary>
        internal LocalizedComboBoxItem() { UiL.Track(this, typeof(ComboBoxItem)); }
    }

    internal class LocalizedMenuItem : MenuItem
    {
        static LocalizedMenuItem() { UiL.Register(typeof(LocalizedMenuItem), HeaderProperty); }
        internal LocalizedMenuItem() { UiL.Track(this, typeof(MenuItem)); }
    }

    internal class LocalizedBorder : Border
    {
        /// <summary>
        /// Panels, text boxes and combo boxes pass null, unlike the item, menu and expander types,
        /// which pass Content or Header.
        /// </summary>
        static LocalizedBorder() { UiL.Register(typeof(LocalizedBorder), null); }
        internal LocalizedBorder() { UiL.Track(this, typeof(Border)); }
    }

    internal class LocalizedStackPanel : StackPanel
    {
        static LocalizedStackPanel() { UiL.Register(typeof(LocalizedStackPanel), null); }
        internal LocalizedStackPanel() { UiL.Track(this, typeof(StackPanel)); }
    }

    internal class LocalizedGrid : Grid
    {
        static LocalizedGrid() { UiL.Register(typeof(LocalizedGrid), null); }
        internal LocalizedGrid() { UiL.Track(this, typeof(Grid)); }
    }

    internal class LocalizedExpander : Expander
    {
        static LocalizedExpander() { UiL.Register(typeof(LocalizedExpander), HeaderProperty); }
        internal LocalizedExpander() { UiL.Track(this, typeof(Expander)); }
    }

    internal class LocalizedTextBox : TextBox
    {
        static LocalizedTextBox() { UiL.Register(typeof(LocalizedTextBox), null); }
        internal LocalizedTextBox() { UiL.Track(this, typeof(TextBox)); }
    }

    internal class LocalizedComboBox : ComboBox
    {
        static LocalizedComboBox() { UiL.Register(typeof(LocalizedComboBox), null); }
        internal LocalizedComboBox() { UiL.Track(this, typeof(ComboBox)); }
    }

    internal static class LocalizedMessageBox
    {
        /// <summary>
        /// Button, image and default result are forwarded unchanged; only text and caption go
        /// through L.Text.
        /// </summary>
        internal static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            return MessageBox.Show(L.Text(text), L.Text(caption), button, image);
        }

        internal static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            return MessageBox.Show(owner, L.Text(text), L.Text(caption), button, image);
        }

        internal static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult)
        {
            return MessageBox.Show(owner, L.Text(text), L.Text(caption), button, image, defaultResult);
        }
    }
}
