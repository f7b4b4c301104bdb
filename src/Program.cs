using System;
using System.Runtime.CompilerServices;
using System.Windows;

namespace UsageWidget {
    /// <summary>
    /// The program's start. The updater worker and the Claude Code status-line receiver run
    /// without a window, in methods that touch no WPF type, so they also run where WPF is absent.
    /// Everything else opens the widget.
    /// </summary>
    static class Program {
        [STAThread]
        static int Main(string[] args) {
            // A worker invocation never falls through to the window, even with malformed
            // arguments (TryRunWorker returns true for those too).
            if (AutoUpdateInstaller.TryRunWorker(args)) return 0;
            // Claude Code runs the status-line command with its JSON on standard input and shows
            // what the command prints.
            if (Array.IndexOf(args, ClaudeUsageService.Flag) >= 0) return ClaudeUsageService.RunStatusLine(args);
            if (!InitializeProfile(args)) return 1;
            return RunWidget(args);
        }

        /// <summary>
        /// False when the widget must not start: the profile could not be prepared, or a copy
        /// started in the normal profile context has taken over.
        /// </summary>
        static bool InitializeProfile(string[] args) {
            try {
                WidgetDataProfile.Initialize();
                return true;
            } catch (ProfileInitializationException error) {
                if (WidgetStartup.ShouldHandoff(args, error) && WidgetStartup.TryHandoff(args)) return false;
                WidgetStartup.MarkFailed(args, "profile");
                ShowProfileError(error);
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ShowProfileError(ProfileInitializationException error) {
            // Settings cannot be read without the profile, so both languages are shown.
            MessageBox.Show(error.Message + "\n\n" + error.EnglishMessage, typeof(Program).Assembly.GetName().Name, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// The application stays up while the widget is hidden in the tray; the window shuts it
        /// down when it closes for good (exit or update restart).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int RunWidget(string[] args) {
            var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            WidgetWindow window;
            try { window = new WidgetWindow(Array.IndexOf(args, "--demo") >= 0); }
            catch { WidgetStartup.MarkFailed(args, "window"); throw; }
            EventHandler rendered = null;
            rendered = delegate {
                window.ContentRendered -= rendered;
                // An updater or a handoff waits for this signal before it lets its own copy go.
                if (Array.IndexOf(args, "--update-ready") >= 0 || Array.IndexOf(args, "--normal-profile-start") >= 0) WidgetStartup.MarkReady(args);
                window.ConfirmUpdateStartup();
            };
            window.ContentRendered += rendered;
            return application.Run(window);
        }
    }
}
