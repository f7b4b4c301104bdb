/*
 * Loads one embedded icon resource in two forms: a Windows Forms Icon at the system small-icon
 * size for the tray, and a WPF image for windows that uses the largest frame in the file. Both
 * methods catch every exception. On failure the tray path falls back to a copy of the stock
 * application icon, while the window path returns null.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Media.Imaging;

namespace UsageWidget {
    internal static class AppIcon {
        /// <summary>
        /// Both loaders read this manifest resource name; if it is absent, the tray loader falls
        /// back and the window loader returns null.
        /// </summary>
        private const string ResourceName = "UsageWidget.AppIcon.ico";

        internal static Icon CreateTrayIcon() {
            try {
                using (var resource = typeof(AppIcon).Assembly.GetManifestResourceStream(ResourceName)) {
                    if (resource != null) {
                        // The stream-backed icon is disposed when the using block ends, so a clone
                        // is returned and the caller owns and disposes that copy.
                        using (var icon = new Icon(resource, SystemInformation.SmallIconSize)) {
                            return (Icon)icon.Clone();
                        }
                    }
                }
            } catch {
            }

            // Reached when the resource is missing or loading throws; the shared SystemIcons
            // instance is cloned so the caller can dispose its copy.
            return (Icon)SystemIcons.Application.Clone();
        }

        internal static System.Windows.Media.ImageSource CreateWindowIcon() {
            try {
                using (var resource = typeof(AppIcon).Assembly.GetManifestResourceStream(ResourceName)) {
                    if (resource == null) {
                        return null;
                    }

                    // OnLoad decodes the pixels at once, so the frames stay usable after the
                    // resource stream is disposed.
                    var decoder = new IconBitmapDecoder(resource, BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad);
                    BitmapFrame selected = null;
                    // The comparison is strict, so the first of several equal-area frames wins;
                    // for example, 32x32 (1024 pixels) replaces 16x16 (256 pixels).
                    foreach (var candidate in decoder.Frames) {
                        // Prefer the largest embedded frame.
                        if (selected == null ||
                            candidate.PixelWidth * candidate.PixelHeight >
                            selected.PixelWidth * selected.PixelHeight) {
                            selected = candidate;
                        }
                    }
                    if (selected == null) {
                        return null;
                    }

                    // Freezing makes the frame immutable, so WPF can use it from any thread.
                    selected.Freeze();
                    return selected;
                }
            } catch {
                // Any failure yields null, so callers must cope with having no window icon.
                return null;
            }
        }
    }
}
