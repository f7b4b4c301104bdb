using System.Windows;

namespace UsageWidget
{
    // Register visible modal text once; localize current and future modals.
    public class LocalizedWindow : Window
    {
        static LocalizedWindow()
        {
            // Registering Title once in the static constructor makes it apply to every derived
            // window.
            UiL.Register(typeof(LocalizedWindow), TitleProperty);
        }

        public LocalizedWindow()
        {
            // Tracked as Window, so subclasses share the registered Title handling.
            UiL.Track(this, typeof(Window));
        }
    }
}
