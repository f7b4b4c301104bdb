using System.Windows.Controls;

namespace UsageWidget
{
    /// <summary>
    /// Content given as Korean text is shown through L.Text; other content is left as it is.
    /// </summary>
    internal class LocalizedCheckBox : CheckBox
    {
        static LocalizedCheckBox() { UiL.Register(typeof(LocalizedCheckBox), ContentProperty); }
        internal LocalizedCheckBox() { UiL.Track(this, typeof(CheckBox)); }
    }
}
