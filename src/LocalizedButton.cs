using System.Windows.Controls;

namespace UsageWidget
{
    /// <summary>
    /// Content given as Korean text is shown through L.Text; other content is left as it is.
    /// </summary>
    internal class LocalizedButton : Button
    {
        static LocalizedButton() { UiL.Register(typeof(LocalizedButton), ContentProperty); }
        internal LocalizedButton() { UiL.Track(this, typeof(Button)); }
    }
}
